using System;
using System.IO;
using System.Text;

namespace L2.Net.Wire
{
    /// <summary>
    /// Builds one message body, little-endian, opcode first. Every method writes in place and returns
    /// the same writer. S writes UTF-16LE and a 2-byte zero; null is written as an empty string.
    /// </summary>
    public class PacketWriter
    {
        readonly MemoryStream _ms = new MemoryStream();

        public PacketWriter C(int v)
        {
            _ms.WriteByte((byte)v);
            return this;
        }

        public PacketWriter H(int v)
        {
            _ms.WriteByte((byte)v);
            _ms.WriteByte((byte)(v >> 8));
            return this;
        }

        public PacketWriter D(int v)
        {
            for (int i = 0; i < 4; i++) _ms.WriteByte((byte)(v >> (8 * i)));
            return this;
        }

        public PacketWriter Q(long v)
        {
            for (int i = 0; i < 8; i++) _ms.WriteByte((byte)(v >> (8 * i)));
            return this;
        }

        public PacketWriter F(double v) => Q(BitConverter.DoubleToInt64Bits(v));

        public PacketWriter S(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                byte[] b = Encoding.Unicode.GetBytes(s);
                _ms.Write(b, 0, b.Length);
            }
            _ms.WriteByte(0);
            _ms.WriteByte(0);
            return this;
        }

        public PacketWriter Zero(int n)
        {
            for (int i = 0; i < n; i++) _ms.WriteByte(0);
            return this;
        }

        public byte[] ToArray() => _ms.ToArray();
    }
}
