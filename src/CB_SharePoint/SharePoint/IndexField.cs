namespace CB_SharePoint.SharePoint
{
    /// <summary>
    /// A library column of a content type. Id is its internal name, the key of the index field
    /// mapping; Name is the display name shown in the setup dialog.
    /// </summary>
    public class IndexField
    {
        internal readonly string Id;
        internal readonly string Name;
        internal readonly string Type;

        internal IndexField(string id, string name, string type)
        {
            this.Id = id;
            this.Name = name;
            this.Type = type;
        }

        /// <summary>Date columns take the index value read with the DateFormat setting.</summary>
        internal bool IsDate
        {
            get { return this.Type == "DateTime"; }
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
