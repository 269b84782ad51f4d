using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using DevExpress.LookAndFeel;
using Kofax.Eclipse.Base;

namespace GALRANIA.Common
{
	static class Utilities
	{
		internal enum SpecialName
		{
			ConnectorDataFileName,
			ExportLogDirectory,
		}

		internal static int BatchPageCount(IBatch batch)
		{
			int pageCount = 0;
			for (int index = 0; index < batch.DocumentCount; ++index)
			{
				pageCount += batch.GetDocument(index).PageCount;
			}
			return pageCount;
		}

		/// <summary>
		/// Applies the host's skin name; an empty name keeps the current skin.
		/// </summary>
		internal static void SetThemeName(string themeName)
		{
			if (!string.IsNullOrEmpty(themeName))
			{
				UserLookAndFeel.Default.SetSkinStyle(themeName);
			}
		}

		/// <summary>
		/// Both names lie in the connector's per-machine folder, which is created for the data
		/// file so that it can be saved there.
		/// </summary>
		internal static string GetSpecialName(SpecialName specialName, string stringId)
		{
			string connectorFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GALRANIA"), stringId);
			switch (specialName)
			{
				case SpecialName.ConnectorDataFileName:
					CreateDirectory(connectorFolder);
					return Path.Combine(connectorFolder, stringId + ".xml");
				case SpecialName.ExportLogDirectory:
					return Path.Combine(connectorFolder, "Log");
				default:
					throw new Exception(string.Format("Unexpected special name: {0}", specialName));
			}
		}

		/// <summary>
		/// The host's SDK assembly, the one that defines IReleaseScript, must be version 3.1 or 3.2.
		/// </summary>
		internal static bool IsExpectedKofaxExpressVersion()
		{
			Version version = typeof(IReleaseScript).Assembly.GetName().Version;
			return (3 == version.Major) && ((1 == version.Minor) || (2 == version.Minor));
		}

		internal static string ExpressId(string serialNumber, string licenseLevel)
		{
			if (string.IsNullOrEmpty(serialNumber))
			{
				return string.Empty;
			}
			return string.Format("{0}{1}", serialNumber, licenseLevel).ToUpperInvariant();
		}

		/// <summary>
		/// Keeps the letters and digits, upper case, in groups of five joined by '-'; for example
		/// "ab12c d34ef5" gives "AB12C-D34EF-5".
		/// </summary>
		internal static string Format(string code)
		{
			StringBuilder formatted = new StringBuilder();
			int count = 0;
			foreach (char c in (code ?? string.Empty).ToUpperInvariant())
			{
				if (char.IsLetterOrDigit(c))
				{
					if ((0 < count) && (0 == count % 5))
					{
						formatted.Append('-');
					}
					formatted.Append(c);
					++count;
				}
			}
			return formatted.ToString();
		}

		internal static string GetValue(IList<string> values, int index)
		{
			if ((null == values) || (0 > index) || (index >= values.Count))
			{
				return string.Empty;
			}
			return values[index];
		}

		internal static void CreateDirectory(string folder)
		{
			if (!Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}
		}
	}
}
