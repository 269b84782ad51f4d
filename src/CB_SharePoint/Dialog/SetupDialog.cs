/*
 * Builds and runs the export setup form: captions, editors and optional buttons are laid out in a
 * three-column table, and the properties pass settings in and out. Connect opens a SharePoint
 * connection and fills the library list, which cascades through LoadContentTypes to LoadFields,
 * with one mapping combo per content-type field. Each list is refilled through Fill, which sets
 * m_Filling so the change handlers do not start the cascade a second time. Choices are held in the
 * m_ fields until a connection succeeds; after that the getters read the combos, and reconnecting
 * copies the combos back into the fields so the refilled lists preselect them. Failures while
 * connecting, loading or activating are shown in the status label instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using GALRANIA.Common;
using Kofax.Eclipse.Base;
using SharePoint = CB_SharePoint.SharePoint;

namespace CB_SharePoint.Dialog
{
    /// <summary>The export setup dialog. Set values are preselected when a list is refilled.</summary>
    class SetupDialog : Form
    {
        /// <summary>A list entry: its value and its text.</summary>
        private class Item
        {
            /// <summary>
            /// Value is the key used to match entries: an exporter Guid, or a label string where ""
            /// means none. ToString supplies the text the combo shows.
            /// </summary>
            internal object Value;
            internal string Text;
            internal Item(object value, string text) { this.Value = value; this.Text = text; }
            public override string ToString() { return this.Text; }
        }

        /// <summary>
        /// The columns hold a caption, an editor, and an optional button; an editor without a
        /// button spans the last two columns.
        /// </summary>
        private readonly TableLayoutPanel m_Table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        private readonly TextBox urlBox = new TextBox();
        private readonly TextBox userBox = new TextBox();
        private readonly TextBox passwordBox = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox domainBox = new TextBox();
        /// <summary>
        /// With Maximum set to int.MaxValue and the default of zero decimal places, the cast to int
        /// in Timeout cannot overflow. Setting a value outside 0..int.MaxValue throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private readonly NumericUpDown timeoutBox = new NumericUpDown { Maximum = int.MaxValue };
        private readonly ComboBox libraryBox = NewComboBox();
        private readonly ComboBox contentTypeBox = NewComboBox();
        private readonly ComboBox contentTypeFieldBox = NewComboBox();
        private readonly ComboBox fileTypeBox = NewComboBox();
        /// <summary>
        /// There are two columns, a field name and its combo; rows are added as LoadFields adds
        /// controls.
        /// </summary>
        private readonly TableLayoutPanel mappingPanel = new TableLayoutPanel { ColumnCount = 2, AutoScroll = true, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        private readonly TextEdit documentNameBox = new TextEdit();
        private readonly TextBox dateFormatBox = new TextBox();
        private readonly CheckBox logBox = new CheckBox { Text = "Log SharePoint answers", AutoSize = true };
        private readonly TextBox activationCodeBox = new TextBox();
        private readonly Label statusLabel = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };

        private readonly IApplication m_LicenseData;
        private readonly List<string> m_IndexFieldLabels;
        private readonly BarManager m_BarManager = new BarManager();
        private readonly PopupMenu m_Menu;
        /// <summary>
        /// m_Connector is null until a connection succeeds, and m_Connected becomes true only after
        /// GetLibraries returns. The getters use m_Connected to choose between the combos and the
        /// stored fields.
        /// </summary>
        private SharePoint.SharePointConnector m_Connector;
        private bool m_Connected;
        /// <summary>
        /// m_Filling is true only while Fill refills a list. It stops the SelectedIndexChanged
        /// handlers from reloading the dependent lists in the middle of a refill.
        /// </summary>
        private bool m_Filling;

        /// <summary>
        /// These hold values set before a connection exists, or kept across a reconnect. They are
        /// the preselection keys when lists are refilled and the getters' results while not
        /// connected.
        /// </summary>
        private Guid m_FileType;
        private SharePoint.Library m_Library = new SharePoint.Library();
        private SharePoint.ContentType m_ContentType = new SharePoint.ContentType();
        private Dictionary<string, string> m_Mapping = new Dictionary<string, string>();

        internal SetupDialog(bool log, IList<IExporter> exporters, IJob job, IDictionary<string, string> releaseData, IApplication licenseData)
        {
            this.m_LicenseData = licenseData;
            // The index field labels are taken once from the job; every label list in the dialog
            // is built from this copy.
            this.m_IndexFieldLabels = job.IndexFields.Select(field => field.Label).ToList();

            this.Text = "SharePoint export setup";
            this.ClientSize = new Size(560, 640);
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.m_Table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.m_Table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            this.m_Table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.Controls.Add(this.m_Table);

            this.Add("URL:", this.urlBox, "urlBox");
            this.Add("User:", this.userBox, "userBox");
            this.Add("Password:", this.passwordBox, "passwordBox");
            this.Add("Domain:", this.domainBox, "domainBox");
            // The Connect button sits in the third column of the timeout row, so it appears after
            // every connection field.
            this.Add("Timeout (seconds):", this.timeoutBox, "timeoutBox", NewButton("Connect", "connectButton", (s, e) => this.Connect()));
            this.Add("Library:", this.libraryBox, "libraryBox");
            this.Add("Content type:", this.contentTypeBox, "contentTypeBox");
            this.Add("Content type field:", this.contentTypeFieldBox, "contentTypeFieldBox");
            this.Add("File type:", this.fileTypeBox, "fileTypeBox");
            this.Add("Index fields:", this.mappingPanel, "mappingPanel");
            // The index-field row was the last one added. Giving it the remaining height lets the
            // mapping panel grow, and its caption is anchored to the top instead of centred.
            var row = this.m_Table.RowCount - 1;
            this.m_Table.RowStyles[row] = new RowStyle(SizeType.Percent, 100);
            this.m_Table.GetControlFromPosition(0, row).Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // The menu button gets its click handler at the end of the constructor, once the popup
            // menu has been built.
            var menuButton = NewButton("<...>", "menuButton", null);
            this.Add("Document name:", this.documentNameBox, "documentNameBox", menuButton);
            this.Add("Date format:", this.dateFormatBox, "dateFormatBox");
            this.Add("Log:", this.logBox, "logBox");
            // Activation loads the typed code together with the host's serial number and licence
            // level, then saves it. Any exception from loading or saving is shown in the status
            // label through Try.
            this.Add("Activation code:", this.activationCodeBox, "activationCodeBox", NewButton("Activate...", "activateButton", (s, e) => this.Try(() =>
            {
                ExportConnectorSettings.Instance.Load(this.activationCodeBox.Text, this.m_LicenseData.SerialNumber, this.m_LicenseData.LicenseLevel);
                ExportConnectorSettings.Instance.Save();
                this.Status("The connector is activated.", false);
            })));

            this.Add(string.Empty, this.statusLabel, "statusLabel");
            var okButton = NewButton("OK", "okButton", (s, e) => this.Accept());
            var cancelButton = NewButton("Cancel", "cancelButton", null);
            // Only Cancel closes the form by itself. OK has no DialogResult, so the form closes
            // only when Accept sets one after the document name validates.
            cancelButton.DialogResult = DialogResult.Cancel;
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { cancelButton, okButton });
            this.Add(string.Empty, buttons, "buttons");
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;

            this.logBox.Checked = log;
            // Only exporters that are IDocumentOutputConverter are listed. They are keyed by Id,
            // which is the Guid that FileType reads and selects.
            this.fileTypeBox.Items.AddRange(exporters.OfType<IDocumentOutputConverter>().Select(exporter => new Item(exporter.Id, exporter.Name)).ToArray());
            // This list is "(none)", with key "", followed by the job's labels; it is filled once
            // and not refilled on connect.
            this.contentTypeFieldBox.Items.AddRange(this.LabelItems().ToArray());

            // Clearing or selecting during Fill raises SelectedIndexChanged, so both handlers skip
            // while m_Filling is set. Callers of Fill load the next list themselves, for example
            // Connect calls LoadContentTypes.
            this.libraryBox.SelectedIndexChanged += (s, e) => { if (!this.m_Filling) this.LoadContentTypes(); };
            this.contentTypeBox.SelectedIndexChanged += (s, e) => { if (!this.m_Filling) this.LoadFields(); };
            // The connection stays open while the form is shown and is closed when the form
            // closes.
            this.FormClosed += (s, e) => this.m_Connector?.Close();

            // Fills the index fields' show values, so it comes before any name is localised.
            this.m_Menu = new PopupMenu(this.m_BarManager);
            // The menu is built from the placeholder options and the job's labels. Clicking an
            // item passes it to EvaluateText.UpdateText together with the document name box.
            EvaluateDocumentName.Instance.UpdateMenu(this.m_Menu, (s, e) => EvaluateText.UpdateText(this.documentNameBox, e.Item), this.m_IndexFieldLabels);
            this.m_BarManager.HighlightedLinkChanged += (s, e) => EvaluateText.ToolTip(this.m_BarManager, e.Link);
            menuButton.Click += (s, e) => this.m_Menu.ShowPopup(menuButton.PointToScreen(new Point(0, menuButton.Height)));
        }

        internal string Url { get { return this.urlBox.Text; } set { this.urlBox.Text = value; } }
        internal string UserName { get { return this.userBox.Text; } set { this.userBox.Text = value; } }
        internal string Password { get { return this.passwordBox.Text; } set { this.passwordBox.Text = value; } }
        internal string Domain { get { return this.domainBox.Text; } set { this.domainBox.Text = value; } }
        internal string DateFormat { get { return this.dateFormatBox.Text; } set { this.dateFormatBox.Text = value; } }
        internal int Timeout { get { return (int)this.timeoutBox.Value; } set { this.timeoutBox.Value = value; } }
        internal bool Connected { get { return this.m_Connected; } }
        internal bool Log { get { return this.logBox.Checked; } }

        internal Guid FileType
        {
            // With nothing selected, the getter returns the last value set. A Guid whose exporter
            // is not in the list is therefore returned unchanged.
            get { return (Guid)Value(this.fileTypeBox, this.m_FileType); }
            // If no entry matches, Select sets SelectedIndex to -1, which leaves the list with no
            // selection.
            set { this.m_FileType = value; Select(this.fileTypeBox, value); }
        }

        internal string ContentTypeField
        {
            // Both "no selection" and the "(none)" entry give the empty string.
            get { return (string)Value(this.contentTypeFieldBox, string.Empty); }
            set { Select(this.contentTypeFieldBox, value); }
        }

        internal SharePoint.Library Library
        {
            // While connected, a missing selection gives a new Library, not the stored one. Before
            // connecting, the library last set is returned.
            get { return this.Connected ? (this.libraryBox.SelectedItem as SharePoint.Library ?? new SharePoint.Library()) : this.m_Library; }
            // Before connecting, the list is empty, so Select clears it. The stored value is what
            // Connect later preselects by Id. The value must not be null.
            set { this.m_Library = value; Select(this.libraryBox, value.Id); }
        }

        internal SharePoint.ContentType ContentType
        {
            get { return this.Connected ? (this.contentTypeBox.SelectedItem as SharePoint.ContentType ?? new SharePoint.ContentType()) : this.m_ContentType; }
            set { this.m_ContentType = value; Select(this.contentTypeBox, value.Id); }
        }

        /// <summary>Content type field id to the job's index field label ("" = none).</summary>
        internal Dictionary<string, string> IndexFieldMapping
        {
            // Not connected: a copy of the stored mapping. Connected: one entry per shown combo,
            // keyed by field id (the combo's Name). Stored entries for fields that are not shown
            // are left out.
            get { return !this.Connected ? new Dictionary<string, string>(this.m_Mapping) : this.mappingPanel.Controls.OfType<ComboBox>().ToDictionary(box => box.Name, box => (string)Value(box, string.Empty)); }
            set
            {
                // The mapping is copied, so later changes to the caller's dictionary do not affect
                // the dialog. Only the combos already in the panel are preselected; the others use
                // the stored mapping when LoadFields builds them.
                this.m_Mapping = new Dictionary<string, string>(value);
                foreach (var box in this.mappingPanel.Controls.OfType<ComboBox>())
                    Select(box, this.MappedLabel(box.Name));
            }
        }

        /// <summary>Shown localised, given back normalised (throws if invalid).</summary>
        internal string DocumentName
        {
            get { return EvaluateDocumentName.Instance.Normalize(this.documentNameBox.Text); }
            set { this.documentNameBox.Text = EvaluateDocumentName.Instance.Localize(value); }
        }

        /// <summary>Connected settings connect again first, so the lists are filled.</summary>
        internal DialogResult ShowDialog(bool connected)
        {
            // A failed connection does not stop the dialog from opening; the error appears in its
            // status label.
            if (connected)
                this.Connect();
            return this.ShowDialog();
        }

        /// <summary>A reconnect preselects the choices made so far.</summary>
        private void Connect()
        {
            // The current choices are saved before the lists are cleared, so the refilled lists
            // select them again.
            if (this.Connected)
            {
                this.m_Library = this.Library;
                this.m_ContentType = this.ContentType;
            }
            this.m_Connector?.Close();
            this.m_Connector = null;
            this.m_Connected = false;
            // If connecting fails, libraries stays empty, so the library list is cleared and
            // LoadContentTypes finds no library. This empties the dependent lists too.
            var libraries = new SharePoint.Library[0];
            this.Try(() =>
            {
                var connector = new SharePoint.SharePointConnector(new Uri(this.Url), this.UserName, this.Password, this.Domain, this.Timeout);
                if (this.Log)
                    connector.LogFolder = Utilities.GetSpecialName(Utilities.SpecialName.ExportLogDirectory, ExportConnector.StringId);
                libraries = connector.GetLibraries();
                // The connector is stored only after GetLibraries succeeds. A failed attempt
                // leaves m_Connector null and m_Connected false.
                this.m_Connector = connector;
                this.m_Connected = true;
                this.Status("Connected.", false);
            });
            // The handler is suppressed during Fill, so the content types are loaded by the
            // explicit call that follows.
            this.Fill(this.libraryBox, libraries, this.m_Library.Id);
            this.LoadContentTypes();
        }

        private void LoadContentTypes()
        {
            var library = this.libraryBox.SelectedItem as SharePoint.Library;
            var contentTypes = new SharePoint.ContentType[0];
            // Without a connection or a selected library, contentTypes stays empty and the list is
            // cleared. A failed lookup also leaves it empty.
            if (this.m_Connector != null && library != null)
                this.Try(() => contentTypes = this.m_Connector.GetContentTypes(library));
            this.Fill(this.contentTypeBox, contentTypes, this.m_ContentType.Id);
            this.LoadFields();
        }

        /// <summary>One row per field of the content type; the choices shown are kept first.</summary>
        private void LoadFields()
        {
            // The choices shown are written into m_Mapping before the combos are removed. This
            // way, switching content type and back restores them, and entries for other fields are
            // kept.
            foreach (var box in this.mappingPanel.Controls.OfType<ComboBox>())
                this.m_Mapping[box.Name] = (string)Value(box, string.Empty);
            this.mappingPanel.Controls.Clear();

            var library = this.libraryBox.SelectedItem as SharePoint.Library;
            var contentType = this.contentTypeBox.SelectedItem as SharePoint.ContentType;
            // Without a connector, a library and a content type, the panel stays empty and the
            // mapping keeps only what m_Mapping holds.
            if (this.m_Connector == null || library == null || contentType == null)
                return;
            this.Try(() =>
            {
                foreach (var field in this.m_Connector.GetIndexFields(library, contentType))
                {
                    var box = NewComboBox();
                    box.Name = field.Id;
                    // The combo preselects the label stored for this field id, or "(none)" when
                    // the field is unmapped.
                    this.Fill(box, this.LabelItems(), this.MappedLabel(field.Id));
                    this.mappingPanel.Controls.Add(NewLabel(field.Name));
                    this.mappingPanel.Controls.Add(box);
                }
                // An empty row takes the spare height.
                this.mappingPanel.Controls.Add(new Label());
            });
        }

        private string MappedLabel(string fieldId)
        {
            // An unmapped field gives "", which matches the key of the "(none)" entry.
            return this.m_Mapping.TryGetValue(fieldId, out string label) ? label : string.Empty;
        }

        private IEnumerable<Item> LabelItems()
        {
            // "(none)" comes first with the key "", followed by one entry per job label, where the
            // key and the text are the same.
            return new[] { new Item(string.Empty, "(none)") }.Concat(this.m_IndexFieldLabels.Select(label => new Item(label, label)));
        }

        private void Accept()
        {
            try
            {
                // The result is discarded; the call only checks that Normalize does not throw.
                // Setting DialogResult closes the modal dialog.
                EvaluateDocumentName.Instance.Normalize(this.documentNameBox.Text);
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception)
            {
                // Any exception gives the same message, and the dialog stays open for correction.
                this.Status("Invalid document name.", true);
            }
        }

        /// <summary>Runs an action; a failure is shown, not thrown.</summary>
        private void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Only the message is shown; the action's remaining steps are skipped.
                this.Status(ex.Message, true);
            }
        }

        private void Status(string text, bool error)
        {
            this.statusLabel.Text = text;
            this.statusLabel.ForeColor = error ? Color.Red : SystemColors.ControlText;
        }

        private void Add(string caption, Control control, string name, Button button = null)
        {
            // The post-increment returns the old RowCount as the new row's index, then grows the
            // table by one row.
            var row = this.m_Table.RowCount++;
            this.m_Table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Name = name;
            control.Dock = DockStyle.Fill;
            this.m_Table.Controls.Add(NewLabel(caption), 0, row);
            this.m_Table.Controls.Add(control, 1, row);
            if (button == null)
                this.m_Table.SetColumnSpan(control, 2);
            else
                this.m_Table.Controls.Add(button, 2, row);
        }

        /// <summary>Refills a list without raising its change handlers, then preselects.</summary>
        private void Fill(ComboBox box, IEnumerable<object> items, object selected)
        {
            // The flag is cleared only if the refill completes, since the method has no
            // try/finally.
            this.m_Filling = true;
            box.Items.Clear();
            box.Items.AddRange(items.ToArray());
            Select(box, selected);
            this.m_Filling = false;
        }

        /// <summary>An entry's match key: an Item's value, else the Id.</summary>
        private static object Key(object item)
        {
            // Libraries and content types match by Id. Every other entry must be an Item; anything
            // else throws InvalidCastException.
            return item is SharePoint.Library library ? library.Id : item is SharePoint.ContentType type ? type.Id : ((Item)item).Value;
        }

        private static void Select(ComboBox box, object key)
        {
            // When nothing matches, FindIndex gives -1, and a SelectedIndex of -1 clears the
            // selection. Boxed Guids and strings compare by value through Equals.
            box.SelectedIndex = box.Items.Cast<object>().ToList().FindIndex(item => Key(item).Equals(key));
        }

        private static object Value(ComboBox box, object fallback)
        {
            // The fallback is returned only when no entry is selected.
            return box.SelectedItem == null ? fallback : Key(box.SelectedItem);
        }

        private static Label NewLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
        }

        private static ComboBox NewComboBox()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        }

        private static Button NewButton(string text, string name, EventHandler click)
        {
            var button = new Button { Text = text, Name = name, AutoSize = true };
            button.Click += click;
            return button;
        }
    }
}
