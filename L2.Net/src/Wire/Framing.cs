using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace L2.Net.Wire
{
    /// <summary>
    /// The frame around every message: a 2-byte little-endian length that counts itself, then the body.
    /// </summary>
    public static class Framing
    {
        public static byte[] Frame(byte[] body)
        {
            if (body == null || body.Length == 0) throw new ArgumentException("empty message", nameof(body));
            int len = body.Length + 2;
            if (len > 0xFFFF) throw new ArgumentException($"message of {body.Length} bytes is too long", nameof(body));
            var f = new byte[len];
            f[0] = (byte)len;
            f[1] = (byte)(len >> 8);
            Buffer.BlockCopy(body, 0, f, 2, body.Length);
            return f;
        }

        /// <summary>Reads one body; null when the peer closed the connection between messages.</summary>
        public static byte[] Read(Stream s)
        {
            var head = new byte[2];
            if (!Fill(s, head, true)) return null;
            int len = head[0] | head[1] << 8;
            if (len < 3) throw new InvalidDataException($"bad message length {len}");
            var body = new byte[len - 2];
            Fill(s, body, false);
            return body;
        }

        /// <summary>Async form of Read, for the login exchange.</summary>
        public static async Task<byte[]> ReadAsync(Stream s, CancellationToken ct)
        {
            var head = new byte[2];
            if (!await FillAsync(s, head, true, ct).ConfigureAwait(false)) return null;
            int len = head[0] | head[1] << 8;
            if (len < 3) throw new InvalidDataException($"bad message length {len}");
            var body = new byte[len - 2];
            await FillAsync(s, body, false, ct).ConfigureAwait(false);
            return body;
        }

        static bool Fill(Stream s, byte[] b, bool eofOk)
        {
            int got = 0;
            while (got < b.Length)
            {
                int n = s.Read(b, got, b.Length - got);
                if (n == 0)
                {
                    if (got == 0 && eofOk) return false;
                    throw new EndOfStreamException("connection closed inside a message");
                }
                got += n;
            }
            return true;
        }

        static async Task<bool> FillAsync(Stream s, byte[] b, bool eofOk, CancellationToken ct)
        {
            int got = 0;
            while (got < b.Length)
            {
                int n = await s.ReadAsync(b.AsMemory(got, b.Length - got), ct).ConfigureAwait(false);
                if (n == 0)
                {
                    if (got == 0 && eofOk) return false;
                    throw new EndOfStreamException("connection closed inside a message");
                }
                got += n;
            }
            return true;
        }
    }
}
