/*
 * Pins down how MiniJson turns JSON text into plain .NET values: objects become Dictionary<string,
 * object>, every number becomes a double whatever its spelling, and true, false and null come
 * through as values. It also checks how the static helpers read that tree, and that malformed text
 * is rejected with a FormatException rather than a partial result.
 */
using System;
using System.Collections.Generic;
using L2.Data.Common;
using Xunit;

namespace L2.World.Tests
{
    public class MiniJsonTests
    {
        [Fact]
        public void Parse_gives_dictionaries_lists_strings_and_doubles_for_every_number()
        {
            var o = MiniJson.Parse("{\"l2\":[-1200, 3.5, 2e3], \"id\": 7, \"name\":\"门\\u4E0E\\\"船\\\"\\n\", " +
                                   "\"on\":true, \"off\":false, \"none\":null, \"extras\":{\"uv_anim\":{\"pan\":[0,1]}}}");
            var d = Assert.IsType<Dictionary<string, object>>(o);
            var l2 = MiniJson.A(d, "l2");
            // An integer, a fraction and an exponent all come back as double: 2e3 gives 2000.0 and
            // -1200 gives -1200.0.
            Assert.Equal(new object[] { -1200.0, 3.5, 2000.0 }, l2.ToArray());
            Assert.IsType<double>(d["id"]);
            Assert.Equal("门与\"船\"\n", MiniJson.S(d, "name"));
            Assert.Equal(true, d["on"]);
            Assert.Equal(false, d["off"]);
            Assert.True(d.ContainsKey("none") && d["none"] == null);
            // the helpers chain through absent keys without throwing (ModelMaterials reads extras.uv_anim so)
            Assert.NotNull(MiniJson.O(MiniJson.O(d, "extras"), "uv_anim"));
            Assert.Null(MiniJson.O(MiniJson.O(d, "missing"), "uv_anim"));
            Assert.Null(MiniJson.A(null, "x"));
            Assert.Null(MiniJson.S(d, "id"));           // a number is not a string
            Assert.Equal(7, MiniJson.I(d, "id"));
            Assert.Equal(-1, MiniJson.I(d, "missing"));  // the default callers test with < 0
            Assert.Equal(9, MiniJson.I(d, "name", 9));   // not a number: the default
            Assert.Equal(0, MiniJson.I(l2, "id", 0));    // not an object: the default
        }

        /// <summary>
        /// Each case breaks a different rule: an unclosed object, trailing commas in an array and
        /// in an object, a missing colon, an unterminated string, a truncated literal, a second
        /// top-level value, an unknown escape \x, and empty input.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1")]
        [InlineData("[1,]")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{\"a\":1,}")]
        [InlineData("\"abc")]
        [InlineData("tru")]
        [InlineData("1 2")]
        [InlineData("{\"a\":\"\\x\"}")]
        [InlineData("")]
        public void Parse_throws_on_malformed_text(string text)
        {
            Assert.Throws<FormatException>(() => MiniJson.Parse(text));
        }

        [Fact]
        public void Text_decoded_from_raw_bytes_may_start_with_a_BOM_and_a_later_duplicate_key_wins()
        {
            // FxLibrary parses mesh json decoded straight from zip bytes, BOM included
            var d = (Dictionary<string, object>)MiniJson.Parse("\uFEFF \r\n{\"k\":1,\"k\":2}\t\n");
            // The leading U+FEFF and the whitespace on both sides are skipped, and the second "k"
            // overwrites the first.
            Assert.Equal(2, MiniJson.I(d, "k"));
        }
    }
}
