/*
 * Writes diagnostic log entries, each into its own text file named after a millisecond timestamp
 * inside the given folder. Both public writers open the file through WriteHeader, which creates
 * the folder, retries on a clash and writes a header; they then add their body and dispose the
 * writer. WriteXml breaks the XML into one element per line, and WriteException walks the chain of
 * inner exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;

namespace CB_SharePoint
{
    class LogException
    {
        // WriteXml Log
        internal static void WriteXml(string logFolder, XmlDocument document)
        {
            using (StreamWriter writer = WriteHeader(logFolder))
            {
                // Example: "<a><b/></a>" becomes the lines "<a>", "<b/>" and "</a>"; CRLF is
                // normalized first, so splitting on LF leaves no stray CR.
                var lines = document.InnerXml.Replace("\r\n", "\n").Replace("><", ">\n<").Split('\n');
                foreach (var line in lines)
                    writer.WriteLine(line);
                writer.WriteLine("=====================================================");
            }
        }

        // WriteException Log
        internal static void WriteException(string logFolder, Exception exc)
        {
            using (StreamWriter writer = WriteHeader(logFolder))
            {
                LogException.WriteExceptionInformation(writer, exc, 0);
            }
        }

        // Common to WriteXml Log & WriteException Log
        private static StreamWriter WriteHeader(string logFolder)
        {
            var timeStamp = DateTime.Now;
            GALRANIA.Common.Utilities.CreateDirectory(logFolder);

            string invariantTimeStamp;
            StreamWriter writer;
            // Another thread or machine may hold the file: tries up to 10 times, a moment apart and
            // under a new timestamp, and so a new file name, before the error is let through.
            for (int attempt = 1; ; ++attempt)
            {
                try
                {
                    // The invariant culture and dash separators keep the file name valid and
                    // independent of regional settings.
                    invariantTimeStamp = timeStamp.ToString("yyyy-MM-dd HH-mm-ss-fff", System.Globalization.CultureInfo.InvariantCulture);
                    string logPath = Path.Combine(logFolder, invariantTimeStamp + ".txt");
                    // AppendText appends if a file with this name already exists, and creates it
                    // otherwise.
                    writer = File.AppendText(logPath);
                }
                catch (Exception) when (attempt < 10)
                {   // Other Thread or Other Machine may write to Log at the same time
                    System.Threading.Thread.Sleep(1);
                    timeStamp = DateTime.Now;
                    continue;
                }
                break;
            }
            AssemblyName assemblyName = Assembly.GetAssembly(typeof(LogException)).GetName();
            // Header: a dashed separator, a fixed "1", the assembly name and version, and the same
            // timestamp used for the file name.
            writer.WriteLine("-----------------------------------------------------");
            writer.WriteLine("1");
            writer.WriteLine("{0} {1}", assemblyName.Name, assemblyName.Version);
            writer.WriteLine(invariantTimeStamp);
            // The caller owns the writer and must dispose it; both callers do so with using.
            return writer;
        }

        private static void WriteExceptionInformation(StreamWriter writer, Exception exc, int innerLevel)
        {
            if (exc == null)
                writer.WriteLine("=====================================================");
            else
            {
                writer.WriteLine("========== Exception Information, level({0}) ==========", innerLevel);
                writer.WriteLine("Message:   \t{0}", exc.Message);
                writer.WriteLine("Type:      \t{0}", exc.GetType());
                writer.WriteLine("Source:    \t{0}", exc.Source);
                writer.WriteLine("TargetSite:\t{0}", exc.TargetSite);
                writer.WriteLine("StackTrace:\t{0}", exc.StackTrace);
                // Recurses one level deeper. Example: an exception with one inner exception writes
                // level(0), then level(1), then the closing "=====" line once the null end of the
                // chain is reached.
                LogException.WriteExceptionInformation(writer, exc.InnerException, ++innerLevel);
            }
        }

    }
}
