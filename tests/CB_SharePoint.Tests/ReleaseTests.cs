using System;
using System.Drawing;
using System.IO;
using GALRANIA.Common;
using Kofax.Eclipse.Base;
using Xunit;

namespace CB_SharePoint.Tests
{
    public class ReleaseTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture site;

        public ReleaseTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Gives an empty string while no log exists yet, so callers can take its length as a
        /// starting offset and then read only the text their own release appended.
        /// </summary>
        private static string UploadLog()
        {
            var path = Path.Combine(Utilities.GetSpecialName(Utilities.SpecialName.ExportLogDirectory, ExportConnector.StringId), "Upload.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void ReleaseStoresEachDocumentInItsFolderWithValuesContentTypeAndDemoStamp()
        {
            // Default settings name documents <BatchName>"/"<DocNumberWithZero[8]>, so the second
            // document of B1 lands at /Docs/B1/00000002.png. Its Date 20261202, read with the
            // default format YYYYMMDD, is stored as 2026-12-02T00:00:00Z, and Title, mapped to an
            // empty index name, is absent from the stored fields.
            var batch = this.site.Batch("B1", 1, new[] { "Number=N-1", "Date=20261201" }, new[] { "Number=N-2", "Date=20261202" });
            SiteFixture.Release(this.site.Settings(), batch);

            Assert.Equal(new[] { "ContentType=Invoice", "InvoiceNumber=N-2", "InvoiceDate=2026-12-02T00:00:00Z" },
                         File.ReadAllLines(this.site.Stored("/Docs/B1/00000002.png.fields.txt")));
            // The fixture's pages are plain white, so a gray corner pixel must come from the
            // release, while the point at (10, 18) is expected to stay white.
            using (var image = new Bitmap(this.site.Stored("/Docs/B1/00000001.png")))
            {
                Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), image.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(10, 18).ToArgb());
            }
        }

        [Fact]
        public void DemoModeRefusesMoreThan10DocumentsOr100Pages()
        {
            var settings = this.site.Settings();
            var document = new[] { "Number=N", "Date=20260101" };
            // Ten one-page documents, and one document of 100 pages, sit exactly at the
            // demonstration limits and still release; the later batches exceed them by one.
            SiteFixture.Release(settings, this.site.Batch("Ten", 1, document, document, document, document, document, document, document, document, document, document));
            SiteFixture.Release(settings, this.site.Batch("Hundred", 100, document));
            Assert.True(File.Exists(this.site.Stored("/Docs/Ten/00000010.png")));

            var tooMany = Assert.Throws<Exception>(() => SiteFixture.Release(settings, this.site.Batch("Eleven", 1, document, document, document, document, document, document, document, document, document, document, document)));
            Assert.StartsWith("You are currently running in demonstration mode, only batches containing up to 10 documents or a total of 100 images", tooMany.Message);
            Assert.Throws<Exception>(() => SiteFixture.Release(settings, this.site.Batch("Pages", 101, document)));
            Assert.False(Directory.Exists(this.site.Stored("/Docs/Eleven")));
        }

        [Fact]
        public void StartReleaseRefusesIncompleteSettingsAndAWrongPassword()
        {
            var batch = this.site.Batch("Refused", 1, new[] { "Number=N", "Date=20260101" });
            // Each case changes one setting in a fresh settings file and expects releasing the
            // same batch to fail with a message containing the given text.
            Action<Action<SharePointSettings>, string> refused = (change, message) =>
                Assert.Contains(message, Assert.ThrowsAny<Exception>(() => SiteFixture.Release(this.site.Settings(change), batch)).Message);

            refused(s => s.Library = new SharePoint.Library(), "No library selected");
            refused(s => s.DocumentName = "", "No document name defined");
            refused(s => s.ContentType = new SharePoint.ContentType(), "No contentType selected");
            refused(s => s.FileType = Guid.NewGuid(), "Cannot find file type converter.");
            refused(s => s.Password = "wrong", "401");
            // The batch only holds Number and Date lines, so an index field named Missing cannot
            // be found.
            refused(s => s.IndexFieldMapping["Title"] = "Missing", "Express index field 'Missing'");
            refused(s => s.IndexFieldMapping["Modified"] = "Number", "Invalid 'Index Fields' mapping.");
        }

