/*
 * Exports scanned batches to a SharePoint document library as a multipage release script, one
 * uploaded file per document, driven by the host's call sequence. StartRelease checks activation
 * and settings, picks the file converter and connects. StartBatch enforces the demonstration
 * limits. Each Release converts a document to a temp file, derives its library path and field
 * values, and uploads it, reconnecting once after a timeout. EndRelease closes the connection and
 * the temp directory. The fields set in StartRelease and Connect are read by every later Release
 * call, and the three single-page entry points all throw.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Kofax.Eclipse.Base;

using GALRANIA.Common;

namespace CB_SharePoint
{
    public partial class ExportConnector : IReleaseScript2
    {
        /// <summary>
        /// Demonstration-mode ceilings checked in StartBatch: when the connector is not activated,
        /// a batch with more documents or more pages than these is refused.
        /// </summary>
        private const int MaxiDocuments = 10;
        private const int MaxiPages = 100;

        // Non-static members, identical for each batch release thread
        private bool m_Activated;

        /// <summary>
        /// Loaded by DeserializeSettings and edited by Setup; it must be loaded before
        /// StartRelease, Connect or Release run, because they dereference it directly.
        /// </summary>
        private SharePointSettings m_Settings;
        /// <summary>
        /// Server-side root folder of the selected library, fetched in Connect and used as the
        /// prefix of every uploaded file's path.
        /// </summary>
        private string m_LibraryRootFolder;

        // Me.m_FileTypeConverter.Convert(page, outputPath) may not be thread-safe unless each thread uses its own instance
        // The Setup and the StartRelease methods receive IDocumentOutputConverter different instances from exporters
        // the m_FileTypeConverter is assigned in the StartRelease method
        // so each thread receives a instance of its own
        private IDocumentOutputConverter m_FileTypeConverter;

        /// <summary>
        /// Batch and start time captured in StartBatch and fed to the document name evaluation for
        /// every document of that batch.
        /// </summary>
        private IBatch m_Batch;
        private DateTime m_ExportStart;
        /// <summary>
        /// Rebuilt per document in Release with that document's index values in index order, for
        /// the name evaluation.
        /// </summary>
        private List<string> m_IndexFieldValues;
        /// <summary>
        /// Express index fields handed to StartRelease; Connect and CheckContentTypeIndexFields
        /// look up configured labels in them.
        /// </summary>
        private IIndexField[] m_IndexFields;
        /// <summary>
        /// SharePoint fields of the fixed content type, validated once in Connect; Release uses
        /// them only when no ContentTypeField is configured.
        /// </summary>
        private SharePoint.IndexField[] m_ContentTypeIndexFields;
        /// <summary>
        /// All content types of the library, loaded in Connect only when the content type is chosen
        /// per document from an index field.
        /// </summary>
        private SharePoint.ContentType[] m_ContentTypes;

        /// <summary>
        /// Connection created by Connect, replaced during the timeout retry in Release and closed
        /// in EndRelease.
        /// </summary>
        private SharePoint.SharePointConnector m_Connector;
        /// <summary>
        /// Created on the first upload failure, in the export log directory; it stays null while
        /// uploads succeed.
        /// </summary>
        private SharePoint.Log m_Log;


        // ===================================================================================================

        internal static string StringId
        {
            // Key under which settings, the temp directory, activation data and the log directory
            // are registered for this connector.
            get { return "SharePoint"; }
        }


        // ===================================================================================================

        #region IReleaseScript Implementation

        #region IReleaseScript Members

        public Guid Id
        {
            get
            {
                // Reads the GuidAttribute of this assembly; the assembly must carry one, otherwise
                // the as-cast yields null and reading Value throws.
                return (new Guid((Attribute.GetCustomAttribute(Assembly.GetAssembly(this.GetType()), typeof(System.Runtime.InteropServices.GuidAttribute), false) as System.Runtime.InteropServices.GuidAttribute).Value));
            }
        }

        public string Name
        {
            get { return "SharePoint (Server & Online)"; }
        }

        public string Description
        {
            get { return "Export to SharePoint"; }
        }

        public ReleaseMode WorkingMode
        {
            get { return ReleaseMode.RELMODE_MULTIPAGE; }
        }

        public bool IsSupported(ReleaseMode mode)
        {
            // Only multipage mode is reported as supported; the single-page entry points below
            // throw if they are called anyway.
            return mode == this.WorkingMode;
        }

        public void DeserializeSettings(System.IO.Stream input)
        {
            // Replaces the whole settings object; a stream whose content cannot be read yields
            // default settings rather than an error (see the SharePointSettings constructor).
            this.m_Settings = SharePointSettings.Deserialize(ExportConnector.StringId, input);
        }

        public void SerializeSettings(System.IO.Stream output)
        {
            // Always writes the newest format, version 2.
            this.m_Settings.Serialize(ExportConnector.StringId, output);
        }


        public object StartBatch(IBatch batch)
        {
            this.m_Batch = batch;
            // Captured once per batch so every document name evaluated in this batch shares the
            // same start time.
            this.m_ExportStart = DateTime.Now;

            // Activated runs skip both the size limits and the confirmation below.
            if (!this.m_Activated)
            {
                // Prefix added to either message when the activation code has expired.
                var demo = ExportConnectorSettings.Instance.IsExpired ? "Your Activation Code has expired. " : "";

                // Example with the limits 10 and 100: a batch of 12 documents fails, and so does
                // one of 8 documents totalling 150 pages, while 10 documents with 100 pages
                // passes.
                if (ExportConnector.MaxiDocuments < batch.DocumentCount || ExportConnector.MaxiPages < Utilities.BatchPageCount(batch))
                {
                    var maxi = string.Format("You are currently running in demonstration mode, only batches containing up to {0} documents or a total of {1} images can be exported.{2}Please delete some documents or images and try again.",
                        ExportConnector.MaxiDocuments, ExportConnector.MaxiPages, Environment.NewLine);
                    // The activation hint is appended only when an ExpressId is known.
                    var hint = String.IsNullOrEmpty(ExportConnectorSettings.Instance.ExpressId) ? "" : Environment.NewLine + "To switch the selected export connector to production mode, click 'Activate...' in the export setup dialog.";
                    throw new Exception(demo + maxi + hint);
                }
                else
                {
                    // Applies the application's theme before the message box is shown.
                    GALRANIA.Common.Utilities.SetThemeName(AppProfileSettings.Instance.ThemeName);
                    var prompt = string.Format("Do you want to export batch {0}?", batch.Name);

                    // Answering anything but Yes aborts the batch with an exception.
                    if (!String.IsNullOrEmpty(ExportConnectorSettings.Instance.ActivationCode))
                        if (SupraMessageBox.Show(DevExpress.LookAndFeel.UserLookAndFeel.Default, demo + "You are currently running in demonstration mode, a stamp may be applied to some or all images." + Environment.NewLine + Environment.NewLine + prompt, this.Name) != System.Windows.Forms.DialogResult.Yes)
                            throw new Exception("Export cancelled by user.");
                }
            }

            // No per-batch handle is needed; EndBatch ignores it.
            return null;
        }


        public void Release(IDocument nullFieldDocument)
        {
            // Every document is wrapped; runs that are not activated add a StampedDocument layer
            // on top, so the converter receives that wrapper instead.
            IDocument NoNullFieldDocument = new NoNullFieldDocument(nullFieldDocument);
            IDocument document = this.m_Activated ? NoNullFieldDocument : new StampedDocument(NoNullFieldDocument);
            // The temp file gets the converter's extension and lives in the temp directory opened
            // in StartRelease and closed in EndRelease.
            var tempFileName = GALRANIA.Common.TempDirectory.NewShortFileName("." + this.m_FileTypeConverter.DefaultExtension);

            // Writes the whole document to the temp file; that file is what gets uploaded below,
            // including in the retry.
            this.m_FileTypeConverter.Convert(document, tempFileName);

            string fullPath;

            // Any exception while reading index values or evaluating the name template is replaced
            // by a single "Invalid document name." error.
            try
            {
                this.m_IndexFieldValues = new List<string>();

                for (int index = 0; index < document.IndexDataCount; ++index)
                {
                    this.m_IndexFieldValues.Add(document.GetIndexDataValue(index));
                }

                // Example: root folder "/sites/a/Docs", evaluated name "B1/00000003" and extension
                // "pdf" give "/sites/a/Docs/B1/00000003.pdf".
                fullPath = string.Format("{0}/{1}.{2}", this.m_LibraryRootFolder, CB_SharePoint.EvaluateDocumentName.Instance.Evaluate(this.m_Settings.DocumentName, this.m_Batch.Name, this.m_ExportStart, document.Number, document.PageCount, DateTime.Now, this.m_IndexFieldValues),
                    this.m_FileTypeConverter.DefaultExtension);
            }
            catch (Exception)
            {
                throw new Exception("Invalid document name.");
            }

            IDictionary<string, string> fieldValues = new Dictionary<string, string>();

            // Mapping keys are SharePoint field ids and values are Express index field labels;
            // entries with an empty label are skipped, and fields whose document value is null are
            // left out of the upload.
            foreach (var kvp in this.m_Settings.IndexFieldMapping)
            {
                if (!string.IsNullOrEmpty(kvp.Value))
                {
                    var value = document.GetIndexDataValue(kvp.Value);
                    if (value != null)
                    {
                        fieldValues.Add(kvp.Key, value);
                    }
                }
            }

            var indexFields = this.m_ContentTypeIndexFields;
            var contentType = this.m_Settings.ContentType;
            // With a ContentTypeField set, each document picks its content type by an exact match
            // of its index value against content type names, and that type's fields are fetched
            // and validated again for this document.
            if (!String.IsNullOrEmpty(this.m_Settings.ContentTypeField))
            {
                var contentTypeName = document.GetIndexDataValue(this.m_Settings.ContentTypeField);
                contentType = m_ContentTypes.FirstOrDefault(ct => ct.Name == contentTypeName);
                if (contentType == null)
                    throw new Exception("Content type not found: " + contentTypeName);
                indexFields = this.CheckContentTypeIndexFields(contentType);
            }


            // Timing starts here, so the logged durations cover only the upload and the retry.
            var start = DateTime.Now;
            var fi = new FileInfo(tempFileName);
            var size = fi.Length;
            try
            {
                this.m_Connector.UploadFile(tempFileName, this.m_Settings.Library,
                                            this.m_LibraryRootFolder, contentType, fullPath, indexFields,
                                            fieldValues, this.m_Settings.DateFormat);
            }
            catch (Exception ex)
            {
                if (this.m_Log == null)
                {
                    var logDir = Utilities.GetSpecialName(Utilities.SpecialName.ExportLogDirectory, StringId);
                    this.m_Log = new SharePoint.Log(logDir);
                }
                // Timeouts are recognised by message text only; they get one reconnect and
                // re-upload, while other errors are only logged.
                if (ex.Message.Contains("The operation has timed out"))
                {
                    this.m_Log.Write("Upload Timeout, reconnect and retry",
                                     FormatSpan(DateTime.Now - start) + ": " + ex.GetType() + ", " + ex.Message);
                    try
                    {
                        // The old connection is closed on a best-effort basis: a failure is logged
                        // and the retry continues.
                        this.m_Connector.Close();
                    }
                    catch (Exception disconnectEx)
                    {
                        this.m_Log.Write("Close failed", disconnectEx.Message);

                    }
                    // Records which step is running, so the log entry names the step that failed.
                    string stage = "Reconnect";
                    start = DateTime.Now;
                    try
                    {
                        this.Connect();
                        stage = "Re-upload";
                        this.m_Connector.UploadFile(tempFileName, this.m_Settings.Library, this.m_LibraryRootFolder,
                                                    contentType, fullPath, indexFields,
                                                    fieldValues, this.m_Settings.DateFormat);
                        this.m_Log.Write("Retry succeeded", FormatSpan(DateTime.Now - start));
                        // Success ends Release without rethrowing the original timeout.
                        return;
                    }
                    catch (Exception exception)
                    {
                        this.m_Log.Write(stage + " failed",
                                     FormatSpan(DateTime.Now - start) + ": " + exception.GetType() + ", " + exception.Message);

                    }
                }
                else
                {
                    this.m_Log.Write("Upload failed",
                                     FormatSpan(DateTime.Now - start) + ": " + ex.GetType() + ", " + ex.Message);
                }

                // Rethrows the original upload exception, also when the retry failed with a
                // different one; the retry's error appears only in the log.
                throw;
            }
        }

        private static string FormatSpan(TimeSpan span)
        {
            // Example: a span of 1.5 seconds gives "0:00:01.500"; only the Hours component is
            // used, so whole days do not appear.
            return string.Format("{0}:{1:00}:{2:00}.{3:000}", span.Hours, span.Minutes, span.Seconds, span.Milliseconds);
        }

        public object StartDocument(IDocument doc)
        {
            // Single-page entry point: it is reached only if the host ignores WorkingMode, and it
            // fails the export.
            throw new Exception("Multipage connector is called like a single-page one: " + this.Name);
        }


        public void Release(IPage page)
        {
            throw new Exception("Multipage connector is called like a single-page one: " + this.Name);
        }


        public void EndDocument(IDocument doc, object handle, ReleaseResult result)
        {
            throw new Exception("Multipage connector is called like a single-page one: " + this.Name);
        }


        /// <summary>
        /// Nothing to do per batch; the connection lives across batches until EndRelease.
        /// </summary>
        public void EndBatch(IBatch batch, object handle, ReleaseResult result)
        {
        }


        public void EndRelease(object handle, ReleaseResult result)
        {
            // The finally closes the temp directory even when closing the connection throws;
            // m_Connector is set to null only after a successful Close.
            try
            {
                if (this.m_Connector != null)
                {
                    this.m_Connector.Close();
                    this.m_Connector = null;
                }
            }
            finally
            {
                GALRANIA.Common.TempDirectory.Close();
            }
        }

        #endregion IReleaseScript Members

        #region IReleaseScript2 Members

        public void Setup(IList<IExporter> exporters, IJob job, IDictionary<string, string> releaseData, IApplication licenseData)
        {
            // Delegates to the settings object, which shows the setup dialog and keeps the edited
            // values.
            this.m_Settings.Setup(ExportConnector.StringId, exporters, job, releaseData, licenseData);
        }

        public void CustomizeSettings(IList<IExporter> exporters, IJob job, IApplication licenseData)
        {
            // do not release this.m_FileTypeConverter or the m_Settings.FileType properties as each thread uses its own instance
            // and the selected instance would probably have been destroyed by the main thread
            this.m_Connector = null;
            // References are dropped without closing anything, so StartRelease must run again to
            // set them up.
            this.m_FileTypeConverter = null;
            this.m_ContentTypes = null;
        }

        public object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData, IApplication licenseData)
        {
            // Activation is read once per release and governs stamping and the demonstration
            // limits for all batches in it.
            GALRANIA.Common.ExportConnectorSettings.CreateInstance(ExportConnector.StringId, licenseData.SerialNumber, licenseData.LicenseLevel);
            this.m_Activated = GALRANIA.Common.ExportConnectorSettings.Instance.CheckActivated();
            this.m_IndexFields = indexFields;

            // Opens the temp directory that Release writes converted files into; EndRelease closes
            // it.
            GALRANIA.Common.TempDirectory.Open(ExportConnector.StringId, 709999999);

            if (!GALRANIA.Common.Utilities.IsExpectedKofaxExpressVersion())
                throw new Exception(string.Format("The version of Kofax Express is not the expected one ({0})", "3.1 or 3.2"));

            // The settings must name a library, a document name template and a content type before
            // any connection is attempted.
            if (string.Empty == this.m_Settings.Library.Name)
                throw new Exception("No library selected in the export setup dialog box.");

            if (string.Empty == this.m_Settings.DocumentName)
                throw new Exception("No document name defined in the export setup dialog box.");

            if (string.Empty == this.m_Settings.ContentType.Name)
                throw new Exception("No contentType selected in the export setup dialog box.");

            // Get the exporter fom its identifier
            foreach (var exporter in exporters)
            {
                // FileType holds the id of the exporter chosen in setup; the first exporter with
                // that id must also implement IDocumentOutputConverter, or the as-cast yields null
                // and the check below throws.
                if (exporter.Id == this.m_Settings.FileType)
                {
                    this.m_FileTypeConverter = exporter as IDocumentOutputConverter;
                    break;
                }
            }
            if (this.m_FileTypeConverter == null)
                throw new Exception("Cannot find file type converter.");

            // Connects last, after all local checks, so a misconfiguration fails before any server
            // call.
            this.Connect();

            // Return any non-null data to have EndBatch and EndRelease methods called.
            return true;
        }


        private void Connect()
        {
            // Builds a fresh connection from the stored settings; Url must be an absolute URI or
            // the Uri constructor throws.
            this.m_Connector = new SharePoint.SharePointConnector(new Uri(this.m_Settings.Url), this.m_Settings.UserName, this.m_Settings.Password, this.m_Settings.Domain, this.m_Settings.Timeout);

            // The root folder is fetched again on every connect, including the retry in Release.
            this.m_LibraryRootFolder = this.m_Connector.RootFolder(this.m_Settings.Library);
            try
            {
                // A per-document content type needs only its Express field to exist plus the
                // library's type list, with field checks deferred to Release; a fixed content type
                // has its field mapping validated here once.
                if (!string.IsNullOrEmpty(this.m_Settings.ContentTypeField))
                {
                    var indexField = this.m_IndexFields.FirstOrDefault(field => field.Label == this.m_Settings.ContentTypeField);
                    if (indexField == null)
                        throw new Exception(string.Format("Express index field '{0}', as defined for the content type in the export setup dialog box, does not exist.", this.m_Settings.ContentTypeField));
                    this.m_ContentTypes = m_Connector.GetContentTypes(m_Settings.Library);
                }
                else
                {
                    this.m_ContentTypeIndexFields = CheckContentTypeIndexFields(this.m_Settings.ContentType);
                }
            }
            catch
            {
                this.m_Connector.Close();
                throw;
            }
        }

        private SharePoint.IndexField[] CheckContentTypeIndexFields(SharePoint.ContentType contentType)
        {
            // Returns the SharePoint fields of the given type after checking every non-empty
            // mapping entry: its key must be one of these field ids and its value one of the
            // Express index field labels, and the first mismatch throws.
            var indexFields = m_Connector.GetIndexFields(m_Settings.Library, contentType);
            foreach (var kvp in this.m_Settings.IndexFieldMapping)
            {
                if (!string.IsNullOrEmpty(kvp.Value))
                {
                    if (indexFields.All(indexField => indexField.Id != kvp.Key))
                    {
                        // Misconfigured index fields mapping
                        throw new Exception("Invalid 'Index Fields' mapping. See in the export setup dialog box.");
                    }

                    if (this.m_IndexFields.All(indexField => indexField.Label != kvp.Value))
                    {
                        throw new Exception(string.Format( "Express index field '{0}', as defined in the export setup dialog box, does not exist.", kvp.Value));
                    }
                }
            }
            return indexFields;
        }
        #endregion IReleaseScript2 Members


        #region IReleaseScript v1 Unused

        public void Setup(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData)
        {
            // Only the IReleaseScript2 overloads are supported; a call to either older overload
            // fails immediately.
            throw new Exception("Obsolete method is called: Setup() v1.0");
        }

        public object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData)
        {
            throw new Exception("Obsolete method is called: StartRelease() v1.0");
        }
        #endregion

        #endregion IReleaseScript Implementation
    }
}
