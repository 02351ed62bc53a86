/*
 * Tests the extractor that cuts whole JSON objects out of a byte stream fed in chunks. An object
 * split across chunks comes out once it closes. Several objects in one chunk come out in order,
 * and bytes outside any object are dropped. Braces inside strings are not counted. A held fragment
 * is dropped when it grows past the size bound, the first constructor argument as these tests use
 * it. It is also dropped when it is older than the time bound, the second argument, in
 * milliseconds.
 */
using System.Linq;
using System.Text;
using System.Threading;
using MELRELIX.Protocol;
using Xunit;

namespace MELRELIX.Tests
{
    public class JsonStreamExtractorTests
    {
        private static string[] Append(JsonStreamExtractor extractor, string text)
        {
            // Text goes in as UTF-8 and each extracted object's bytes are decoded back, so the
            // asserts compare strings.
            return extractor.Append(Encoding.UTF8.GetBytes(text)).Select(bytes => Encoding.UTF8.GetString(bytes)).ToArray();
        }

        [Fact]
        public void AnObjectSplitAcrossAppendsComesOutWhole()
        {
            JsonStreamExtractor extractor = new JsonStreamExtractor(4096, 200);
            // Nothing comes out until the closing brace arrives. The next append then returns the
            // object joined from both chunks.
            Assert.Empty(Append(extractor, "{\"PkgID\":2,\"Name\":\"电"));
            Assert.Equal(new[] { "{\"PkgID\":2,\"Name\":\"电压\"}" }, Append(extractor, "压\"}"));
        }

        [Fact]
        public void TwoObjectsInOneChunkComeOutInOrderAndBytesOutsideAreDropped()
        {
            JsonStreamExtractor extractor = new JsonStreamExtractor(4096, 200);
            // The leading CR LF and "xx", the newline and stray "}" between the objects, and the
            // trailing "junk" are all dropped. The nested object closes only when its depth
            // returns to zero.
            Assert.Equal(new[] { "{\"PkgID\":1}", "{\"a\":{\"b\":2}}" }, Append(extractor, "\r\nxx{\"PkgID\":1}\n}{\"a\":{\"b\":2}}junk"));
        }

        [Fact]
        public void BracesInsideStringsDoNotCount()
        {
            JsonStreamExtractor extractor = new JsonStreamExtractor(4096, 200);
            // The value holds "a}b{", an escaped quote and an escaped backslash. The escaped quote
            // must not end the string, and the escaped backslash must not escape the real closing
            // quote; otherwise the brace count would go wrong.
            string json = "{\"Name\":\"a}b{\\\"}\\\\\",\"v\":1}";
            Assert.Equal(new[] { json }, Append(extractor, json));
        }

        [Fact]
        public void AStaleFragmentIsDroppedWhenNewBytesCome()
        {
            JsonStreamExtractor extractor = new JsonStreamExtractor(4096, 200);
            Assert.Empty(Append(extractor, "{\"PkgID\":2,\"Vol"));
            // 300 ms is past the 200 ms bound, so the held "{"PkgID":2,"Vol" is thrown away and is
            // not glued onto the new object.
            Thread.Sleep(300);
            Assert.Equal(new[] { "{\"PkgID\":3}" }, Append(extractor, "{\"PkgID\":3}"));
        }

        [Fact]
        public void AnUnfinishedObjectPastTheSizeBoundIsDropped()
        {
            JsonStreamExtractor extractor = new JsonStreamExtractor(16, 200);
            Assert.Empty(Append(extractor, "{\"PkgID\":2,\"Voltage\":"));
            // The first chunk is 21 bytes and still open, which is past the 16-byte bound, so it
            // is dropped. "1.5}" then lies outside any object and is dropped too, and only the
            // complete object after it comes out.
            Assert.Equal(new[] { "{\"PkgID\":3}" }, Append(extractor, "1.5}{\"PkgID\":3}"));
        }
    }
}
