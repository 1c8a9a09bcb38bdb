using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using Microsoft.Win32;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// Runs the stand-in config, auth and vault server (stubs/ReplacementServer) with mono on a free 127.0.0.1 port
    /// and a temporary data folder, offering the stand-in installer. Before any test touches the registry, the
    /// static constructor points Mono's machine store (MONO_REGISTRY_PATH) at a temporary folder and the program's
    /// registry root at <see cref="RegistryRoot"/>. Tests sharing the server, or the registry, join
    /// <c>[Collection(ServerFixture.Collection)]</c>; <see cref="Start"/> runs an extra server with other options.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        #region Fields

        /// <summary>Name of the xunit collection that shares one server (and runs its tests one at a time).</summary>
        public const string Collection = "ReplacementServer";

        /// <summary>The program's registry root key used by the tests.</summary>
        public const string RegistryRoot = @"Software\JalvaRia\SyncDrive.Tests\";

        /// <summary>Mono's machine registry store of this test run (HKLM and HKCR).</summary>
        public static readonly string RegistryPath;

        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly ManualResetEvent _listening = new ManualResetEvent(false);

        #endregion

        #region Construct/Dispose

        static ServerFixture()
        {
            RegistryPath = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            if (string.IsNullOrEmpty(RegistryPath))
            {
                RegistryPath = Path.Combine(Path.GetTempPath(), "SyncDrive.Tests-registry-" + Process.GetCurrentProcess().Id);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
            }
            RegistryProvider.SyncDriveRootKey = RegistryRoot;
        }

        /// <summary>
        /// Starts a server with the default options (the one a collection shares).
        /// </summary>
        public ServerFixture() : this(new string[0])
        {
        }

        private ServerFixture(string[] options)
        {
            User = "tester";
            Password = "pass-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            DataDir = Path.Combine(Path.GetTempPath(), "SyncDrive.Tests-server-" + Guid.NewGuid().ToString("N"));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUri = new Uri("http://127.0.0.1:" + Port + "/");

            string folder = AppDomain.CurrentDomain.BaseDirectory;
            InstallerPath = Path.Combine(folder, "Installer.exe");
            StringBuilder arguments = new StringBuilder();
            foreach (string argument in new[] { Path.Combine(folder, "ReplacementServer.exe"), "--port", Port.ToString(), "--data", DataDir,
                "--user", User, "--password", Password, "--installer", InstallerPath })
            {
                arguments.Append('"').Append(argument).Append("\" ");
            }
            foreach (string option in options)
            {
                arguments.Append('"').Append(option).Append("\" ");
            }
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments.ToString());
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += OnOutput;
            _process.ErrorDataReceived += OnOutput;
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (!_listening.WaitOne(30000))
            {
                Dispose();
                throw new InvalidOperationException("The replacement server did not start:\n" + Output);
            }
        }

        /// <summary>
        /// Starts an extra server; <paramref name="options"/> are more command-line options, e.g. "--token-lifetime", "1".
        /// </summary>
        public static ServerFixture Start(params string[] options)
        {
            return new ServerFixture(options);
        }

        /// <summary>
        /// Stops the server and deletes its data folder.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            if (Directory.Exists(DataDir))
            {
                Directory.Delete(DataDir, true);
            }
        }

        #endregion

        #region Properties

        /// <summary>The server's port on 127.0.0.1.</summary>
        public int Port { get; private set; }

        /// <summary>http://127.0.0.1:PORT/ — the config host; auth is at auth/, the vault at dv/.</summary>
        public Uri BaseUri { get; private set; }

        /// <summary>The server's data folder (state, blobs, update.txt).</summary>
        public string DataDir { get; private set; }

        /// <summary>The account's user name.</summary>
        public string User { get; private set; }

        /// <summary>The account's password.</summary>
        public string Password { get; private set; }

        /// <summary>The stand-in installer the server offers at download/Installer.exe.</summary>
        public string InstallerPath { get; private set; }

        /// <summary>What the server has written to stdout and stderr so far.</summary>
        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Offers an update in the config from now on (update.txt); <paramref name="version"/> null offers none.
        /// </summary>
        /// <param name="version">The offered version, e.g. "9.9.9.9".</param>
        /// <param name="mandatory">The Mandatory value: -1, 0 (voluntary) or 1 (mandatory).</param>
        public void WriteUpdate(string version, int mandatory)
        {
            string file = Path.Combine(DataDir, "update.txt");
            if (version == null)
            {
                File.Delete(file);
            }
            else
            {
                File.WriteAllText(file, "version=" + version + "\nmandatory=" + mandatory + "\n");
            }
        }

        /// <summary>
        /// Writes this server as the program's config host (HKLM value SNCConfigHost under the registry root).
        /// </summary>
        public void UseAsConfigHost()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryProvider.SyncDriveRootKey))
            {
                key.SetValue("SNCConfigHost", BaseUri.ToString());
            }
        }

        /// <summary>
        /// Fetches the configuration from this server the way the program does at start.
        /// </summary>
        /// <returns>The loaded configuration (auth and vault URIs of this server).</returns>
        public IConfiguration LoadConfiguration()
        {
            UseAsConfigHost();
            SNCConfigurationUpdate update = new SNCConfigurationUpdate("ie", false);
            update.DoUpdate();
            PersistenceManager persistence = new PersistenceManager();
            persistence.LoadConfig(update.SNCConfig);
            return persistence.Configuration;
        }

        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }
            lock (_output)
            {
                _output.AppendLine(e.Data);
            }
            if (e.Data.StartsWith("Listening on"))
            {
                _listening.Set();
            }
        }

        #endregion
    }

    /// <summary>
    /// The collection whose tests share one <see cref="ServerFixture"/>.
    /// </summary>
    [CollectionDefinition(ServerFixture.Collection)]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
