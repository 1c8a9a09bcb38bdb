using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.UX.InteractionModel.Desktop;
using Xunit;
using static SyncDrive.Tests.UiThread;
using RecentActivity = global::UX.InteractionModel.Desktop.RecentActivity;

namespace SyncDrive.Tests
{
    /// <summary>
    /// The forms of part 009, created as the program creates them and driven on the UI thread
    /// under Xvfb; the settings go to the test registry of the server fixture.
    /// </summary>
    [Collection(ServerFixture.Collection)]
    public class UiTests : IDisposable
    {
        #region Fields

        private static readonly ResourceManager _strings = new ResourceManager("JalvaRia.SyncDrive.UX.InteractionModel.Desktop.StringTable", typeof(Program).Assembly);

        private readonly ServerFixture _server;

        private readonly List<Form> _forms = new List<Form>();

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "uitests-" + Guid.NewGuid().ToString("N"));

        #endregion

        #region Helpers

        public UiTests(ServerFixture server)
        {
            _server = server;
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            UiThread.Run(delegate
            {
                foreach (Form form in _forms)
                {
                    form.Dispose();
                }
            });
            Program.SettingsFormInstance = null;
            Directory.Delete(_dir, true);
            Assert.Empty(UiThread.TakeErrors());
        }

        /// <summary>
        /// Creates the form on the UI thread and keeps it for disposal.
        /// </summary>
        private T Create<T>(Func<T> create) where T : Form
        {
            T form = UiThread.Run(create);
            _forms.Add(form);
            return form;
        }

