using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using System.Collections.Generic;
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// This class is used as the callback object on async calls for file upload.
    /// Upon reception of call relative to an async file upload operations 
    /// this router object will collect the call and record it in the db.
    /// </summary>
    public class AsyncUpload : IAsyncCallBack
    {
        private IDBProvider _db;
        private FileEntity _file;
        private List<IIoOperationEntity> _operations;

        public AsyncUpload(IDBProvider db, FileEntity file)
        {
            _db = db;
            _file = file;
            _operations = _db.GetIOs(_file.RowId, _file.Operation);
            Log.LogDebug0("AsyncUpload.AsyncUpload(" + file.Local + "), operations :" + _operations.Count.ToString());
        }

        public void Error(object data)
        {
            Log.LogDebug0("AsyncUpload.Error" + _file.Local + " : " + data.ToString());
        }

        public void Response(object data)
        {
            Log.LogDebug0("AsyncUpload.Response" + _file.Local + " : " + data.ToString());
        }

        public void Progress(long progress, long size)
        {
            Log.LogDebug0("AsyncUpload.Progress" + _file.Local + " : " + progress.ToString() + "/" + size.ToString());
            _db.UpdateFileProgress(_file, progress, size);
        }

        public void Persist(long size, string token, string checksum)
        {
            _db.AddIO(_file.RowId, _file.Operation, size, token, checksum);
        }

        public List<IIoOperationEntity> Operations
        {
            get
            {
                return _operations;
            }
        }

        public void ClearIoOperations()
        {
            _db.RemoveIOs(_file.RowId, _file.Operation);
        }
    }
}
