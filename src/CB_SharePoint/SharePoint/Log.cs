using System;
using System.Globalization;
using System.IO;

namespace CB_SharePoint.SharePoint
{
    /// <summary>
    /// Appends one time-stamped line per call to a text file in the given folder.
    /// </summary>
    class Log
    {
        private readonly string m_Path;

        internal Log(string folder)
        {
            GALRANIA.Common.Utilities.CreateDirectory(folder);
            this.m_Path = Path.Combine(folder, "Upload.log");
        }

        internal void Write(string title, string message)
        {
            lock (this)
            {
                File.AppendAllText(this.m_Path, string.Format("{0} {1}: {2}{3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), title, message, Environment.NewLine));
            }
        }
    }
}
