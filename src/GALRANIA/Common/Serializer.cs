using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace GALRANIA.Common
{
	/// <summary>
	/// Writes values as "&lt;decimal byte length&gt;,&lt;UTF-8 body&gt;\r\n" records, the form
	/// Deserializer reads, converting each with the invariant culture.
	/// </summary>
	public class Serializer : IDisposable
	{
		readonly BinaryWriter m_Writer;

		internal Serializer(Stream stream)
		{
			m_Writer = new BinaryWriter(stream);
		}

		/// <summary>
		/// Closes the writer, and with it the underlying stream, as Deserializer does.
		/// </summary>
		public void Dispose()
		{
			m_Writer.Close();
		}

		internal void Write(string value)
		{
			byte[] body = Encoding.UTF8.GetBytes(value);
			m_Writer.Write(Encoding.UTF8.GetBytes(body.Length.ToString(CultureInfo.InvariantCulture) + ","));
			m_Writer.Write(body);
			m_Writer.Write(new byte[] { 13, 10 }); // CRLF
		}

		internal void Write(int value)
		{
			Write(value.ToString(CultureInfo.InvariantCulture));
		}

		internal void Write(bool value)
		{
			Write(value.ToString(CultureInfo.InvariantCulture));
		}

		internal void Write(Guid value)
		{
			Write(value.ToString());
		}

		/// <summary>
		/// Writes format 1 (base-64 of the UTF-8 bytes), the one format ReadPassword decodes.
		/// </summary>
		internal void WritePassword(string value)
		{
			Write(1);
			Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
		}
	}
}
