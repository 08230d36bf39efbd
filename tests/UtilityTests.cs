/*
 * Checks encoding and decoding of MIME encoded words in headers and the splitting of display names
 * into first and last parts.
 */
using Priveren.Web.Common;
using Xunit;

namespace Priveren.Web.Mail.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void EncodedWordsRoundTripInShortWords()
        {
            // Plain ASCII text is returned unencoded.
            Assert.Equal("Plain", Utility.EncodeWord("Plain", "utf-8"));
            // Mixes two-byte, three-byte and surrogate-pair characters so that splitting into
            // words must not cut a character apart.
            string name = new string('é', 40) + " 日本 \U0001F600";
            string encoded = Utility.EncodeWord(name, "utf-8");
            // Every encoded word must fit the 75-character limit of RFC 2047.
            Assert.All(encoded.Split(' '), word => Assert.InRange(word.Length, 1, 75));
            Assert.Equal(name, Utility.DecodeWord(encoded));

            Assert.StartsWith("=?ISO-8859-15?B?", Utility.EncodeWordEx("Köln", "ISO-8859-15"));
            // When the requested charset cannot hold the text, utf-8 is used instead.
            Assert.StartsWith("=?utf-8?B?", Utility.EncodeWordEx("日本", "ISO-8859-15"));
            Assert.StartsWith("=?utf-8?B?", Utility.EncodeWordEx("Köln", null));
        }

        [Fact]
        public void DecodeTextJoinsAdjacentWordsAndLeavesTheRest()
        {
            // Whitespace between adjacent encoded words is dropped, and "_" in Q encoding decodes
            // to a space.
            Assert.Equal("Re: Björn Berg (x)", Utility.DecodeText("Re: =?iso-8859-1?Q?Bj=F6rn?=  =?ISO-8859-1?q?_Berg?= (x)"));
            // An encoded word with an unknown charset is left as it stands.
            Assert.Equal("a =?x-none?B?QQ==?= b", Utility.DecodeText("a =?x-none?B?QQ==?= b"));
            Assert.True(Utility.IsWordEncoded("x =?utf-8?B?SGk=?="));
            Assert.False(Utility.IsWordEncoded("a=?b c?="));
        }

        [Fact]
        public void SplitNameTakesCommaOrLastSpace()
        {
            string first = "", last = "";
            Utility.SplitName("Doe, Jane", ref first, ref last);
            Assert.Equal(new[] { "Jane", "Doe" }, new[] { first, last });
            // Quotes are stripped and the split happens at the last space.
            Utility.SplitName("\"Mary Ann Smith\"", ref first, ref last);
            Assert.Equal(new[] { "Mary Ann", "Smith" }, new[] { first, last });
            Utility.SplitName("Cher", ref first, ref last);
            // A single word sets only the first name; last keeps "Smith" from the previous call.
            Assert.Equal(new[] { "Cher", "Smith" }, new[] { first, last });
            Assert.Equal(new[] { "Zoë" }, Utility.SplitEncodedName("=?utf-8?B?Wm/Dqw==?="));
        }
    }
}
