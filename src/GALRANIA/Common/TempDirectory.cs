using System;
using System.IO;

namespace GALRANIA.Common
{
	/// <summary>
	/// One temporary folder for the files a release converts, from Open to Close.
	/// </summary>
	static class TempDirectory
	{
		static readonly Random m_Random = new Random();
		static string m_Folder;
		static int m_MaxiName;

		internal static void Open(string stringId, int maxiName)
		{
			m_MaxiName = maxiName;
			m_Folder = Path.Combine(Path.GetTempPath(), stringId + "_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(m_Folder);
		}

		/// <summary>
		/// A short name made of a number below the maximum given to Open, not used yet in the
		/// folder; the file is created empty so that no other call gets the same name.
		/// </summary>
		internal static string NewShortFileName(string extension)
		{
			lock (m_Random)
			{
				while (true)
				{
					string path = Path.Combine(m_Folder, m_Random.Next(m_MaxiName).ToString() + extension);
					if (!File.Exists(path))
					{
						File.Create(path).Close();
						return path;
					}
				}
			}
		}

		internal static void Close()
		{
			if ((null != m_Folder) && Directory.Exists(m_Folder))
			{
				Directory.Delete(m_Folder, true);
			}
			m_Folder = null;
		}
	}
}
