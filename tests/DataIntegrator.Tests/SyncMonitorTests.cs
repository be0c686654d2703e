/*
 * Drives the SyncMonitor main window and its helper classes in-process. Each test gets a new,
 * shown MainForm, with the shared Companies.json cleared first and restored on Dispose. The
 * constructor receives the StandIns fixture through the shared collection, so the SQL and API
 * processes are running, but it does not reset them. Tests fill in the window's controls and click
 * its buttons with PerformClick. They then read results back through ConnectionHelper or the
 * controls, pumping messages with Application.DoEvents where the window awaits work.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DataIntegratorShared;
using SyncMonitor;
using Xunit;

namespace DataIntegrator.Tests
{
    /// <summary>
    /// SyncMonitor's window and classes, shown on the display (Xvfb in the README's test command).
    /// </summary>
    [Collection("stand-ins")]
    public class SyncMonitorTests : IDisposable
    {
        /// <summary>
        /// This is the same settings file the library tests use; each test deletes it so the window
        /// starts with no saved companies.
        /// </summary>
        private static readonly string SavedFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralvira\\Services", "Companies.json");
        /// <summary>
        /// The field initializer reads the file before the constructor body deletes it, so Dispose
        /// can put the old text back.
        /// </summary>
        private readonly string _kept = File.Exists(SavedFile) ? File.ReadAllText(SavedFile) : null;
        private readonly MainForm _form;

        public SyncMonitorTests(StandIns standIns)
        {
            // The file is deleted before MainForm is created, so the window loads no saved
            // companies.
            File.Delete(SavedFile);
            // As on the program's own thread, an await in the window resumes through its messages.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _form = new MainForm();
            _form.Show();
        }

        public void Dispose()
        {
            _form.Close();
            if (_kept != null) File.WriteAllText(SavedFile, _kept); else File.Delete(SavedFile);
        }

        [Fact]
        public void TheChosenButtonIsMarkedAndTheOthersCleared()
        {
            // SelectButton gets the whole collection so it can clear the buttons it did not
            // choose.
            var buttons = new[] { new NoFocusCueButton { Name = "a" }, new NoFocusCueButton { Name = "b" } };
            var panel = new Panel();
            panel.Controls.AddRange(buttons);
            new ButtonSelector().SelectButton(panel.Controls, buttons[1]);
            // The chosen button gets OldLace, a bold font and a background image; the other goes
            // back to AliceBlue, a regular font and no image.
            Assert.Equal(Color.OldLace, buttons[1].BackColor);
            Assert.True(buttons[1].Font.Bold);
            Assert.NotNull(buttons[1].BackgroundImage);
            Assert.Equal(Color.AliceBlue, buttons[0].BackColor);
            Assert.False(buttons[0].Font.Bold);
            Assert.Null(buttons[0].BackgroundImage);
        }

        [Fact]
        public void ACompanyFilledInAndSavedComesBack()
        {
            // After the add, panelCompanies holds three controls, and the one at index 1 shows the
            // selected color.
            _form.btnAddCompany.PerformClick();
            Assert.Equal(3, _form.panelCompanies.Controls.Count);
            Assert.Equal(Color.OldLace, _form.panelCompanies.Controls[1].BackColor);
            _form.txtServer.Text = "127.0.0.1," + StandIns.SqlPort;
            _form.txtUser.Text = "sa";
            _form.txtPassword.Text = StandIns.SqlPassword;
            _form.cboCatalog.Text = "TWO";
            _form.txtApiKey.Text = StandIns.ApiKey;
            _form.chkLogToLocalFile.Checked = true;
            // Blank lines and the trailing space in the exclusions box are dropped on save,
            // leaving two entries.
            _form.txtExclusions.Text = "EMPLOYEE\r\n\r\nTEMP ";
            _form.btnSave.PerformClick();

            // The new company is the second saved entry, and its password reads back in plain
            // text.
            var saved = ConnectionHelper.GetSavedCompanies();
            Assert.Equal(2, saved.Count);
            Assert.Equal(StandIns.SqlPassword, saved[1].DB.UnPw.Password);
            Assert.Equal("TWO", saved[1].DB.Catalog);
            Assert.True(saved[1].LogToLocalFile);
            Assert.Equal(new[] { "EMPLOYEE", "TEMP" }, saved[1].VendorClassExclusionList);
            // Saving stamps LastSettingsChange, so it no longer holds the minimum value.
            Assert.NotEqual(DateTime.MinValue, saved[1].LastSettingsChange);
        }

        [Fact]
        public void CatalogsAreListedAndTheApiKeysChecked()
        {
            _form.txtServer.Text = "127.0.0.1," + StandIns.SqlPort;
            _form.txtUser.Text = "sa";
            _form.txtPassword.Text = StandIns.SqlPassword;
            // ListCatalogs connects with the three text boxes and fills cboCatalog in the order
            // checked below.
            _form.ListCatalogs();
            Assert.Equal(new object[] { "master", "DYNAMICS", "TWO" }, _form.cboCatalog.Items.Cast<object>());

            _form.txtApiKey.Text = StandIns.ApiKey;
            _form.txtApiPassword.Text = StandIns.ApiPassword;
            // The returned task resumes through the window's message loop, so the test pumps
            // messages until it completes; blocking with Wait would stop that loop.
            var check = _form.CheckApiKeys();
            while (!check.IsCompleted) Application.DoEvents();
            // A valid key pair shows the account name both in lblAccount and on the last control
            // of panelCompanies.
            Assert.Equal("Fabrikam, Inc.", _form.lblAccount.Text);
            Assert.Equal("Fabrikam, Inc.", _form.panelCompanies.Controls.Cast<Control>().Last().Text);
        }

        [Fact]
        public void ASecondStartsMessageBringsTheWindowBack()
        {
            // Hidden: Xvfb has no window manager, so Mono can't minimize a window there.
            _form.Hide();
            // Builds a WM_SHOWME message for the window's handle and hands it straight to the
            // window's message target.
            var showMe = Message.Create(_form.Handle, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
            _form.WindowTarget.OnMessage(ref showMe);
            // Handling the message makes the window visible again and leaves it in the normal
            // state.
            Assert.True(_form.Visible);
            Assert.Equal(FormWindowState.Normal, _form.WindowState);
        }

        [Fact]
        public void AFailureIsShownAndLoggedAndTheWindowStaysUsable()
        {
            _form.txtServer.Text = "127.0.0.1," + StandIns.SqlPort;
            _form.txtUser.Text = "sa";
            _form.txtPassword.Text = "wrong";
            // Mono keeps the event log in files under this folder.
            var log = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));
            // Pointing the event log at a new folder for each run lets the test find exactly one
            // log file afterwards.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + log);
            string caption = null;
            // The dialog is modal: a timer of the window's own thread closes it.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // The first open form other than _form is taken to be the error dialog; its
                    // caption is kept and it is closed so that ListCatalogs can return.
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _form);
                    if (dialog == null) return;
                    caption = dialog.Text;
                    dialog.Close();
                };
                timer.Start();
                // ListCatalogs does not return while the modal dialog is open, and the timer ticks
                // run inside that dialog's message loop.
                _form.ListCatalogs();
            }
            // A wrong password shows an error dialog, leaves the catalog list empty and writes the
            // login failure to the event log.
            Assert.StartsWith("Error with", caption);
            Assert.Empty(_form.cboCatalog.Items);
            Assert.Contains("Login failed", File.ReadAllText(Directory.GetFiles(log, "*.log", SearchOption.AllDirectories).Single()));

            // The same window then lists catalogs once the right password is entered.
            _form.txtPassword.Text = StandIns.SqlPassword;
            _form.ListCatalogs();
            Assert.Contains("TWO", _form.cboCatalog.Items.Cast<object>());
        }
    }
}
