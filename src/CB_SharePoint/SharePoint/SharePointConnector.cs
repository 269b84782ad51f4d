/*
 * Drives one SharePoint site through three SOAP proxies that share the site URL and credentials
 * set in the constructor. The setup flow lists document libraries, reads a library's root folder,
 * its content types and a content type's columns; UploadFile then needs that root folder and those
 * columns to create missing folders and copy one file with its field values. Every call runs
 * through Call, which logs and reshapes failures, and SOAP answers pass through Answer, which logs
 * them when LogFolder is set. Close disposes all three proxies, so the connector takes no calls
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Services.Protocols;
using System.Xml;
using CB_SharePoint.SP_Copy;

namespace CB_SharePoint.SharePoint
{
    /// <summary>
    /// Talks to one SharePoint site through its Lists, Dws and Copy SOAP services.
    /// </summary>
    class SharePointConnector
    {
        /// <summary>When set, every SOAP answer and every failure is written to this folder.</summary>
        internal string LogFolder;

        private readonly Uri m_SiteUrl;
        private readonly SP_Lists.Lists m_Lists = new SP_Lists.Lists();
        private readonly SP_Dws.Dws m_Dws = new SP_Dws.Dws();
        private readonly Copy m_Copy = new Copy();

        internal SharePointConnector(Uri siteUrl, string user, string password, string domain, int timeoutSeconds)
        {
            this.m_SiteUrl = new Uri(siteUrl.AbsoluteUri.TrimEnd('/') + "/");
            foreach (var proxy in new SoapHttpClientProtocol[] { this.m_Lists, this.m_Dws, this.m_Copy })
            {
                // The proxy's class name (Lists, Dws or Copy) is the service file name, so
                // renaming a proxy class changes the address it calls.
                proxy.Url = new Uri(this.m_SiteUrl, "_vti_bin/" + proxy.GetType().Name + ".asmx").AbsoluteUri;
                proxy.Credentials = new NetworkCredential(user, password, domain);
                // Timeout is in milliseconds, so a setting of 30 seconds becomes 30000.
                proxy.Timeout = timeoutSeconds * 1000;
                // Sends the credentials with later requests without first waiting for an
                // authentication challenge.
                proxy.PreAuthenticate = true;
            }
        }

        internal Library[] GetLibraries()
        {
            // Keeps lists whose ServerTemplate is 101, the document-library template; each list's
            // ID becomes Library.Id, the key every later Lists call uses.
            return this.Call(() => this.Answer(this.m_Lists.GetListCollection()).SelectNodes("//*[local-name()='List'][@ServerTemplate='101']")
                .Cast<XmlElement>().Select(list => new Library(list.GetAttribute("Title"), list.GetAttribute("ID"))).ToArray());
        }

        internal string RootFolder(Library library)
        {
            // The GetList answer's root element is the List; its RootFolder attribute is the
            // server-relative folder path that UploadFile takes as rootFolder.
            return this.Call(() => ((XmlElement)this.Answer(this.m_Lists.GetList(library.Id))).GetAttribute("RootFolder"));
        }

        internal ContentType[] GetContentTypes(Library library)
        {
            // The empty content type id asks for all of the list's content types; each ID becomes
            // ContentType.Id for GetIndexFields.
            return this.Call(() => this.Answer(this.m_Lists.GetListContentTypes(library.Id, "")).SelectNodes("//*[local-name()='ContentType']")
                .Cast<XmlElement>().Select(type => new ContentType(type.GetAttribute("Name"), type.GetAttribute("ID"))).ToArray());
        }

        internal IndexField[] GetIndexFields(Library library, ContentType contentType)
        {
            // Columns marked Hidden or ReadOnly "TRUE" are dropped; a missing attribute reads as
            // "" and keeps the column. Name, the internal name, becomes IndexField.Id, the key
            // that UploadFile matches values against.
            return this.Call(() => this.Answer(this.m_Lists.GetListContentType(library.Id, contentType.Id)).SelectNodes("//*[local-name()='Fields']/*[local-name()='Field']")
                .Cast<XmlElement>().Where(field => field.GetAttribute("Hidden") != "TRUE" && field.GetAttribute("ReadOnly") != "TRUE")
                .Select(field => new IndexField(field.GetAttribute("Name"), field.GetAttribute("DisplayName"), field.GetAttribute("Type"))).ToArray());
        }

        /// <summary>
        /// Creates the folders between rootFolder and the file, then uploads the file with its
        /// content type and the values of the given fields.
        /// </summary>
        internal void UploadFile(string localFile, Library library, string rootFolder, ContentType contentType, string fullPath,
                                 IndexField[] indexFields, IDictionary<string, string> values, string dateFormat)
        {
            // The lambda returns a dummy value only so it fits Call<T>; the upload's outcome is a
            // thrown exception or none.
            this.Call(() =>
            {
                // Dws takes site-relative folder urls, e.g. "Docs/B1".
                var sitePath = this.m_SiteUrl.AbsolutePath;
                // Turns the server-relative root into a site-relative one: with site path
                // "/sites/a/" and rootFolder "/sites/a/Docs", folder becomes "Docs"; a root
                // outside the site path only loses its leading slash.
                var folder = rootFolder.StartsWith(sitePath, StringComparison.OrdinalIgnoreCase) ? rootFolder.Substring(sitePath.Length) : rootFolder.TrimStart('/');
                // fullPath must begin with rootFolder; for "/sites/a/Docs/B1/C2/x.pdf" the names
                // are B1, C2 and x.pdf, and the loop creates every one but the last, the file
                // name.
                var names = fullPath.Substring(rootFolder.Length).Trim('/').Split('/');
                for (int i = 0; i < names.Length - 1; ++i)
                {
                    // Each pass extends the path one level, "Docs/B1" then "Docs/B1/C2", so
                    // parents are created before children.
                    folder += "/" + names[i];
                    var answer = new XmlDocument();
                    answer.LoadXml(this.m_Dws.CreateFolder(folder));
                    this.Answer(answer.DocumentElement);
                    // An AlreadyExists error is accepted, so uploads into an existing folder go
                    // on; any other Error stops the upload before the file is sent.
                    if (answer.DocumentElement.Name == "Error" && answer.DocumentElement.InnerText != "AlreadyExists")
                        throw new Exception("Creating folder " + folder + " failed: " + answer.DocumentElement.InnerText);
                }

                // Turns the setting's upper-case day and year tokens into .NET ones, so
                // "DD/MM/YYYY" becomes "dd/MM/yyyy"; other letters are left as they are.
                var format = dateFormat.Replace("YYYY", "yyyy").Replace("DD", "dd");
                var fields = new List<FieldInformation>();
                foreach (var value in values)
                {
                    // Values are matched to columns by internal name; a value with no matching
                    // column is skipped, not sent.
                    var field = indexFields.FirstOrDefault(f => f.Id == value.Key);
                    if (field == null)
                        continue;
                    FieldType type;
                    // An unknown column type falls back to Text. A non-empty date value is parsed
                    // with the converted format and sent as year-month-day plus "T00:00:00Z"; a
                    // value that does not fit the format throws FormatException, which Call logs
                    // and rethrows.
                    fields.Add(new FieldInformation
                    {
                        InternalName = field.Id,
                        DisplayName = field.Name,
                        Type = Enum.TryParse(field.Type, out type) ? type : FieldType.Text,
                        Value = field.IsDate && value.Value != "" ? DateTime.ParseExact(value.Value, format, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00Z" : value.Value
                    });
                }
                // The content type is always sent by name as one more field, after the index
                // values.
                fields.Add(new FieldInformation { InternalName = "ContentType", DisplayName = "Content Type", Type = FieldType.Choice, Value = contentType.Name });

                CopyResult[] results;
                // The source URL is just the file name, and the whole file is read into memory.
                // fullPath starts with '/', so it resolves against the host and must carry the
                // site path itself.
                this.m_Copy.CopyIntoItems(Path.GetFileName(localFile), new[] { new Uri(this.m_SiteUrl, fullPath).AbsoluteUri },
                                          fields.ToArray(), File.ReadAllBytes(localFile), out results);
                // Every destination's result is checked; the first one that is not Success throws
                // its message. The uint return value is not used.
                foreach (var result in results)
                    if (result.ErrorCode != CopyErrorCode.Success)
                        throw new Exception(result.ErrorMessage);
                return 0;
            });
        }

        internal void Close()
        {
            // The proxies are disposed here and not recreated, so no method works after Close.
            this.m_Lists.Dispose();
            this.m_Dws.Dispose();
            this.m_Copy.Dispose();
        }

        /// <summary>Logs a SOAP answer when logging is on.</summary>
        private XmlNode Answer(XmlNode node)
        {
            if (this.LogFolder != null)
            {
                var document = new XmlDocument();
                // The answer node is deep-copied into a new document of its own so it can be
                // written out as one XML document.
                document.AppendChild(document.ImportNode(node, true));
                LogException.WriteXml(this.LogFolder, document);
            }
            return node;
        }

        /// <summary>Logs a failure when logging is on, and rethrows it.</summary>
        private T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception ex)
            {
                // Mono leaves "The request failed with HTTP status {0}: {1}." unformatted.
                var response = ex is WebException ? ((WebException)ex).Response as HttpWebResponse : null;
                // When the message still holds "{0}" and there is an HTTP response, a new
                // WebException is built with the status code and description filled in, keeping
                // the original as InnerException and the same Status and Response.
                var error = response != null && ex.Message.Contains("{0}")
                    ? new WebException(string.Format(ex.Message, (int)response.StatusCode, response.StatusDescription), ex, ((WebException)ex).Status, response) : ex;
                if (this.LogFolder != null)
                    LogException.WriteException(this.LogFolder, error);
                // A plain throw keeps the original stack trace when no new exception was built.
                if (error == ex)
                    throw;
                throw error;
            }
        }
    }
}
