using System;
using GALRANIA.Common;

namespace CB_SharePoint.SharePoint
{
    /// <summary>
    /// A document library identified by Name and Id (the list's ID). The default instance has both
    /// empty, which StartRelease treats as unselected.
    /// </summary>
    public class Library
    {
        internal readonly string Id;
        internal readonly string Name;

        internal Library() : this("", "")
        { }

        internal Library(string name, string id)
        {
            this.Name = name;
            this.Id = id;
        }

        /// <summary>
        /// Has its own version number, independent of the settings version. An unknown version
        /// throws, and SharePointSettings then falls back to defaults.
        /// </summary>
        public Library(Deserializer reader)
        {
            var version = reader.ReadInt32();
            if (version == 0)
            {
                this.Name = reader.ReadString();
                this.Id = reader.ReadString();
            }
            else
                throw new Exception("Deserialization: Unexpected version.");
        }

        internal void Serialize(Serializer writer)
        {
            writer.Write(0);
            writer.Write(this.Name);
            writer.Write(this.Id);
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
