/*
 * Holds the connector's configuration and moves it between a binary stream, the setup dialog and
 * the export code. Deserialization accepts format versions 0 to 2 and falls back to a full set of
 * defaults on any read error inside the version switch. Serialization always writes version 2.
 * Setup seeds the dialog with the current values and copies them all back only when the dialog
 * returns OK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GALRANIA.Common;
using CB_SharePoint.Dialog;
using SharePoint = CB_SharePoint.SharePoint;

using Kofax.Eclipse.Base;

namespace CB_SharePoint
{
    class SharePointSettings
    {
        /// <summary>
        /// Stored flag passed to the dialog's ShowDialog and updated from the dialog on OK.
        /// </summary>
        internal bool Connected;
        /// <summary>
        /// Passed to the SharePoint connector; it is 100 when the stored settings are version 0 or
        /// fail to read.
        /// </summary>
        internal int Timeout;
        internal bool Log;
        internal string Url = string.Empty;
        internal string UserName = string.Empty;
        internal string Password = string.Empty;
        internal string Domain = string.Empty;
        internal Guid FileType = Guid.Empty;
        internal SharePoint.Library Library = new SharePoint.Library();
        internal string DocumentName = string.Empty;
        /// <summary>
        /// A default ContentType has an empty name, which StartRelease rejects until one is chosen.
        /// </summary>
        internal SharePoint.ContentType ContentType = new SharePoint.ContentType();
        /// <summary>
        /// When not empty, names the Express index field whose value selects the content type per
        /// document, in place of the fixed ContentType.
        /// </summary>
        internal string ContentTypeField = string.Empty;
        /// <summary>
        /// Maps SharePoint field ids to Express index field labels; an empty label leaves that
        /// field unmapped.
        /// </summary>
        internal Dictionary<string, string> IndexFieldMapping = new Dictionary<string, string>();
        /// <summary>
        /// Passed to every upload; it becomes "YYYYMMDD" after a failed read.
        /// </summary>
        internal string DateFormat = string.Empty;

        private SharePointSettings(string stringId, Stream input)
        {
            using (var reader = new Deserializer(input))
            {
                // Defaults for values that older formats do not store: an empty mapping, Timeout
                // 100 and logging off.
                this.IndexFieldMapping = new Dictionary<string, string>();
                this.Timeout = 100;
                this.Log = false;
                try
                {
                    // Version 0 lacks Timeout and Log, version 1 adds both after Domain, and
                    // version 2 also adds ContentTypeField after ContentType; the field order must
                    // match Serialize exactly.
                    switch (reader.ReadInt32())
                    {
                        case 0:
                            this.Url = reader.ReadString();
                            this.Connected = reader.ReadBoolean();
                            this.UserName = reader.ReadString();
                            this.Password = reader.ReadPassword();
                            this.Domain = reader.ReadString();
                            this.FileType = reader.ReadGuid();
                            this.Library = new SharePoint.Library(reader);
                            this.DocumentName = reader.ReadString();
                            this.ContentType = new SharePoint.ContentType(reader);

                            // Count-prefixed key/value pairs: a count of 0 or less reads none, and
                            // a duplicate key makes Add throw, which sends the whole read to the
                            // defaults below.
                            var indexFieldsLength = reader.ReadInt32();
                            while (--indexFieldsLength >= 0)
                                this.IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());

                            this.DateFormat = reader.ReadString();
                            break;
                        case 1:
                            this.Url = reader.ReadString();
                            this.Connected = reader.ReadBoolean();
                            this.UserName = reader.ReadString();
                            this.Password = reader.ReadPassword();
                            this.Domain = reader.ReadString();
                            this.Timeout = reader.ReadInt32();
                            this.Log = reader.ReadBoolean();
                            this.FileType = reader.ReadGuid();
                            this.Library = new SharePoint.Library(reader);
                            this.DocumentName = reader.ReadString();
                            this.ContentType = new SharePoint.ContentType(reader);

                            var indexFieldsLength2 = reader.ReadInt32();
                            while (--indexFieldsLength2 >= 0)
                                this.IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());

                            this.DateFormat = reader.ReadString();
                            break;
                        case 2:
                            this.Url = reader.ReadString();
                            this.Connected = reader.ReadBoolean();
                            this.UserName = reader.ReadString();
                            this.Password = reader.ReadPassword();
                            this.Domain = reader.ReadString();
                            this.Timeout = reader.ReadInt32();
                            this.Log = reader.ReadBoolean();
                            this.FileType = reader.ReadGuid();
                            this.Library = new SharePoint.Library(reader);
                            this.DocumentName = reader.ReadString();
                            this.ContentType = new SharePoint.ContentType(reader);
                            this.ContentTypeField = reader.ReadString();

                            var indexFieldsLength3 = reader.ReadInt32();
                            while (--indexFieldsLength3 >= 0)
                                this.IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());

                            this.DateFormat = reader.ReadString();
                            break;
                        default:
                            // An unknown version is handled like any other read error, by the
                            // catch below.
                            throw new Exception(stringId + ": Deserialization: Unexpected version.");
                    }
                }
                catch (Exception)
                {
                    // Any failure, including a truncated stream or a bad nested Library or
                    // ContentType, resets every field and discards the values read before the
                    // failure.
                    this.Url = string.Empty;
                    this.Connected = false;
                    this.UserName = string.Empty;
                    this.Password = string.Empty;
                    this.Domain = string.Empty;
                    this.Timeout = 100;
                    this.Log = false;
                    this.FileType = new Guid("{2B1F36CB-D295-45c4-85CB-11D743DFDBE4}");
                    this.Library = new SharePoint.Library();
                    this.DocumentName = "<BatchName>\"/\"<DocNumberWithZero[8]>";
                    this.ContentType = new SharePoint.ContentType();
                    this.ContentTypeField = string.Empty;
                    this.IndexFieldMapping = new Dictionary<string, string>();
                    this.DateFormat = "YYYYMMDD";
                }
            }
        }

        /// <summary>
        /// Read errors inside the version switch give default settings rather than an exception.
        /// </summary>
        internal static SharePointSettings Deserialize(string stringId, Stream input)
        {
            return new SharePointSettings(stringId, input);
        }

        internal void Serialize(string stringId, Stream output)
        {
            using (var writer = new Serializer(output))
            {
                // Version tag 2; each field below must keep the order in which the version 2 case
                // reads it.
                writer.Write(2);
                writer.Write(this.Url);
                writer.Write(this.Connected);
                writer.Write(this.UserName);
                writer.WritePassword(this.Password);
                writer.Write(this.Domain);
                writer.Write(this.Timeout);
                writer.Write(this.Log);
                writer.Write(this.FileType);
                this.Library.Serialize(writer);
                writer.Write(this.DocumentName);
                this.ContentType.Serialize(writer);
                writer.Write(this.ContentTypeField);
                // Writes the count, then each key and value, matching the count-prefixed loop of
                // the reader.
                writer.Write(this.IndexFieldMapping.Count);

                foreach (var kvp in this.IndexFieldMapping)
                {
                    writer.Write(kvp.Key);
                    writer.Write(kvp.Value);
                }
                writer.Write(this.DateFormat);
            }
        }

        internal void Setup(string stringId, IList<IExporter> exporters, IJob job, IDictionary<string, string> releaseData, IApplication licenseData)
        {
            // Creates and saves the activation settings before the dialog opens.
            GALRANIA.Common.ExportConnectorSettings.CreateInstance(stringId, licenseData.SerialNumber, licenseData.LicenseLevel);
            GALRANIA.Common.ExportConnectorSettings.Instance.Save();

            // Log is given to the dialog's constructor while the other values are set as
            // properties; all of them, including Connected, are read back on OK.
            var setup = new SetupDialog(this.Log, exporters, job, releaseData, licenseData)
            {
                Url = this.Url,
                UserName = this.UserName,
                Password = this.Password,
                Domain = this.Domain,
                Timeout = this.Timeout,
                FileType = this.FileType,
                Library = this.Library,
                DocumentName = this.DocumentName,
                ContentType = this.ContentType,
                ContentTypeField = this.ContentTypeField,
                IndexFieldMapping = this.IndexFieldMapping,
                DateFormat = this.DateFormat
            };
            // Any result other than OK keeps every stored value; the dialog is disposed either
            // way.
            if (DialogResult.OK == setup.ShowDialog(this.Connected))
            {
                this.Url = setup.Url;
                this.Connected = setup.Connected;
                this.UserName = setup.UserName;
                this.Password = setup.Password;
                this.Domain = setup.Domain;
                this.Timeout = setup.Timeout;
                this.Log = setup.Log;
                this.FileType = setup.FileType;
                this.Library = setup.Library;
                this.DocumentName = setup.DocumentName;
                this.ContentType = setup.ContentType;
                this.ContentTypeField = setup.ContentTypeField;
                this.IndexFieldMapping = setup.IndexFieldMapping;
                this.DateFormat = setup.DateFormat;
            }
            setup.Dispose();
        }

    }
}
