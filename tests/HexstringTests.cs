/*
 * xUnit tests for Hexstring: parsing hex or text, formatting, big-endian number conversion,
 * comparison and increment, slicing and padding with clamped indexes, bit operations and XML
 * serialisation. Most assertions compare against Data, which renders bytes as uppercase pairs
 * separated by single spaces.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Hexstrings;
using Xunit;

namespace Tests
{
    public class HexstringTests
    {
        [Fact]
        public void ParsesHexAndTextAndFormatsThem()
        {
            // Parsing ignores case and whitespace, including newlines and tabs.
            Assert.Equal("AB CD 12", new Hexstring("ab CD\n\t12").Data);
            // An odd digit count gets a leading zero by default; FromString with these flags pads
            // at the end instead, giving AB C0.
            Assert.Equal("0A BC", new Hexstring("ABC").Data);
            Assert.Equal("AB C0", Hexstring.FromString("ABC", false, true).Data);
            // Text that isn't hex is taken as ASCII; the true flag forces ASCII even for valid
            // hex, so AB becomes 41 42.
            Assert.Equal("68 69", new Hexstring("hi").Data);
            Assert.Equal("41 42", new Hexstring("AB", true).Data);
            // ToString decodes the bytes back as ASCII.
            Assert.Equal("hi", new Hexstring("68 69").ToString());
            Assert.Equal("", Hexstring.Empty.Data);
            Assert.Equal("41", new Hexstring('A').Data);
            // Non-hex text assigned to Data throws exactly System.Exception.
            Assert.Throws<System.Exception>(() => new Hexstring().Data = "xyz");

            Hexstring h = new Hexstring("01 02 03");
            // A width of 2 inserts a newline after every second byte and keeps the trailing space;
            // 0 means no breaks.
            Assert.Equal("01 02 \n03", h.ToDataString(2));
            Assert.Equal("01 02 03", h.ToDataString(0));
            Assert.Equal("0x010203", h.ToPackedStringWithPrefix(HexPrefixType.CStyle));
            Assert.Equal("$010203", h.ToPackedStringWithPrefix(HexPrefixType.Dollar));
            Assert.Equal("12 34", Hexstring.FromCFormat("0x12 0x34").Data);
        }

        [Fact]
        public void ConvertsNumbersBigEndian()
        {
            // Numbers are written big-endian at their type's full width: 4 bytes for int, 2 for
            // ushort, 8 for long.
            Assert.Equal("12 34 56 78", new Hexstring(0x12345678).Data);
            Assert.Equal("12 34", new Hexstring((ushort)0x1234).Data);
            Assert.Equal("00 00 00 00 00 00 01 02", new Hexstring(0x102L).Data);
            // ToInt32 reads only the first four bytes; shorter input gives a smaller number, 01 02
            // = 258.
            Assert.Equal(0x12345678, new Hexstring("12 34 56 78 9A").ToInt32());
            Assert.Equal(258, new Hexstring("01 02").ToInt32());
            Assert.Equal(0xFFFFFFFFu, new Hexstring("FF FF FF FF").ToUInt32());
            Assert.Equal(0x0102030405060708L, new Hexstring("01 02 03 04 05 06 07 08").ToLong());
            Assert.Equal(0x123456789AL, new Hexstring(0x123456789AL).ToNumber());
            // Decimal form: 0x123456789A = 78187493530.
            Assert.Equal("78187493530", new Hexstring(0x123456789AL).ValueString);
            Assert.Equal((ushort)0xABCD, new Hexstring("AB CD").ToUInt16());
            Assert.True(new Hexstring("00 01").ToBool());
            Assert.False(Hexstring.Empty.ToBool());
        }

        [Fact]
        public void ComparesAndIncrements()
        {
            Hexstring a = new Hexstring("01 02");
            // Equality compares bytes, so spacing in the source text doesn't matter.
            Assert.True(a == new Hexstring("0102"));
            Assert.True(a != new Hexstring("01 03"));
            Assert.True(new Hexstring("01 03") > a);
            Assert.True(a < new Hexstring("01 03"));
            Assert.True(a >= new Hexstring("01 02"));
            Assert.True(a <= new Hexstring("01 02"));
            // Length decides before content: the three-byte 01 00 00 is greater than 01 02, and
            // the one-byte 02 is less.
            Assert.True(new Hexstring("01 00 00") > a);
            Assert.True(new Hexstring("02") < a);
            // Equal contents give equal hashes, so the set finds a separate instance; the
            // operators also handle null on either side.
            Assert.Contains(new Hexstring("01 02"), new System.Collections.Generic.HashSet<Hexstring> { a });
            Assert.False(a == null);
            Assert.True((Hexstring)null == null);
            Assert.Equal("01 02 03", (a + new Hexstring("03")).Data);

            Hexstring counter = new Hexstring("00 FF");
            // Increment carries into the next byte, 00 FF to 01 00, and at the top wraps to zero
            // keeping the length.
            ++counter;
            Assert.Equal("01 00", counter.Data);
            Hexstring full = new Hexstring("FF FF");
            ++full;
            Assert.Equal("00 00", full.Data);
        }

        [Fact]
        public void SlicesPadsCopiesAndSearchesWithClamping()
        {
            Hexstring h = new Hexstring("01 02 03");
            // Substring clamps: a length past the end stops there, a start past the end gives
            // empty, and a negative start counts as 0.
            Assert.Equal("02 03", h.Substring(1, 10).Data);
            Assert.Equal("", h.Substring(5, 1).Data);
            Assert.Equal("01 02 03", h.Substring(-1).Data);
            Assert.Equal("", h.Substring(7).Data);
            Assert.Equal("01 02 03", h.Left(10).Data);
            Assert.Equal("02 03", h.Right(2).Data);
            // Pad to a length fills with the given byte or truncates; LPad and RPad instead add
            // the pattern the given number of times.
            Assert.Equal("01 02 03 FF FF", h.Pad(5, new Hexstring("FF")).Data);
            Assert.Equal("01 02", h.Pad(2, new Hexstring("FF")).Data);
            Assert.Equal("00 00 01 02 03", h.LPad("00", 2).Data);
            Assert.Equal("01 02 03 EE", h.RPad("EE", 1).Data);
            Assert.Equal("03 02 01", h.Reverse().Data);
            // Each strip removes matching bytes from one end only.
            Assert.Equal("02 03", new Hexstring("00 02 03 00").StripStartBytes("00").StripEndBytes("00").Data);

            // CopyHex overwrites from the index and grows the string when the source runs past the
            // end, but an index beyond the length leaves it unchanged.
            Assert.Equal("00 AA BB 00", new Hexstring("00 00 00 00").CopyHex(new Hexstring("AA BB"), 1).Data);
            Assert.Equal("00 00 00 AA BB", new Hexstring("00 00 00 00").CopyHex(new Hexstring("AA BB"), 3).Data);
            Assert.Equal("00 00", new Hexstring("00 00").CopyHex(new Hexstring("AA"), 3).Data);

            Assert.Equal(1, h.IndexOf(new Hexstring("02 03"), 0));
            Assert.Equal(-1, h.IndexOf(new Hexstring("03 04"), 0));
            // The search starts at the given index, so the 01 at index 0 isn't found.
            Assert.Equal(-1, h.IndexOf((byte)1, 1));
            // A char is searched as its ASCII byte, A = 41.
            Assert.Equal(1, new Hexstring("30 41").IndexOf('A', 0));
            // Split drops the separators and any empty trailing piece; with no separator present
            // the whole string is one piece.
            var parts = new Hexstring("01 FF 02 FF").Split(new Hexstring("FF"));
            Assert.Equal(new[] { "01", "02" }, parts.ConvertAll(p => p.Data).ToArray());
            parts = new Hexstring("01 FF 02").Split(new Hexstring("FF"));
            Assert.Equal(new[] { "01", "02" }, parts.ConvertAll(p => p.Data).ToArray());
            Assert.Equal(new[] { "01 02 03" }, h.Split(new Hexstring("FF")).ConvertAll(p => p.Data).ToArray());
            // Each byte is read as an ASCII hex digit, so 30 41 ('0', 'A') becomes 0A.
            Assert.Equal("0A", new Hexstring("30 41").AsciiHex2Hex().Data);
        }

        [Fact]
        public void OperatesOnBits()
        {
            Hexstring h = new Hexstring("00 00");
            // Bit 0 is the first byte's most significant bit, so bits 0 and 9 give 80 40.
            h.SetBitHigh(0);
            h.SetBitHigh(9);
            Assert.Equal("80 40", h.Data);
            Assert.True(h.IsBitHigh(9));
            h.SetBitLow(0);
            Assert.False(h.IsBitHigh(0));
            // ReverseBits mirrors all bits of the string; SwapByteEndian mirrors within each byte,
            // 01 to 80 and 02 to 40.
            Assert.Equal("80 00", new Hexstring("00 01").ReverseBits().Data);
            Assert.Equal("80 40", new Hexstring("01 02").SwapByteEndian().Data);
            Assert.Equal("F1", new Hexstring("1F").SwapByteNibbles().Data);
            // SetBits writes the value into the mask's position; MaskBits extracts and shifts
            // down, so 00 F0 under 00F0 gives 0F.
            Assert.Equal("1A 34", new Hexstring("12 34").SetBits(0xA, 0x0F00).Data);
            Assert.Equal(0x0F, new Hexstring("00 F0").MaskBits(0x00F0));
            Assert.Equal(64, Hexstring.Empty.ShiftNumBits(0));
            // Operands are aligned at the left and the shorter one is padded with zeros, so 0F &
            // FF 00 gives 0F 00.
            Assert.Equal("0F 00", (new Hexstring("0F") & new Hexstring("FF 00")).Data);
            Assert.Equal("FF 0F", (new Hexstring("F0 0F") | new Hexstring("0F")).Data);
            Assert.Equal("FF 00", (new Hexstring("F0 0F") ^ new Hexstring("0F 0F")).Data);
        }

        [Fact]
        public void RoundTripsThroughXml()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Hexstring));
            StringWriter text = new StringWriter();
            serializer.Serialize(text, new Hexstring("0A FF"));
            // The element holds the spaced Data text.
            Assert.Contains(">0A FF<", text.ToString());
            Hexstring back = (Hexstring)serializer.Deserialize(new StringReader(text.ToString()));
            Assert.Equal("0A FF", back.Data);
        }
    }
}