        [Fact]
        public void EachDocumentCanNameItsContentType()
        {
            var settings = this.site.Settings(s => { s.ContentTypeField = "Type"; s.IndexFieldMapping.Remove("InvoiceDate"); });
            var batch = this.site.Batch("Typed", 1, new[] { "Type=Invoice", "Number=N-1" }, new[] { "Type=Contract", "Number=N-2" });

            // Contract is not a content type of the library, so the second document fails while
            // the first, already uploaded as Invoice, stays stored.
            var error = Assert.Throws<Exception>(() => SiteFixture.Release(settings, batch));
            Assert.Equal("Content type not found: Contract", error.Message);
            Assert.Equal(new[] { "ContentType=Invoice", "InvoiceNumber=N-1" }, File.ReadAllLines(this.site.Stored("/Docs/Typed/00000001.png.fields.txt")));
        }

        [Fact]
        public void DocumentNamesAreEvaluatedOrRefused()
        {
            var name = EvaluateDocumentName.Instance;
            var values = new[] { "A", "B" };
            // The arguments are the format, batch name, a date, document number, page count,
            // another date and the index values. B1 with document 3 padded to eight digits gives
            // B1/00000003; next, IndexValue2 picks B, the quoted backslash comes out as a slash
            // and PageCount is 2.
            Assert.Equal("B1/00000003", name.Evaluate("<BatchName>\"/\"<DocNumberWithZero[8]>", "B1", DateTime.Now, 3, 1, DateTime.Now, values));
            Assert.Equal("B/2-x", name.Evaluate("<IndexValue2>\"\\\"<PageCount>\"-x\"", "B1", DateTime.Now, 3, 2, DateTime.Now, values));
            // Refused: an index past the two values, an unclosed quote, a separator with nothing
            // after it and an unknown tag.
            foreach (var invalid in new[] { "<IndexValue3>", "\"open", "<BatchName>\"/\"", "<Unknown>" })
                Assert.ThrowsAny<Exception>(() => name.Evaluate(invalid, "B1", DateTime.Now, 3, 1, DateTime.Now, values));

            var error = Assert.Throws<Exception>(() => SiteFixture.Release(this.site.Settings(s => s.DocumentName = "<IndexValue3>"), this.site.Batch("Named", 1, new[] { "Number=N", "Date=20260101" })));
            Assert.Equal("Invalid document name.", error.Message);
        }

        [Fact]
        public void AnUploadFailureIsLoggedAndATimeoutIsRetriedOnce()
        {
            var logged = UploadLog().Length;
            Assert.ThrowsAny<Exception>(() => SiteFixture.Release(this.site.Settings(), this.site.Batch("BadDate", 1, new[] { "Number=N", "Date=tomorrow" })));
            Assert.Contains("Upload failed", UploadLog().Substring(logged));

            logged = UploadLog().Length;
            // The site holds the next upload back for SlowUploadDelay, which the test expects to
            // outlast the timeout of 1 set below; the counter is then 0, so the retry is answered
            // without delay.
            this.site.Site.SlowUploads = 1;
            SiteFixture.Release(this.site.Settings(s => s.Timeout = 1), this.site.Batch("Slow", 1, new[] { "Number=N", "Date=20260101" }));
            var log = UploadLog().Substring(logged);
            Assert.Contains("Upload Timeout, reconnect and retry", log);
            Assert.Contains("Retry succeeded", log);
            Assert.True(File.Exists(this.site.Stored("/Docs/Slow/00000001.png")));
        }

        [Fact]
        public void PageLevelAndVersion1CallsAreRefused()
        {
            var connector = new ExportConnector();
            Assert.Throws<Exception>(() => connector.StartDocument(null));
            Assert.Throws<Exception>(() => connector.Release((IPage)null));
            Assert.Throws<Exception>(() => connector.EndDocument(null, null, ReleaseResult.RELRESULT_SUCCEEDED));
            Assert.Equal("Obsolete method is called: Setup() v1.0", Assert.Throws<Exception>(() => connector.Setup(null, (IIndexField[])null, null)).Message);
            Assert.Throws<Exception>(() => connector.StartRelease(null, null, null));
        }
    }
}
