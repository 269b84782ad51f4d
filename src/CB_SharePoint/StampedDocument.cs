using System.Drawing;
using Kofax.Eclipse.Base;

namespace CB_SharePoint
{
    /// <summary>
    /// Passes a document through, each page's image with the demo stamp drawn on its top left
    /// corner.
    /// </summary>
    class StampedDocument : IDocument
    {
        private readonly IDocument m_Document;

        internal StampedDocument(IDocument document)
        {
            this.m_Document = document;
        }

        public int Number { get { return this.m_Document.Number; } }

        public int PageCount { get { return this.m_Document.PageCount; } }

        public IPage GetPage(int index)
        {
            return new StampedPage(this.m_Document.GetPage(index));
        }

        public int IndexDataCount { get { return this.m_Document.IndexDataCount; } }

        public string GetIndexDataValue(int index)
        {
            return this.m_Document.GetIndexDataValue(index);
        }

        public string GetIndexDataValue(string label)
        {
            return this.m_Document.GetIndexDataValue(label);
        }

        private class StampedPage : IPage
        {
            private readonly IPage m_Page;

            internal StampedPage(IPage page)
            {
                this.m_Page = page;
            }

            public Image GetImage()
            {
                // Drawn on a full-colour copy, since Graphics cannot draw on indexed images such as
                // bitonal scans.
                Bitmap stamped;
                using (var image = this.m_Page.GetImage())
                    stamped = new Bitmap(image);
                using (var graphics = Graphics.FromImage(stamped))
                using (var stamp = Common.CommonRes.DemoStamp)
                    graphics.DrawImage(stamp, 0, 0, stamp.Width, stamp.Height);
                return stamped;
            }
        }
    }
}
