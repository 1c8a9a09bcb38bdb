using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// The domain jobs end to end: sync up, sync down, backup, too-large folder and quota, with the domain classes
    /// joined as Exec.Activate joins them, over the replacement server; the drive folder itself is the sync root.
    /// </summary>
    [Collection(ServerFixture.Collection)]
    public class DomainTests
    {
        #region Fields

        private const string SyncRepository = "V-Drive";
        private readonly ServerFixture _server;

        #endregion

        #region Construct

        public DomainTests(ServerFixture server)
        {
            _server = server;
        }

        #endregion

        #region Tests

        [Fact]
        public void SyncFolderChangesReachTheVDriveRepository()
        {
            using (DomainRig rig = new DomainRig(_server))
            {
                string docs = Path.Combine(rig.Drive, "docs");
                Directory.CreateDirectory(docs);
                File.WriteAllText(Path.Combine(docs, "a.txt"), "first");
                rig.WaitFor(() => rig.RemoteText(SyncRepository, "/docs", "a.txt") == "first" && rig.Synced(Path.Combine(docs, "a.txt")), "created file uploaded");

                File.WriteAllText(Path.Combine(docs, "a.txt"), "second, longer");
                rig.WaitFor(() => rig.RemoteText(SyncRepository, "/docs", "a.txt") == "second, longer" && rig.Synced(Path.Combine(docs, "a.txt")), "changed file uploaded");

                File.Move(Path.Combine(docs, "a.txt"), Path.Combine(docs, "b.txt"));
                rig.WaitFor(() => rig.RemoteText(SyncRepository, "/docs", "b.txt") == "second, longer"
                    && rig.RemoteText(SyncRepository, "/docs", "a.txt") == null && rig.Synced(Path.Combine(docs, "b.txt")), "renamed file moved");

                File.Delete(Path.Combine(docs, "b.txt"));
                rig.WaitFor(() => rig.RemoteText(SyncRepository, "/docs", "b.txt") == null, "deleted file deleted");
            }
        }

        [Fact]
        public void VaultChangesReachTheSyncFolder()
        {
            using (DomainRig rig = new DomainRig(_server))
            {
                string local = Path.Combine(rig.Drive, "down", "new.txt");
                rig.Upload(SyncRepository, "/down", "new.txt", "from the vault");
                rig.WaitFor(() => File.Exists(local) && File.ReadAllText(local) == "from the vault", "added file downloaded");

                rig.Upload(SyncRepository, "/down", "new.txt", "changed in the vault");
                rig.WaitFor(() => File.Exists(local) && File.ReadAllText(local) == "changed in the vault", "changed file downloaded");

                rig.Vault.DeleteFile(rig.Lcid, SyncRepository, "/down", "new.txt", false);
                rig.WaitFor(() => !File.Exists(local), "deleted file removed");
            }
        }

        [Fact]
        public void BackupRequestFromTheShellExtensionUploadsTheFolder()
        {
            using (DomainRig rig = new DomainRig(_server))
            {
                string folder = Path.Combine(rig.Root, "Documents");
                Directory.CreateDirectory(Path.Combine(folder, "sub"));
                File.WriteAllText(Path.Combine(folder, "x.txt"), "backed up");
                File.WriteAllText(Path.Combine(folder, "sub", "y.txt"), "backed up too");

                Assert.Equal("OK", DomainRig.ShellExtension("BACKUP", folder));
                string remote = folder.Replace('\\', '/');
                rig.WaitFor(() => rig.RemoteText(Environment.MachineName, remote, "x.txt") == "backed up"
                    && rig.RemoteText(Environment.MachineName, remote + "/sub", "y.txt") == "backed up too", "backup uploaded");

                File.WriteAllText(Path.Combine(folder, "z.txt"), "added later");
                rig.WaitFor(() => rig.RemoteText(Environment.MachineName, remote, "z.txt") == "added later", "later file backed up");
            }
        }

        [Fact]
        public void BackupRequestsAreServedAfterAFailedPass()
        {
            using (DomainRig rig = new DomainRig(_server))
            {
                bool failed = false;
                DomainDirector.BackupManager.OnWatcherAdded += watcher =>
                {
                    if (!failed)
                    {
                        failed = true;
                        throw new IOException("transient");
                    }
                };
                foreach (string name in new[] { "One", "Two" })
                {
                    Directory.CreateDirectory(Path.Combine(rig.Root, name));
                    File.WriteAllText(Path.Combine(rig.Root, name, "x.txt"), name);
                    Assert.Equal("OK", DomainRig.ShellExtension("BACKUP", Path.Combine(rig.Root, name)));
                    rig.WaitFor(() => failed, "first pass failed");
                }
                rig.WaitFor(() => rig.RemoteText(Environment.MachineName, Path.Combine(rig.Root, "Two"), "x.txt") == "Two", "later backup uploaded");
            }
        }

        [Fact]
        public void TooLargeFoldersAreRefusedAndUploadsStopAtTheQuota()
        {
            using (ServerFixture server = ServerFixture.Start("--allowance", "20000"))
            using (DomainRig rig = new DomainRig(server))
            {
                string folder = Path.Combine(rig.Root, "Big");
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[25000]);
                Assert.Equal("TOOLARGE", DomainRig.ShellExtension("BACKUP", folder));
                BackupOfTooLargeFolderDisallowedFeatureEvent refused = rig.Events.OfType<BackupOfTooLargeFolderDisallowedFeatureEvent>().Single();
                Assert.Equal(25000, refused.DirectorySize);
                Assert.Empty(rig.Vault.GetFolder(rig.Lcid, Environment.MachineName, "/", null, null).folders ?? new VaultFolder[0]);

                File.WriteAllBytes(Path.Combine(rig.Drive, "a.bin"), new byte[12000]);
                rig.WaitFor(() => rig.RemoteText(SyncRepository, "/", "a.bin") != null, "file within the quota uploaded");
                File.WriteAllBytes(Path.Combine(rig.Drive, "b.bin"), new byte[12000]);
                rig.WaitFor(() => DomainDirector.MinifilterCommsManager.IsVaultStorageLimitReached, "uploads stopped");
                Assert.Null(rig.RemoteText(SyncRepository, "/", "b.bin"));
                Assert.Equal(DBConstants.SQLDB_STATUS_PENDING, DomainDirector.ProviderManager.DB.GetFileLocal(Path.Combine(rig.Drive, "b.bin"), 1).Status);
                Assert.Equal(12000, rig.Vault.GetUsage(rig.Lcid, false).total);
            }
        }

        [Fact]
        public void FoldersTheEngineCannotRenameOrDeleteRemotelyDoNotHoldIt()
        {
            using (DomainRig rig = new DomainRig(_server))
            {
                IDBProvider db = DomainDirector.ProviderManager.DB;
                string renamed = Path.Combine(rig.Drive, "renamed"), gone = Path.Combine(rig.Drive, "gone");
                Directory.CreateDirectory(renamed);
                Directory.CreateDirectory(gone);
                rig.WaitFor(() => db.GetFolderByLocalPath(renamed, 1)?.Status == DBConstants.SQLDB_STATUS_SYNCED
                    && db.GetFolderByLocalPath(gone, 1)?.Status == DBConstants.SQLDB_STATUS_SYNCED, "folders uploaded");

                FolderEntity folder = db.GetFolderByLocalPath(renamed, 1); // marked for rename with no old name
                folder.Status = DBConstants.SQLDB_STATUS_PENDING;
                folder.Operation = DBConstants.SQLDB_OPERATION_RENAME_REMOTE;
                db.Update(folder, new[] { "status", "operation" });
                folder = db.GetFolderByLocalPath(gone, 1); // marked for remote deletion with no remote path
                folder.RemotePath = "";
                folder.Status = DBConstants.SQLDB_STATUS_PENDING;
                folder.Operation = DBConstants.SQLDB_OPERATION_DELETE_REMOTE;
                db.Update(folder, new[] { "remotepath", "status", "operation" });
                DomainDirector.SyncDriveEngine.StartProcessing();
                rig.WaitFor(() => db.GetFolderByRemotePath("", 1) == null
                    && db.GetFolderByLocalPath(renamed, 1).Operation != DBConstants.SQLDB_OPERATION_RENAME_REMOTE, "folders passed over");
            }
        }

        [Fact]
        public void UploadsRefusedForLackOfSpaceAreQueuedAgain()
        {
            using (DomainRig rig = new DomainRig(_server))
            {
                string first = Path.Combine(rig.Drive, "first.txt"), refused = Path.Combine(rig.Drive, "refused.txt");
                File.WriteAllText(first, "uploaded first");
                File.WriteAllText(refused, "refused");
                rig.WaitFor(() => rig.Synced(first) && rig.Synced(refused), "files uploaded");

                FileEntity file = DomainDirector.ProviderManager.DB.GetFileLocal(refused, 1); // as Upload leaves it on DVVaultNoSpaceException
                file.Status = DBConstants.SQLDB_STATUS_ERROR;
                file.Operation = DBConstants.SQLDB_OPERATION_UPLOAD;
                file.Additional1 = "VaultNoSpaceException";
                DomainDirector.ProviderManager.DB.Update(file, new[] { "status", "operation", "additional1" });
                DomainDirector.SyncDriveEngine.StartProcessing();
                rig.WaitFor(() => rig.Synced(refused), "refused upload queued again");
            }
        }

        [Fact]
        public void ALockedFileDeletedInTheVaultIsMarkedInError()
        {
            using (DomainRig rig = new DomainRig(_server))
            {
                string local = Path.Combine(rig.Drive, "locked.txt");
                File.WriteAllText(local, "locked");
                Process.Start("chattr", "+i \"" + local + "\"").WaitForExit(); // immutable: unlink fails even for root
                try
                {
                    rig.WaitFor(() => rig.Synced(local), "file uploaded");
                    rig.Vault.DeleteFile(rig.Lcid, SyncRepository, "/", "locked.txt", false);
                    rig.WaitFor(() => DomainDirector.ProviderManager.DB.GetFileLocal(local, 1)?.Status == DBConstants.SQLDB_STATUS_ERROR, "file in error");
                    Assert.True(File.Exists(local));
                }
                finally
                {
                    Process.Start("chattr", "-i \"" + local + "\"").WaitForExit();
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// One start of the domain layer as Exec.Activate does it (a fresh DomainDirector each time, as in a new
    /// process), logged in to the given server, with a temporary root holding the drive folder and the database.
    /// Dispose does what Exec.DeActivate and Exec.Shutdown do. The registry settings are kept in memory: Mono's
    /// registry emulation throws when two threads flush the same key at once.
    /// </summary>
    internal sealed class DomainRig : IDisposable, IObserver<IFeatureEvent>, IRegistryProvider
    {
        #region Fields

        public readonly string Root = Path.Combine(Path.GetTempPath(), "SyncDrive.Tests-domain-" + Guid.NewGuid().ToString("N"));
        public readonly List<IFeatureEvent> Events = new List<IFeatureEvent>();
        private readonly DomainDirector _director;
        private readonly DBAccess _db;

        #endregion

        #region Construct/Dispose

        public DomainRig(ServerFixture server)
        {
            typeof(DomainDirector).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            _director = DomainDirector.GetCurrent();
            _director.Initialize(null, this);
            DomainDirector.SyncDriveEngine.OnUsageChanged += usage => { }; // Exec subscribes first; usage is fetched only then

            IConfiguration configuration = server.LoadConfiguration();
            Auth auth = new Auth(configuration, WireStatistics.Instance);
            UserAuth user = auth.AuthenticateUser(server.User, server.Password);
            Lcid = user.lcid;
            Vault = new LoggingVaultProvider(new Vault(configuration, Path.GetTempPath(), auth.Cookie, null, WireStatistics.Instance));
            Directory.CreateDirectory(Root);

            ProviderManager providers = DomainDirector.ProviderManager;
            WatchedFoldersCollection folders = DomainDirector.WatchedFoldersCollection;
            providers.Vault = Vault;
            providers.DBName = Path.Combine(Root, "sync.db");
            providers.UserAuth = user;
            _db = new DBAccess(providers.DBName);
            DomainDirector.MappedDriveManager.Activate(Path.Combine(Root, "Drive"));
            providers.Activate(this, providers.DBName, new DBQueueProvider(), _db);
            DomainDirector.BackupManager.Activate(providers.DB, folders.HandleWatcherAddedEvent, folders.HandleWatcherRemovedEvent,
                folders.HandleWatcherListChangedEvent, providers.Queue);
            Assert.True(DomainDirector.NetworkAccessManager.IsInitialized);

            Assert.True(DomainDirector.MappedDriveManager.MapDrive('V', Path.Combine(Root, "Drive"), "ShellExt.dll", 0, "SyncDrive"));
            uint error = 0;
            string parameter = "";
            DomainDirector.MinifilterCommsManager.SetUsage("SyncDrive", Vault.GetUserProfile(Lcid).usage, ref error, ref parameter);
            Assert.Equal(0u, error);
            folders.AddRepositories(Vault.GetRepositories(Lcid));

            folders.CreateSyncDriveWatchedFolder();
            folders.ConsumeWatchers(providers.DB.GetWatchers());
            DomainDirector.MappedDriveManager.UpdateAllFoldersForCurrentDriveLetter();
            providers.DB.ResetPartialDownload();
            providers.DB.PurgeTempFiles();
            folders.DeltaOfFilesOnDiskFromTheVault = providers.DB.DeltaOfFilesOnDiskFromTheVault();
            folders.ReconcileFolders();
            folders.StartWatchingFolders(false);
            DomainDirector.SyncDriveEngine.Activate(1, _db, Vault, providers.RegistryHandler, user);
            DomainDirector.NetworkAccessManager.IsInitialized = true;
            DomainDirector.ExplorerCommsManager.Activate(200, new OSPipeFactory());
            DomainDirector.NetworkAccessManager.EnableComms();
        }

        public void Dispose()
        {
            DomainDirector.WatchedFoldersCollection.StopWatchingFolders();
            DomainDirector.SyncDriveEngine.StopProcessing();
            DomainDirector.SyncDriveEngine.StopPollingTheVault();
            DomainDirector.ProviderManager.DB.ResetPartialDownload();
            DomainDirector.MappedDriveManager.UnMapDrive();
            _director.Dispose();
            DataModelUtilities.SyncRoot = null;
            Directory.Delete(Root, true);
        }

        #endregion

        #region Properties

        /// <summary>The sync root (the drive folder).</summary>
        public string Drive
        {
            get { return DomainDirector.MappedDriveManager.SyncRoot; }
        }

        public IVaultProvider Vault { get; private set; }

        public string Lcid { get; private set; }

        public DateTime LastVaultModified { get; set; }

        public int MaxFilesPerSync
        {
            get { return 1024; }
        }

        public string AssignedVDrive { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Polls <paramref name="condition"/> for up to 60 s; fails with <paramref name="what"/> if it never holds.
        /// </summary>
        public void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Timed out waiting: " + what);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// The text of a vault file, or null when it is not there.
        /// </summary>
        public string RemoteText(string repository, string folder, string name)
        {
            try
            {
                using (StreamReader reader = new StreamReader(Vault.DownloadFile(Lcid, repository, folder, name, "", false)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (DVException)
            {
                return null;
            }
        }

        /// <summary>
        /// True when the sync folder's file is recorded as synced (no upload under way).
        /// </summary>
        public bool Synced(string path)
        {
            FileEntity file = DomainDirector.ProviderManager.DB.GetFileLocal(path, (int)FolderOrigin.Local);
            return file != null && file.Status == DBConstants.SQLDB_STATUS_SYNCED;
        }

        /// <summary>
        /// True when the vault folder is there.
        /// </summary>
        public bool RemoteFolder(string repository, string path)
        {
            try
            {
                return Vault.GetFolder(Lcid, repository, path, null, null) != null;
            }
            catch (DVException)
            {
                return false;
            }
        }

        /// <summary>
        /// Uploads <paramref name="text"/> as a vault file, as another client of the account would.
        /// </summary>
        public void Upload(string repository, string folder, string name, string text)
        {
            string outside = Path.Combine(Root, "outside");
            Directory.CreateDirectory(outside);
            File.WriteAllText(Path.Combine(outside, name), text);
            Vault.CreateFile(Lcid, repository, name, folder, outside, false, "text/plain");
        }

        /// <summary>
        /// Runs the shell-extension stand-in with a request and returns its reply line.
        /// </summary>
        public static string ShellExtension(string verb, string folder)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShellExtension.exe") + "\" " + verb + " \"" + folder + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string reply = process.StandardOutput.ReadLine();
                Assert.True(process.WaitForExit(30000));
                return reply;
            }
        }

        #endregion

        #region IObserver<IFeatureEvent> Members

        public void OnNext(IFeatureEvent value)
        {
            lock (Events)
            {
                Events.Add(value);
            }
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        #endregion
    }
}
