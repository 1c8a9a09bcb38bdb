/*
 * Runs the sign-in dialog: it collects a username and password, authenticates them on a background
 * worker, and reports the outcome in a status link label. Clicking the login button sets Busy, and
 * the worker stores the result of AuthManager.Authenticate in LoginResult. The completion handler
 * runs back on the UI thread, clears Busy, and then either closes the form (Success or
 * Authenticated) or shows a message for the failure. Callers read Cancelled, IsLoggedIn and
 * Username after the form closes.
 */
namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    using System;
    using System.Text;
    using System.Drawing;
    using System.Reflection;
    using System.Windows.Forms;
    using JalvaRia.SyncDrive.Application.TaskModel;
    using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;    

    public class LoginForm : Form
    {
        /// <summary>
        /// Seeded by the constructor and shown in the textbox on load. It is replaced by the typed
        /// text only on Success or Authenticated, so after a cancel or failure Username still
        /// returns the constructor's value.
        /// </summary>
        private string _username;
        private bool _cancelled;

        private System.ComponentModel.IContainer components;
        private BusyControl busy1;
        private Button cancel;
        private Button dologin;
        private TextBox password;
        private System.ComponentModel.BackgroundWorker worker;
        private Label passwordLabel;
        private TextBox username;
        private Label userNameLabel;
        private LinkLabel notYetRegisteredLink;
        private LinkLabel forgotPasswordLink;
        private PictureBox pictureBox1;
        private Label version;
        private LinkLabel status;
        private LinkLabel settingsLabel;

        /// <summary>
        /// Written by the worker in DoWork and read in the completion handler. HandlePartialContent
        /// may overwrite it with ServiceUnAvailable, and cancel sets it to Aborted.
        /// </summary>
        public LoginStates LoginResult { set; get; }

        /// <summary>
        /// Did the user cancel the login operation?
        /// </summary>
        public bool Cancelled
        {
            get { return _cancelled; }
        }

        /// <summary>
        /// Did the login succeed?
        /// </summary>
        public bool IsLoggedIn
        {
            // Only Success counts here, so an Authenticated result closes the form but reports
            // false.
            get { return LoginResult == LoginStates.Success; }
        }

        /// <summary>
        /// Username entered.
        /// </summary>
        public string Username
        {
            get { return _username; }
        }

        public LoginForm(string username)
        {
            // The culture is set before InitializeComponent so that the resources applied there
            // load in the configured language.
            InfrastructureDirector.ThreadingManager.SetCulture(
                InfrastructureDirector.PersistenceManager.Registry.LanguageToUse);
            InitializeComponent();
            // Mono's LinkLabel fails on every mouse event while its text is empty: the status line shows only with a text
            status.TextChanged += delegate { status.Visible = status.Text.Length > 0; };
            status.Visible = false;
            
            _username = username;
        }
        
        private void LoginLoad(object sender, EventArgs e)
        {
            Text = String.Format(Text, Application.ProductName);
            status.LinkArea = new LinkArea(0,0);
            if (!string.IsNullOrEmpty(_username))
                username.Text = _username;
            version.Text = Application.ProductVersion;
            version.Text = "v" +
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Same rule as username_TextChanged: login stays disabled until a username exists,
            // including a prefilled one.
            if (username.Text.Length > 0 )
            {
                dologin.Enabled = true;
            }
            else
            {
                dologin.Enabled = false;
            }
        }
        private void dologin_Click(object sender, EventArgs e)
        {
            // Setting Busy disables the login button, so a second click or Enter press cannot
            // start the worker while an attempt is running.
            Busy = true;
            status.LinkArea = new LinkArea(0, 0);
            status.Text = StringTable.Authenticating;
            worker.RunWorkerAsync();
        }

        private void worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs off the UI thread; the result is only kept here and is acted on in
            // worker_RunWorkerCompleted.
            LoginResult = ApplicationDirector.AuthManager.Authenticate(username.Text, password.Text);
        }

        private void HandlePartialContent()
        {
            // The tariff text with its clickable middle part is built only when SNCConfigOpCo
            // equals "IT"; any other value turns the partial result into ServiceUnAvailable.
            if (InfrastructureDirector.PersistenceManager.Registry.SNCConfigOpCo.CompareTo("IT") == 0)
            {
                String prefixText = String.Format(StringTable.TarrifRedirectPart1,
                    ApplicationUtilities.AssemblyProduct);
                StringBuilder SB = new StringBuilder();
                SB.Append(prefixText);
                SB.Append(StringTable.TarrifRedirectPart2);
                SB.Append(StringTable.TarrifRedirectPart3);
                status.Text = SB.ToString();
                // Only the second part is a link. With a 20-character prefix and a 10-character
                // Part2, characters 20 to 29 are clickable and open the registration URL through
                // status_LinkClicked.
                status.LinkArea = new LinkArea(prefixText.Length, StringTable.TarrifRedirectPart2.Length);
            }
            else
            {
                LoginResult = LoginStates.ServiceUnAvailable;
                status.Text = StringTable.ConnectionProblem;
            }
        }

        private void worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            Busy = false;
            // Cleared first so that a link left over from an earlier partial-content message is
            // not clickable under the new text.
            status.LinkArea = new LinkArea(0, 0);
                
            if (LoginResult == LoginStates.Success)
            {
                //Save username
                _username = username.Text;
                Close();
            }
            else if (LoginResult == LoginStates.PartialContent)
            {
                HandlePartialContent();
            }
            else if (LoginResult == LoginStates.InvalidCredentials)
            {
                status.Text = StringTable.IncorrectUsernamePassword;
            }

            else if(LoginResult==LoginStates.ServiceUnAvailable || LoginResult==LoginStates.RequestTimeout)
            {
                status.Text = StringTable.ConnectionProblem;
            }
            else if(LoginResult==LoginStates.AccountSuspended)
            {
                status.Text = StringTable.SuspendedAccount;
            }
            else if (LoginResult == LoginStates.ProxyAuthFailure)
            {
                status.Text = StringTable.ProxyAuthFailure;
            }
            else if (LoginResult == LoginStates.Unknown)
            {
                // Any state not handled below, such as Aborted, leaves the "Authenticating" text
                // in place.
                status.Text = "";
            }
            else if (LoginResult == LoginStates.MismatchedLCIDs)
            {
                // Try to proceed with login
                _username = username.Text;
                Close();
            }
        }
        /// <summary>
        /// Lets other code post a message; it also enables the label.
        /// </summary>
        public void setStatusText(String Text)
        {
            status.Enabled = true;
            status.Text = Text;
        }
        private void cancel_Click(object sender, EventArgs e)
        {
            // Also reached through Escape, because this button is the form's CancelButton and the
            // control box is hidden.
            _cancelled = true;
            LoginResult = LoginStates.Aborted;
            Close();
        }

        private void NotYetRegisteredLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            //start registration dialogue
            if (InfrastructureDirector.PersistenceManager.Configuration != null)
                InteractionUtilities.OpenBrowser(
                    InfrastructureDirector.PersistenceManager.Configuration.GetNotRegisteredURL());
        }

        private void ForgotPasswordLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            //Navigate to the service page
            if (InfrastructureDirector.PersistenceManager.Configuration != null)
                InteractionUtilities.OpenBrowser(
                    InfrastructureDirector.PersistenceManager.Configuration.GetServiceURL());
        }

        /// <summary>
        /// Write-only. Setting it to false re-enables login without checking whether the username
        /// is empty.
        /// </summary>
        internal bool Busy
        {
            set
            {
                busy1.Visible = value;
                dologin.Enabled = !value;
            }
        }

        private void username_TextChanged(object sender, EventArgs e)
        {
            if (username.Text.Length > 0)
            {
                dologin.Enabled = true;
            }
            else
            {
                dologin.Enabled = false;
            }
        }

        private void settingsLabelClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Proxy settings are shown through the program-wide settings form rather than a form
            // owned by this dialog.
            Program.SettingsFormInstance.ShowProxySettings();            
        }
        public void OnSettingsChangedAtLogin()
        {
            // The warning text is formatted with the product name and shown as a modal information
            // box.
            String settingsChangedWarningMessage = string.Format(StringTable.SettingsChangedAtLoginWarning,
                ApplicationUtilities.AssemblyProduct);
            MessageBox.Show(settingsChangedWarningMessage,
                          Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        private void status_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (InfrastructureDirector.PersistenceManager.Configuration != null)
                InteractionUtilities.OpenBrowser(
                    InfrastructureDirector.PersistenceManager.Configuration.GetRegistrationURL());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout and text come from the form's resources. AcceptButton makes Enter start a login,
        /// and ControlBox is off, so the dialog closes only through login or cancel.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginForm));
            this.cancel = new Button();
            this.dologin = new Button();
            this.password = new TextBox();
            this.worker = new System.ComponentModel.BackgroundWorker();
            this.passwordLabel = new Label();
            this.username = new TextBox();
            this.userNameLabel = new Label();
            this.notYetRegisteredLink = new LinkLabel();
            this.forgotPasswordLink = new LinkLabel();
            this.pictureBox1 = new PictureBox();
            this.version = new Label();
            this.status = new LinkLabel();
            this.settingsLabel = new LinkLabel();
            this.busy1 = new BusyControl();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // cancel
            // 
            resources.ApplyResources(this.cancel, "cancel");
            this.cancel.DialogResult = DialogResult.Cancel;
            this.cancel.Name = "cancel";
            this.cancel.UseVisualStyleBackColor = true;
            this.cancel.Click += new EventHandler(this.cancel_Click);
            // 
            // dologin
            // 
            resources.ApplyResources(this.dologin, "dologin");
            this.dologin.Name = "dologin";
            this.dologin.UseVisualStyleBackColor = true;
            this.dologin.Click += new EventHandler(this.dologin_Click);
            // 
            // password
            // 
            resources.ApplyResources(this.password, "password");
            this.password.Name = "password";
            // 
            // worker
            // 
            this.worker.WorkerSupportsCancellation = true;
            this.worker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.worker_DoWork);
            this.worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
            // 
            // passwordLabel
            // 
            resources.ApplyResources(this.passwordLabel, "passwordLabel");
            this.passwordLabel.Name = "passwordLabel";
            // 
            // username
            // 
            resources.ApplyResources(this.username, "username");
            this.username.Name = "username";
            this.username.TextChanged += new EventHandler(this.username_TextChanged);
            // 
            // userNameLabel
            // 
            resources.ApplyResources(this.userNameLabel, "userNameLabel");
            this.userNameLabel.Name = "userNameLabel";
            // 
            // notYetRegisteredLink
            // 
            resources.ApplyResources(this.notYetRegisteredLink, "notYetRegisteredLink");
            this.notYetRegisteredLink.Name = "notYetRegisteredLink";
            this.notYetRegisteredLink.TabStop = true;
            this.notYetRegisteredLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.NotYetRegisteredLink_LinkClicked);
            // 
            // forgotPasswordLink
            // 
            resources.ApplyResources(this.forgotPasswordLink, "forgotPasswordLink");
            this.forgotPasswordLink.Name = "forgotPasswordLink";
            this.forgotPasswordLink.TabStop = true;
            this.forgotPasswordLink.UseCompatibleTextRendering = true;
            this.forgotPasswordLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.ForgotPasswordLink_LinkClicked);
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Image = global::UX.InteractionModel.Desktop.ProductSpecificResources.Login;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // version
            // 
            resources.ApplyResources(this.version, "version");
            this.version.ForeColor = SystemColors.ControlDark;
            this.version.Name = "version";
            // 
            // status
            // 
            resources.ApplyResources(this.status, "status");
            this.status.BackColor = SystemColors.Control;
            this.status.Cursor = Cursors.Hand;
            this.status.Name = "status";
            this.status.LinkClicked += new LinkLabelLinkClickedEventHandler(this.status_LinkClicked);
            // 
            // settingsLabel
            // 
            resources.ApplyResources(this.settingsLabel, "settingsLabel");
            this.settingsLabel.Name = "settingsLabel";
            this.settingsLabel.TabStop = true;
            this.settingsLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.settingsLabelClicked);
            // 
            // busy1
            // 
            resources.ApplyResources(this.busy1, "busy1");
            this.busy1.Name = "busy1";
            this.busy1.Segments = 12;
            // 
            // LoginForm
            // 
            this.AcceptButton = this.dologin;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoValidate = AutoValidate.EnableAllowFocusChange;
            this.CancelButton = this.cancel;
            this.ControlBox = false;
            this.Controls.Add(this.settingsLabel);
            this.Controls.Add(this.status);
            this.Controls.Add(this.version);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.forgotPasswordLink);
            this.Controls.Add(this.notYetRegisteredLink);
            this.Controls.Add(this.busy1);
            this.Controls.Add(this.cancel);
            this.Controls.Add(this.dologin);
            this.Controls.Add(this.password);
            this.Controls.Add(this.passwordLabel);
            this.Controls.Add(this.username);
            this.Controls.Add(this.userNameLabel);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginForm";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.Load += new EventHandler(this.LoginLoad);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

}
