/*
 * Checks Json against JavaScript behaviour: a parse-and-write round trip, the pretty-printed
 * layout, inputs that must throw JsonSyntaxException, and JsTrim's choice of white space.
 */
using Xunit;

namespace PortableUpdateManager.Tests
{
    public class JsonTests
    {
        [Fact]
        public void RoundTripKeepsKeyOrderAndEscapes()
        {
            var text = "{\"z\":[1,-2.5,1000,true,false,null],\"a\":\"q\\\"b\\\\n\\n\\t\\u0001\uAC00\",\"e\":{}}";
            // The padding white space is ignored and 1e3 comes back as 1000, so the output equals
            // the original text exactly.
            Assert.Equal(text, Json.Stringify(Json.Parse(" " + text.Replace("1000", "1e3") + "\r\n"), 0));
            Assert.Equal("{\n  \"a\": [\n    1\n  ],\n  \"b\": []\n}",
                         Json.Stringify(Json.Parse("{\"a\":[1],\"b\":[]}"), 2));
        }

        /// <summary>
        /// The cases in order: trailing text, an unclosed array, a trailing comma, a leading zero,
        /// an unknown escape and a raw newline inside a string.
        /// </summary>
        [Theory]
        [InlineData("[1] x")]
        [InlineData("[[]")]
        [InlineData("{\"a\":1,}")]
        [InlineData("01")]
        [InlineData("\"\\x\"")]
        [InlineData("\"a\nb\"")]
        public void MalformedTextThrowsJsonSyntaxException(string text)
        {
            Assert.Throws<JsonSyntaxException>(() => Json.Parse(text));
        }

        [Fact]
        public void JsTrimTrimsWhatJavaScriptTrims()
        {
            Assert.Equal("x y", Json.JsTrim("\uFEFF\u00A0\t x y\n\u2028"));
            // U+0085 stays at the start because it is not JavaScript white space.
            Assert.Equal("\u0085x", Json.JsTrim("\u0085x "));
        }
    }
}
