using Kofax.Eclipse.Base;

namespace CB_SharePoint
{
    /// <summary>
    /// Passes a document through; an index value read by position that is null comes back as
    /// string.Empty. A value read by label passes as it is, so a missing label still gives null.
    /// </summary>
    class NoNullFieldDocument : IDocument
    {
        private readonly IDocument m_Document;

        internal NoNullFieldDocument(IDocument document)
        {
            this.m_Document = document;
        }

        public int Number { get { return this.m_Document.Number; } }

        public int PageCount { get { return this.m_Document.PageCount; } }

        public IPage GetPage(int index)
        {
            return this.m_Document.GetPage(index);
        }

        public int IndexDataCount { get { return this.m_Document.IndexDataCount; } }

        public string GetIndexDataValue(int index)
        {
            return this.m_Document.GetIndexDataValue(index) ?? string.Empty;
        }

        public string GetIndexDataValue(string label)
        {
            return this.m_Document.GetIndexDataValue(label);
        }
    }
}
