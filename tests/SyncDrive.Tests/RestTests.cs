using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Web;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// Auth and the vault (Vault under LoggingVaultProvider) against the replacement server, through the Mono channel.
    /// </summary>
    [Collection(ServerFixture.Collection)]
    public class RestTests : IDisposable
    {
        #region Fields

        private const string Repository = "V-Drive";
        private readonly ServerFixture _server;
        private readonly IConfiguration _configuration;
        private readonly string _local = Path.Combine(Path.GetTempPath(), "SyncDrive.Tests-local-" + Guid.NewGuid().ToString("N"));
        private string _lcid;

        #endregion

        #region Construct/Dispose

        public RestTests(ServerFixture server)
        {
            _server = server;
            _configuration = server.LoadConfiguration();
            Directory.CreateDirectory(_local);
        }

        public void Dispose()
        {
            Directory.Delete(_local, true);
        }

        #endregion

        #region Tests

        [Fact]
        public void LogInAcceptsTheRightPasswordAndRefusesAWrongOne()
        {
            Auth auth = new Auth(_configuration, WireStatistics.Instance);
            UserAuth user = auth.AuthenticateUser(_server.User, _server.Password);
            Assert.False(string.IsNullOrEmpty(user.lcid));
            Assert.StartsWith("NWB=", auth.Cookie);
            Assert.Throws<DVAuthenticationException>(() => auth.AuthenticateUser(_server.User, "wrong"));
        }

        [Fact]
        public void RepositoriesAreListedAndCreated()
        {
            IVaultProvider vault = LogIn(_configuration, _server);
            Assert.Contains(Repository, vault.GetRepositories(_lcid).repositories.Select(r => r.name));
            string name = "Backup-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal(name, vault.CreateRepository(_lcid, name).name);
            Assert.Contains(name, vault.GetRepositories(_lcid).repositories.Select(r => r.name));
            Assert.Equal(name, vault.GetRepository(_lcid, name).name);
        }

        [Fact]
        public void SmallAndChunkedUploadsAreReadBackAndCountInTheUsage()
        {
            IVaultProvider vault = LogIn(_configuration, _server);
            string folder = "/" + vault.CreateFolder(_lcid, Repository, "/", "up-" + Guid.NewGuid().ToString("N")).name;
            long usedBefore = vault.GetUsage(_lcid, false).total;
            byte[] small = WriteLocal("small.txt", 100);
            byte[] big = WriteLocal("big.bin", (int)vault.ChunkSize);

            Assert.Equal("small.txt", vault.CreateFile(_lcid, Repository, "small.txt", folder, _local, false, "text/plain").files[0].name);
            Callback callback = new Callback();
            Job job = Assert.IsType<Job>(vault.CreateFileChunked(_lcid, Repository, "big.bin", folder, _local, false, "application/octet-stream", callback));
            Assert.Equal(big.Length, callback.Uploaded);
            Assert.Equal(1, callback.Chunks);
            for (int i = 0; i < 100 && job.status == "running"; i++)
            {
                Thread.Sleep(100);
                job = vault.GetJob(_lcid, job.uid);
            }
            Assert.Equal("success", job.status);

            Assert.Equal(new[] { "big.bin", "small.txt" }, vault.GetFolder(_lcid, Repository, folder, null, null).files.Select(f => f.name).OrderBy(n => n));
            Assert.Equal(big.Length, vault.GetFileMetadata(_lcid, Repository, folder, "big.bin", false).size);
            Assert.Equal(big, Read(vault.DownloadFile(_lcid, Repository, folder, "big.bin", null, false)));
            Assert.Equal(small, Read(vault.DownloadFile(_lcid, Repository, folder, "small.txt", null, false)));
            Assert.Equal(usedBefore + small.Length + big.Length, vault.GetUsage(_lcid, false).total);
        }

        [Fact]
        public void FilesAreMovedAndDeleted()
        {
            IVaultProvider vault = LogIn(_configuration, _server);
            string folder = "/" + vault.CreateFolder(_lcid, Repository, "/", "mv-" + Guid.NewGuid().ToString("N")).name;
            WriteLocal("a.txt", 10);
            vault.CreateFile(_lcid, Repository, "a.txt", folder, _local, false, "text/plain");
            long used = vault.GetUsage(_lcid, false).total;

            Assert.Equal("b.txt", vault.RenameFile(_lcid, Repository, folder, "a.txt", "b.txt").name);
            Assert.Throws<DVResourceNotFoundException>(() => vault.GetFileMetadata(_lcid, Repository, folder, "a.txt", false));
            vault.DeleteFile(_lcid, Repository, folder, "b.txt", false);
            Assert.Throws<DVResourceNotFoundException>(() => vault.DeleteFile(_lcid, Repository, folder, "a.txt", false));
            Assert.True(vault.GetFileMetadata(_lcid, Repository, folder, "b.txt", true).deleted);
            Assert.Throws<DVResourceNotFoundException>(() => vault.GetFileMetadata(_lcid, Repository, folder, "b.txt", false));
            Assert.Equal(used - 10, vault.GetUsage(_lcid, false).total);
            vault.DeleteFolder(_lcid, Repository, folder, true);
            Assert.Throws<DVResourceNotFoundException>(() => vault.GetFolder(_lcid, Repository, folder, null, null));
        }

        [Fact]
        public void AnExpiredTokenRaisesOnAuthChange()
        {
            using (ServerFixture server = ServerFixture.Start("--token-lifetime", "2"))
            {
                IVaultProvider vault = LogIn(server.LoadConfiguration(), server);
                int raised = 0;
                vault.OnAuthChange += () => raised++;
                Assert.NotNull(vault.GetRepositories(_lcid));
                Thread.Sleep(2500);
                Assert.Null(vault.GetRepositories(_lcid));
                Assert.Equal(1, raised);
            }
        }

        [Fact]
        public void AChecksumRequestToAServerThatIsGoneFailsAsAConnectionError()
        {
            Vault vault;
            using (ServerFixture server = ServerFixture.Start())
            {
                vault = new Vault(server.LoadConfiguration(), _local, "", new NoReauthentication(), WireStatistics.Instance);
            }
            Assert.Throws<DVConnectionException>(() => vault.GetChecksum("user", Repository, "00", "/a.txt", null));
        }

        [Fact]
        public void SharesAreListedWithThePagingOptionsInTheQuery()
        {
            WebGetAttribute get = (WebGetAttribute)typeof(IVault).GetMethod("GetShares").GetCustomAttributes(typeof(WebGetAttribute), false)[0];
            Uri uri = new UriTemplate(get.UriTemplate).BindByPosition(new Uri(_configuration.GetVaultUri()), "user", "0", "10", "true");
            Assert.Equal(_configuration.GetVaultUri() + "user/user/share?start=0&count=10&hideExpired=true", uri.ToString());
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Logs in and opens the vault, wrapped as the program does, with the login's cookie.
        /// </summary>
        private IVaultProvider LogIn(IConfiguration configuration, ServerFixture server)
        {
            Auth auth = new Auth(configuration, WireStatistics.Instance);
            _lcid = auth.AuthenticateUser(server.User, server.Password).lcid;
            return new LoggingVaultProvider(new Vault(configuration, _local, auth.Cookie, new NoReauthentication(), WireStatistics.Instance));
        }

        private byte[] WriteLocal(string name, int length)
        {
            byte[] bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(_local, name), bytes);
            return bytes;
        }

        private static byte[] Read(Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                stream.Close();
                return memory.ToArray();
            }
        }

        private class NoReauthentication : IRequestAuthentication
        {
            public bool RequestAuthentication(Exception ex)
            {
                return false;
            }
        }

        private class Callback : IAsyncCallBack
        {
            public long Uploaded;
            public int Chunks;

            public List<IIoOperationEntity> Operations
            {
                get { return new List<IIoOperationEntity>(); }
            }

            public void Error(object data)
            {
            }

            public void Response(object data)
            {
            }

            public void Progress(long progress, long size)
            {
                Uploaded = progress;
            }

            public void Persist(long size, string token, string checksum)
            {
                Chunks++;
            }

            public void ClearIoOperations()
            {
            }
        }

        #endregion
    }
}
