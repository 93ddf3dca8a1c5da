/*
 * Pins the behaviour of the helper methods on ProtocolUtilities and Global with xUnit facts. They
 * cover byte order, XML escaping, string splitting, key lookups, tag stripping, a console email
 * prompt, namespace tables, a serial pattern and the message limit. The console fact swaps the
 * process-wide Console streams and restores them in a finally block, so later tests see the real
 * console.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Synoren.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void IntToBytesIsBigEndianAndDropsHighBytes()
        {
            // Big-endian output: 0x1234 in 4 bytes gains two leading zero bytes, and in 1 byte
            // only the low byte 0x34 is kept.
            Assert.Equal(new byte[] { 0x12, 0x34 }, ProtocolUtilities.IntToBytes(0x1234, 2));
            Assert.Equal(new byte[] { 0x00, 0x00, 0x12, 0x34 }, ProtocolUtilities.IntToBytes(0x1234, 4));
            Assert.Equal(new byte[] { 0x34 }, ProtocolUtilities.IntToBytes(0x1234, 1));
            // Global.IntToBytes must give the same bytes as ProtocolUtilities.IntToBytes.
            Assert.Equal(ProtocolUtilities.IntToBytes(0x0A0B0C, 3), Global.IntToBytes(0x0A0B0C, 3));
        }

        [Fact]
        public void XmlEncodeAndDecodeRoundTrip()
        {
            string text = "a<b>&'\"c:{d}";
            string encoded = ProtocolUtilities.XmlEncode(text);
            // Besides the five XML entities, ':', '{' and '}' are written as hex character
            // references.
            Assert.Equal("a&lt;b&gt;&amp;&apos;&quot;c&#x3A;&#x7B;d&#x7D;", encoded);
            Assert.Equal(text, ProtocolUtilities.XmlDecode(encoded));
            // Decoding is one pass: "&amp;lt;" becomes "&lt;", and the result is not decoded again
            // into "<".
            Assert.Equal("&lt;", ProtocolUtilities.XmlDecode("&amp;lt;"));
        }

        [Fact]
        public void SplitStringRules()
        {
            // With the flag false, empty pieces between separators and after a trailing separator
            // are kept; with true they are dropped.
            Assert.Equal(new[] { "a", "", "b" }, ProtocolUtilities.SplitString("a,,b", ",", false));
            Assert.Equal(new[] { "a", "b" }, ProtocolUtilities.SplitString("a,,b,", ",", true));
            Assert.Equal(new[] { "a", "" }, ProtocolUtilities.SplitString("a,", ",", false));
            // An empty separator returns the whole input as one piece, and empty input gives one
            // empty piece rather than none.
            Assert.Equal(new[] { "abc" }, ProtocolUtilities.SplitString("abc", "", true));
            Assert.Equal(new[] { "" }, ProtocolUtilities.SplitString("", ",", true));
            Assert.Throws<NullReferenceException>(() => ProtocolUtilities.SplitString(null, ",", true));
        }

        [Fact]
        public void GetValueAfterPrefixTakesFirstMatchingItem()
        {
            string[] lines = { "Host: a", "Cookie: one", "Cookie: two" };
            // The first item starting with the prefix wins, and no match gives "" rather than
            // null.
            Assert.Equal("one", ProtocolUtilities.GetValueAfterPrefix(lines, "Cookie: "));
            Assert.Equal("", ProtocolUtilities.GetValueAfterPrefix(lines, "Missing: "));
        }

        [Fact]
        public void GetValueByKeyRules()
        {
            // The value runs from the key to the next end marker. With no end marker after the
            // value, the result is "" (as with "y=2"). An empty key returns the text up to the
            // first marker, and an empty end marker takes the rest of the text.
            Assert.Equal("1", Global.GetValueByKey("x=1;y=2;", "x=", ";"));
            Assert.Equal("", Global.GetValueByKey("x=1;y=2", "y=", ";"));
            Assert.Equal("x=1", Global.GetValueByKey("x=1;y=2", "", ";"));
            Assert.Equal("2", Global.GetValueByKey("x=1;y=2", "y=", ""));
            Assert.Equal("", Global.GetValueByKey("x=1;y=2", "z=", ";"));
            Assert.Equal("", Global.GetValueByKey("x=;y=2", "x=", ";"));
        }

        [Fact]
        public void HtmlAndByteOrderHelpers()
        {
            // The unclosed "<i" at the end is dropped along with the closed tags.
            Assert.Equal("ab", Encoding.ASCII.GetString(ProtocolUtilities.StripTags(Encoding.ASCII.GetBytes("<b>a</b>b<i"))));
            // A stray ">" at the end is dropped by ExtractNonHTML.
            Assert.Equal("ab", Encoding.ASCII.GetString(Global.ExtractNonHTML(Encoding.ASCII.GetBytes("<b>a</b>b>"))));
            // Each byte pair is swapped, turning 0x41 0x00 into 0x00 0x41.
            Assert.Equal(new byte[] { 0x00, 0x41 }, ProtocolUtilities.SwapBytePairs(new byte[] { 0x41, 0x00 }));
            // Pairs are swapped, and an odd last byte stays where it is.
            Assert.Equal(new byte[] { 2, 1, 3 }, Global.UnicodeReverse(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void EmailPromptAnswersByThePattern()
        {
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            try
            {
                foreach (string[] answer in new[] { new[] { "bob@example.org", "is valid" }, new[] { "bob", "is not valid" } })
                {
                    StringWriter output = new StringWriter();
                    // The newline ends the line the prompt reads.
                    Console.SetIn(new StringReader(answer[0] + "\n"));
                    Console.SetOut(output);
                    PatternValidator.Run();
                    Assert.Contains(answer[0] + " " + answer[1] + " email address.", output.ToString());
                }
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
        }

        [Fact]
        public void NamespacesComeFromTheDocumentElement()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // The XML declaration and comment placed before the root check that prefixes are taken
            // from the document element, not from the first child node.
            doc.LoadXml("<?xml version='1.0'?><!-- reply --><a xmlns:s='urn:s'><s:b/></a>");
            Assert.NotNull(doc.SelectSingleNode("//s:b", ProtocolUtilities.AddXmlNamespaces(doc)));
        }

        [Fact]
        public void SerialPatternIsLowercaseGroups()
        {
            Assert.True(ProtocolUtilities.MatchesPattern("abc12-de345-fg678-hi901"));
            // Uppercase letters fail the pattern.
            Assert.False(ProtocolUtilities.MatchesPattern("ABC12-de345-fg678-hi901"));
        }

        [Fact]
        public void TrialLimitOnMessagesStaysInForce()
        {
            // The limits are hidden strings that the stand-in does not decode, so both checks fail
            // rather than pass a message through unmarked.
            Assert.ThrowsAny<Exception>(() => ProtocolUtilities.TruncateMessage("hello"));
            // Global.MessageCheckRegister is held to the same rule as TruncateMessage.
            Assert.ThrowsAny<Exception>(() => Global.MessageCheckRegister("hello"));
        }
    }
}
