// The host's part, for trials and tests: plays the scanning host around the connector, calling it
// in the host's order. A batch folder's subfolders are its documents: their image files are the
// pages and index.txt holds Label=Value lines.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CB_SharePoint;
using Kofax.Eclipse.Base;

namespace ExpressHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // The connector is created outside the try, so an exception from its constructor is
            // not turned into exit code 1 and its message is not printed by the catch below.
            var connector = new ExportConnector();
            try
            {
                // With no arguments the switch gets "" and falls to the usage text with exit code
                // 2. A known command with too few arguments throws IndexOutOfRangeException, which
                // the catch reports with exit code 1.
                switch (args.Length == 0 ? "" : args[0])
                {
                    case "info":
                        // Argument {3} is Environment.NewLine, so the Id, the Name and the
                        // Description each print on their own line.
                        Console.WriteLine("Id: {0}{3}Name: {1}{3}Description: {2}", connector.Id, connector.Name, connector.Description, Environment.NewLine);
                        // ProductInfos gets an empty dictionary. Each entry it returns prints as
                        // its key followed by its values joined with " | ".
                        foreach (var info in connector.ProductInfos(new Dictionary<string, string[]>()))
                            Console.WriteLine("{0}: {1}", info.Key, string.Join(" | ", info.Value));
                        return 0;
                    case "setup":
                        Program.Setup(connector, args[1], new Batch(args[2]));
                        return 0;
                    case "release":
                        Program.Release(connector, args[1], new Batch(args[2]));
                        Console.WriteLine("Released batch {0}.", Path.GetFileName(Path.GetFullPath(args[2])));
                        return 0;
                    default:
                        // Exit codes: 0 when a command completes, 1 when any exception reaches the
                        // catch, and 2 for a missing or unknown command.
                        Console.Error.WriteLine("Usage: ExpressHost info | setup <settings file> <batch folder> | release <settings file> <batch folder>");
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // Only the exception's message is printed; the stack trace and any inner
                // exceptions are dropped.
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// The same single-converter list is handed to both Setup and StartRelease, so the file
        /// type chosen during setup can be found again at release.
        /// </summary>
        public static readonly IList<IExporter> Exporters = new IExporter[] { new PngConverter() };

        /// <summary>
        /// Settings are deserialized before Setup and serialized after it, so a second run starts
        /// from what the first one saved. The settings file is overwritten, or created if it does
        /// not exist.
        /// </summary>
        public static void Setup(IReleaseScript2 connector, string settingsFile, Batch batch)
        {
            // A missing settings file is replaced by an empty MemoryStream, so the first setup
            // deserializes empty input. The cast to Stream gives both branches of the conditional
            // a common type.
            using (var input = File.Exists(settingsFile) ? (Stream)File.OpenRead(settingsFile) : new MemoryStream())
                connector.DeserializeSettings(input);
            // The job's index fields are the labels collected from the batch's index.txt files, in
            // the order they were first seen.
            connector.Setup(Program.Exporters, new Job(batch.Labels), new Dictionary<string, string>(), new Application());
            using (var output = File.Create(settingsFile))
                connector.SerializeSettings(output);
        }

        /// <summary>
        /// EndBatch and EndRelease are called only once StartRelease has returned its handle. Each
        /// document is released whole in the connector's multipage mode, else page by page.
        /// </summary>
        public static void Release(IReleaseScript2 connector, string settingsFile, Batch batch)
        {
            // Unlike Setup, release needs an existing settings file; otherwise File.OpenRead
            // throws and the program exits with code 1.
            using (var input = File.OpenRead(settingsFile))
                connector.DeserializeSettings(input);
            var handle = connector.StartRelease(Program.Exporters, new Job(batch.Labels).IndexFields, new Dictionary<string, string>(), new Application());
            // The result starts as failed, so an exception anywhere in the try block makes the
            // finally block report failure for the batch and the release.
            var result = ReleaseResult.RELRESULT_FAILED;
            try
            {
                // StartBatch is inside the try, so EndBatch and EndRelease still run when
                // StartBatch itself throws.
                connector.StartBatch(batch);
                for (int index = 0; index < batch.DocumentCount; ++index)
                {
                    var document = batch.GetDocument(index);
                    // The working mode is read again for every document rather than once per
                    // batch.
                    if (connector.WorkingMode == ReleaseMode.RELMODE_MULTIPAGE)
                    {
                        connector.Release(document);
                        continue;
                    }
                    // In page mode, the handle from StartDocument is passed back to EndDocument.
                    // If a page throws, EndDocument is skipped and the finally block ends the
                    // batch as failed.
                    var documentHandle = connector.StartDocument(document);
                    for (int page = 0; page < document.PageCount; ++page)
                        connector.Release(document.GetPage(page));
                    connector.EndDocument(document, documentHandle, ReleaseResult.RELRESULT_SUCCEEDED);
                }
                // This line is reached only after every document has been released without an
                // exception.
                result = ReleaseResult.RELRESULT_SUCCEEDED;
            }
            finally
            {
                // The batch is ended before the release is ended, using the handle that
                // StartRelease returned.
                connector.EndBatch(batch, handle, result);
                connector.EndRelease(handle, result);
            }
        }
    }

    /// <summary>
    /// The batch folder is read completely in the constructor; documents and labels do not change
    /// afterwards.
    /// </summary>
    public class Batch : IBatch
    {
        private readonly List<Document> documents = new List<Document>();

        public Batch(string folder)
        {
            // Only the trailing DirectorySeparatorChar is trimmed, so "/data/b1/" gives the name
            // "b1" instead of the empty string that GetFileName would return for the untrimmed
            // path.
            this.Name = Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar));
            // Ordinal ordering puts "doc10" before "doc2". Document numbers are 1-based in that
            // order, and every document adds its labels to the one shared Labels list.
            foreach (var documentFolder in Directory.GetDirectories(folder).OrderBy(name => name, StringComparer.Ordinal))
                this.documents.Add(new Document(documentFolder, this.documents.Count + 1, this.Labels));
        }

        /// <summary>The labels found in the documents' index files, in the order first seen.</summary>
        public List<string> Labels { get; } = new List<string>();
        public string Name { get; }
        public int DocumentCount { get { return this.documents.Count; } }

        /// <summary>
        /// The index is 0-based; a value outside 0..DocumentCount-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public IDocument GetDocument(int index)
        {
            return this.documents[index];
        }
    }

    public class Document : IDocument
    {
        /// <summary>
        /// Extensions are matched after lower-casing, so ".PNG" and ".Tif" files also count as
        /// pages.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif" };
        /// <summary>
        /// This is the batch-wide label list, shared with the batch and every other document. It is
        /// not only this document's labels.
        /// </summary>
        private readonly List<string> labels;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly string[] pages;

        public Document(string folder, int number, List<string> labels)
        {
            this.Number = number;
            this.labels = labels;
            // Pages are ordered ordinally by full path, so "page10.png" comes before "page2.png".
            this.pages = Directory.GetFiles(folder).Where(file => ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())).OrderBy(file => file, StringComparer.Ordinal).ToArray();
            var indexFile = Path.Combine(folder, "index.txt");
            // A document folder without an index.txt file has no values, so every label reads null
            // for it.
            foreach (var line in File.Exists(indexFile) ? File.ReadAllLines(indexFile) : new string[0])
            {
                // A line with no '=' gives -1 and a line starting with '=' gives 0. Both are
                // skipped, so a label is never empty.
                var separator = line.IndexOf('=');
                if (separator <= 0)
                    continue;
                // Only the label is trimmed: "Name = Bob" stores " Bob" under "Name". If a label
                // appears on more than one line, the last line wins.
                var label = line.Substring(0, separator).Trim();
                this.values[label] = line.Substring(separator + 1);
                // A new label is appended to the shared list, so labels keep the order they were
                // first seen across the ordinally sorted document folders.
                if (!labels.Contains(label))
                    labels.Add(label);
            }
        }

        public int Number { get; }
        public int PageCount { get { return this.pages.Length; } }
        /// <summary>
        /// This counts the batch's labels, not this document's values. The count is final only once
        /// the Batch constructor has loaded every document.
        /// </summary>
        public int IndexDataCount { get { return this.labels.Count; } }

        public IPage GetPage(int index)
        {
            // A new Page is created on every call; an index outside 0..PageCount-1 throws.
            return new Page(this.pages[index]);
        }

        /// <summary>A field of the job that this document has no value for gives null.</summary>
        public string GetIndexDataValue(int index)
        {
            // The position maps to a label of the shared list. For example, with labels [A, B] and
            // a document whose index.txt has only A=1, index 1 gives null.
            return this.GetIndexDataValue(this.labels[index]);
        }

        public string GetIndexDataValue(string label)
        {
            string value;
            // The lookup uses the default string comparer, so labels are case-sensitive.
            return this.values.TryGetValue(label, out value) ? value : null;
        }
    }

    public class Page : IPage
    {
        private readonly string path;

        public Page(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The image is copied into a new Bitmap because an image read with Image.FromStream needs
        /// its stream for its whole lifetime. The copy lets the file be closed here, and the caller
        /// must dispose the returned bitmap.
        /// </summary>
        public Image GetImage()
        {
            using (var stream = File.OpenRead(this.path))
            using (var image = Image.FromStream(stream))
                return new Bitmap(image);
        }
    }

    public class IndexField : IIndexField
    {
        public IndexField(string label)
        {
            this.Label = label;
        }

        public string Label { get; }
    }

    public class Job : IJob
    {
        public Job(IEnumerable<string> labels)
        {
            // The labels are copied into an array when the job is built; labels added to the
            // source list later are not included.
            this.IndexFields = labels.Select(label => (IIndexField)new IndexField(label)).ToArray();
        }

        public IIndexField[] IndexFields { get; }
    }

    /// <summary>The host's licence data: no serial number, no licence level.</summary>
    public class Application : IApplication
    {
        public string SerialNumber { get { return string.Empty; } }
        public string LicenseLevel { get { return string.Empty; } }
    }

    /// <summary>
    /// Writes a document's pages one under another into one PNG (Mono's GDI+ cannot write
    /// multi-page TIFF).
    /// </summary>
    public class PngConverter : IDocumentOutputConverter
    {
        /// <summary>
        /// The setup dialog matches file types by this Id, so a saved file-type choice is found
        /// again only while this Guid stays unchanged.
        /// </summary>
        public Guid Id { get { return new Guid("{2B1F36CB-D295-45c4-85CB-11D743DFDBE4}"); } }
        public string Name { get { return "PNG image"; } }
        public string DefaultExtension { get { return "png"; } }

        public void Convert(IDocument document, string outputPath)
        {
            // All page images are loaded into memory before drawing starts.
            var images = Enumerable.Range(0, document.PageCount).Select(index => document.GetPage(index).GetImage()).ToList();
            try
            {
                // The output is as wide as the widest page and as tall as all pages together.
                // Pages of 800x600 and 1000x400 give 1000x1000. With no pages, DefaultIfEmpty
                // gives a width of 0 and both Math.Max calls raise the size to a 1x1 image.
                using (var output = new Bitmap(Math.Max(1, images.Select(image => image.Width).DefaultIfEmpty().Max()), Math.Max(1, images.Sum(image => image.Height))))
                {
                    using (var graphics = Graphics.FromImage(output))
                    {
                        // Clearing to white fills the area to the right of pages narrower than the
                        // widest one.
                        graphics.Clear(Color.White);
                        int top = 0;
                        foreach (var image in images)
                        {
                            // Each page is drawn at its own size against the left edge, directly
                            // below the previous page.
                            graphics.DrawImage(image, 0, top, image.Width, image.Height);
                            top += image.Height;
                        }
                    }
                    // The PNG is saved after the Graphics object is disposed, so all drawing is
                    // complete.
                    output.Save(outputPath, ImageFormat.Png);
                }
            }
            finally
            {
                // The page images are disposed even when drawing or saving throws.
                images.ForEach(image => image.Dispose());
            }
        }
    }
}
