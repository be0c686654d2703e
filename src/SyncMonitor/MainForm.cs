/*
 * A Windows Forms editor for the saved company list that the sync service reads. The left panel
 * has one button per company plus an add button, and the table on the right edits the current
 * company. Typed values are copied into that company's CompanyMeta only when another company is
 * selected or Save is pressed, and Save writes the whole list at once. Catalogs are listed using
 * the server login as typed. API keys are checked against the account, which fills in the name
 * shown on the company's button.
 */
using System.Data;
using System.Diagnostics;
using DataIntegratorShared;

namespace SyncMonitor
{
    /// <summary>
    /// The companies that the sync service reads: one button each on the left, the chosen one's
    /// settings on the right.
    /// </summary>
    public class MainForm : Form
    {
        //============================================================
        #region --------================ Controls ==================
        //============================================================

        internal readonly Panel panelCompanies = new() { Dock = DockStyle.Left, Width = 190, BackColor = Color.AliceBlue };
        internal readonly NoFocusCueButton btnAddCompany = CompanyButton("btnAddCompany", "+ Add company");
        internal readonly TextBox txtServer = new(), txtUser = new(), txtPassword = new() { UseSystemPasswordChar = true };
        internal readonly ComboBox cboCatalog = new();
        internal readonly Button btnCatalogs = new() { Text = "List catalogs", AutoSize = true };
        internal readonly TextBox txtApiKey = new(), txtApiPassword = new() { UseSystemPasswordChar = true };
        internal readonly Button btnCheckApi = new() { Text = "Check API keys", AutoSize = true };
        internal readonly Label lblAccount = new() { AutoSize = true };
        internal readonly CheckBox chkSyncTemporaryVendors = new() { Text = "Sync temporary vendors", AutoSize = true };
        internal readonly CheckBox chkSyncGLs = new() { Text = "Sync GL accounts", AutoSize = true };
        internal readonly CheckBox chkSyncItems = new() { Text = "Sync items", AutoSize = true };
        internal readonly CheckBox chkSyncAllFirstRun = new() { Text = "Sync everything on the next run", AutoSize = true };
        internal readonly CheckBox chkLogToLocalFile = new() { Text = "Log to a local file", AutoSize = true };
        internal readonly TextBox txtExclusions = new() { Multiline = true, Height = 80, ScrollBars = ScrollBars.Vertical };
        internal readonly Button btnSave = new() { Text = "Save", AutoSize = true };

        #endregion

        private readonly ButtonSelector _buttonSelector = new();
        private readonly Error _error = new();
        /// <summary>
        /// These are the same objects held in each company button's Tag, so ButtonOf finds a button
        /// by reference and edits reach the list that Save writes.
        /// </summary>
        private readonly List<CompanyMeta> _companies;
        /// <summary>
        /// This is null only until the constructor's first SelectCompany call; the constructor
        /// always selects or adds a company, so the button handlers never see null.
        /// </summary>
        private CompanyMeta _current;

        public MainForm()
        {
            Text = "SyncMonitor";
            ClientSize = new Size(900, 480);
            var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true };
            // Each call adds a label and then a flow panel, filling one row of the two-column
            // table; an empty label gives an unlabelled row.
            void Row(string label, params Control[] controls)
            {
                var cell = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
                // Only text boxes and combo boxes are widened to 240; buttons and check boxes keep
                // their automatic size.
                foreach (var c in controls.Where(c => c is TextBox || c is ComboBox)) c.Width = 240;
                cell.Controls.AddRange(controls);
                fields.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                fields.Controls.Add(cell);
            }
            Row("Database server", txtServer);
            Row("User", txtUser);
            Row("Password", txtPassword);
            Row("Catalog", cboCatalog, btnCatalogs);
            Row("API key", txtApiKey);
            Row("API password", txtApiPassword, btnCheckApi);
            Row("Account", lblAccount);
            Row("Options", chkSyncTemporaryVendors, chkSyncGLs, chkSyncItems);
            Row("", chkSyncAllFirstRun, chkLogToLocalFile);
            Row("Vendor classes left out (one a line)", txtExclusions);
            Row("", btnSave);
            Controls.Add(fields);
            Controls.Add(panelCompanies);

            btnAddCompany.Click += (s, e) => AddCompany();
            btnCatalogs.Click += (s, e) => ListCatalogs();
            btnCheckApi.Click += async (s, e) => await CheckApiKeys();
            btnSave.Click += (s, e) => SaveCompanies();

            try
            {
                // With no settings file yet, the form starts from an empty list rather than an
                // error.
                _companies = ConnectionHelper.GetSavedCompanies();
            }
            catch (FileNotFoundException)
            {
                _companies = new List<CompanyMeta>();
            }
            panelCompanies.Controls.Add(btnAddCompany);
            _companies.ForEach(AddButton);
            // An empty list gets a blank company at once, so there is always a current company to
            // edit.
            if (_companies.Count == 0) AddCompany();
            else SelectCompany(_companies[0]);
        }

        private static NoFocusCueButton CompanyButton(string name, string text) => new()
        {
            Name = name, Text = text, Dock = DockStyle.Top, Height = 40, FlatStyle = FlatStyle.Flat, BackgroundImageLayout = ImageLayout.Stretch,
        };

        private void AddButton(CompanyMeta company)
        {
            // The name counts the controls already present, the add button included, so the first
            // company button is btnCompany1.
            var button = CompanyButton("btnCompany" + panelCompanies.Controls.Count, CompanyTitle(company));
            button.Tag = company;
            button.Click += (s, e) => SelectCompany(company);
            // Example: after adding A and then B, the index order is add, B, A. Docking starts
            // from the highest index, so A sits on top, then B, then the add button.
            panelCompanies.Controls.Add(button);
            // Docked to the top in reverse order: the add button (first) stays last, companies in turn.
            panelCompanies.Controls.SetChildIndex(button, 1);
        }

