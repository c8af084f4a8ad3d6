using System;
using System.IO;
using System.IO.Compression;

namespace L2.World.Tests
{
    static class TestPng
    {
        /// <summary>An 8-bit RGBA PNG of w×h pixels, every pixel the given colour.</summary>
        public static byte[] Make(int w, int h, byte r, byte g, byte b, byte a)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                raw.WriteByte(0);   // no filter
                for (int x = 0; x < w; x++) { raw.WriteByte(r); raw.WriteByte(g); raw.WriteByte(b); raw.WriteByte(a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var o = new MemoryStream();
            o.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            void Chunk(string type, byte[] data)
            {
                var be = new byte[4];
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(be, data.Length); o.Write(be);
                var td = new byte[4 + data.Length];
                System.Text.Encoding.ASCII.GetBytes(type).CopyTo(td, 0); data.CopyTo(td, 4);
                o.Write(td);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(be, Crc(td)); o.Write(be);
            }
            var ihdr = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk("IHDR", ihdr);
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", new byte[0]);
            return o.ToArray();
        }

        static uint Crc(byte[] d)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte x in d)
            {
                c ^= x;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return ~c;
        }

    }
}
