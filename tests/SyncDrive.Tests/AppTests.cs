using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.UX.InteractionModel.Desktop;
using Microsoft.Win32;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// The application task layer: <see cref="Exec"/> from start to shutdown (<see cref="ExecRun"/>) and the command line.
    /// </summary>
    [Collection(ServerFixture.Collection)]
    public class AppTests
    {
        private readonly ServerFixture _server;

        public AppTests(ServerFixture server)
        {
            _server = server;
        }

        #region Tests

        [Fact]
        public void ExecStartsLogsInSyncsAnswersASecondStartOffersAnUpdateReportsACrashAndExits()
        {
            RunInADomainOfItsOwn<ExecRun>();
        }

        [Fact]
        public void AConfigurationFailureShowsTheMessageThenTheProxyTabAndCancelQuits()
        {
            RunInADomainOfItsOwn<MainRun>();
        }

        [Fact]
        public void ASecondStartKeepsTheDatabaseSoABackedUpFolderStaysBackedUp()
        {
            string data = Path.Combine(Path.GetTempPath(), "SyncDrive.Tests-restart-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(data, "album");
            Directory.CreateDirectory(folder);
            using (ServerFixture server = ServerFixture.Start())
            {
                foreach (bool again in new[] { false, true })
                {
                    RunInADomainOfItsOwn<StartRun>(run =>
                    {
                        run.Data = data;
                        run.ConfigHost = server.BaseUri.ToString();
                        run.Credentials = new[] { server.User, server.Password };
                        run.Backup = folder;
                        run.Again = again;
                    });
                }
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public void AnAccountChangeIsStoredWhenTheOldDriveFolderIsAlreadyGone()
        {
            RunInADomainOfItsOwn<AccountChangeRun>(run =>
            {
                run.ConfigHost = _server.BaseUri.ToString();
                run.Credentials = new[] { _server.User, _server.Password };
            });
        }

        [Fact]
        public void AReauthenticationWithNoUserLeftAsksForTheLoginAgain()
        {
            AuthManager auth = new AuthManager();
            Assert.Equal(LoginStates.Cancelled, auth.UserLogin(new DomainRun.DialogCredentials("user"), true));
            Assert.False(auth.Reauthenticate());
        }

        [Fact]
        public void ANewVersionWithFewerPartsAndTheSameLeadingOnesIsNoUpdate()
        {
            Assert.False(ApplicationUtilities.isNewVersion("1.5.12.17", "1.5.12"));
        }

        [Fact]
        public void TheCommandLineSetsDevelopmentModeTheOperatorAndTheConfigFileAndPassesOverFilePaths()
        {
            CommandLineManager manager = new CommandLineManager();
            manager.ParseCommandLine(new[] { "/tmp/a.txt", "/development", "/opco", "IT", "/tmp/b.txt" });
            Assert.True(manager.DevelopmentMode);
            Assert.Equal("it", manager.OpCo);
            Assert.Null(manager.Config);

            manager = new CommandLineManager();
            manager.ParseCommandLine(new[] { "/tmp/a.txt", "/config", "/tmp/Sync-Drive/My-Config.xml" });
            Assert.False(manager.DevelopmentMode);
            Assert.Null(manager.OpCo);
            Assert.Equal("/tmp/Sync-Drive/My-Config.xml", manager.Config);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Exec's directors are static singletons, which other tests use too: a run that starts Exec goes in a domain of
        /// its own.
        /// </summary>
        private static void RunInADomainOfItsOwn<T>(Action<T> prepare = null) where T : DomainRun
        {
            AppDomain domain = AppDomain.CreateDomain(typeof(T).Name, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                T run = (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
                prepare?.Invoke(run);
                string failure = run.Run();
                Assert.True(failure == null, failure);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        #endregion
    }

    /// <summary>
    /// Steps run in the domain this is created in, with a temporary local data folder (XDG_DATA_HOME) and a temporary
    /// Mono user registry, both left in place when a step fails, or the test's own <see cref="Data"/> folder, kept.
    /// </summary>
    public abstract class DomainRun : MarshalByRefObject
    {
        #region Properties

        /// <summary>The local data folder when the test gives one, to share it between starts.</summary>
        public string Data { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Runs the steps; returns null, or what failed.
        /// </summary>
        public string Run()
        {
            string data = Data ?? Path.Combine(Path.GetTempPath(), "SyncDrive.Tests-" + GetType().Name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            UseUserRegistryStore(Path.Combine(data, "registry"));
            try
            {
                Steps(data);
            }
            catch (Exception e)
            {
                return e.ToString();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
            if (Data == null)
            {
                Directory.Delete(data, true);
            }
            return null;
        }

        /// <summary>
        /// The run's steps, with <paramref name="data"/> as the local data folder.
        /// </summary>
        protected abstract void Steps(string data);

        /// <summary>
        /// Points Mono's HKEY_CURRENT_USER store of this domain at <paramref name="folder"/>. Exec selects the program's
        /// own registry key, whose user part holds the stored login and settings of whoever runs the program here; Mono
        /// keeps the home folder for the process's life, so HOME cannot be changed instead.
        /// </summary>
        private static void UseUserRegistryStore(string folder)
        {
            typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler").GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, folder);
        }

        /// <summary>
        /// Writes <paramref name="uri"/> as the program's config host (HKLM value SNCConfigHost under its own key).
        /// </summary>
        protected static void UseConfigHost(string uri)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PathManager.GetRegistryPath()))
            {
                key.SetValue("SNCConfigHost", uri);
            }
        }

        protected static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 4; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// Answers as the login dialog would: each password is typed in turn and tried with
        /// <see cref="AuthManager.Authenticate"/>; the dialog closes on success and is cancelled when none is left.
        /// </summary>
        internal sealed class DialogCredentials : ICredentialsProvider
        {
            private readonly string _user;
            private readonly Queue<string> _passwords;

            public DialogCredentials(string user, params string[] passwords)
            {
                _user = user;
                _passwords = new Queue<string>(passwords);
                Results = new List<LoginStates>();
            }

            public List<LoginStates> Results { get; private set; }
            public bool Cancelled { get; private set; }
            public bool IsLoggedIn { get; private set; }
            public string Username { get; private set; }

            public void GetCredentials(string userName)
            {
                Username = _user;
                while (!IsLoggedIn && !Cancelled)
                {
                    Cancelled = _passwords.Count == 0;
                    if (!Cancelled)
                    {
                        Results.Add(ApplicationDirector.AuthManager.Authenticate(_user, _passwords.Dequeue()));
                        IsLoggedIn = Results.Last() == LoginStates.Authenticated;
                    }
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// <see cref="Exec"/> started, logged in and syncing against a replacement server of its own, as Program does it, in
    /// the domain this is created in: the command line, the login dialog's answers, a file synced, a second start of the
    /// program, the update offer, the crash report and the exit.
    /// </summary>
    public sealed class ExecRun : DomainRun
    {
        #region Methods

        protected override void Steps(string data)
        {
            string dropped = Path.Combine(data, "hello.txt");
            string folder = Path.Combine(data, "album");
            Directory.CreateDirectory(folder);
            File.WriteAllText(dropped, "hello");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            Observer observer = new Observer();
            bool active = false;
            using (ServerFixture server = ServerFixture.Start("--opco", "it"))
            {
                try
                {
                    System.Version current = typeof(Exec).Assembly.GetName().Version;
                    string offered = new System.Version(current.Major + 1, 0, 0, 0).ToString();
                    server.WriteUpdate(offered, 0);
                    RegistryProvider.SyncDriveRootKey = PathManager.GetRegistryPath();
                    server.UseAsConfigHost();
                    Exec.Subscribe(observer);

                    // Start: the command line parsed, the operator's configuration fetched, the sync folder made
                    string[] args = { "/development", "/opco", "IT", dropped, folder };
                    Assert.False(Exec.Initialize(args, new DefaultLogging(PathManager.GetLogPath()), "SyncDrive", current.ToString()));
                    Assert.True(ApplicationDirector.CommandLineManager.DevelopmentMode);
                    Assert.Equal("it", ApplicationDirector.CommandLineManager.OpCo);
                    Assert.Equal(server.BaseUri + "auth/", InfrastructureDirector.PersistenceManager.Configuration.GetAuthUri());
                    Assert.Same(args, ApplicationDirector.CommandLineManager.Args);
                    string drive = InfrastructureDirector.DiskManager.DriveFolderUnderAppData;
                    Assert.True(Directory.Exists(drive));

                    // Log in: a wrong password first (the dialog stays), then the right one
                    Exec.LockEventStream();
                    DialogCredentials dialog = new DialogCredentials(server.User, "wrong", server.Password);
                    Assert.True(active = Exec.Activate(dialog));
                    Assert.Equal(new[] { LoginStates.BadCredentials, LoginStates.Authenticated }, dialog.Results.ToArray());
                    Assert.True(ApplicationDirector.LoginStatusManager.IsloggedIn());
                    Assert.Contains("V-Drive", Exec.Repositories.repositories.Select(r => r.name));
                    Assert.True(DomainDirector.SyncDriveEngine.Activated);

                    // Sync up: the paths given on the command line are copied into the sync folder and reach the vault
                    Assert.Equal("hello", File.ReadAllText(Path.Combine(drive, "hello.txt")));
                    Assert.Equal("a", File.ReadAllText(Path.Combine(drive, "album", "a.txt")));
                    IVaultProvider vault = DomainDirector.ProviderManager.Vault;
                    string lcid = ApplicationDirector.AuthManager.UserAuth.lcid;
                    Assert.True(WaitFor(() => vault.GetFolder(lcid, "V-Drive", "/", null, null).files?.Any(f => f.name == "hello.txt") == true, 60));

                    // Second start with no arguments: the program sees this one running and opens its sync folder
                    string opened = Path.Combine(data, "opened.txt");
                    string opener = Path.Combine(data, "xdg-open");
                    File.WriteAllText(opener, "#!/bin/sh\nprintf '%s' \"$1\" > '" + opened + "'\n");
                    Process.Start("chmod", "+x " + opener).WaitForExit();
                    ProcessStartInfo second = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyncDrive.exe")) { UseShellExecute = false };
                    second.EnvironmentVariables["PATH"] = data + ":" + second.EnvironmentVariables["PATH"];
                    using (Process process = Process.Start(second))
                    {
                        Assert.True(process.WaitForExit(60000));
                    }
                    Assert.Equal(drive, File.ReadAllText(opened));

                    // Application update: the offered version raises the update event
                    ApplicationDirector.AppUpdateManager.PerformInitialUpdate();
                    Assert.True(WaitFor(() => observer.Find<ApplicationUpdateManager.NewUpdateAvailableEvent>() != null, 30));
                    Assert.Equal(offered, observer.Find<ApplicationUpdateManager.NewUpdateAvailableEvent>().UpdateData.Version);
                    Assert.Equal(UpdateType.Voluntary, ApplicationDirector.AppUpdateManager.Type);

                    // Crash report: the exception and every layer's status
                    ApplicationDirector.CrashReportManager.CreateCrashReport(Thrown());
                    string report = File.ReadAllText(PathManager.GetCrashReportPath());
                    Assert.Contains("InvalidOperationException: crash test", report);
                    foreach (string layer in new[] { "ApplicationDirector", "DomainDirector", "InfrastructureDirector" })
                    {
                        Assert.Contains("[" + layer + "/", report);
                    }
                    Assert.Contains("DevelopmentMode = True", report);
                    Assert.Contains("IsConnected = TRUE", report);

                    // Exit: the credentials are stored (a user name set just before shows they are written then)
                    InfrastructureDirector.PersistenceManager.SetUserName("exit@example.com");
                    active = false;
                    Exec.Shutdown();
                    string stored = "";
                    Assert.True(InfrastructureDirector.PersistenceManager.RetrieveCredentials());
                    Assert.True(InfrastructureDirector.PersistenceManager.GetUserName(ref stored));
                    Assert.Equal("exit@example.com", stored);
                }
                finally
                {
                    if (active)
                    {
                        Exec.Shutdown();
                    }
                }
            }
        }

        #endregion

        #region Helpers

        private static Exception Thrown()
        {
            try
            {
                throw new InvalidOperationException("crash test");
            }
            catch (InvalidOperationException e)
            {
                return e;
            }
        }

        /// <summary>
        /// Collects the events Exec raises.
        /// </summary>
        private sealed class Observer : IObserver<IFeatureEvent>
        {
            private readonly List<IFeatureEvent> _events = new List<IFeatureEvent>();

            public void OnNext(IFeatureEvent value)
            {
                lock (_events)
                {
                    _events.Add(value);
                }
            }

            public T Find<T>() where T : class, IFeatureEvent
            {
                lock (_events)
                {
                    return _events.OfType<T>().FirstOrDefault();
                }
            }

            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }

        #endregion
    }

    /// <summary>
    /// One start of the program as <see cref="Exec"/> joins it, against the server at <see cref="ConfigHost"/>, logged in
    /// and shut down: the first backs up <see cref="Backup"/> through the shell extension, a start <see cref="Again"/>
    /// finds it in the database still.
    /// </summary>
    public sealed class StartRun : DomainRun
    {
        #region Properties

        public string ConfigHost { get; set; }

        /// <summary>The user name and password.</summary>
        public string[] Credentials { get; set; }

        public string Backup { get; set; }

        public bool Again { get; set; }

        #endregion

        #region Methods

        protected override void Steps(string data)
        {
            UseConfigHost(ConfigHost);
            Exec.Initialize(new string[0], new DefaultLogging(PathManager.GetLogPath()), "SyncDrive", typeof(Exec).Assembly.GetName().Version.ToString());
            Exec.LockEventStream();
            Assert.True(Exec.Activate(new DialogCredentials(Credentials[0], Credentials[1])));
            try
            {
                IDBProvider db = DomainDirector.ProviderManager.DB;
                string file = Path.Combine(Backup, "a.txt");
                Func<bool> uploaded = () => db.GetFileLocal(file, (int)FolderOrigin.Backup)?.Status == DBConstants.SQLDB_STATUS_SYNCED;
                if (!Again)
                {
                    File.WriteAllText(file, "a");
                    Assert.Equal("OK", DomainRig.ShellExtension("BACKUP", Backup));
                    // The backup walked and uploaded, so the exit does not meet it midway
                    Assert.True(WaitFor(() => uploaded() && db.GetTodo().Count == 0, 30), "the backup was not uploaded");
                }
                Assert.NotNull(db.GetWatcher(Backup));
                Assert.True(uploaded(), "the backed-up file is not recorded as uploaded");
            }
            finally
            {
                Exec.Shutdown();
            }
        }

        #endregion
    }

    /// <summary>
    /// An account change confirmed, in the domain this is created in, while the old account's drive folder is already gone:
    /// the new account is stored, against the server at <see cref="ConfigHost"/>.
    /// </summary>
    public sealed class AccountChangeRun : DomainRun
    {
        #region Properties

        public string ConfigHost { get; set; }

        /// <summary>The user name and password.</summary>
        public string[] Credentials { get; set; }

        #endregion

        #region Methods

        protected override void Steps(string data)
        {
            RegistryProvider.SyncDriveRootKey = PathManager.GetRegistryPath();
            UseConfigHost(ConfigHost);
            SNCConfigurationUpdate update = new SNCConfigurationUpdate("ie", false);
            update.DoUpdate();
            PersistenceManager persistence = InfrastructureDirector.PersistenceManager;
            persistence.LoadConfig(update.SNCConfig);
            InfrastructureDirector.DiskManager.CreateVDrive(ApplicationDirector.PathManager.GetDrivePath());
            Directory.Delete(InfrastructureDirector.DiskManager.DriveFolderUnderAppData);
            persistence.SetLcidAndRefreshToken("another-account", "token");

            Assert.Equal(LoginStates.MismatchedLCIDs, ApplicationDirector.AuthManager.Authenticate(Credentials[0], Credentials[1]));
            Assert.Equal(LoginStates.Authenticated, ApplicationDirector.AuthManager.FixMismatchedLCIDs());
            string lcid = "", token = "";
            persistence.GetLcidAndRefreshToken(ref lcid, ref token);
            Assert.Equal(ApplicationDirector.AuthManager.UserAuth.lcid, lcid);
        }

        #endregion
    }

    /// <summary>
    /// <see cref="Program"/>'s Main started with a config host where nothing listens, in the domain this is created in,
    /// answered as a user would: OK on the connection message, then Cancel on the settings dialog.
    /// </summary>
    public sealed class MainRun : DomainRun
    {
        #region Methods

        protected override void Steps(string data)
        {
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            UseConfigHost("http://127.0.0.1:" + port + "/");

            Thread main = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] }));
            main.SetApartmentState(ApartmentState.STA);
            main.IsBackground = true;
            main.Start();

            Form message = WaitForForm(f => f.GetType().Name == "MessageBoxForm");
            message.Invoke((MethodInvoker)(() => message.Controls.OfType<Button>().Single().PerformClick()));
            SettingsForm settings = (SettingsForm)WaitForForm(f => f is SettingsForm);
            settings.Invoke((MethodInvoker)delegate
            {
                TabControl tabs = UiThread.Field<TabControl>(settings, "mainTabControl");
                TabPage proxy = UiThread.Field<TabPage>(settings, "proxySettingsTabPage");
                Assert.Same(proxy, tabs.SelectedTab);
                Assert.All(tabs.TabPages.Cast<TabPage>(), t => Assert.Equal(t == proxy, t.Enabled));
                UiThread.Field<Button>(settings, "cancelButton").PerformClick();
            });
            Assert.True(main.Join(30000), "Main did not end after Cancel");
        }

        /// <summary>
        /// Waits for a visible form of the program's UI thread that matches.
        /// </summary>
        private static Form WaitForForm(Func<Form, bool> match)
        {
            for (int i = 0; i < 120; i++)
            {
                Form form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Visible && match(f));
                if (form != null)
                {
                    return form;
                }
                Thread.Sleep(250);
            }
            throw new TimeoutException("no form matched");
        }

        #endregion
    }
}
