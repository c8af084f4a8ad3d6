/*
 * Tests for the packet writer and reader. The writer chains C, H, D, Q, F, S and Zero calls into
 * one little-endian byte array. The reader over a slice of such an array reads the same values
 * back in order and counts down Remaining. The tests fix the sizes of 1, 2, 4, 8 and 8 bytes, the
 * sign of each read, UTF-16 strings ending in a two-byte zero, and that a read past the end throws
 * without moving the position.
 */
using System;
using System.Text;
using L2.Net.Wire;
using Xunit;

namespace L2.State.Tests
{
    public class WireTests
    {
        [Fact]
        public void Writer_WritesFixedSizesLittleEndianAndReturnsItself()
        {
            var w = new PacketWriter();
            // Results are discarded on purpose, as callers do: every call must write in place.
            w.C(0x1AB);
            // -2 as two little-endian bytes is FE FF.
            w.H(-2);
            w.D(0x01020304).Q(-1L).F(1.5).Zero(3);
            // The expected double bytes come from BitConverter, so the test does not spell out the
            // bit pattern of 1.5.
            byte[] f = BitConverter.GetBytes(1.5);
            Assert.Equal(new byte[]
            {
                0xAB,
                0xFE, 0xFF,
                0x04, 0x03, 0x02, 0x01,
                0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
                f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7],
                0, 0, 0,
            }, w.ToArray());
        }

        [Fact]
        public void Reader_ReadsEachSizeWithItsSign()
        {
            // 0xFFFE written through H reads back as the short -2, while C(0xFF) reads back as
            // 255.
            byte[] b = new PacketWriter().C(0xFF).H(0xFFFE).D(-5).Q(long.MinValue + 1).F(-2.25).C(7).ToArray();
            var r = new PacketReader(b, 0, b.Length);
            // 1 + 2 + 4 + 8 + 8 + 1 bytes make 24.
            Assert.Equal(24, r.Remaining);
            Assert.Equal((byte)255, r.ReadC());          // C is unsigned
            Assert.Equal((short)-2, r.ReadH());          // H sign-extends
            Assert.Equal(-5, r.ReadD());
            Assert.Equal(long.MinValue + 1, r.ReadQ());
            Assert.Equal(-2.25, r.ReadF());
            // This skips the trailing C(7) byte, which empties the reader.
            r.Skip(1);
            Assert.Equal(0, r.Remaining);
        }

        [Fact]
        public void Strings_AreUtf16WithTwoByteZero_NullWritesEmpty()
        {
            // S(null) and S("") each write only the terminator, so the bytes are 测试a and then
            // three zero characters: its own terminator and the two empty strings.
            byte[] b = new PacketWriter().S("测试a").S(null).S("").ToArray();
            Assert.Equal(Encoding.Unicode.GetBytes("测试a\0\0\0"), b);
            var r = new PacketReader(b, 0, b.Length);
            Assert.Equal("测试a", r.ReadS());
            Assert.Equal("", r.ReadS());
            Assert.Equal("", r.ReadS());
            Assert.Equal(0, r.Remaining);
        }

        /// <summary>
        /// A string must end on a two-byte zero. An empty body or a lone zero byte has none.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x41, 0x00, 0x42, 0x00 })]   // no terminator
        [InlineData(new byte[] { 0x41, 0x00, 0x00 })]         // odd byte where the end should be
        [InlineData(new byte[] { 0x00 })]
        [InlineData(new byte[0])]
        public void ReadS_Malformed_ThrowsFormatException(byte[] body)
        {
            var r = new PacketReader(body, 0, body.Length);
            Assert.Throws<FormatException>(() => r.ReadS());
        }

        [Fact]
        public void ReadingPastTheEnd_Throws_AndKeepsThePosition()
        {
            // Each of the first three calls asks for more than the 3 bytes present, and Remaining
            // is still 3 afterwards, so a failed read consumes nothing.
            var r = new PacketReader(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.ThrowsAny<Exception>(() => r.ReadD());
            Assert.ThrowsAny<Exception>(() => r.ReadB(4));
            Assert.ThrowsAny<Exception>(() => r.Skip(4));
            Assert.Equal(3, r.Remaining);
            Assert.Equal(new byte[] { 1, 2 }, r.ReadB(2));
            // After two bytes only one is left. H needs two and fails, and C then reads the last
            // byte.
            Assert.ThrowsAny<Exception>(() => r.ReadH());
            Assert.Equal((byte)3, r.ReadC());
            Assert.ThrowsAny<Exception>(() => r.ReadC());
        }
    }
}
