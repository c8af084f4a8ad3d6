using System;
using System.Text;

namespace L2.Net.Wire
{
    /// <summary>
    /// Reads one message body, little-endian: C 1 byte (unsigned), H 2 (signed), D 4, Q 8,
    /// F an 8-byte double, S UTF-16LE ending in a 2-byte zero.
    /// Reading past the end throws; a string with no terminator or an odd byte count throws FormatException.
    /// </summary>
    public class PacketReader
    {
        readonly byte[] _buf;
        readonly int _end;
        int _pos;

        public PacketReader(byte[] buf, int offset, int length)
        {
            if (buf == null) throw new ArgumentNullException(nameof(buf));
            if (offset < 0 || length < 0 || offset + length > buf.Length) throw new ArgumentOutOfRangeException(nameof(length));
            _buf = buf;
            _pos = offset;
            _end = offset + length;
        }

        /// <summary>Bytes left in the body.</summary>
        public int Remaining => _end - _pos;

        int Take(int n)
        {
            if (n < 0) throw new ArgumentOutOfRangeException(nameof(n));
            if (n > Remaining) throw new IndexOutOfRangeException($"read of {n} bytes with {Remaining} left");
            int at = _pos;
            _pos += n;
            return at;
        }

        public byte ReadC() => _buf[Take(1)];

        public short ReadH()
        {
            int p = Take(2);
            return (short)(_buf[p] | _buf[p + 1] << 8);
        }

        public int ReadD()
        {
            int p = Take(4);
            return _buf[p] | _buf[p + 1] << 8 | _buf[p + 2] << 16 | _buf[p + 3] << 24;
        }

        public long ReadQ()
        {
            int p = Take(8);
            uint lo = (uint)(_buf[p] | _buf[p + 1] << 8 | _buf[p + 2] << 16 | _buf[p + 3] << 24);
            uint hi = (uint)(_buf[p + 4] | _buf[p + 5] << 8 | _buf[p + 6] << 16 | _buf[p + 7] << 24);
            return (long)((ulong)hi << 32 | lo);
        }

        public double ReadF() => BitConverter.Int64BitsToDouble(ReadQ());

        public string ReadS()
        {
            for (int p = _pos; p + 1 < _end; p += 2)
            {
                if (_buf[p] == 0 && _buf[p + 1] == 0)
                {
                    string s = Encoding.Unicode.GetString(_buf, _pos, p - _pos);
                    _pos = p + 2;
                    return s;
                }
            }
            throw new FormatException("string without a 2-byte zero end");
        }

        public byte[] ReadB(int n)
        {
            int p = Take(n);
            var b = new byte[n];
            Buffer.BlockCopy(_buf, p, b, 0, n);
            return b;
        }

        public void Skip(int n) => Take(n);
    }
}
