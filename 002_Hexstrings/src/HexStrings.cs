/*
 * Holds a byte sequence that can be built from hex text, plain text, big-endian integers or byte
 * arrays, and turned back into spaced hex, packed hex, characters or numbers. Every instance keeps
 * its bytes in one private array. Concatenation, Substring, the bitwise operators, padding and
 * Split build new instances, while SetMemory, SetRandom, SetLength, CopyHex, the indexer setter,
 * the bit setters, the two swap methods and ++ change that array in place. String input is parsed
 * as hex whenever every non-whitespace character is a hex digit and is otherwise stored one byte
 * per character, so "12" becomes the single byte 0x12. Equality and hashing compare the spaced hex
 * form from Data and ignore the DataType tag; ordering compares length first, then bytes.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Text;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml;

namespace Hexstrings
{
	/// <summary>
	/// Implements IXmlSerializable so that XML serialization stores the value as element text in
	/// the spaced hex form.
	/// </summary>
	public class Hexstring : IXmlSerializable
    {
        /// <summary>
        /// Bytes in order of appearance. The array starts empty rather than null, so Length, Data
        /// and the converters work on a default-constructed instance. Several members replace this
        /// array instead of editing it, and Binary hands out this same array.
        /// </summary>
        private byte[] data = new byte[0];

        /// <summary>
        /// Tag that only ValueString reads; it defaults to Data, and results of +, Substring and
        /// the bitwise operators are tagged Data whatever their operands were.
        /// </summary>
        private HexDataType dataType;

        public Hexstring() 
		{
		}
		/// <summary>
		/// Copies both the tag and the bytes into a new array, so later in-place changes to either
		/// instance do not reach the other.
		/// </summary>
		public Hexstring(Hexstring s1) 
		{ 
            dataType = s1.DataType;
            data = new byte[s1.data.Length];
            for (int ix = 0; ix < s1.data.Length; ix++)
            {
                data[ix] = s1.data[ix];
            }
		}

        /// <summary>
        /// IsHex accepts the empty and all-whitespace strings, which therefore give zero bytes. For
        /// example "0a ff" gives 0A FF, while "hello" fails IsHex and becomes 68 65 6C 6C 6F,
        /// tagged String, each character cast to a byte.
        /// </summary>
        public Hexstring(string s1)
        {
            if (IsHex(s1))
            {
                Data = s1;
           }
            else
            {
                DataType = HexDataType.String;
                data = new byte[s1.Length];
                for (int i = 0; i < s1.Length; i++)
                {
                    data[i] = (byte)s1[i];
                }
            }
        }
        /// <summary>
        /// With isText true even hex-looking text is kept as characters: "12" gives 31 32 instead
        /// of 12. With false this behaves like the single-string constructor.
        /// </summary>
        public Hexstring(string s1, bool isText)
        {
            if (isText)
            {
                DataType = HexDataType.String;
                data = new byte[s1.Length];
                for (int i = 0; i < s1.Length; i++)
                {
                    data[i] = (byte)s1[i];
                }
            }
            else
            {
                if (IsHex(s1))
                {
                    Data = s1;
                }
                else
                {
                    DataType = HexDataType.String;
                    data = new byte[s1.Length];
                    for (int i = 0; i < s1.Length; i++)
                    {
                        data[i] = (byte)s1[i];
                    }
                }
            }
        }
		/// <summary>
		/// Copies the array, so the caller keeps ownership of s1; the tag stays Data.
		/// </summary>
		public Hexstring(byte[] s1) 
		{ 
			data = new byte[s1.Length];
			for (int ix = 0; ix < s1.Length; ix++)
			{
				data[ix] = s1[ix];
			}
		}
		/// <summary>
		/// Each character is cast to a byte, so only its low byte is kept.
		/// </summary>
		public Hexstring(char[] s1) 
		{ 
			data = new byte[s1.Length];
			for (int ix = 0; ix < s1.Length; ix++)
			{
				data[ix] = (byte)s1[ix];
			}
		}
		public Hexstring(char s1) 
		{ 
			data = new byte[1];
			data[0] = (byte)s1;
		}

        /// <summary>
        /// Create an empty Hexstring of a given length
        /// </summary>
        /// <remarks> This is not intuitive...I'd expect the hex to be filled with numbers, but it's quite convenient...
        /// Note: the isLength is semi-redunant, but is necessary to differentiate this method from conversion of ints, etc
        /// </remarks>
        /// <param name="number"></param>
        /// <param name="isLength"></param>
        public Hexstring(int number, bool isLength )
        {
            // With isLength true the result is number zero bytes: (3, true) gives 00 00 00. With
            // false the number is stored as a 4-byte big-endian value tagged Number: (3, false)
            // gives 00 00 00 03.
            if (isLength)
            {
                data = new byte[number];
            }
            else
            {
                data = new Hexstring(number).data;
                DataType = HexDataType.Number;
            }

       }

        /// <summary>
        /// Create a hex string with 'initHex' repeated 'numRepeated' times
        /// </summary>
        /// <param name="initHex"></param>
        /// <param name="numRepeat"></param>
        public Hexstring(Hexstring initHex, int numRepeat)
        {
            // Concatenates numRepeat copies of initHex, so ("AB", 3) gives AB AB AB; zero or a
            // negative count gives an empty value.
            Hexstring hs = Empty ;
            for (int index = 0; index < numRepeat; index++)
            {
                hs += new Hexstring(initHex);
            }
            data = new byte[hs.Length];
            for (int ix = 0; ix < hs.Length; ix++)
            {
                data[ix] = hs.Binary[ix];
            }
            DataType = HexDataType.Data;
        }
        public Hexstring(int s1)
        {
            data = new byte[4];
            for (int ix = data.Length - 1; ix >= 0; ix--)
            {
                // Big-endian: index 0 takes bits 24 to 31 and index 3 takes bits 0 to 7, so
                // 0x01020304 gives 01 02 03 04 and -1 gives FF FF FF FF.
                data[ix] = (byte)(s1 >> (24 - ix * 8));
            }
            DataType = HexDataType.Number;
        }
        /// <summary>
        /// Same big-endian layout as the int constructor, over 4 bytes.
        /// </summary>
        public Hexstring(uint s1)
        {
            data = new byte[4];
            for (int ix = data.Length - 1; ix >= 0; ix--)
            {
                data[ix] = (byte)(s1 >> (24 - ix * 8));
            }
            DataType = HexDataType.Number;
        }
        /// <summary>
        /// 8 bytes, big-endian: index 0 gets bits 56 to 63.
        /// </summary>
        public Hexstring(ulong s1)
        {
            data = new byte[8];
            for (int ix = data.Length - 1; ix >= 0; ix--)
            {
                data[ix] = (byte)(s1 >> (56 - ix * 8));
            }
            DataType = HexDataType.Number;
        }
        /// <summary>
        /// Same 8-byte big-endian layout as the ulong constructor; negative values fill the leading
        /// bytes with FF.
        /// </summary>
        public Hexstring(long s1)
        {
            data = new byte[8];
            for (int ix = data.Length - 1; ix >= 0; ix--)
            {
                data[ix] = (byte)(s1 >> (56 - ix * 8));
            }
            DataType = HexDataType.Number;
        }
        /// <summary>
        /// 2 bytes, big-endian: index 0 gets the high byte.
        /// </summary>
        public Hexstring(short s1)
        {
            data = new byte[2];
            for (int ix = data.Length - 1; ix >= 0; ix--)
            {
                data[ix] = (byte)(s1 >> (8 - ix * 8));
            }
            DataType = HexDataType.Number;
        }
        public Hexstring(ushort s1)
        {
            data = new byte[2];
            for (int ix = data.Length - 1; ix >= 0; ix--)
            {
                data[ix] = (byte)(s1 >> (8 - ix * 8));
            }
            DataType = HexDataType.Number;
        }
        /// <summary>
        /// A single byte; unlike the numeric constructors the tag stays Data.
        /// </summary>
        public Hexstring(byte b)
        {
            data = new byte[1];
            data[0] = b;
        }
        /// <summary>
        /// Lowercases the input and splits it on 'x' and spaces, so "0x12 0xAB" yields "0", "12",
        /// "0", "ab". Pieces shorter than two characters are dropped, which removes each prefix "0"
        /// but also a one-digit value such as "0x5". Each kept piece goes through the string
        /// constructor and is appended, giving 12 AB here.
        /// </summary>
        [DebuggerStepThrough]
        public static Hexstring FromCFormat(string cFormat)
        {
            Hexstring hs = Empty;
            cFormat = cFormat.ToLower();
            string[] temp = cFormat.Split(new char[] { 'x', ' ' });
            foreach (string octet in temp)
            {
                if (octet.Length >= 2)
                {
                    hs += new Hexstring(octet);
                }
            }
            return hs;
        }

        /// <summary>
        /// Returns a new instance on every call, so a caller may change the result without
        /// affecting other users of Empty.
        /// </summary>
        public static Hexstring Empty
        {
            [DebuggerStepThrough]
            get { return new Hexstring(""); }
        }

        public string Data
        {
            // Pack removes whitespace first. An odd digit count gets a leading '0', so "ABC"
            // becomes "0ABC" and then 0A BC. Non-hex input throws Exception. Otherwise the byte
            // array is replaced and the tag is left as it was.
            set
            {
                string stemp = value;
                if (IsHex(stemp))
                {
                    stemp = Pack(stemp);
                    if (stemp.Length % 2 != 0)
                    {
                        stemp = '0' + stemp;
                    }
                    data = new byte[stemp.Length / 2];
                    for (int ix = 0, jx = 0; ix < stemp.Length; ix += 2, jx++)
                    {
                        string strTemp;
                        if (stemp.Length < ix + 2)
                        {
                            strTemp = stemp.Substring(ix, 1);
                        }
                        else
                        {
                            strTemp = stemp.Substring(ix, 2);
                        }
                        data[jx] = ToByte(strTemp);
                    }
                }
                else
                {
                    throw new Exception("Hexstring.Data: (set) '" + value + "' contains invalid hex characters.");
                }
            }
            [DebuggerStepThrough]
            get 
			{
				string s1 = "";
                if (data == null)
                {
                    data = new byte[0];
                    return s1;
                }
                for (int ix = 0; ix < data.Length; ix++)
				{
					s1 = s1 + ToHex(data[ix]) + " ";
				}
                if (s1.Length == 1)
                {
                    return s1;
                }
                else
                {
                    return s1.TrimEnd();
                }
			}
		}
        /// <summary>
        /// Parses as hex with a leading '0' added to an odd digit count, and falls back to text
        /// bytes when the input is not hex.
        /// </summary>
        [DebuggerStepThrough]
        public static Hexstring FromString(string strVal)
        {
            return FromString(strVal, false, false);
        }


        /// <summary>
        /// isText forces character bytes. Otherwise padRight decides where an odd hex digit count
        /// gets its '0': "ABC" becomes AB C0 with padRight and 0A BC without. Non-hex input is
        /// stored as character bytes tagged String instead of throwing.
        /// </summary>
        [DebuggerStepThrough]
        public static Hexstring FromString(string strVal, bool isText, bool padRight)
        {
            Hexstring retHs = Hexstring.Empty;
            if (isText)
            {
                retHs.DataType = HexDataType.String;
                byte[] newData = new byte[strVal.Length] ;
                for (int ix = 0; ix < strVal.Length; ix++)
                {
                    newData[ix] = (byte)strVal[ix];
                }
                retHs.data = newData;
            }
            else
            {
                string stemp = strVal;
                if (IsHex(stemp))
                {
                    stemp = Pack(stemp);
                    if (stemp.Length % 2 != 0)
                    {
                        stemp = padRight ? stemp + '0' : ('0' + stemp);
                    }
                    byte[] newData = new byte[stemp.Length / 2];
                    for (int ix = 0, jx = 0; ix < stemp.Length; ix += 2, jx++)
                    {
                        string strTemp;
                        if (stemp.Length < ix + 2)
                        {
                            strTemp = stemp.Substring(ix, 1);
                        }
                        else
                        {
                            strTemp = stemp.Substring(ix, 2);
                        }
                        newData[jx] = ToByte(strTemp);
                    }
                    retHs.data = newData;
                }
                else
                {
                    // no exception...if we fail, fallback to creating a hex string of the string....
                    retHs.DataType = HexDataType.String;
                    byte[] newData = new byte[strVal.Length];
                    for (int ix = 0; ix < strVal.Length; ix++)
                    {
                        newData[ix] = (byte)strVal[ix];
                    }
                    retHs.data = newData;
                }
            }
            return retHs;
        }
        /// <summary>
        /// Builds length zero bytes by repeating 00; a length of zero or less gives an empty value.
        /// </summary>
        [DebuggerStepThrough]
        public static Hexstring NewHex(int length)
        {
            Hexstring retHex = new Hexstring(new Hexstring("00"), length);
            return retHex;
        }
       [DebuggerStepThrough]
        public static Hexstring NewHex(Hexstring initByte, int repeatLen)
        {
            Hexstring retHex = new Hexstring(initByte, repeatLen);
            return retHex;
        }

        /// <summary>
        /// Removes only space, newline, carriage return and tab.
        /// </summary>
        private static string Pack(string hex)
		{
			string s1 = "";
			for (int ix = 0; ix < hex.Length; ix++)
			{
				if (!IsWhiteSpace(hex[ix]))
				s1 = s1 + hex[ix];
			}
			return s1;
		}
        /// <summary>
        /// Needs at least two characters and reads only the first two. Letters A to F match in
        /// either case through ToUpper, and any other character is treated as a digit offset from
        /// '0', so "3c" gives 0x30 + 12 = 0x3C. The callers shown run IsHex and Pack before this.
        /// </summary>
        private static byte ToByte(string hex)
		{
			byte b1 = 0;
			string s1 = hex.ToUpper();
			char c1 = s1[0];
			switch (c1)
			{
				case 'F':
				b1 = 0xF0 ;
					break;
				case 'E':
				b1 = 0xE0 ;
					break;
				case 'D':
				b1 = 0xD0 ;
					break;
				case 'C':
				b1 = 0xC0 ;
					break;
				case 'B':
				b1 = 0xB0 ;
					break;
				case 'A':
				b1 = 0xA0 ;
					break;
				default:
				b1 = (byte) (Convert.ToInt32(hex[0] - '0') * 16) ;
					break;
			}
			switch (s1[1])
			{
				case 'F':
				b1 = (byte)(b1 + 15);
					break;
				case 'E':
				b1 = (byte)(b1 + 14);
					break;
				case 'D':
				b1 = (byte)(b1 + 13);
					break;
				case 'C':
				b1 = (byte)(b1 + 12);
					break;
				case 'B':
				b1 = (byte)(b1 + 11);
					break;
				case 'A':
				b1 = (byte)(b1 + 10);
					break;
				default:
				b1 = (byte)(b1 + (byte)Convert.ToInt32(hex[1] - '0'));
					break;
			}
			return b1;
		}
        /// <summary>
        /// Always returns two uppercase digits, keeping a leading zero: 5 gives "05" and 0xAB gives
        /// "AB".
        /// </summary>
        private static string ToHex(byte b)
		{
			string s1 = "";
			switch (b / 16)
			{
				case 15:	
					s1 = "F";
					break;
				case 14:	
					s1 = "E";
					break;
				case 13:	
					s1 = "D";
					break;
				case 12:	
					s1 = "C";
					break;
				case 11:	
					s1 = "B";
					break;
				case 10:	
					s1 = "A";
					break;
				default:	
					byte b2 = (byte)(b / 16);
					s1= b2.ToString();
					break;
			}
			switch (b % 16)
			{
				case 15:	
					s1 = s1 + "F";
					break;
				case 14:	
					s1 = s1 + "E";
					break;
				case 13:	
					s1 = s1 + "D";
					break;
				case 12:	
					s1 = s1 + "C";
					break;
				case 11:	
					s1 = s1 + "B";
					break;
				case 10:	
					s1 = s1 + "A";
					break;
				default:	
					s1 = s1 + ((byte)(b % 16)).ToString();
					break;
			}
			return s1;
		}
        /// <summary>
        /// Maps each byte to the character with the same code and does not produce hex, so 48 49
        /// gives "HI". A (string) cast goes through the implicit operator and gives Data instead.
        /// </summary>
        [DebuggerStepThrough]
		override public string ToString()
		{
			string s1 = "";
			foreach (byte b1 in data)
			{
				s1 += (char)b1;
			}
			return s1;
		}
        /// <summary>
        /// For example CStyle applied to 0A FF gives "0x0AFF".
        /// </summary>
        [DebuggerStepThrough]
        public string ToPackedStringWithPrefix(HexPrefixType prefixType)
        {
            string result = Hexstring.HexPrefix(prefixType) + this.Packed;
            return result;
        }
        /// <summary>
        /// Any value outside the listed cases gives an empty prefix.
        /// </summary>
        public static string HexPrefix(HexPrefixType prefixType)
        {
            switch (prefixType)
            {
                case HexPrefixType.None:
                    return "";
                case HexPrefixType.Dollar:
                    return "$";
                case HexPrefixType.Pound:
                    return "#";
                case HexPrefixType.Amp:
                    return "&";
                case HexPrefixType.CStyle:
                    return "0x";
                case HexPrefixType.UpperX:
                    return "X";
                case HexPrefixType.LowerX:
                    return "x";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Appends a newline after every bytesPerLine bytes, keeping the space before it. With 01
        /// 02 03 and 2 per line the text is "01 02 \n03 " before trimming and "01 02 \n03" after.
        /// Zero or a negative count returns Data unchanged.
        /// </summary>
        [DebuggerStepThrough]
        public string ToDataString(int bytesPerLine)
        {
            if (bytesPerLine <= 0)
            {
                return this.Data;
            }
            string s1 = "";
            for (int ix = 0; ix < data.Length; ix++)
            {
                s1 = s1 + ToHex(data[ix]) + " ";
                if (((ix + 1) % bytesPerLine) == 0)
                {
                    s1 = s1 + '\n';
                }
            }
            if (s1.Length == 1)
            {
                return s1;
            }
            else
            {
                return s1.TrimEnd();
            }
        }
        /// <summary>
        /// The cast uses the implicit string operator, so this is Data with its spaces removed: 0A
        /// FF gives "0AFF".
        /// </summary>
        public string Packed
		{
            [DebuggerStepThrough]
            get{return Pack((string)this);}
		}
        /// <summary>
        /// Reads the first eight bytes or fewer as a big-endian value, so 01 02 gives 258. Bytes
        /// past the eighth are ignored, an empty value gives 0, and eight bytes with the top bit
        /// set give a negative result.
        /// </summary>
        [DebuggerStepThrough]
		public long ToNumber()
		{
			long i1 = 0;
			int i2 = 0;
			if (data.Length >= 8)
            {
                i2 = 8;
            }
			else
            {
                i2 = data.Length;
            }

			for (int ix = 0; ix < i2; ix++)
			{
				i1 <<= 8;
				i1 += data[ix];
			}
			return i1;
		}
        /// <summary>
        /// Same big-endian read as ToNumber, but over the first four bytes or fewer.
        /// </summary>
        [DebuggerStepThrough]
		public Int32 ToInt32()
		{
			Int32 i1 = 0;
			int i2 = 0;
			if (data.Length >= 4) 
            {
                i2 = 4;
            }
			else
            {
                i2 = data.Length;
            }

			for (int ix = 0; ix < i2; ix++)
			{
				i1 <<= 8;
				i1 += data[ix];
			}
			return i1;
		}
        /// <summary>
        /// Unsigned version of ToInt32, over the first four bytes or fewer.
        /// </summary>
        [DebuggerStepThrough]
        public UInt32 ToUInt32()
        {
            UInt32 i1 = 0;
            int i2 = 0;
            if (data.Length >= 4)
            {
                i2 = 4;
            }
            else
            {
                i2 = data.Length;
            }

            for (int ix = 0; ix < i2; ix++)
            {
                i1 <<= 8;
                i1 += data[ix];
            }
            return i1;
        }
        /// <summary>
        /// Does the same as ToNumber: the first eight bytes or fewer, big-endian.
        /// </summary>
        [DebuggerStepThrough]
		public long ToLong()
		{
			long i1 = 0;
			int i2 = 0;
			if (data.Length >= 8)
            {
                i2 = 8;
            }
			else
            {
                i2 = data.Length;
            }

			for (int ix = 0; ix < i2; ix++)
			{
				i1 <<= 8;
				i1 += data[ix];
			}
			return i1;
		}
        /// <summary>
        /// Unsigned read of the first eight bytes or fewer, so FF repeated eight times gives
        /// ulong.MaxValue instead of -1.
        /// </summary>
        [DebuggerStepThrough]
		public ulong ToULong()
		{
			ulong i1 = 0;
			int i2 = 0;
			if (data.Length >= 8)
            {
                i2 = 8;
            }
			else
            {
                i2 = data.Length;
            }

			for (int ix = 0; ix < i2; ix++)
			{
				i1 <<= 8;
				i1 += data[ix];
			}
			return i1;
		}
        /// <summary>
        /// Big-endian read of the first two bytes or fewer.
        /// </summary>
        [DebuggerStepThrough]
		public Int16 ToInt16()
		{
			Int16 i1 = 0;
			int i2 = 0;
			if (data.Length >= 2)
            {
                i2 = 2;
            }
			else
            {
                i2 = data.Length;
            }

			for (int ix = 0; ix < i2; ix++)
			{
				i1 <<= 8;
				i1 += data[ix];
			}
			return i1;
		}
        /// <summary>
        /// Unsigned read of the first two bytes or fewer.
        /// </summary>
        [DebuggerStepThrough]
		public UInt16 ToUInt16()
		{
			UInt16 i1 = 0;
			int i2 = 0;
			if (data.Length >=2)
            {
                i2 = 2;
            }
			else
            {
                i2 = data.Length;
            }

			for (int ix = 0; ix < i2; ix++)
			{
				i1 <<= 8;
				i1 += data[ix];
			}
			return i1;
		}
        /// <summary>
        /// True when any byte is nonzero; an empty value gives false.
        /// </summary>
        [DebuggerStepThrough]
		public bool ToBool()
		{
			bool b = false;
			foreach (byte b1 in data)
			{
				if (b1 != 0)
				{
					b = true;
				}
			}
			return b;
		}
        /// <summary>
        /// First byte, or 0 for an empty value; the remaining bytes are ignored.
        /// </summary>
        [DebuggerStepThrough]
		public byte ToByte()
		{
			byte b = 0;
			if (data.Length >= 1)
            {
                b = data[0];
            }
			else
            {
                b = 0;
            }

			return b;
		}
        /// <summary>
        /// Copies the smaller of nBytes and Length, starting at index 0, each byte becoming one
        /// char. dest must be at least that long. The return value is the number copied.
        /// </summary>
        [DebuggerStepThrough]
        public uint ToByteArray(ref char[] dest, uint nBytes)
        {
            uint icnt;
            int iSize = (int)Math.Min(nBytes, this.Length);
            for (icnt = 0; icnt < iSize; icnt++)
            {
                dest[icnt] = (char)data[icnt];
            }            
            return icnt;
        }
        /// <summary>
        /// Only the ASCII digits '0' to '9' count.
        /// </summary>
        public static bool IsDigit(char c)
		{
			if ((c  >= '0') && (c  <= '9'))
				return true;
			else
				return false;
		}
        /// <summary>
        /// Only these four characters count; Pack and IsHex(string) rely on the same set.
        /// </summary>
        public static bool IsWhiteSpace(char c)
		{
			if ((c == ' ') ||
				(c == '\n') ||
				(c == '\r') ||
				(c == '\t'))
				return true;
			else
				return false;
		}
        public static bool IsHexAlpha(char c)
		{
			if (((c >= 'A') && (c <= 'F')) ||
				((c >= 'a') && (c <= 'f')))
				return true;
			else
				return false;
		}
        /// <summary>
        /// Whitespace counts as hex here, so anything this accepts still has to go through Pack
        /// before the bytes are read.
        /// </summary>
        public static bool IsHex(char c)
		{
			if (IsDigit(c) || IsWhiteSpace(c) || IsHexAlpha(c))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
        /// <summary>
        /// True when every non-whitespace character is a hex digit; an empty or all-whitespace
        /// string also gives true.
        /// </summary>
        public static bool IsHex(string s)
		{
			bool b = true;
			int i = 0;
			for (int ix = 0; ix < s.Length; ix++)
			{
				if (!IsWhiteSpace(s[ix]))
				{
					if (IsHex(s[ix]))
					{
						i++;
					}
					else
					{
						b = false;
						break;
					}
				}
			}
			return b;
		}
		/// <summary>
		/// Accepts digits, whitespace and any number of '.' characters, with no sign; an empty
		/// string gives true.
		/// </summary>
		public static bool IsNumeric(string s)
		{
			bool b = true;

			for (int ix = 0; ix < s.Length; ix++)
			{
				if (!IsWhiteSpace(s[ix]) && !IsDigit(s[ix]) && (s[ix] != '.'))
				{
					b = false;
					break;
				}
			}
			return b;		
		}

        /// <summary>
        /// Uses ReferenceEquals so the operators can test for null without calling the overloaded
        /// ==, which would call back into itself.
        /// </summary>
        private static bool IsNull(object obj)
        {
            bool retVal = false;

             retVal = object.ReferenceEquals(obj, null);
            return retVal;
        }

		/// <summary>
		/// Two nulls are equal and one null is unequal. Otherwise the Data strings are compared, so
		/// the tag does not matter, but length does: new Hexstring(1), which is 00 00 00 01, is not
		/// equal to (Hexstring)"01".
		/// </summary>
		public static bool operator == (Hexstring h1, Hexstring h2)
		{
			bool retVal = false;
            bool isNull1 = IsNull(h1);
            bool isNull2 = IsNull(h2);
            if ((!isNull1) && (!isNull2))
            {
			    if (h1.Data == h2.Data)
			    {
				    retVal = true;
			    }
            }
            else
            {
               retVal = (isNull1 == isNull2) ? true : false ;
            }
			return retVal;
		}
		/// <summary>
		/// Exact negation of ==, including the null cases.
		/// </summary>
		public static bool operator != (Hexstring h1, Hexstring h2)
		{
			bool retVal = false;
            bool isNull1 = IsNull(h1);
            bool isNull2 = IsNull(h2);
            if ((!isNull1) && (!isNull2))
            {
			    if (h1.Data != h2.Data)
			    {
				    retVal = true;
			    }
            }
            else
            {
               retVal = (isNull1 == isNull2) ? false : true ;
            }


			return retVal;
		}
		/// <summary>
		/// The longer value is always greater, so 00 01 &gt; FF. Equal lengths are compared byte by
		/// byte as unsigned values from the first byte. Equal values, or a null on either side,
		/// give false.
		/// </summary>
		public static bool operator > (Hexstring h1, Hexstring h2)
		{
			bool retVal = false;
            bool isNull1 = IsNull(h1);
            bool isNull2 = IsNull(h2);
            if ((!isNull1) && (!isNull2))
            {
			    if (h1.Length < h2.Length)
			    {
				    retVal = false;
			    }
			    else if (h1.Length > h2.Length)
			    {
				    retVal = true;
			    }
			    else if (h1.Length == h2.Length)
			    {
				    for (int ix = 0; ix < h1.Length; ix++)
				    {
					    if (h1.data[ix] != h2.data[ix])
					    {
						    retVal = (h1.data[ix] > h2.data[ix]) ? true : false;
						    break;
					    }
				    }
			    }
            }
			return retVal;
		}
		/// <summary>
		/// Mirror of &gt;: shorter is less, then the first differing byte decides, and null gives
		/// false.
		/// </summary>
		public static bool operator < (Hexstring h1, Hexstring h2)
		{
			bool retVal = false;
            bool isNull1 = IsNull(h1);
            bool isNull2 = IsNull(h2);
            if ((!isNull1) && (!isNull2))
            {
			    if (h1.Length > h2.Length)
			    {
				    retVal = false;
			    }
			    else if (h1.Length < h2.Length)
			    {
				    retVal = true;
			    }
			    else if (h1.Length == h2.Length)
			    {
				    for (int ix = 0; ix < h1.Length; ix++)
				    {
					    if (h1.data[ix] != h2.data[ix])
					    {
						    retVal = (h1.data[ix] < h2.data[ix]) ? true : false;
						    break;
					    }
				    }
			    }
			}
            return retVal;
		}
		/// <summary>
		/// Unlike ==, a null on either side gives false even when both are null.
		/// </summary>
		public static bool operator >= (Hexstring h1, Hexstring h2)
		{
			bool retVal = false;
            bool isNull1 = IsNull(h1);
            bool isNull2 = IsNull(h2);
            if ((!isNull1) && (!isNull2))
            {
			    retVal = (h1.Data == h2.Data) ? true : false ;
			    if (!retVal)
			    {
				    retVal = (h1 > h2) ? true : false;
			    }
			}
			return retVal;
		}
		/// <summary>
		/// Null handling matches &gt;=.
		/// </summary>
		public static bool operator <= (Hexstring h1, Hexstring h2)
		{
			bool retVal = false;
            bool isNull1 = IsNull(h1);
            bool isNull2 = IsNull(h2);
            if ((!isNull1) && (!isNull2))
            {
			    retVal = (h1.Data == h2.Data) ? true : false ;
			    if (!retVal)
			    {
				    retVal = (h1 < h2) ? true : false ;
			    }
			}
			return retVal;
		}
		/// <summary>
		/// Appends h2's bytes after h1's into a new instance. A null side counts as empty, so null
		/// + null gives an empty value, not null.
		/// </summary>
		public static Hexstring operator + (Hexstring h1, Hexstring h2)
		{
			int h1Len = 0;
			int h2Len = 0;
            bool isNull1 = IsNull(h1);
            bool isNull2 = IsNull(h2);
            if (!isNull1)
            {
                h1Len = h1.Length;
            }
            if (!isNull2)
            {
                h2Len = h2.Length;
            }
			byte[] sum = new byte[h1Len + h2Len];
			int ix;
			for (ix = 0; ix < h1Len; ix++)
			{
				sum[ix] = h1.data[ix];
			}
			for (; ix < (h1Len + h2Len); ix++)
			{
				sum[ix] = h2.data[ix - h1Len];
			}
			// The string conversion supplies an empty instance tagged Data whose array is then
			// replaced.
			Hexstring h = (Hexstring)"";
			h.data = sum ;
			return h;
		}

        /// <summary>
        /// Increment h
        /// </summary>
        /// <remarks>
        /// The method assumes the implied bit size of the length of the hex string,
        /// and wraps at 0xFFFF...
        /// </remarks>
        /// <param name="h"></param>
        /// <returns></returns>
        public static Hexstring operator ++(Hexstring h)
        {
            int h1Len = 0;
            bool isNull = IsNull(h);
            if (isNull)
            {
                return h;
            }
            h1Len = h.Length;
            long ltmp1 = h.ToLong();
            ltmp1++;
            Hexstring h2 = new Hexstring(ltmp1);
            // Index of the last byte of h2, which the Hexstring(long) constructor always makes
            // eight bytes long.
            int h2ix = IN_INT_SIZE - 1;
            int hix = h1Len - 1;
            for (int ix = 0; ix < h1Len; ix++)
            {
                // Goes through the indexer setter and CopyHex, so each step writes one byte at the
                // matching position from the right.
                h[hix - ix] = h2[h2ix - ix];
            }
            return h;
        }

		/// <summary>
		/// Works byte by byte through BitwiseOperation.
		/// </summary>
		public static Hexstring operator & (Hexstring h1, Hexstring h2)
		{
            return BitwiseOperation(h1, h2, BitwiseOperator.AND);
		}
        public static Hexstring operator |(Hexstring h1, Hexstring h2)
        {
            return BitwiseOperation(h1, h2, BitwiseOperator.OR);
        }
        public static Hexstring operator ^(Hexstring h1, Hexstring h2)
        {
            return BitwiseOperation(h1, h2, BitwiseOperator.XOR);
        }

        /// <summary>
        /// Selects which operation BitwiseOperation applies to each byte pair.
        /// </summary>
        private enum BitwiseOperator
        {
            AND,
            OR,
            XOR,
        }

        /// <summary>
        /// Aligns both operands at their first byte and treats missing trailing bytes of the
        /// shorter one as 00. AB CD &amp; FF gives AB 00, and AB CD | FF gives FF CD. A null
        /// operand counts as empty.
        /// </summary>
        private static Hexstring BitwiseOperation(Hexstring h1, Hexstring h2, BitwiseOperator op)
        {
            int h1Len = IsNull(h1) ? 0 : h1.Length;
            int h2Len = IsNull(h2) ? 0 : h2.Length;
            int maxLen = Math.Max(h1Len, h2Len);
            byte[] retBytes = new byte[maxLen];
            for (int ix = 0; ix < maxLen; ix++)
            {
                byte b1 = ix < h1Len ? h1.Substring(ix, 1).ToByte() : (byte)0x00;
                byte b2 = ix < h2Len ? h2.Substring(ix, 1).ToByte() : (byte)0x00;
                switch (op)
                {
                    case BitwiseOperator.AND:
                        retBytes[ix] = (byte)(b1 & b2);
                        break;
                    case BitwiseOperator.OR:
                        retBytes[ix] = (byte)(b1 | b2);
                        break;
                    case BitwiseOperator.XOR:
                        retBytes[ix] = (byte)(b1 ^ b2);
                        break;
                }
            }
            Hexstring hs = new Hexstring(retBytes);
            return hs;
        }

		/// <summary>
		/// The != used here is the overloaded one, which handles null through IsNull; a null value
		/// converts to "".
		/// </summary>
		public static implicit operator string (Hexstring h)
		{
            if (h != null)
            {
                return h.Data;
            }
            else { return ""; }
		}
		/// <summary>
		/// Uses the hex-or-text rule of the string constructor, so "0A" gives one byte and "hi"
		/// gives 68 69.
		/// </summary>
		public static implicit operator Hexstring (string s)
		{
			return new Hexstring(s);
		}
		/// <summary>
		/// Always eight bytes, tagged Number.
		/// </summary>
		public static implicit operator Hexstring (long i)
		{
			return new Hexstring(i);
		}
		public static implicit operator Hexstring (ulong i)
		{
			return new Hexstring(i);
		}
		/// <summary>
		/// Always four bytes, so a literal 1 assigned to a Hexstring becomes 00 00 00 01.
		/// </summary>
		public static implicit operator Hexstring (int i)
		{
			return new Hexstring(i);
		}
		public static implicit operator Hexstring (uint i)
		{
			return new Hexstring(i);
		}
		public static implicit operator Hexstring (short i)
		{
			return new Hexstring(i);
		}
		public static implicit operator Hexstring (ushort i)
		{
			return new Hexstring(i);
		}
		/// <summary>
		/// One byte, tagged Data.
		/// </summary>
		public static implicit operator Hexstring (byte b)
		{
			return new Hexstring(b);
		}
		/// <summary>
		/// One byte, 01 or 00, tagged Data rather than Bool.
		/// </summary>
		public static implicit operator Hexstring (bool b)
		{
			if (b)
			{
				return new Hexstring("01");
			}
			else
			{
				return new Hexstring("00");
			}
		}
        /// <summary>
        /// Explicit conversion; each char keeps only its low byte.
        /// </summary>
        public static explicit operator Hexstring(char[] c)
        {
            return new Hexstring(c);
        }
        /// <summary>
        /// Explicit conversion; the array is copied.
        /// </summary>
        public static explicit operator Hexstring(byte[] b)
        {
            return new Hexstring(b);
        }

        /// <summary>
        /// Stops at the end of the data: on 01 02 03, Substring(1, 5) gives 02 03. A negative
        /// length gives an empty value. The result has its own new array.
        /// </summary>
        public Hexstring Substring(int index, int length)
        {
            int safeLen = Math.Max(length, 0);
            if (index + length > data.Length)
            {
                safeLen = (data.Length - index);
                safeLen = safeLen < 0 ? 0 : safeLen;
            }
			byte[] b = new byte[safeLen];
			int jx = 0;
			for (int ix = index; ix < (index + safeLen); ix++)
			{
				b[jx] = data[ix];
				jx++;
			}
			Hexstring res = new Hexstring() ;
			res.data = b ;
			return res;
		}
        /// <summary>
        /// A negative index is treated as 0, and an index at or past the end gives an empty value.
        /// </summary>
        public Hexstring Substring(int index)
        {
            int idx = Math.Max(index, 0);
            int safeLen = Math.Max(data.Length - idx, 0);
            byte[] b = new byte[safeLen];
            int jx = 0;
            for (int ix = idx; ix < data.Length; ix++)
            {
                b[jx] = data[ix];
                jx++;
            }
            Hexstring res = new Hexstring();
            res.data = b;
            return res;
        }
        /// <summary>
        /// First length bytes, clamped to the available count; zero or a negative length gives an
        /// empty value.
        /// </summary>
        public Hexstring Left(int length)
        {
            int safeLen = Math.Max(length, 0);
            if (safeLen > data.Length)
            {
                safeLen = data.Length;
            }
			byte[] b = new byte[safeLen];
			int jx = 0;
			for (int ix = 0; ix < safeLen; ix++)
			{
				b[jx] = data[ix];
				jx++;
			}

			return new Hexstring(b) ;
		}
        /// <summary>
        /// Last length bytes, clamped: on 01 02 03, Right(2) gives 02 03.
        /// </summary>
        public Hexstring Right(int length)
        {
            int safeLen = Math.Max(length, 0);
            int lengthVal = safeLen;
			if (lengthVal > data.Length)
            {
                lengthVal = data.Length;
            }
			byte[] b = new byte[lengthVal];
			int jx = data.Length - 1;
			for (int ix = lengthVal - 1; ix >= 0; ix--)
			{
				b[ix] = data[jx];
				jx--;
			}
			return new Hexstring(b) ;
       }
        /// <summary>
        /// Puts cnt copies of the whole pad value, which may be several bytes, before a copy of
        /// this; this itself is not changed. "01".LPad("00", 2) gives 00 00 01.
        /// </summary>
        public Hexstring LPad(Hexstring pad, uint cnt)
		{
			Hexstring hs = new Hexstring();
			for (uint ix = 0; ix < cnt; ix++)
			{
				hs += pad ;
			}
			hs += this;
			return hs ;
		}
        /// <summary>
        /// The pad text goes through the string constructor, so "00" is one zero byte but non-hex
        /// text pads with its character bytes.
        /// </summary>
        public Hexstring LPad(string pad, uint cnt)
        {
            return LPad(new Hexstring(pad), cnt) ;
        }
        /// <summary>
        /// Works like LPad with the copies placed after the content.
        /// </summary>
        public Hexstring RPad(Hexstring pad, uint cnt)
        {
            Hexstring hs = new Hexstring(this);
            for (uint ix = 0; ix < cnt; ix++)
            {
                hs += pad;
            }
            return hs;
        }
        public Hexstring RPad(string pad, uint cnt)
        {
            return RPad(new Hexstring(pad), cnt);
        }
        /// <summary>
        /// Same rule as ==; a non-Hexstring argument, including null, gives false.
        /// </summary>
        public override bool Equals(object op1)
        {
            bool b = false;
            if ((op1 is Hexstring) && (this.Data == ((Hexstring)op1).Data))
            {
                b = true;
            }
            return b;
        }
        /// <summary>
        /// Hashes the same Data string that Equals compares, so equal values hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Data.GetHashCode();
        }

		/// <summary>
		/// Create a test Hexstring.
		/// </summary>
        /// <param name="size">The Size.</param>
        /// <param name="evenBits">If true, create a '0xAA' sequence, else create '0x55'</param>
        /// <returns>Hexstring.Empty if error, otherwise, a hex string of a certain size.</returns>
        /// <list type="BULLET"><item><description>If size == 100 and evenBits == true, the return is a hexstring of: 0xAA0xAA0xAA....<list type="BULLET"><item><description>(100 0xAA's).</description></item></list></description></item><item><description>If size == 100 and evenBits == false, the return is a hexstring of: 0x55<list type="BULLET"><item><description>0x55 0x55 0x55... (100 0x55's).</description></item></list></description></item></list>
        /// <example>How to call: 
        /// Hexstring hs = GetTestBuffer(100,true)	//  hexstring of 100 hex's, each one is 0xAA.
        /// </example>
		public static Hexstring GetTestBuffer(int size, bool evenBits)
		{
			Hexstring hs = new Hexstring(evenBits ? "AA" : "55");
			Hexstring acc = Hexstring.Empty;
			for (int i = 0; i < size; i++)
			{
				acc += hs;
			}
			return acc;
		}
		/// <summary>
		/// Adds one hex digit at each end of the packed digits and parses the result again: 12 34
		/// with '0' and 'F' becomes "01234F", which is 01 23 4F. A non-hex character makes the
		/// whole string be stored as text bytes.
		/// </summary>
		public Hexstring ShiftNibbleAlignAdd(char startNibble, char endNibble)
		{
			string tmpStr = startNibble + this.Packed + endNibble;
			Hexstring h = new Hexstring(tmpStr);
			return h;
		}

		public Hexstring ShiftNibbleAlignTrim()
		{
			return Hexstring.Empty;
		}
        /// <summary>
        /// Reverses, strips from the front and reverses back, so 12 00 00 stripped of 00 gives 12.
        /// </summary>
        public Hexstring StripEndBytes(Hexstring stripByte)
        {
            Hexstring h = new Hexstring(data);
            h = h.Reverse();
            h = h.StripStartBytes(stripByte);
            h = h.Reverse();
            return h;
        }
        /// <summary>
        /// Each single byte is compared with ==, so only a one-byte stripByte can ever match. If
        /// every byte matches, start reaches Length and the result is empty. this is not changed.
        /// </summary>
        public Hexstring StripStartBytes(Hexstring stripByte)
        {
            if (this.IsEmpty())
            {
                return Hexstring.Empty;
            }
            Hexstring hs = new Hexstring(data);
            int start = 0;
			Hexstring sub = this.Substring(start, 1);
            while (sub == stripByte)
            {
                start++;
                if (start >= Length)
                {
                    break;
                }
                sub = this.Substring(start, 1);
            }
            hs = Substring(start);
            return hs;
        }
        /// <summary>
        /// True when there are no bytes, whatever the tag.
        /// </summary>
        public bool IsEmpty()
		{
			return (data.Length == 0);
		}
        /// <summary>
        /// Overwrites every byte in place and returns this, so calls can be chained.
        /// </summary>
        public Hexstring SetMemory(byte byteValue)
		{
			for (int ix = 0; ix < data.Length; ix++)
			{
				data[ix] = byteValue ;
			}
			return this;
		}
        /// <summary>
        /// Replaces the content with size new bytes. Binary returns the internal array, so
        /// NextBytes fills this instance directly. A new Random is created on every call.
        /// </summary>
        public Hexstring SetRandom(int size)
		{
            SetLength(size);
			System.Random r = new System.Random();
			r.NextBytes(Binary);
			return this;
		}
        public static Hexstring Random(int size)
        {
            Hexstring r = new Hexstring();
            r.SetRandom(size);
            return r;
        }

        /// <summary>
        /// Copy the given hex value into this one, starting at the startIndex, overwriting what is there...
        /// </summary>
        /// <param name="hex"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
		public Hexstring CopyHex(Hexstring hex, int startIndex)
		{
            if (startIndex > this.Length)
            {
                return this;
            }
            Hexstring hsRet = new Hexstring();
			int indexAfter = startIndex + hex.Length;
            int endLeftLen = this.Length - hex.Length - startIndex;
            endLeftLen = Math.Max(0, endLeftLen);
			hsRet = Substring(0, startIndex) + hex + Substring(indexAfter, endLeftLen);
			data = hsRet.Binary;
			return this;
		}
        /// <summary>
        /// Discards the current bytes and leaves length zero bytes.
        /// </summary>
        public void SetLength(int length)
        {
            data = new byte[length];
        }

		/// <summary>
		/// Builds a new value with the bytes in reverse order; the bits inside each byte stay as
		/// they are.
		/// </summary>
		public Hexstring Reverse()
		{
			Hexstring ret = new Hexstring();
			for (int ix = this.Length - 1; ix >= 0; ix--)
			{
				ret += this[ix] ;
			}
			return ret ;
		}

        /// <summary>
        /// In place: each byte's high and low halves swap, so 0x12 becomes 0x21.
        /// </summary>
        public Hexstring SwapByteNibbles()
        {
            for (int ix = 0; ix < data.Length; ix++)
            {
                byte bCur = data[ix];
                data[ix] = (byte)( ((bCur & 0x0F) << 4) | ((bCur & 0xF0) >> 4) );
            }

            return this;
        }

        /// <summary>
        /// In place: the bit order inside each byte is reversed and the byte order is kept, so 01
        /// 02 becomes 80 40.
        /// </summary>
        public Hexstring SwapByteEndian()
        {
            for (int ix = 0; ix < data.Length; ix++)
            {
                data[ix] = this[ix].ReverseBits().ToByte();
            }

            return this;
        }

        /// <summary>
        /// Reverses the bit order
        /// </summary>
        /// <returns>Hexstring : the reversed bit pattern</returns>
        public Hexstring ReverseBits()
        {
            Hexstring hsTmp = new Hexstring(this);
            hsTmp.SetMemory(0x00);

            int ix = this.BitLength - 1;
            for (int jx = ix; jx >= 0; jx--)
            {
                if (IsBitHigh(jx))
                {
                    hsTmp.SetBitHigh(ix - jx);
                }
            }

            return hsTmp;

        }
        /// <summary>
        /// Bit 0 is the most significant bit of the first byte, so bit 9 is mask 0x40 in byte 1. A
        /// bit past the end of the data is ignored.
        /// </summary>
        public void SetBitHigh(int bitNumber)
        {
            int whichByte = bitNumber / 8;
            if (whichByte > this.Length)
            {
                return;
            }
			int whichBit = 7 - (bitNumber % 8);
			byte mask = (byte)(1 << whichBit );
            if (whichByte < data.Length)
            {
                data[whichByte] = (byte) (data[whichByte] | mask);
            }
		}
        /// <summary>
        /// Uses the same numbering as SetBitHigh and clears the bit in place; a bit past the end is
        /// ignored.
        /// </summary>
        public void SetBitLow(int bitNumber)
        {
            int whichByte = bitNumber / 8;
            if (whichByte > this.Length)
            {
                return;
            }
            int whichBit = 7 - (bitNumber % 8);
            byte mask = (byte)(1 << whichBit);
            if (whichByte < data.Length)
            {
                data[whichByte] = (byte)(data[whichByte] & ~mask);
            }
        }

        /// <summary>
        /// Same numbering as SetBitHigh; a bit past the end reads as false.
        /// </summary>
        public bool IsBitHigh(int bitNumber)
        {
			int whichByte = bitNumber / 8;
            if (whichByte > this.Length)
            {
                return false;
            }
			Hexstring hs = this.Substring(whichByte, 1);
			if (hs.IsEmpty())
			{
				return false;
			}
			byte hsByte = hs.ToByte();
			int whichBit = 7 - (bitNumber % 8);
			byte mask = (byte)(1 << whichBit );
			bool retVal = ((mask & hsByte ) == mask) ? true : false;
			return retVal;
		}


        /// <summary>
        /// Takes the big-endian value from ToLong, masks it and shifts the field down to bit 0. 12
        /// 34 with mask 0x0F00 gives 0x0200 &gt;&gt; 8 = 2.
        /// </summary>
        public long MaskBits(long bitMask)
        {
            long maskReturn;
            maskReturn = this.ToLong() & bitMask;
            int shiftNum = ShiftNumBits(bitMask);
            maskReturn >>= shiftNum;
            return maskReturn;
        }
        /// <summary>
        /// Clears the masked bits and puts bitValues there after shifting them to the mask's lowest
        /// set bit. 12 34 with 0xA and mask 0x0F00 gives 1A 34. bitValues is not limited by the
        /// mask, so wider values also set bits outside it. The result is a new value with the same
        /// length as this.
        /// </summary>
        public Hexstring SetBits(long bitValues, long bitMask)
        {
            long hsNum = this.ToLong();
            long notMask = ~bitMask;
            long result = hsNum & notMask;
            int shiftAmount = ShiftNumBits(bitMask);
            long bitShiftedMask = bitValues << shiftAmount; 
            result |= bitShiftedMask;
            Hexstring retVal = new Hexstring(result);
            // ToLong only read the first eight bytes, so any bytes after them are carried over
            // unchanged.
            retVal += this.Substring(8);
            // Keeps the last Length bytes, which right-aligns short values: for a 2-byte value
            // these are the low two bytes of the 8-byte result.
            retVal = retVal.Substring(retVal.Length - this.Length, this.Length);
            return retVal;
        }
        /// <summary>
        /// Counts the trailing zero bits of bitMask: 0x0F00 gives 8, and 0 gives 64.
        /// </summary>
        public int ShiftNumBits(long bitMask)
        {
            int count = 0;
            for (int ix = 64; ix > 0; ix--)
            {
                if ((bitMask & 0x0001) != 0)
                {
                    break;
                }
                else
                {
                    count++;
                }
                bitMask >>= 1; ;
            }
            return count;
        }

        /// <summary>
        /// Eight bytes, the length that the Hexstring(long) constructor always produces and that ++
        /// reads from.
        /// </summary>
        private const int IN_INT_SIZE = sizeof(UInt64);


        public Hexstring Pad(int numBytes, Hexstring padByte)
        {
            return Pad(this, numBytes, padByte);
        }
        /// <summary>
        /// Truncates to numBytes, or pads on the right with copies of padByte's first byte only: 01
        /// 02 padded to 4 with FF gives 01 02 FF FF. Zero or a negative numBytes gives an empty
        /// value.
        /// </summary>
        public static Hexstring Pad(Hexstring srcHex, int numBytes, Hexstring padByte)
        {
            Hexstring retHex = new Hexstring();
            if (srcHex.Length >= numBytes)
            {
                retHex = srcHex.Substring(0, numBytes);
            }
            else
            {
                int padSize = numBytes - srcHex.Length;
                bool isLength = true;
                Hexstring padHex = new Hexstring(padSize, isLength);
                padHex.SetMemory(padByte.ToByte());
                retHex = srcHex + padHex;
                retHex = retHex.Substring(0, numBytes);
            }
            return retHex;
        }

        /// <summary>
        /// Compares the slice at each position with ==. Near the end the slice is cut short, so a
        /// non-empty search value cannot match there. An empty search value matches at startIndex.
        /// Returns -1 when nothing matches.
        /// </summary>
        public int IndexOf(Hexstring searchHex, int startIndex)
        {
            for (int ix = startIndex; ix < this.Length; ix++)
            {
                Hexstring hs = this.Substring(ix, searchHex.Length);
                if (hs == searchHex)
                {
                    return ix;
                }
            }
            return -1;
        }

        /// <summary>
        /// The char becomes two big-endian bytes with leading zero bytes removed, so 'A' (0x0041)
        /// searches for 41, and a char above 0xFF searches for two bytes.
        /// </summary>
        public int IndexOf(char searchChar, int startIndex)
        {
            Hexstring hsIndexChar = (Hexstring)((ushort)searchChar);
            hsIndexChar = hsIndexChar.StripStartBytes((Hexstring)"00");
            return IndexOf(hsIndexChar, startIndex);
        }

        public int IndexOf(byte searchByte, int startIndex)
        {
            Hexstring hsIndexChar = (Hexstring)searchByte;
            return IndexOf(hsIndexChar, startIndex);
        }

        /// <summary>
        /// Returns the bytes between delimiter matches. 01 00 02 00 00 03 split on 00 gives 01, 02,
        /// an empty value and 03, because two adjacent delimiters produce an empty segment.
        /// </summary>
        public List<Hexstring> Split(Hexstring delimiter)
        {
            List<Hexstring> hs = new List<Hexstring>();
            int start = 0;
            int next = IndexOf(delimiter, start);

            while (next != -1)
            {
                hs.Add(this.Substring(start, next - start));
                // Max keeps start moving even for an empty delimiter, which IndexOf matches at
                // start itself.
                start = next + Math.Max(delimiter.Length, 1);
                next = IndexOf(delimiter, start);
            }
            // The bytes after the last delimiter, or all of them when there is none, are the
            // last segment; a delimiter at the very end adds no empty one.
            if (start < data.Length)
            {
                hs.Add(this.Substring(start));
            }

            return hs;
        }

        /// <summary>
        /// Reads the bytes as characters and parses them again, so the bytes 41 42 ("AB") become
        /// the single byte AB. Non-hex characters come back as the same bytes, tagged String.
        /// </summary>
        public Hexstring AsciiHex2Hex()
        {
            string strAscii = this.ToString();
            return new Hexstring(strAscii);
        }

	    ///<Summary>
	    ///Repeat the Hexstring
	    ///</Summary>
	    public Hexstring Repeat(int nTimes)
	    {
		    Hexstring sHex = Hexstring.Empty;
		    for(int i=0;i<nTimes;i++){
			    sHex += this;
		    }
		    return sHex;
	    }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            // we are perserving the 'native' form of the XML....
            // no need to override
            return null;
        }

        /// <summary>
        /// The element text goes through the string constructor, so non-hex text is stored as
        /// character bytes. Those bytes then pass through Data, which replaces the array and keeps
        /// the current tag; the tag is not read from XML.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            Hexstring hsTmp = new Hexstring(reader.ReadString());
            Data = hsTmp.Data;
            // Consumes the closing tag left after ReadString, so the reader ends past this
            // element.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes the spaced hex form, such as "0A FF"; the tag is not written.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(Data);
        }
        #endregion

        /// <summary>
        /// Among the conversions shown, none produces Bool; only this setter can assign it.
        /// </summary>
        public HexDataType DataType
        {
            [DebuggerStepThrough]get { return dataType; }
            set { dataType = value; }
        }

        /// <summary>
        /// Returns the internal array itself, so writing into it changes this instance. A null
        /// array is first replaced by an empty one.
        /// </summary>
        public byte[] Binary
		{
            [DebuggerStepThrough]
            get 
			{
                if (data == null)
                {
                    data = new byte[0];
                }
                return data ;
			}
		}

        /// <summary>
        /// Number of bytes; a null array is replaced by an empty one and reads as 0.
        /// </summary>
        public int Length
		{
			[DebuggerStepThrough]
			get 
			{
                if (data == null)
                {
                    data = new byte[0];
                    return 0;
                }
                return data.Length ;
			}
		}
        /// <summary>
        /// Length times 8, which sets the range of bit numbers used by ReverseBits and the bit
        /// methods.
        /// </summary>
        public int BitLength
        {
            [DebuggerStepThrough]
            get
            {
                if (data == null)
                {
                    data = new byte[0];
                    return 0;
                }
                return data.Length * 8;
            }
        }

        /// <summary>
        /// Get returns a one-byte copy, or an empty value past the end. Set calls CopyHex, which
        /// writes every byte of value starting at index and can make the data longer, as in h[1] =
        /// "AA BB".
        /// </summary>
        public Hexstring this[int index]
        {
            [DebuggerStepThrough]
            get { return new Hexstring(this.Substring(index, 1)); }
            set { CopyHex(value, index); }
        }

        /// <summary>
        /// Decodes with ASCII, so bytes above 0x7F read as '?', unlike ToString, which keeps each
        /// byte's code. The setter replaces the data, and characters outside ASCII are stored as
        /// '?'.
        /// </summary>
        [XmlIgnore]
        public string EncodedASCII
        {
            [DebuggerStepThrough]
            get
            {
                string retVal = System.Text.Encoding.ASCII.GetString(Binary);
                return retVal;
            }
            set { data = System.Text.Encoding.ASCII.GetBytes(value); }
        }


        /// <summary>
        /// Formats by tag: new Hexstring(258) is tagged Number and gives "258", a String value
        /// gives its characters, Bool gives "True" or "False", and Data gives spaced hex.
        /// </summary>
        [XmlIgnore]
        public string ValueString
        {
            [DebuggerStepThrough]
            get
            {
                string retVal = string.Empty;
                switch (DataType)
                {
                    case HexDataType.Bool:
                        retVal = ToBool().ToString();
                        break;
                    case HexDataType.Number:
                        retVal = ToNumber().ToString();
                        break;
                    case HexDataType.String:
                        retVal = ToString();
                        break;
                    case HexDataType.Data:
                    default:
                        retVal = Data;
                        break;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Builds the same result as GetTestBuffer; a size of zero or less gives an empty value.
        /// </summary>
        public static Hexstring TestBuffer(int size, bool evenBits)
        {
            Hexstring hsPattern = (Hexstring)(evenBits ? "AA" : "55");
            Hexstring hsRet = Hexstring.Empty;
            for (int ix = 0; ix < size; ix++)
            {
                hsRet += hsPattern;
            }

            return hsRet;
        }

    }

    /// <summary>
    /// Tag stored in DataType; ValueString is the only shown reader.
    /// </summary>
    public enum HexDataType
    {
        Data = 0,
        String,
        Bool,
        Number,
    }

    /// <summary>
    /// Prefix choices that HexPrefix turns into text, used by ToPackedStringWithPrefix.
    /// </summary>
    public enum HexPrefixType
    {
        None = 0,
        Dollar,
        Pound,
        Amp,        // &
        CStyle,     // 0x
        UpperX,
        LowerX,
    }
}
