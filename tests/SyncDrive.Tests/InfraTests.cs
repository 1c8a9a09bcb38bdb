using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using JalvaRia.SyncDrive.Infrastructure.ExtensibilityModel.VFUSBModem;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem;
using Microsoft.Win32;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// The infrastructure layer: configuration and application update from the replacement server, settings and
    /// credentials in the registry, the log file and the USB modem plug-in over the modem manager stand-in.
    /// </summary>
    [Collection(ServerFixture.Collection)]
    public class InfraTests : IDisposable
    {
        #region Fields

        private readonly ServerFixture _server;
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "SyncDrive.Tests-infra-" + Guid.NewGuid().ToString("N"));

        #endregion

        #region Construct/Dispose

        public InfraTests(ServerFixture server)
        {
            _server = server;
            Directory.CreateDirectory(_temp);
        }

        public void Dispose()
        {
            _server.WriteUpdate(null, 0);
            Directory.Delete(_temp, true);
        }

        #endregion

        #region Tests

        [Fact]
        public void TheConfigurationComesFromTheConfigHost()
        {
            IConfiguration configuration = _server.LoadConfiguration();
            Assert.Equal(_server.BaseUri + "auth/", configuration.GetAuthUri());
            Assert.Equal(_server.BaseUri + "dv/", configuration.GetVaultUri());
            Assert.Equal(15, configuration.GetVaultPollingPeriodSeconds());
        }

        [Fact]
        public void AConfigDocumentThatDoesNotLoadFailsTheNextConfigurationUpdate()
        {
            // A config host whose answer names the server's carriers and a config file that stops being XML
            string config = Path.Combine(_temp, "config.xml");
            byte[] answer = Encoding.UTF8.GetBytes("<sncConfig version=\"1\"><carriers>" + _server.BaseUri + "snc-conf/carriers.xml</carriers><config.xml>"
                + new Uri(config) + "</config.xml></sncConfig>");
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string host = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryProvider.SyncDriveRootKey))
            {
                key.SetValue("SNCConfigHost", host);
            }
            using (HttpListener listener = new HttpListener())
            using (WebClient client = new WebClient())
            {
                listener.Prefixes.Add(host);
                listener.Start();
                AsyncCallback reply = r =>
                {
                    HttpListenerContext context = listener.EndGetContext(r);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                };
                File.WriteAllText(config, client.DownloadString(_server.BaseUri + "snc-conf/config.xml"));
                SNCConfigurationUpdate update = new SNCConfigurationUpdate("ie", false);
                listener.BeginGetContext(reply, null);
                update.DoUpdate();

                File.WriteAllText(config, "<configs>");
                listener.BeginGetContext(reply, null);
                Assert.Throws<SncConfigException>(() => update.DoUpdate());
                _server.UseAsConfigHost();
            }
        }

        [Fact]
        public void AutomaticProxyDetectionKeepsTheSystemProxy()
        {
            new RegistryProvider().ProxyType = ProxyType.Auto;
            WebHttpBinding binding = new WebHttpBinding();
            IOHelper.ConfigureProxy(ref binding);
            Assert.True(binding.UseDefaultWebProxy);
            Assert.NotNull(WebRequest.DefaultWebProxy);
        }

        [Theory]
        [InlineData(0, UpdateType.Voluntary)]
        [InlineData(1, UpdateType.Mandatory)]
        public void ANewerVersionIsOfferedAndItsInstallerDownloaded(int mandatory, UpdateType expected)
        {
            Version current = typeof(ApplicationUpdate).Assembly.GetName().Version;
            _server.WriteUpdate(new Version(current.Major + 1, 0, 0, 0).ToString(), mandatory);
            ApplicationUpdate update = new ApplicationUpdate(_temp + Path.DirectorySeparatorChar, "SDAPPUP.exe", false);
            ApplicationUpdateData data = CheckForUpdate(update);
            Assert.Equal(expected, data.Type);
            Assert.Equal(Path.Combine(_temp, "SDAPPUP.exe"), data.LocationOnDisk);

            ManualResetEvent done = new ManualResetEvent(false);
            AsyncCompletedEventArgs result = null;
            Assert.True(update.downloadUpdate(data.LocationOnDisk, (s, e) => { }, (s, e) => { result = e; done.Set(); }));
            Assert.True(done.WaitOne(30000));
            Assert.Null(result.Error);
            Assert.Equal(File.ReadAllBytes(_server.InstallerPath), File.ReadAllBytes(data.LocationOnDisk));
        }

        [Fact]
        public void NoUpdateIsOfferedWhenTheVersionIsNotNewer()
        {
            _server.WriteUpdate(typeof(ApplicationUpdate).Assembly.GetName().Version.ToString(), 1);
            Assert.Null(CheckForUpdate(new ApplicationUpdate(_temp + Path.DirectorySeparatorChar, "SDAPPUP.exe", false)));
        }

        [Fact]
        public void SettingsAndCredentialsAreWrittenAndReadBack()
        {
            string user = "user-" + Guid.NewGuid().ToString("N");
            DateTime modified = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            RegistryProvider settings = new RegistryProvider();
            settings.ProxyHost = user;
            settings.ProxyPort = 3128;
            settings.PauseSyncWhenRoaming = false;
            settings.LastVaultModified = modified;
            PersistenceManager persistence = new PersistenceManager();
            persistence.SetUserName(user);
            persistence.SetLcidAndRefreshToken("lcid-" + user, "token-" + user);
            persistence.StoreCredentials();
            persistence.StoreProxyCredentials("proxy-" + user, "secret");

            RegistryProvider read = new RegistryProvider();
            Assert.Equal(user, read.ProxyHost);
            Assert.Equal(3128, read.ProxyPort);
            Assert.False(read.PauseSyncWhenRoaming);
            Assert.Equal(modified, read.LastVaultModified.ToUniversalTime());
            PersistenceManager restarted = new PersistenceManager();
            Assert.True(restarted.RetrieveCredentials());
            string name = null, lcid = null, token = null, proxyUser = null, proxyPassword = null;
            Assert.True(restarted.GetUserName(ref name));
            Assert.True(restarted.GetLcidAndRefreshToken(ref lcid, ref token));
            Assert.True(restarted.GetProxyCredentials(ref proxyUser, ref proxyPassword));
            Assert.Equal(new[] { user, "lcid-" + user, "token-" + user, "proxy-" + user, "secret" }, new[] { name, lcid, token, proxyUser, proxyPassword });
        }

        [Fact]
        public void TheLogFileIsAppendedAcrossTwoStarts()
        {
            string path = Path.Combine(_temp, "SyncDrive.log");
            foreach (string start in new[] { "first start", "second start" })
            {
                using (DefaultLogging logging = new DefaultLogging(path))
                {
                    logging.LogInformation(start);
                }
            }
            string text = File.ReadAllText(path);
            Assert.True(text.IndexOf("first start") >= 0 && text.IndexOf("first start") < text.IndexOf("second start"), text);
        }

        [Fact]
        public void TheModemPlugInReportsConnectedRoamingAndNoModem()
        {
            string state = Path.Combine(_temp, "modem.state");
            RegisterModemManager(state);
            List<USBModemHandler.ErrorCode> errors = new List<USBModemHandler.ErrorCode>();
            using (USBModemHandler handler = Utility.GetHandler(1000))
            {
                handler.registerEventHandlers(null, errors.Add);
                Assert.True(handler.Initialize());

                File.WriteAllText(state, "state=Connected\nbearer=HSDPA\nroaming=false\nnetwork=Home\n");
                handler.CheckNow();
                Assert.True(handler.DeviceConnected);
                Assert.False(handler.Roaming());
                Assert.Equal("Home", handler.Network());

                File.WriteAllText(state, "state=Connected\nbearer=LTE\nroaming=true\nnetwork=Abroad\n");
                handler.CheckNow();
                Assert.True(handler.Roaming());
                Assert.Equal(USBModemHandler.ConnectionType.LTE, handler.Bearer());

                File.WriteAllText(state, "state=NotAttached\n");
                handler.CheckNow();
                Assert.False(handler.DeviceConnected);
                Assert.Equal(USBModemHandler.ErrorCode.NoDevice, Assert.Single(errors));
            }
        }

        [Fact]
        public void TheModemPlugInFindsNoAPIWhenItsServerHasNoCodeBase()
        {
            RegisterModemManager(Path.Combine(_temp, "modem.state"));
            // the server key as a native component leaves it: without a code base
            string server = string.Format(@"{0}CLSID\{1}\InProcServer32", IntPtr.Size == 4 ? "" : @"Wow6432Node\", Registry.ClassesRoot.OpenSubKey(@"VMCAPI\CLSID").GetValue(""));
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(server, true))
            using (USBModemHandler handler = Utility.GetHandler(1000))
            {
                object codeBase = key.GetValue("CodeBase");
                key.DeleteValue("CodeBase");
                try
                {
                    Assert.False(handler.Initialize());
                }
                finally
                {
                    key.SetValue("CodeBase", codeBase);
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Registers the modem manager stand-in as its installer would, reading its state from <paramref name="state"/>.
        /// </summary>
        internal static void RegisterModemManager(string state)
        {
            Environment.SetEnvironmentVariable("MODEM_MANAGER_STATE", state);
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "ModemManager", "register.sh");
            using (Process register = Process.Start(new ProcessStartInfo("sh", "\"" + script + "\" \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModemManager.dll") + "\"") { UseShellExecute = false }))
            {
                register.WaitForExit();
                Assert.Equal(0, register.ExitCode);
            }
        }

        /// <summary>
        /// Fetches the configuration and runs the program's update check on it.
        /// </summary>
        /// <param name="update">The program's update checker.</param>
        /// <returns>The offered update, or null when none is newer.</returns>
        private ApplicationUpdateData CheckForUpdate(ApplicationUpdate update)
        {
            _server.UseAsConfigHost();
            SNCConfigurationUpdate configuration = new SNCConfigurationUpdate("ie", false);
            configuration.DoUpdate();
            ManualResetEvent answered = new ManualResetEvent(false);
            ApplicationUpdateData offered = null;
            update.OnUpdateAvailable += data => { offered = data; answered.Set(); };
            update.DoApplicationUpdate(configuration.SNCConfig);
            Assert.True(answered.WaitOne(30000));
            return offered;
        }

        #endregion
    }
}
