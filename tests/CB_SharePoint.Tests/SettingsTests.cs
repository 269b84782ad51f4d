/*
 * Checks how SharePointSettings are read and written. Read builds a stream by hand with Serializer
 * in the field order of an older layout version. The tests check the fields it yields, a
 * byte-exact round trip through the connector, the defaults that malformed streams fall back to,
 * and the product information the connector reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using CB_SharePoint.SharePoint;
using GALRANIA.Common;
using Xunit;

namespace CB_SharePoint.Tests
{
    public class SettingsTests
    {
        private static byte[] Serialized(ExportConnector connector)
        {
            var output = new MemoryStream();
            connector.SerializeSettings(output);
            return output.ToArray();
        }

        /// <summary>
        /// Version 1 adds a timeout and a log flag after the domain; version 0 omits both, so they
        /// read back as 100 and false. Neither layout holds a content-type field, which leaves it
        /// empty.
        /// </summary>
        private static SharePointSettings Read(int version)
        {
            var stream = new MemoryStream();
            using (var writer = new Serializer(stream))
            {
                writer.Write(version);
                writer.Write("http://site/");
                writer.Write(true);
                writer.Write("user");
                writer.WritePassword("pässword");
                writer.Write("domain");
                if (version == 1)
                {
                    writer.Write(30);
                    writer.Write(true);
                }
                writer.Write(Guid.Empty);
                new Library("Documents", "{1}").Serialize(writer);
                writer.Write("<BatchName>");
                new ContentType("Invoice", "0x01").Serialize(writer);
                // The index mapping is a count followed by that many name and index-field pairs,
                // here InvoiceNumber to Number.
                writer.Write(1);
                writer.Write("InvoiceNumber");
                writer.Write("Number");
                writer.Write("DD.MM.YYYY");
            }
            return SharePointSettings.Deserialize(ExportConnector.StringId, new MemoryStream(stream.ToArray()));
        }

        [Fact]
        public void SettingsReadBackAsWritten()
        {
            // ContentTypeField, absent from the version 1 layout, is set before writing, so the
            // byte-for-byte match shows the connector keeps it through DeserializeSettings and
            // SerializeSettings.
            var settings = Read(1);
            settings.ContentTypeField = "Type";
            var written = new MemoryStream();
            settings.Serialize(ExportConnector.StringId, written);
            var connector = new ExportConnector();
            connector.DeserializeSettings(new MemoryStream(written.ToArray()));
            Assert.Equal(written.ToArray(), Serialized(connector));
        }

        [Fact]
        public void OlderVersionsAreReadAndABadStreamGivesTheDefaults()
        {
            var version0 = Read(0);
            Assert.Equal(new object[] { "pässword", 100, false, "Documents", "Invoice", "", "Number", "DD.MM.YYYY" },
                         new object[] { version0.Password, version0.Timeout, version0.Log, version0.Library.Name, version0.ContentType.Name, version0.ContentTypeField, version0.IndexFieldMapping["InvoiceNumber"], version0.DateFormat });
            var version1 = Read(1);
            Assert.Equal(new object[] { 30, true, "<BatchName>" }, new object[] { version1.Timeout, version1.Log, version1.DocumentName });

            // An empty stream and two malformed ones each yield the defaults instead of an
            // exception.
            foreach (var bad in new[] { new byte[0], new byte[] { (byte)'1', (byte)',', (byte)'9', 13, 10 }, new byte[] { (byte)'x', (byte)'y' } })
            {
                var defaults = SharePointSettings.Deserialize(ExportConnector.StringId, new MemoryStream(bad));
                Assert.Equal(new object[] { "", "<BatchName>\"/\"<DocNumberWithZero[8]>", "YYYYMMDD", new Guid("{2B1F36CB-D295-45c4-85CB-11D743DFDBE4}"), 100 },
                             new object[] { defaults.Library.Name, defaults.DocumentName, defaults.DateFormat, defaults.FileType, defaults.Timeout });
            }
        }

        [Fact]
        public void ProductInfoNamesTheConnector()
        {
            var connector = new ExportConnector();
            // The connector's Id is its own assembly's GUID attribute, which also comes second in
            // the CB.Id entry.
            var guid = typeof(ExportConnector).Assembly.GetCustomAttribute<GuidAttribute>().Value;
            Assert.Equal(new Guid(guid), connector.Id);
            var info = connector.ProductInfos(new Dictionary<string, string[]>());
            Assert.Equal(new[] { "0", guid, "SharePoint (Server & Online)", "SharePoint", "3.2.0.0", "Kofax Express,Export Connectors", "Kofax Express,3.2" }, info["CB.Id"]);
            Assert.True(connector.IsSupported(Kofax.Eclipse.Base.ReleaseMode.RELMODE_MULTIPAGE));
            Assert.False(connector.IsSupported(Kofax.Eclipse.Base.ReleaseMode.RELMODE_SINGLEPAGE));
        }
    }
}