        /// <summary>
        /// Tag is compared by reference. First would throw if a company had no button, but every
        /// company in the list is passed to AddButton.
        /// </summary>
        private NoFocusCueButton ButtonOf(CompanyMeta company) => panelCompanies.Controls.OfType<NoFocusCueButton>().First(b => b.Tag == company);

        /// <summary>
        /// The ?? operator skips only null, so an empty account name or catalog is shown as it is
        /// instead of falling through to the next choice.
        /// </summary>
        private static string CompanyTitle(CompanyMeta company) => company.ApiCreds.Company ?? company.DB.Catalog ?? "New company";

        private void AddCompany()
        {
            // DB, UnPw and ApiCreds are created here because SelectCompany and ReadFields read
            // through them; SyncAllFirstRun starts true, so the service's first pass for this
            // company runs as a first run.
            var company = new CompanyMeta { DB = new DbMeta { UnPw = new Creds() }, ApiCreds = new Creds(), SyncAllFirstRun = true };
            _companies.Add(company);
            AddButton(company);
            SelectCompany(company);
        }

        /// <summary>
        /// Keeps what was typed for the company shown, then shows the chosen one.
        /// </summary>
        private void SelectCompany(CompanyMeta company)
        {
            // This is skipped on the constructor's first call, when no company is shown yet.
            if (_current != null) ReadFields(_current);
            _current = company;
            _buttonSelector.SelectButton(panelCompanies.Controls, ButtonOf(company));
            txtServer.Text = company.DB.Source;
            txtUser.Text = company.DB.UnPw.Username;
            txtPassword.Text = company.DB.UnPw.Password;
            cboCatalog.Text = company.DB.Catalog;
            txtApiKey.Text = company.ApiCreds.Username;
            txtApiPassword.Text = company.ApiCreds.Password;
            // The account name is only displayed; ReadFields never reads it back, and only
            // CheckApiKeys sets it.
            lblAccount.Text = company.ApiCreds.Company;
            chkSyncTemporaryVendors.Checked = company.SyncTemporaryVendors;
            chkSyncGLs.Checked = company.SyncGLs;
            chkSyncItems.Checked = company.SyncItems;
            chkSyncAllFirstRun.Checked = company.SyncAllFirstRun;
            chkLogToLocalFile.Checked = company.LogToLocalFile;
            txtExclusions.Lines = company.VendorClassExclusionList.ToArray();
        }

        private void ReadFields(CompanyMeta company)
        {
            company.DB.Source = txtServer.Text;
            company.DB.UnPw.Username = txtUser.Text;
            company.DB.UnPw.Password = txtPassword.Text;
            company.DB.Catalog = cboCatalog.Text;
            company.ApiCreds.Username = txtApiKey.Text;
            company.ApiCreds.Password = txtApiPassword.Text;
            company.SyncTemporaryVendors = chkSyncTemporaryVendors.Checked;
            company.SyncGLs = chkSyncGLs.Checked;
            company.SyncItems = chkSyncItems.Checked;
            company.SyncAllFirstRun = chkSyncAllFirstRun.Checked;
            company.LogToLocalFile = chkLogToLocalFile.Checked;
            // Example: the lines "  10 ", "" and "20" are kept as "10" and "20".
            company.VendorClassExclusionList = txtExclusions.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }

        internal void ListCatalogs()
        {
            try
            {
                // This uses the server and login as typed, not as saved, and replaces the list
                // items with the database_name column of the result.
                var catalogs = new DataHelper().GetCatalogs(txtServer.Text, txtUser.Text, txtPassword.Text);
                cboCatalog.Items.Clear();
                cboCatalog.Items.AddRange(catalogs.Rows.Cast<DataRow>().Select(r => r["database_name"]).ToArray());
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Asks the API for the account of these keys and keeps its company name.
        /// </summary>
        internal async Task CheckApiKeys()
        {
            try
            {
                var controller = new RalviraSDKController();
                // The keys come from the text boxes, so they can be checked before Save.
                controller.ApiSettings.ApiKey = txtApiKey.Text;
                controller.ApiSettings.SecretKey = txtApiPassword.Text;
                // On success the name is stored on the current company and its button is retitled;
                // if GetAccount throws, neither changes.
                lblAccount.Text = _current.ApiCreds.Company = await controller.GetAccount();
                ButtonOf(_current).Text = CompanyTitle(_current);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        internal void SaveCompanies()
        {
            try
            {
                // Only the shown company needs reading here, because the others were read when the
                // user switched away from them.
                ReadFields(_current);
                // Only the current company gets the timestamp, even if other companies were edited
                // earlier in the session.
                _current.LastSettingsChange = DateTime.Now;
                ConnectionHelper.SaveCompanySettings(_companies);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void ShowError(Exception ex)
        {
            // All three button handlers send their exceptions here: the message is written to the
            // event log and then shown to the user.
            _error.LogEvent(ex.Message, EventLogEntryType.Error);
            _error.ErrorMessage(ex);
        }

        /// <summary>
        /// A second start of the program asks this window to come to the front.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // A minimized window is restored before it is shown and activated, and base.WndProc
            // still runs for every message, this one included.
            if (m.Msg == NativeMethods.WM_SHOWME)
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
            }
            base.WndProc(ref m);
        }
    }
}
