// A stand-in SharePoint site for the connector's tests and trials: the Lists, Dws and Copy SOAP operations it calls.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace SharePointServer
{
    /// <summary>
    /// Serves the site described by a site file on an HttpListener prefix, with Basic authentication.
    /// Uploaded files go under the storage folder at their server-relative path, beside them
    /// "&lt;file&gt;.fields.txt" with their content type and field values.
    /// </summary>
    public class Site : IDisposable
    {
        /// <summary>That many next CopyIntoItems calls first wait SlowUploadDelay.</summary>
        public int SlowUploads;
        public TimeSpan SlowUploadDelay = TimeSpan.FromSeconds(3);

        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_Authorization, m_Storage;
        private readonly XmlDocument m_Site = new XmlDocument();

        public Site(string prefix, string user, string password, string siteFile, string storageFolder)
        {
            this.m_Listener.Prefixes.Add(prefix);
            this.m_Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            this.m_Site.Load(siteFile);
            this.m_Storage = storageFolder;
            foreach (XmlElement list in this.m_Site.DocumentElement.SelectNodes("*"))
                Directory.CreateDirectory(this.Local(list.GetAttribute("RootFolder")));
        }

        public void Start()
        {
            this.m_Listener.Start();
            this.m_Listener.BeginGetContext(this.Next, null);
        }

        public void Dispose()
        {
            this.m_Listener.Close();
        }

        private void Next(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = this.m_Listener.EndGetContext(ar);
                this.m_Listener.BeginGetContext(this.Next, null);
            }
            catch (Exception)
            {   // stopped
                return;
            }
            var response = context.Response;
            try
            {
                if (context.Request.Headers["Authorization"] != this.m_Authorization)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePointServer\"");
                }
                else
                {
                    var request = new XmlDocument();
                    request.Load(context.Request.InputStream);
                    var operation = (XmlElement)request.SelectSingleNode("/*/*[local-name()='Body']/*");
                    string body;
                    try
                    {
                        body = string.Format("<{0}Response xmlns=\"{1}\">{2}</{0}Response>", operation.LocalName, operation.NamespaceURI,
                                             this.Answer(Path.GetFileNameWithoutExtension(context.Request.Url.AbsolutePath) + "." + operation.LocalName, operation));
                    }
                    catch (Exception ex)
                    {
                        response.StatusCode = 500;
                        body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring><detail/></soap:Fault>";
                    }
                    var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
                    response.ContentType = "text/xml; charset=utf-8";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                response.Close();
            }
            catch (Exception)
            {   // the client went away (timeout)
            }
        }

        private string Answer(string operation, XmlElement request)
        {
            switch (operation)
            {
                case "Lists.GetListCollection":
                    // Each List here carries only ID, Title, ServerTemplate, BaseType and
                    // RootFolder, whereas SharePoint's Lists service returns many more attributes
                    // for a list; GetList below answers in the same short form.
                    return Result(operation, "<Lists>" + string.Concat(this.m_Site.DocumentElement.SelectNodes("*").Cast<XmlElement>().Select(List)) + "</Lists>");
                case "Lists.GetList":
                    return Result(operation, List(this.Library(Parameter(request, "listName"))));
                case "Lists.GetListContentTypes":
                    return Result(operation, "<ContentTypes>" + string.Concat(this.Library(Parameter(request, "listName")).SelectNodes("ContentType").Cast<XmlElement>()
                        .Select(type => "<ContentType" + Attribute("Name", type.GetAttribute("Name")) + Attribute("ID", type.GetAttribute("ID")) + "/>")) + "</ContentTypes>");
                case "Lists.GetListContentType":
                    var contentType = (XmlElement)this.Library(Parameter(request, "listName")).SelectSingleNode("ContentType[@ID='" + Parameter(request, "contentTypeId") + "']");
                    if (contentType == null)
                        throw new Exception("Content type not found.");
                    // The content type answered has just its ID, its Name and the Field elements
                    // copied from the site file, fewer attributes than SharePoint returns for
                    // GetListContentType.
                    return Result(operation, "<ContentType" + Attribute("ID", contentType.GetAttribute("ID")) + Attribute("Name", contentType.GetAttribute("Name")) + "><Fields>" + string.Concat(contentType.SelectNodes("Field").Cast<XmlElement>().Select(field => field.OuterXml)) + "</Fields></ContentType>");
                case "Dws.CreateFolder":
                    var folder = this.Local("/" + Parameter(request, "url"));
                    if (Directory.Exists(folder))
                        return Result(operation, SecurityElement.Escape("<Error ID=\"13\">AlreadyExists</Error>"));
                    if (!Directory.Exists(Path.GetDirectoryName(folder)))
                        return Result(operation, SecurityElement.Escape("<Error ID=\"10\">FolderNotFound</Error>"));
                    Directory.CreateDirectory(folder);
                    return Result(operation, SecurityElement.Escape("<Result/>"));
                case "Copy.CopyIntoItems":
                    bool slow;
                    // Holding an upload back has no SharePoint counterpart; SlowUploads is shared
                    // by the listener's request threads, so it is read and counted down under the
                    // lock.
                    lock (this)
                        if (slow = this.SlowUploads > 0)
                            --this.SlowUploads;
                    if (slow)
                        Thread.Sleep(this.SlowUploadDelay);
                    return Result(operation, "0") + "<Results>" + string.Concat(request.SelectNodes("*[local-name()='DestinationUrls']/*").Cast<XmlElement>().Select(url => this.Copy(url.InnerText, request))) + "</Results>";
            }
            throw new Exception("Unknown operation: " + operation);
        }

        private string Copy(string url, XmlElement request)
        {
            var path = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            var library = this.m_Site.DocumentElement.SelectNodes("Library").Cast<XmlElement>().FirstOrDefault(l => path.StartsWith(l.GetAttribute("RootFolder") + "/", StringComparison.OrdinalIgnoreCase));
            var fields = request.SelectNodes("*[local-name()='Fields']/*").Cast<XmlElement>().ToDictionary(f => f.GetAttribute("InternalName"), f => f.GetAttribute("Value"));
            string contentTypeName, error = null, code = "Unknown";
            fields.TryGetValue("ContentType", out contentTypeName);
            fields.Remove("ContentType");
            var contentType = library == null ? null : (XmlElement)library.SelectNodes("ContentType").Cast<XmlElement>().FirstOrDefault(t => contentTypeName == null || t.GetAttribute("Name") == contentTypeName);
            if (library == null || !Directory.Exists(Path.GetDirectoryName(this.Local(path))))
            {
                code = "DestinationInvalid";
                error = "The destination folder does not exist: " + path;
            }
            else if (contentType == null)
                error = "The content type '" + contentTypeName + "' is not a content type of the library '" + library.GetAttribute("Title") + "'.";
            else
                error = fields.Keys.Where(name => contentType.SelectSingleNode("Field[@Name='" + name + "']") == null)
                    .Select(name => "The field '" + name + "' is not a field of the content type '" + contentType.GetAttribute("Name") + "'.").FirstOrDefault();
            if (error == null)
            {
                code = "Success";
                // Instead of creating a list item, the stub writes the bytes to disk and the field
                // values to a text file beside them.
                File.WriteAllBytes(this.Local(path), Convert.FromBase64String(Parameter(request, "Stream")));
                File.WriteAllLines(this.Local(path) + ".fields.txt", new[] { "ContentType=" + contentType.GetAttribute("Name") }.Concat(fields.Select(f => f.Key + "=" + f.Value)));
            }
            return "<CopyResult" + Attribute("ErrorCode", code) + (error == null ? "" : Attribute("ErrorMessage", error)) + Attribute("DestinationUrl", url) + "/>";
        }

        private static string Parameter(XmlElement request, string name)
        {
            return request.SelectSingleNode("*[local-name()='" + name + "']").InnerText;
        }

        private XmlElement Library(string listName)
        {
            var library = this.m_Site.DocumentElement.SelectNodes("*").Cast<XmlElement>().FirstOrDefault(l => l.GetAttribute("Title") == listName
                || string.Equals(l.GetAttribute("ID").Trim('{', '}'), listName.Trim('{', '}'), StringComparison.OrdinalIgnoreCase));
            if (library == null)
                throw new Exception("List does not exist.");
            return library;
        }

        private static string List(XmlElement list)
        {
            var template = list.Name == "Library" ? "101" : list.GetAttribute("ServerTemplate");
            return "<List" + Attribute("ID", list.GetAttribute("ID")) + Attribute("Title", list.GetAttribute("Title")) + Attribute("ServerTemplate", template)
                + Attribute("BaseType", template == "101" ? "1" : "0") + Attribute("RootFolder", list.GetAttribute("RootFolder")) + "/>";
        }

        private static string Result(string operation, string content)
        {
            var name = operation.Substring(operation.IndexOf('.') + 1) + "Result";
            return "<" + name + ">" + content + "</" + name + ">";
        }

        private static string Attribute(string name, string value)
        {
            return " " + name + "=\"" + SecurityElement.Escape(value) + "\"";
        }

        private string Local(string serverRelativePath)
        {
            return Path.Combine(this.m_Storage, serverRelativePath.Trim('/').Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>SharePointServer.exe &lt;prefix&gt; &lt;user&gt; &lt;password&gt; &lt;site.xml&gt; &lt;storage folder&gt;</summary>
        public static void Main(string[] args)
        {
            using (var site = new Site(args[0], args[1], args[2], args[3], args[4]))
            {
                site.Start();
                Console.WriteLine("SharePoint stand-in listening on {0} (user {1}), storing files under {2}; Enter stops it.", args[0], args[1], Path.GetFullPath(args[4]));
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
