/*
 * xUnit tests for HexParameter trees, mostly built from a root over a 2-byte leaf a and a leaf b
 * allowed 1 or 3 bytes. They check how lengths, valid sizes, offsets and addresses derive from the
 * children and follow later changes to the tree. They also cover how Populate fills leaves
 * depth-first and pads to the next valid size, masked bit access, deep copies and an XML round
 * trip.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Hexstrings;
using Xunit;

namespace Tests
{
    public class HexParameterTests
    {
        /// <summary>
        /// Enum target for getBits; Two matches the nibble read below.
        /// </summary>
        private enum Nibble { Zero = 0, Two = 2 }

        private static HexParameter Tree()
        {
            return new HexParameter("root", new List<HexParameter>
            {
                new HexParameter(2, "a", "A"),
                new HexParameter(new List<int> { 1, 3 }, "b", "B"),
            });
        }

        [Fact]
        public void SizesOffsetsAndAddressesComeFromTheChildren()
        {
            HexParameter root = Tree();
            // Length 3 is a's 2 plus b's smallest size 1; the valid sizes 3 and 5 are 2 plus each
            // of b's sizes.
            Assert.Equal(3, root.Length);
            Assert.Equal(new List<int> { 3, 5 }, root.ValidSizes);
            Assert.Equal(2, root.CalcOffset("b"));
            Assert.Equal(-1, root.CalcOffset("missing"));

            root.Address = 0x100;
            // b sits at the root's 0x100 plus its offset 2.
            Assert.Equal(0x102, root["b"].Address);
            Assert.Same(root["b"], root.ChildParameterByName("b"));
            Assert.Null(root.ChildParameterByName("missing"));
            Assert.Same(root, root["b"].Root);

            HexParameter inner = new HexParameter("inner", new List<HexParameter> { new HexParameter(1, "x", "X"), new HexParameter(1, "y", "Y") });
            inner.IsAddressBase = true;
            inner.Address = 0x200;
            root.Add(inner);
            // inner is an address base at 0x200, so y gets 0x200 + 1 instead of an address from
            // the root, while its offset in the root stays 3 + 1 = 4.
            Assert.Equal(0x201, root["y"].Address);
            Assert.Equal(4, root.CalcOffset("y"));
        }

        [Fact]
        public void OffsetsFollowChangesToTheTree()
        {
            HexParameter root = Tree();
            HexParameter inner = new HexParameter("inner", new List<HexParameter> { new HexParameter(1, "x", "X") });
            root.Add(inner);
            Assert.Equal(3, root.CalcOffset("inner"));
            root.Add(new HexParameter(1, "c", "C"));
            Assert.Equal(4, root.CalcOffset("c"));
            inner.Add(new HexParameter(1, "y", "Y"));
            // Offsets are recomputed even when a nested child grows: adding y to inner moves c
            // from 4 to 5.
            Assert.Equal(5, root.CalcOffset("c"));
            root.Populate(new Hexstring("01 02 03 04 05 06 07 08"));
            // Eight bytes grow b from 1 to 3, so c lands at 2 + 3 + 2 = 7.
            Assert.Equal(7, root.CalcOffset("c"));

            root.Address = 0x100;
            root["x"] = new HexParameter(2, "z", "Z");
            // Replacing x by name with a 2-byte z puts z at 0x100 + 2 + 3 and pushes c to 2 + 3 +
            // 3 = 8.
            Assert.Equal(0x105, root["z"].Address);
            Assert.Equal(8, root.CalcOffset("c"));
        }

        [Fact]
        public void PopulatePadsToTheNextValidSizeAndFillsDepthFirst()
        {
            HexParameter root = Tree();
            root.Populate(new Hexstring("01 02 03"));
            Assert.Equal("01 02 03", root.ToString());
            // Three bytes fit the minimum size, so b takes just 03.
            Assert.Equal("03", root["b"].ToString());

            root = Tree();
            root.Populate(new Hexstring("01 02 03 04"));
            // Four bytes exceed size 3, so the data is padded with zero up to the next valid size,
            // 5, and b takes 03 04 00.
            Assert.Equal("01 02 03 04 00", root.ToString());
            Assert.Equal("03 04 00", root["b"].ToString());
            // The second entry of FlattenTree is b, now three bytes long.
            Assert.Equal(3, root.FlattenTree()[1].Length);

            root.SetMemory(0xEE);
            Assert.Equal("EE EE EE EE EE", root.ToString());
            // A 2-byte leaf given one byte throws instead of padding.
            Assert.Throws<System.IndexOutOfRangeException>(() => new HexParameter(2, "c", "C", new Hexstring("01")));
        }

        [Fact]
        public void GetsAndSetsMaskedBits()
        {
            HexParameter leaf = new HexParameter(2, "reg", "Reg", new Hexstring("12 34"));
            // Mask 0x0F00 over 12 34 picks the first byte's low nibble, shifted down to 2.
            Assert.Equal(Nibble.Two, HexParameter.getBits<Nibble>(leaf, 0x0F00));
            Assert.Equal(2, HexParameter.getBits<int>(leaf, 0x0F00));
            HexParameter.setBits(leaf, 0x0F00, 0xA);
            // setBits writes A into the same nibble, giving 1A 34.
            Assert.Equal("1A 34", leaf.ToString());
        }

        [Fact]
        public void CopiesAndRoundTripsThroughXml()
        {
            HexParameter root = Tree();
            root.Populate(new Hexstring("01 02 03 04 05"));
            HexParameter copy = new HexParameter(root);
            Assert.Equal(root.ToString(), copy.ToString());
            copy.Address = 0x10;
            Assert.Equal(0x12, copy["b"].Address);
            copy["a"].Populate(new Hexstring("FF FF"));
            // The copy is deep: readdressing it and populating its a leave the original's a at 01
            // 02.
            Assert.Equal("01 02", root["a"].ToString());

            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                // WriteXml writes only the content, so the test wraps it in its own element.
                writer.WriteStartElement("p");
                root.WriteXml(writer);
                writer.WriteEndElement();
            }
            HexParameter back = Tree();
            using (XmlReader reader = XmlReader.Create(new StringReader(text.ToString())))
            {
                reader.MoveToContent();
                // ReadXml fills a tree of the same shape, and the 5 bytes come back.
                back.ReadXml(reader);
            }
            Assert.Equal("01 02 03 04 05", back.ToString());
        }
    }
}
