using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CB_SharePoint;
using CB_SharePoint.SharePoint;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CB_SharePoint.Tests
{
    /// <summary>
    /// The stand-in site on a free loopback port, and the settings and batch folders the tests
    /// release with.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        internal const string User = "scan";
        internal const string Password = "s3cret";
        internal readonly string Url;
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "CB_SharePoint.Tests." + Guid.NewGuid().ToString("N"));
        internal readonly SharePointServer.Site Site;

        public SiteFixture()
        {
            // Port 0 makes the system pick a free port; the probe is stopped so the site can
            // listen there.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            this.Site = new SharePointServer.Site(this.Url, User, Password, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"), Path.Combine(this.Folder, "site"));
            this.Site.Start();
        }

        internal string Stored(string serverRelativePath)
        {
            // /Docs/B1/00000001.png becomes <Folder>/site/Docs/B1/00000001.png, the storage folder
            // handed to the site.
            return Path.Combine(this.Folder, "site" + serverRelativePath);
        }

        /// <summary>Settings for the Invoice content type of the Documents library, as changed by the test.</summary>
        internal string Settings(Action<SharePointSettings> change = null)
        {
            SharePointSettings settings;
            // An empty stream gives the defaults, which the lines below override.
            using (var empty = new MemoryStream())
                settings = SharePointSettings.Deserialize(ExportConnector.StringId, empty);
            settings.Url = this.Url;
            settings.UserName = User;
            settings.Password = Password;
            settings.Library = new Library("Documents", "{6F1C2A3B-4D5E-4F60-8172-93A4B5C6D7E8}");
            settings.ContentType = new ContentType("Invoice", "0x0101002A2B3C4D5E6F708192A3B4C5D6E7F802");
            // Title maps to an empty index field name; the release test expects no Title among the
            // stored fields.
            settings.IndexFieldMapping = new Dictionary<string, string> { { "InvoiceNumber", "Number" }, { "InvoiceDate", "Date" }, { "Title", "" } };
            if (change != null)
                change(settings);
            // Every call writes its own file, so a test's changes never reach another test.
            var path = Path.Combine(this.Folder, Guid.NewGuid().ToString("N") + ".settings");
            using (var output = File.Create(path))
                settings.Serialize(ExportConnector.StringId, output);
            return path;
        }

        /// <summary>A batch folder whose documents each have the pages given and the index lines given.</summary>
        internal string Batch(string name, int pages, params string[][] documents)
        {
            // The random parent keeps same-named batches apart; the last folder keeps the given
            // name, which shows in stored paths such as /Docs/B1.
            var folder = Path.Combine(this.Folder, Guid.NewGuid().ToString("N"), name);
            for (int number = 0; number < documents.Length; ++number)
            {
                // Document folders are 000, 001 and so on, each holding an index.txt of Name=Value
                // lines and pages page000.png upward, all the same white 20 by 20 image.
                var documentFolder = Path.Combine(folder, number.ToString("D3"));
                Directory.CreateDirectory(documentFolder);
                File.WriteAllLines(Path.Combine(documentFolder, "index.txt"), documents[number]);
                using (var page = new Bitmap(20, 20))
                {
                    using (var graphics = Graphics.FromImage(page))
                        graphics.Clear(Color.White);
                    for (int index = 0; index < pages; ++index)
                        page.Save(Path.Combine(documentFolder, string.Format("page{0:D3}.png", index)));
                }
            }
            return folder;
        }

        internal static void Release(string settings, string batch)
        {
            ExpressHost.Program.Release(new ExportConnector(), settings, new ExpressHost.Batch(batch));
        }

        public void Dispose()
        {
            this.Site.Dispose();
            Directory.Delete(this.Folder, true);
        }
    }
}
