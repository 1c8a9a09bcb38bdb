using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// The SQLite data layer (parts 002 and 005) as the sync engine and backup use it, on a database in a fresh folder.
    /// </summary>
    public class DataTests : IDisposable
    {
        #region Fields

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "datatests-" + Guid.NewGuid().ToString("N"));

        private DBAccess _db;

        #endregion

        #region Helpers

        public DataTests()
        {
            Directory.CreateDirectory(_dir);
            Reopen();
        }

        public void Dispose()
        {
            _db.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Closes the database if open and opens it again from its file.
        /// </summary>
        private void Reopen()
        {
            if (_db != null)
            {
                _db.Dispose();
            }
            _db = new DBAccess(Path.Combine(_dir, "db", "test.db"));
            Assert.True(_db.Create());
        }

        /// <summary>
        /// Writes a file of the given length under the test folder and returns its full path.
        /// </summary>
        private string MakeFile(string relative, int length)
        {
            string path = Path.Combine(_dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[length]);
            return path;
        }

        /// <summary>
        /// A synced root "/" at the test folder and the remote folder "/docs" at its local "docs", as the vault walker makes them.
        /// </summary>
        private FolderEntity AddSyncFolders()
        {
            Assert.Equal(_dir, _db.AddFolderRemote("/", _dir).LocalPath);
            return _db.AddFolderRemote("/docs", Path.Combine(_dir, "docs"));
        }

        #endregion

        #region Tests

        [Fact]
        public void CreateMakesEmptyTablesAndReopens()
        {
            Assert.True(File.Exists(Path.Combine(_dir, "db", "test.db")));
            Reopen();
            Assert.Empty(_db.GetWatchers());
            Assert.Empty(_db.GetTodo());
            Assert.Empty(_db.GetPendingUploads());
            Assert.Empty(_db.GetIOs(1, 1));
            Assert.Null(_db.GetNextFile(1, -1));
            Assert.Null(_db.GetNextFolder(1, -1, 1, 0));
            Assert.Equal(3, _db.GetPrevailingFileStatus());
        }

        [Fact]
        public void LocalFileForUploadIsFoundByGetNextFile()
        {
            _db.AddWatcher(_dir);
            string path = MakeFile(Path.Combine("sub", "a.txt"), 5);
            var queue = new DBQueueProvider();
            queue.AddToBuffer(path, o => _db.AddFileForUpload((string)o, 2));
            queue.EmptyBuffer();

            FileEntity next = _db.GetNextFile(1, 1);
            Assert.Equal("a.txt", next.Local);
            Assert.Equal(5, next.Length);
            Assert.Equal(Path.Combine(_dir, "sub"), next.Parent.LocalPath);
            Assert.Equal("a.txt", _db.GetFile(next.RowId).Local);

            // A name equal to a column name is stored as the name.
            Assert.True(_db.ChangeLocalAndRemoteFilename(next, "hash"));
            FileEntity renamed = _db.GetFileLocal(Path.Combine(_dir, "sub", "hash"), 2);
            Assert.Equal("hash", renamed.Remote);

            // Temp files come back with their rowid and can be updated.
            _db.AddTempFileForProcessing(MakeFile(Path.Combine("sub", "b.tmp"), 1), 2);
            var temps = new List<FileEntity>();
            _db.GetTempFilesForProcessing(ref temps);
            Assert.True(_db.UpdateStatus(temps.Single(), 1));
        }

        [Fact]
        public void RemoteFileAndFolderAreAdded()
        {
            FolderEntity docs = AddSyncFolders();
            Assert.Equal("/docs", docs.RemotePath);
            Assert.True(_db.GetFoldersRemote("/", 1).ContainsKey("/docs"));

            FileEntity file = _db.AddFileRemote(new VaultFile { name = "r.txt", parentPath = "/docs", size = 7 }, 2, 1);
            // A local file of that name before the download has set the local name is not added a second time.
            Assert.Null(_db.AddFileForUpload(MakeFile(Path.Combine("docs", "r.txt"), 7), 1));
            file.Local = "r.txt";
            Assert.True(_db.Update(file, new string[] { "local" }, true));

            FileEntity found = _db.GetFileRemote("/docs", "r.txt", 1);
            Assert.Equal(2, found.Operation);
            Assert.Equal("r.txt", found.Local);
            Assert.Single(_db.GetFilesRemote("/docs", 1));
            int up = 0, down = 0;
            _db.GetCountOfFilesPending(ref up, ref down);
            Assert.Equal(1, down);
        }

        [Fact]
        public void NullValuesAreStoredAndUpdated()
        {
            AddSyncFolders();
            FileEntity file = _db.AddFileLocal(MakeFile(Path.Combine("docs", "n.txt"), 3), 3, 1, 1, null);
            Assert.Equal("", file.Additional1);
            Assert.True(_db.Update(file, new string[] { "additional1", "length" }));
        }

        [Fact]
        public void NextNormalizedIndexFollowsNumberedNames()
        {
            AddSyncFolders();
            foreach (string name in new[] { "report", "report(1).txt", "report(2)", "report.txt", "report-old.txt" })
            {
                _db.AddFileForUpload(MakeFile(Path.Combine("docs", name), 1), 1);
            }
            long docs = (_db.GetFolderByLocalPath(Path.Combine(_dir, "docs"), 1) as DBFolder).RowId;
            Assert.Equal(3, _db.GetCountOfNormalizedEntriesLike("report", docs.ToString()));
        }

        [Fact]
        public void FolderRenameWithSubFoldersSurvivesReopen()
        {
            _db.AddWatcher(_dir);
            _db.AddFolderForBackup(Path.Combine(_dir, "a", "b", "c"));
            FolderEntity a = _db.GetFolderByLocalPath(Path.Combine(_dir, "a"), 2);

            Assert.True(_db.ChangeLocalAndRemoteFolder(a, Path.Combine(_dir, "z"), 2));
            _db.AddTodo("later write", 10);
            Reopen();

            Assert.NotNull(_db.GetFolderByLocalPath(Path.Combine(_dir, "z", "b", "c"), 2));
            Assert.Null(_db.GetFolderByLocalPath(Path.Combine(_dir, "a", "b"), 2));
            Assert.Equal("later write", _db.GetTodo().Single().Data);
        }

        [Fact]
        public void WatcherTodoPendingUploadAndIoRowsRoundTrip()
        {
            Assert.Equal(_dir, _db.AddWatcher(_dir).Path);
            Assert.Equal(_dir, _db.GetWatchers().Single().Path);
            Assert.True(_db.RemoveWatcher(_dir));
            Assert.Null(_db.GetWatcher(_dir));

            _db.AddTodo("/x", 11);
            _db.AddTodo("/y", 10);
            Assert.Equal(new[] { "/y", "/x" }, _db.GetTodo().Select(t => t.Data));
            _db.RemoveTodo("/y");
            Assert.Equal("/x", _db.GetTodo().Single().Data);

            Assert.True(_db.AddPendingUpload(7, "job-1"));
            Assert.Equal("job-1", _db.GetPendingUploadByParent(7).Rel);
            Assert.Equal(7, _db.GetPendingUploads().Single().Parent);
            Assert.True(_db.RemoveJob(7));
            Assert.Null(_db.GetPendingUploadByParent(7));

            _db.AddIO(7, 1, 200, "t2", "c2");
            _db.AddIO(7, 1, 100, "t1", "c1");
            Assert.Equal(new[] { "t1", "t2" }, _db.GetIOs(7, 1).Select(io => io.Token));
            Assert.True(_db.RemoveIOs(7, 1));
            Assert.Empty(_db.GetIOs(7, 1));
        }

        [Fact]
        public void ResetPartialDownloadKeepsInterruptedUpload()
        {
            AddSyncFolders();
            string upPath = MakeFile(Path.Combine("docs", "up.txt"), 3);
            string downPath = MakeFile(Path.Combine("docs", "down.txt"), 3);
            Assert.True(_db.UpdateStatus(_db.AddFileForUpload(upPath, 1), 2));
            FileEntity down = _db.AddFileRemote(new VaultFile { name = "down.txt", parentPath = "/docs", size = 3 }, 2, 1);
            down.Local = "down.txt";
            _db.Update(down, new string[] { "local" }, true);
            Assert.True(_db.UpdateStatus(down, 2));

            Assert.Equal(downPath, _db.ResetPartialDownload());
            Assert.False(File.Exists(downPath));
            Assert.Equal(1, _db.GetFileLocal(downPath, 1).Status);
            Assert.Null(_db.ResetPartialDownload());
            Assert.True(File.Exists(upPath));
            Assert.Equal(2, _db.GetFileLocal(upPath, 1).Status);
        }

        [Fact]
        public void RootAndPrevailingStatusFollowFiles()
        {
            AddSyncFolders();
            long rootStatus = 0;
            _db.OnRootStatus += s => rootStatus = s;
            FileEntity file = _db.AddFileForUpload(MakeFile(Path.Combine("docs", "a.txt"), 1), 1);
            Assert.Equal(1, _db.GetRootStatus(_dir));
            Assert.Equal(1, _db.GetPrevailingFileStatus());

            var pending = new HashSet<string>();
            _db.AddFolderForBackup(Path.Combine(_dir, "backup"));
            Assert.True(_db.AreTherePendingOperations(ref pending, false));
            Assert.Equal(new[] { Path.Combine(_dir, "backup"), Path.Combine(_dir, "docs") }, pending.OrderBy(p => p));

            Assert.True(_db.UpdateStatus(file, 3));
            Assert.Equal(3, _db.GetRootStatus(_dir));
            Assert.Equal(3, rootStatus);
            Assert.Equal(3, _db.GetPrevailingFileStatus());

            Assert.True(_db.UpdateStatus(file, -1));
            Assert.Equal(-1, _db.GetRootStatus(_dir));
            Assert.Equal(-1, _db.GetPrevailingFileStatus());
        }

        #endregion
    }
}