        /// <summary>
        /// Calls a private method of a form, as its event handlers do.
        /// </summary>
        private static void Invoke(Form form, string method, params object[] args)
        {
            form.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        private static string Text(string name)
        {
            return _strings.GetString(name);
        }

        /// <summary>
        /// Loads the configuration of the replacement server as the program does at start.
        /// </summary>
        private void LoadConfiguration()
        {
            _server.UseAsConfigHost();
            SNCConfigurationUpdate update = new SNCConfigurationUpdate("ie", false);
            update.DoUpdate();
            InfrastructureDirector.PersistenceManager.LoadConfig(update.SNCConfig);
        }

        /// <summary>
        /// Opens a login dialog as UICredentialsProvider does and presses Login with the password;
        /// returns the dialog once the attempt has ended.
        /// </summary>
        private LoginForm TryLogIn(string password, out IAsyncResult dialog)
        {
            LoginForm form = Create(() => new LoginForm(_server.User));
            dialog = UiThread.Begin(() => form.ShowDialog());
            UiThread.WaitFor(() => form.Visible, "the login dialog");
            UiThread.Run(delegate
            {
                Field<TextBox>(form, "password").Text = password;
                Field<Button>(form, "dologin").PerformClick();
            });
            UiThread.WaitFor(() => Field<Button>(form, "dologin").Enabled, "the login attempt");
            return form;
        }

        #endregion

        #region Tests

        [Fact]
        public void LoginFormEnablesLoginOnlyWithAName()
        {
            LoginForm empty = Create(() => new LoginForm(""));
            LoginForm named = Create(() => new LoginForm("alice"));
            UiThread.Run(delegate
            {
                empty.Show();
                named.Show();
                Button login = Field<Button>(empty, "dologin");
                Assert.False(login.Enabled);
                Field<TextBox>(empty, "username").Text = "bob";
                Assert.True(login.Enabled);
                Field<TextBox>(empty, "username").Text = "";
                Assert.False(login.Enabled);
                Assert.True(Field<Button>(named, "dologin").Enabled);
                Assert.Equal("alice", Field<TextBox>(named, "username").Text);
            });
        }

        [Fact]
        public void LoginFormTakesThePointerOverItsEmptyStatusLine()
        {
            LoginForm form = Create(() => new LoginForm(""));
            bool moved = false;
            UiThread.Run(delegate
            {
                form.Show();
                LinkLabel status = Field<LinkLabel>(form, "status");
                form.MouseMove += delegate { moved = true; };
                status.MouseMove += delegate { moved = true; };
                Cursor.Position = System.Drawing.Point.Empty;
                Cursor.Position = form.PointToScreen(new System.Drawing.Point(status.Left + status.Width / 2, status.Top + status.Height / 2));
            });
            UiThread.WaitFor(() => moved, "the pointer over the status line");
        }

        [Fact]
        public void LoginFormLinksOpenTheConfiguredAddresses()
        {
            LoadConfiguration();
            string opened = Path.Combine(_dir, "opened.txt");
            File.WriteAllText(Path.Combine(_dir, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(_dir, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", _dir + ":" + path);
            try
            {
                LoginForm form = Create(() => new LoginForm(""));
                UiThread.Run(delegate
                {
                    form.Show();
                    foreach (string name in new[] { "notYetRegisteredLink", "forgotPasswordLink" })
                    {
                        LinkLabel link = Field<LinkLabel>(form, name);
                        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    }
                });
                UiThread.WaitFor(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2, "both addresses opened");
                IConfiguration configuration = InfrastructureDirector.PersistenceManager.Configuration;
                Assert.Equal(new[] { configuration.GetNotRegisteredURL(), configuration.GetServiceURL() }, File.ReadAllLines(opened));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void RecentActivityStaysInTheTrayMenuAfterAConfigurationCheck()
        {
            // The feature list is parsed once at start, as SyncDriveHiddenContext does; the periodic check loads the configuration again
            LoadConfiguration();
            InfrastructureDirector.PersistenceManager.Configuration.ParseNpValues(global::UX.InteractionModel.Desktop.Resource.FeaturList);
            LoadConfiguration();
            Assert.NotEqual(0, InfrastructureDirector.PersistenceManager.Configuration.RecentActivity);
        }

        [Fact]
        public void SettingsFormProxyTabSavesItsValues()
        {
            SettingsForm settings = Create(() => Program.SettingsFormInstance = new SettingsForm());
            PersistenceManager persistence = InfrastructureDirector.PersistenceManager;
            IAsyncResult dialog = UiThread.Begin(() => typeof(Program).GetMethod("ChangeProxySettings", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null));
            UiThread.WaitFor(() => settings.Visible, "the proxy dialog");
            UiThread.Run(delegate
            {
                Assert.Same(Field<TabPage>(settings, "proxySettingsTabPage"), Field<TabControl>(settings, "mainTabControl").SelectedTab);
                Assert.False(Field<TabPage>(settings, "generalTabPage").Enabled);
                Field<ComboBox>(settings, "proxyTypeComboBox").SelectedIndex = 2;
                Assert.True(Field<TextBox>(settings, "proxyHostTextBox").Enabled);
                Field<TextBox>(settings, "proxyHostTextBox").Text = " proxy.test ";
                Field<NumericUpDown>(settings, "proxyPortUpDown").Value = 3128;
                Field<TextBox>(settings, "proxyUserTextBox").Text = "puser";
                Field<TextBox>(settings, "proxyPasswordTextBox").Text = "ppass";
                Field<Button>(settings, "okButton").PerformClick();
            });
            Assert.Equal(DialogResult.OK, UiThread.End<object>(dialog));
            Assert.Equal(2, persistence.Registry.ProxyType);
            Assert.Equal("proxy.test", persistence.Registry.ProxyHost);
            Assert.Equal(3128, persistence.Registry.ProxyPort);
            string user = "", password = "";
            Assert.True(persistence.GetProxyCredentials(ref user, ref password));
            Assert.Equal("puser", user);
            Assert.Equal("ppass", password);
        }

        [Fact]
        public void TrayMenuPauseTogglesNetworkAccess()
        {
            SettingsForm settings = Create(() => Program.SettingsFormInstance = new SettingsForm());
            NetworkAccessManager network = DomainDirector.NetworkAccessManager;
            Recorder recorder = new Recorder();
            network.Initialize(null, recorder);
            bool before = network.IsNotPaused;
            ToolStripMenuItem pause = Field<ToolStripMenuItem>(settings, "pauseSyncingMenuItem");
            UiThread.Run(() => pause.PerformClick());
            Assert.Equal(!before, network.IsNotPaused);
            Assert.Equal(Text(before ? "ResumeSyncing" : "PauseSyncing"), UiThread.Run(() => pause.Text));
            Assert.Contains(recorder.Events, e => e is NetworkAccessManager.CommsChangedFeatureEvent && !((NetworkAccessManager.CommsChangedFeatureEvent)e).Connected);
            UiThread.Run(() => pause.PerformClick());
            Assert.Equal(before, network.IsNotPaused);
            Assert.Equal(Text(before ? "PauseSyncing" : "ResumeSyncing"), UiThread.Run(() => pause.Text));
        }

        [Fact]
        public void ModemRoamingPausesSyncingAndNoModemResumesIt()
        {
            LoadConfiguration();
            string state = Path.Combine(_dir, "modem.state");
            File.WriteAllText(state, "state=NotAttached\n");
            InfraTests.RegisterModemManager(state);
            SettingsForm settings = Create(() => Program.SettingsFormInstance = new SettingsForm());
            NetworkAccessManager network = DomainDirector.NetworkAccessManager;
            network.Initialize(null, new Recorder());
            // This machine's adapter is Ethernet: the hardware check's answer for a mobile-broadband adapter alone is set
            object check = typeof(NetworkAccessManager).GetField("_hardwareCheck", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(network);
            check.GetType().GetProperty("UsingUSBModem").SetValue(check, true);
            RegistryProvider registry = InfrastructureDirector.PersistenceManager.Registry;
            registry.PauseSyncOnUsingUSBModem = false;
            registry.PauseSyncWhenRoaming = true;
            ToolStripMenuItem pause = Field<ToolStripMenuItem>(settings, "pauseSyncingMenuItem");
            using (USBModemManager modem = new USBModemManager())
            {
                modem.Initialize(null, new SysTrayUSBModemObserver());
                modem.Activate();
                Assert.True(network.IsCommsEnabled);

                File.WriteAllText(state, "state=Connected\nbearer=HSDPA\nroaming=false\nnetwork=Home\n");
                modem.ModemHandler.CheckNow();
                Assert.True(network.IsCommsEnabled);

                File.WriteAllText(state, "state=Connected\nbearer=HSDPA\nroaming=true\nnetwork=Abroad\n");
                modem.ModemHandler.CheckNow();
                Assert.False(network.IsCommsEnabled);
                Assert.Equal(Text("ResumeSyncing"), pause.Text);

                File.WriteAllText(state, "state=NotAttached\n");
                modem.ModemHandler.CheckNow();
                Assert.True(network.IsCommsEnabled);
            }
            registry.PauseSyncOnUsingUSBModem = true;
        }

        [Theory]
        [InlineData(UpdateType.Voluntary)]
        [InlineData(UpdateType.Mandatory)]
        public void UpdateAvailableFormOffersTheUpdate(UpdateType type)
        {
            ApplicationUpdateData data = new ApplicationUpdateData { Type = type, Version = "9.8.7.6" };
            UpdateAvailableForm form = Create(() => new UpdateAvailableForm(ref data));
            IAsyncResult dialog = UiThread.Begin(() => form.ShowDialog());
            UiThread.WaitFor(() => form.Visible, "the update dialog");
            Button accept = Field<Button>(form, "button1");
            Button other = Field<Button>(form, "button2");
            UiThread.Run(delegate
            {
                Assert.Equal(string.Format(Text("UpdateMessageTitle"), "SyncDrive"), form.Text);
                Assert.Contains("9.8.7.6", Field<Label>(form, "label1").Text);
                Assert.Equal(type == UpdateType.Voluntary, accept.Visible);
                Assert.True(other.Visible);
                if (type == UpdateType.Mandatory)
                {
                    Assert.Equal(Text("DownloadAndInstall"), other.Text);
                }
                (type == UpdateType.Mandatory ? other : accept).PerformClick();
            });
            Assert.Equal(DialogResult.OK, UiThread.End<DialogResult>(dialog));
        }

        [Fact]
        public void DownloadProgressFormShowsProgressAndCancels()
        {
            string source = Path.Combine(_dir, "setup.bin");
            File.WriteAllBytes(source, new byte[256 * 1024]);
            DownloadProgressForm form = Create(() => new DownloadProgressForm());
            int cancels = 0;
            UiThread.Run(delegate
            {
                form.SetDescription("Downloading 9.8.7.6");
                form.OnDownloadCancelled += () => cancels++;
                form.Show();
            });
            ApplicationUpdate update = new ApplicationUpdate(_dir + Path.DirectorySeparatorChar, "setup.tmp", false);
            update.Data.URL = new Uri(source).AbsoluteUri;
            bool done = false;
            // Started on the UI thread, as Program does, so the download's events reach the form in order
            UiThread.Run(() => Assert.True(update.downloadUpdate(Path.Combine(_dir, "setup.tmp"), form.UpdateDownloadProgress, (s, e) => done = true)));
            UiThread.WaitFor(() => done && Field<ProgressBar>(form, "downloadProgressBar").Value == 100, "the progress to reach 100");
            UiThread.Run(delegate
            {
                Assert.Equal("Downloading 9.8.7.6", Field<Label>(form, "descriptionLabel").Text);
                Button cancel = Field<Button>(form, "cancelButton");
                cancel.PerformClick();
                Assert.False(cancel.Enabled);
                cancel.PerformClick();
            });
            Assert.Equal(1, cancels);
        }

        [Fact]
        public void RecentActivityListsAModifiedFile()
        {
            DBAccess db = new DBAccess(Path.Combine(_dir, "db", "test.db"));
            Assert.True(db.Create());
            db.AddFolderRemote("/", _dir);
            db.AddFolderRemote("/docs", Path.Combine(_dir, "docs"));
            string path = Path.Combine(_dir, "docs", "report.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "data");
            FileEntity file = db.AddFileForUpload(path, 1);
            File.WriteAllText(path + ".2", "more");
            FileEntity gone = db.AddFileForUpload(path + ".2", 1);
            DomainDirector.SyncDriveEngine.DB = db;
            try
            {
                RecentActivity form = Create(() => new RecentActivity());
                UiThread.Run(() => form.Show());
                Panel list = Field<Panel>(form, "itemList");
                Assert.Equal(0, UiThread.Run(() => list.Controls.Count));
                Assert.True(db.UpdateStatus(file, 2));
                UiThread.WaitFor(() => list.Controls.Count == 1, "the file in the list");
                UiThread.Run(delegate
                {
                    Assert.Equal(path, ((StatusWindow.StatusItem)list.Controls[0]).Path);
                    Assert.Equal("1 item [Pending uploads:1, Pending downloads:0]", Field<Label>(form, "itemCount").Text);
                    Field<Button>(form, "clearList").PerformClick();
                    Assert.Equal(0, list.Controls.Count);
                });

                // A file no longer on disk is listed too, without an icon
                File.Delete(path + ".2");
                Assert.True(db.UpdateStatus(gone, 2));
                UiThread.WaitFor(() => list.Controls.Count == 1, "the deleted file in the list");
            }
            finally
            {
                DomainDirector.SyncDriveEngine.DB = null;
                db.Dispose();
            }
        }

        [Fact]
        public void LoginFormShowsAWrongPasswordAndClosesOnTheRightOne()
        {
            LoadConfiguration();
            PersistenceManager persistence = InfrastructureDirector.PersistenceManager;
            persistence.SetLcidAndRefreshToken("", "");
            IAsyncResult dialog;
            LoginForm form = TryLogIn("wrong", out dialog);
            Assert.Equal(Text("IncorrectUsernamePassword"), UiThread.Run(() => Field<LinkLabel>(form, "status").Text));
            Assert.True(UiThread.Run(() => form.Visible));
            UiThread.Run(() => Field<Button>(form, "cancel").PerformClick());
            UiThread.End<DialogResult>(dialog);
            Assert.True(form.Cancelled);

            // The drive of another account is on this computer: the dialog closes for the provider to ask.
            persistence.SetLcidAndRefreshToken("another-account", "token");
            form = TryLogIn(_server.Password, out dialog);
            UiThread.End<DialogResult>(dialog);
            Assert.Equal(LoginStates.MismatchedLCIDs, form.LoginResult);

            persistence.SetLcidAndRefreshToken("", "");
            form = TryLogIn(_server.Password, out dialog);
            UiThread.End<DialogResult>(dialog);
            Assert.True(form.IsLoggedIn);
            Assert.Equal(_server.User, form.Username);
            string lcid = "", token = "";
            persistence.GetLcidAndRefreshToken(ref lcid, ref token);
            Assert.Equal(ApplicationDirector.AuthManager.UserAuth.lcid, lcid);
        }

        [Fact]
        public void AnotherAccountsDriveIsEmptiedWhenTheUserConfirmsTheDelete()
        {
            LoadConfiguration();
            PersistenceManager persistence = InfrastructureDirector.PersistenceManager;
            RegistryProvider registry = new RegistryProvider();
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
            try
            {
                InfrastructureDirector.DiskManager.CreateVDrive(ApplicationDirector.PathManager.GetDrivePath());
                string drive = InfrastructureDirector.DiskManager.DriveFolderUnderAppData;
                Assert.StartsWith(_dir, drive);
                File.WriteAllText(Path.Combine(drive, "other.txt"), "the other account's file");
                persistence.SetLcidAndRefreshToken("another-account", "token");
                registry.RecreateDB = false;
                Create(() => Program.SettingsFormInstance = new SettingsForm());

                // The provider's login dialog, then its delete confirmation, answered Yes
                ICredentialsProvider provider = (ICredentialsProvider)Activator.CreateInstance(typeof(Program).Assembly.GetType("JalvaRia.SyncDrive.UX.InteractionModel.Desktop.UICredentialsProvider"));
                IAsyncResult asking = UiThread.Begin(delegate { provider.GetCredentials(_server.User); return provider.IsLoggedIn; });
                UiThread.WaitFor(() => Program.LoginFormInstance != null && Program.LoginFormInstance.Visible, "the login dialog");
                UiThread.Run(delegate
                {
                    Field<TextBox>(Program.LoginFormInstance, "password").Text = _server.Password;
                    Field<Button>(Program.LoginFormInstance, "dologin").PerformClick();
                });
                Form box = null;
                UiThread.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !(f is LoginForm) && !(f is SettingsForm))) != null, "the delete confirmation");
                UiThread.Run(() => box.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == "Yes").PerformClick());
                Assert.True(UiThread.End<bool>(asking));

                Assert.Empty(Directory.GetFileSystemEntries(drive));
                Assert.True(registry.RecreateDB);
                string lcid = "", token = "";
                persistence.GetLcidAndRefreshToken(ref lcid, ref token);
                Assert.Equal(ApplicationDirector.AuthManager.UserAuth.lcid, lcid);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                persistence.SetLcidAndRefreshToken("", "");
            }
        }

        [Fact]
        public void BrowserFormListsARepositoryOfTheServerAndUploadsAFolder()
        {
            LoadConfiguration();
            Assert.Equal(LoginStates.Authenticated, ApplicationDirector.AuthManager.Authenticate(_server.User, _server.Password));
            string lcid = ApplicationDirector.AuthManager.UserAuth.lcid;
            IVaultProvider vault = new LoggingVaultProvider(new Vault(InfrastructureDirector.PersistenceManager.Configuration, _dir, ApplicationDirector.AuthManager.Auth.Cookie, null, WireStatistics.Instance));
            string folder = "browse-" + Guid.NewGuid().ToString("N");
            vault.CreateFolder(lcid, "V-Drive", "/", folder);
            vault.CreateFolder(lcid, "V-Drive", "/" + folder, "inner");
            File.WriteAllText(Path.Combine(_dir, "a.txt"), "12345");
            vault.CreateFile(lcid, "V-Drive", "a.txt", "/" + folder, _dir, false, "text/plain");
            DomainDirector.ProviderManager.Vault = vault;
            DomainDirector.ProviderManager.UserAuth = ApplicationDirector.AuthManager.UserAuth;
            Exec.Repositories = vault.GetRepositories(lcid);

            BrowserForm form = Create(() => new BrowserForm(DomainDirector.ProviderManager.Vault));
            UiThread.Run(() => form.Show());
            TreeView tree = Field<TreeView>(form, "Structure");
            UiThread.WaitFor(() => tree.Enabled && tree.Nodes.Count == 1, "the repository's root folder");
            TreeNode node = UiThread.Run(delegate
            {
                Assert.Contains("V-Drive", Field<ComboBox>(form, "Repos").Items.Cast<string>());
                Assert.Equal("V-Drive", Field<ComboBox>(form, "Repos").Text);
                TreeNode found = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == folder);
                found.Expand();
                return found;
            });
            UiThread.WaitFor(() => tree.Enabled && node.IsExpanded, "the folder's contents");
            UiThread.Run(delegate
            {
                Assert.Same(node, tree.SelectedNode);
                ListViewItem file = Field<ListView>(form, "Contents").Items.Cast<ListViewItem>().Single();
                Assert.Equal("a.txt", file.Text);
                Assert.NotEqual("", file.SubItems[1].Text);
            });

            // A local folder uploaded into the inner folder, as its menu's Add does once a folder is chosen:
            // the subfolder's files go below it under their own local path, and the tree stays
            // disabled until the folder has been fetched again
            string local = Path.Combine(_dir, "up");
            Directory.CreateDirectory(Path.Combine(local, "sub"));
            File.WriteAllText(Path.Combine(local, "sub", "b.txt"), "b");
            BackgroundWorker upload = Field<BackgroundWorker>(form, "VaultUploadFolder");
            bool enabledAtUploadEnd = false;
            UiThread.Run(delegate
            {
                upload.RunWorkerCompleted += delegate { enabledAtUploadEnd = tree.Enabled; };
                Field<ContextMenuStrip>(form, "StructureMenu").Tag = node.Nodes.Cast<TreeNode>().Single(n => n.Text == "inner");
                Invoke(form, "ToggleControls", false);
                upload.RunWorkerAsync(new object[] { local, "/" + folder + "/inner" });
            });
            UiThread.WaitFor(() => !upload.IsBusy && tree.Enabled, "the upload and the new fetch");
            Assert.False(enabledAtUploadEnd);
            Assert.Equal(1, vault.GetFileMetadata(lcid, "V-Drive", "/" + folder + "/inner" + Path.Combine(local, "sub"), "b.txt", false).size);
        }

        [Fact]
        public void BrowserFormStaysUsableWhenTheVaultFails()
        {
            Vault vault;
            using (ServerFixture gone = ServerFixture.Start())
            {
                vault = new Vault(gone.LoadConfiguration(), _dir, "", null, WireStatistics.Instance);
            }
            DomainDirector.ProviderManager.UserAuth = new UserAuth { lcid = "user" };
            Exec.Repositories = new RepositoryCollection { repositories = new[] { new Repository { name = "V-Drive" } } };
            BrowserForm form = Create(() => new BrowserForm(vault));
            UiThread.Run(() => form.Show());
            TreeView tree = Field<TreeView>(form, "Structure");
            UiThread.WaitFor(() => tree.Enabled, "the failed listing");
            UiThread.Run(() => tree.SelectedNode = tree.Nodes[0]);
            TreeNode node = UiThread.Run(() => tree.Nodes[0].Nodes.Add("docs"));
            UiThread.Run(() => Invoke(form, "DeleteFolder", node));
            UiThread.WaitFor(() => tree.Enabled, "the failed delete");
            Assert.Same(tree.Nodes[0], UiThread.Run(() => node.Parent));
        }

        #endregion

        #region Types

        /// <summary>
        /// Keeps the feature events a manager raises.
        /// </summary>
        private class Recorder : IObserver<IFeatureEvent>
        {
            public readonly List<IFeatureEvent> Events = new List<IFeatureEvent>();

            public void OnNext(IFeatureEvent value) { Events.Add(value); }

            public void OnError(Exception error) { }

            public void OnCompleted() { }
        }

        #endregion
    }
}
