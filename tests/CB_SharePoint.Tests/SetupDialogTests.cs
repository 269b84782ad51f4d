/*
 * Drives the connector's setup dialog as a user would. Setup runs the host's Setup call on a
 * single-threaded-apartment thread, where a Windows Forms timer waits for the SetupDialog to open.
 * The timer then runs a script that finds controls by name, types, clicks and reads the status
 * label. Once the dialog closes, the test reads the settings back from the connector to see what
 * OK or Cancel kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CB_SharePoint.Dialog;
using Xunit;

namespace CB_SharePoint.Tests
{
    public class SetupDialogTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture site;

        public SetupDialogTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>Runs the host's Setup call on a UI thread while drive works the dialog it opens.</summary>
        private static void Setup(ExportConnector connector, Action<Func<string, Control>> drive)
        {
            // Set on the UI thread and rethrown on the test thread after Join, so a failed
            // assertion inside the script fails the test.
            Exception error = null;
            var thread = new Thread(() =>
            {
                // connector.Setup blocks while its dialog is open, so this timer, ticking every
                // 100 ms in the dialog's message loop, is what lets the script run.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (sender, e) =>
                {
                    var form = Application.OpenForms.OfType<SetupDialog>().FirstOrDefault();
                    if (form == null)
                        return;
                    // Stopped first so that a later tick cannot start the script a second time
                    // while it is still clicking.
                    timer.Stop();
                    try
                    {
                        drive(name => form.Controls.Find(name, true).Single());
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        // Closing the form ends the blocking Setup call; without it the thread,
                        // and the Join below, would wait forever.
                        form.Close();
                    }
                };
                timer.Start();
                try
                {
                    connector.Setup(ExpressHost.Program.Exporters, new ExpressHost.Job(new[] { "Number", "Date" }), new Dictionary<string, string>(), new ExpressHost.Application());
                }
                catch (Exception ex)
                {
                    // A failure from the script takes precedence over whatever Setup throws after
                    // the form was closed.
                    error = error ?? ex;
                }
                timer.Dispose();
            });
            // Windows Forms dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
        }

        private static byte[] Serialized(ExportConnector connector)
        {
            var output = new MemoryStream();
            connector.SerializeSettings(output);
            return output.ToArray();
        }

        [Fact]
        public void SetupConnectsAndWritesTheChoicesOnOKButNotOnCancel()
        {
            var connector = new ExportConnector();
            connector.DeserializeSettings(new MemoryStream());
            var messages = new List<string>();
            Setup(connector, find =>
            {
                Action<string> click = name => ((Button)find(name)).PerformClick();
                Action<string, string> choose = (name, text) => ((ComboBox)find(name)).SelectedIndex = ((ComboBox)find(name)).FindStringExact(text);
                find("urlBox").Text = this.site.Url;
                find("userBox").Text = SiteFixture.User;
                find("passwordBox").Text = "wrong";
                click("connectButton");
                messages.Add(find("statusLabel").Text);
                find("passwordBox").Text = SiteFixture.Password;
                click("connectButton");
                choose("libraryBox", "Documents");
                choose("contentTypeBox", "Invoice");
                choose("InvoiceNumber", "Number");
                // The stray quote makes OK refuse the name and keep the dialog open, as the
                // made-up activation code does below. The later name {BatchName}/{@Number} is
                // stored as <BatchName>"/"<IndexValue1>, because Number is the job's first index
                // field.
                find("documentNameBox").Text = "{BatchName}/\"{@Number}";
                click("okButton");
                messages.Add(find("statusLabel").Text);
                find("activationCodeBox").Text = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY-Z0123-45678";
                click("activateButton");
                messages.Add(find("statusLabel").Text);
                find("documentNameBox").Text = "{BatchName}/{@Number}";
                click("okButton");
            });
            Assert.Equal(new[] { "The request failed with HTTP status 401: Unauthorized.", "Invalid document name.", "Invalid activation code." }, messages);
            var settings = SharePointSettings.Deserialize(ExportConnector.StringId, new MemoryStream(Serialized(connector)));
            Assert.Equal(new object[] { true, "Documents", "Invoice", "Number", "<BatchName>\"/\"<IndexValue1>" },
                         new object[] { settings.Connected, settings.Library.Name, settings.ContentType.Name, settings.IndexFieldMapping["InvoiceNumber"], settings.DocumentName });

            var saved = Serialized(connector);
            // Cancel must leave the serialized settings unchanged although the URL was edited, and
            // the reopened dialog must show the saved content type.
            Setup(connector, find =>
            {
                Assert.Equal("Invoice", find("contentTypeBox").Text);
                find("urlBox").Text = "http://elsewhere/";
                ((Button)find("cancelButton")).PerformClick();
            });
            Assert.Equal(saved, Serialized(connector));
        }

        /// <summary>
        /// A text whose only option sits in a sub menu.
        /// </summary>
        private class SubMenuText : GALRANIA.Common.EvaluateText
        {
            internal override string Label() { return "Sub menus"; }
            internal override GALRANIA.Common.EvaluateOption[] Options() { return new[] { new GALRANIA.Common.EvaluateOption("Menu", "Sub menu", "Option", "{Option}", "", "<Option>", true) }; }
            internal override Syntax SyntaxCheck() { return Syntax.Text; }
            internal override string OptionValue(string tag, bool allowAllFields) { return tag; }
        }

        [Fact]
        public void AMenuCanStartWithASubMenu()
        {
            // Passes when building the menu throws nothing.
            new SubMenuText().UpdateMenu(new DevExpress.XtraBars.PopupMenu(new DevExpress.XtraBars.BarManager()), (sender, e) => { });
        }
    }
}
