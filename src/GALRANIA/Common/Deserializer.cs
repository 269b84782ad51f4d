/*
 * Reads values from a stream where each value is framed as an ASCII decimal length, a comma, that
 * many UTF-8 bytes and two trailing bytes. Every typed reader parses one framed string with the
 * invariant culture. Composite readers such as rectangles, colours, fonts and lists call the
 * simpler readers in a fixed sequence, so calls must follow the exact order in which values were
 * written. Lists and connector settings start with a framed element count. ConnectorInfo pairs a
 * display name with a Guid and sorts by that name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Drawing;

namespace GALRANIA.Common
{
	/// <summary>
	/// Sorting ConnectorInfo objects orders them by Name, because CompareTo compares Name with the
	/// other object's ToString using culture-sensitive string comparison.
	/// </summary>
	class ConnectorInfo : IComparable
	{
		readonly internal string Name;
		readonly internal Guid Guid;

		internal ConnectorInfo(string name, Guid guid)
		{
			Name = name;
			Guid = guid;
		}

		public override string ToString()
		{
			return Name;
		}

        public int CompareTo(object obj)
        {
            return ToString().CompareTo(obj.ToString());
        }
    }

    public class Deserializer : IDisposable
	{
		readonly BinaryReader m_Reader;

		internal Deserializer(Stream stream)
		{
			m_Reader = new BinaryReader(stream);
		}

		~Deserializer()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Closing the BinaryReader also closes the stream given to the constructor, so the caller
		/// must not use that stream after disposal.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (m_Reader != null)
			{
				m_Reader.Close();
			}
		}

		/// <summary>
		/// Collects header bytes one at a time until a comma, parses them as the body length, then
		/// reads that many bytes and skips two more. Example: the bytes "5,hello" followed by CRLF
		/// give headIndex 1 and bodyLength 5, return "hello", and leave the reader at the next
		/// value.
		/// </summary>
		internal string ReadString()
		{
			byte[] headByteValue = new byte[20];
			int headIndex = 0;
			while (true)
			{
				m_Reader.Read(headByteValue, headIndex, 1);
				if (',' == headByteValue[headIndex])
				{
					break;
				}

				// The comma must appear within the first 20 bytes, which limits the length prefix
				// to 19 characters; otherwise the header is rejected.
				if (++headIndex == headByteValue.Length)
				{
					throw new InvalidDataException("Deserialization failed");
				}
			}

			int bodyLength = Convert.ToInt32(Encoding.UTF8.GetString(headByteValue, 0, headIndex));
			byte[] bodyByteValue = m_Reader.ReadBytes(bodyLength);
			m_Reader.ReadBytes(2); // CRLF
			return Encoding.UTF8.GetString(bodyByteValue);
		}

		internal bool ReadBoolean()
		{
			return Convert.ToBoolean(ReadString(), CultureInfo.InvariantCulture);
		}

		internal byte ReadByte()
		{
			return Convert.ToByte(ReadString(), CultureInfo.InvariantCulture);
		}

		internal short ReadInt16()
		{
			return Convert.ToInt16(ReadString(), CultureInfo.InvariantCulture);
		}

		internal int ReadInt32()
		{
			return Convert.ToInt32(ReadString(), CultureInfo.InvariantCulture);
		}

		internal float ReadSingle()
		{
			return Convert.ToSingle(ReadString(), CultureInfo.InvariantCulture);
		}

		internal decimal ReadDecimal()
		{
			return Convert.ToDecimal(ReadString(), CultureInfo.InvariantCulture);
		}

		internal DateTime ReadDate()
		{
			return Convert.ToDateTime(ReadString(), CultureInfo.InvariantCulture);
		}

		internal Guid ReadGuid()
		{
			return new Guid(ReadString());
		}

		internal Point ReadPoint()
		{
			return new Point(
				ReadInt32(),
				ReadInt32());
		}

		internal PointF ReadPointF()
		{
			return new PointF(
				ReadSingle(),
				ReadSingle());
		}

		internal Size ReadSize()
		{
			return new Size(
				ReadInt32(),
				ReadInt32());
		}

		internal SizeF ReadSizeF()
		{
			return new SizeF(
				ReadSingle(),
				ReadSingle());
		}

		/// <summary>
		/// Fields come in the order X, Y, width, height, because ReadPoint runs before ReadSize.
		/// </summary>
		internal Rectangle ReadRectangle()
		{
			return new Rectangle(
				ReadPoint(),
				ReadSize());
		}

		internal RectangleF ReadRectangleF()
		{
			return new RectangleF(
				ReadPointF(),
				ReadSizeF());
		}

		/// <summary>
		/// Components arrive as alpha, red, green, blue, matching the parameter order of
		/// Color.FromArgb, which throws if any value is outside 0–255.
		/// </summary>
		internal Color ReadColor()
		{
			return Color.FromArgb(
				ReadInt32(),
				ReadInt32(),
				ReadInt32(),
				ReadInt32());
		}

		/// <summary>
		/// Reads the family name, then the em size, then the style flags as an integer.
		/// </summary>
		internal Font ReadFont()
		{
			return new Font(
				ReadString(),
				ReadSingle(),
				(FontStyle)ReadInt32());
		}

		internal byte[] ReadArrayByte()
		{
			return Convert.FromBase64String(ReadString());
		}

		/// <summary>
		/// The value is always read after the format, even when the format is unknown, so the
		/// stream stays aligned. Format 1 means base-64 of UTF-8 bytes, and any other format yields
		/// an empty string.
		/// </summary>
		internal string ReadPassword()
		{
			int format = ReadInt32();
			string formattedValue = ReadString();
			switch (format)
			{
				default:
					return string.Empty;
				case 1: // base-64
					return Encoding.UTF8.GetString(Convert.FromBase64String(formattedValue));
			}
		}

		internal string ReadBase64()
		{
			return FromBase64(ReadString());
		}

		internal string ReadPath()
		{
			return ExpandPathTag(ReadString());
		}

		/// <summary>
		/// The loop `0 &lt;= --rank` runs exactly rank times: for a count of 3, rank becomes 2, 1
		/// and 0. A zero or negative count gives an empty list.
		/// </summary>
		internal List<Int16> ReadListInt16()
		{
			List<Int16> intList = new List<Int16>();
			int rank = ReadInt32();
			while (0 <= --rank)
			{
				intList.Add(ReadInt16());
			}
			return intList;
		}

		internal List<Int32> ReadListInt32()
		{
			List<Int32> intList = new List<Int32>();
			int rank = ReadInt32();
			while (0 <= --rank)
			{
				intList.Add(ReadInt32());
			}
			return intList;
		}

		internal List<string> ReadListString()
		{
			List<string> list = new List<string>();
			int rank = ReadInt32();
			while (0 <= --rank)
			{
				list.Add(ReadString());
			}
			return list;
		}

		internal string[] ReadArrayString()
		{
			return ReadListString().ToArray();
		}

		internal List<Point> ReadListPoint()
		{
			List<Point> pointList = new List<Point>();
			int rank = ReadInt32();
			while (0 <= --rank)
			{
				pointList.Add(ReadPoint());
			}
			return pointList;
		}

		internal NumberFormatInfo ReadNumberFormat()
		{
			int format = ReadInt32();
			switch (format)
			{
				case 0:
					// Building a new CultureInfo from the current culture's name gives a
					// NumberFormatInfo whose properties can be set. Only format 0 is accepted, and
					// its six values must appear in the order assigned below.
					NumberFormatInfo numberFormat = new CultureInfo(CultureInfo.CurrentCulture.Name).NumberFormat;
					numberFormat.CurrencySymbol = ReadString();
					numberFormat.CurrencyDecimalSeparator = ReadString();
					numberFormat.CurrencyDecimalDigits = ReadInt32();
					numberFormat.CurrencyGroupSeparator = ReadString();
					numberFormat.CurrencyPositivePattern = ReadInt32();
					numberFormat.CurrencyNegativePattern = ReadInt32();
					// C#.NET uses NumberFormat instead of CurrencyFormat on numbers
					numberFormat.NumberDecimalSeparator = numberFormat.CurrencyDecimalSeparator;
					numberFormat.NumberDecimalDigits = numberFormat.CurrencyDecimalDigits;
					numberFormat.NumberGroupSeparator = numberFormat.CurrencyGroupSeparator;
					return numberFormat;
				default:
					throw new Exception("Unexpected NumberFormatInfo format.");
			}
		}

		/// <summary>
		/// Decodes the bytes as UTF-16 (Encoding.Unicode), unlike ReadPassword, which decodes
		/// UTF-8.
		/// </summary>
		static string FromBase64(string base64Value)
		{
			return Encoding.Unicode.GetString(Convert.FromBase64String(base64Value));
		}

		/// <summary>
		/// A leading '%' means the path must start with a special-folder tag, matched
		/// case-insensitively. For example, "%mydocuments%\a.txt" becomes the MyDocuments folder
		/// path followed by "\a.txt". An unmatched tag throws, and empty or untagged paths are
		/// returned unchanged.
		/// </summary>
		internal static string ExpandPathTag(string taggedPath)
		{
			if ((0 < taggedPath.Length) && ('%' == taggedPath[0]))
			{
				foreach (Environment.SpecialFolder specialFolder in Enum.GetValues(typeof(Environment.SpecialFolder)))
				{
					string fixedTag = string.Format("%{0}%", specialFolder);
					if (0 == string.Compare(fixedTag, 0, taggedPath, 0, fixedTag.Length, true))
					{
						return Environment.GetFolderPath(specialFolder) + taggedPath.Substring(fixedTag.Length);
					}
				}
				throw new Exception(string.Format("Unexpected path tag: {0}", taggedPath));
			}
			return taggedPath;
		}

		/// <summary>
		/// Each entry is a Guid as a framed string, then a framed byte count, then that many raw
		/// unframed bytes, then two bytes that are skipped. A repeated Guid makes Dictionary.Add
		/// throw.
		/// </summary>
		internal IDictionary<Guid, byte[]> ReadConnectorSettings()
		{
			IDictionary<Guid, byte[]> connectorSettings = new Dictionary<Guid, byte[]>();
			int rank = ReadInt32();
			while (0 <= --rank)
			{
				Guid guid = ReadGuid();
				connectorSettings.Add(guid, m_Reader.ReadBytes(ReadInt32()));
				m_Reader.ReadBytes(2); // CRLF
			}
			return connectorSettings;
		}
	}
}
