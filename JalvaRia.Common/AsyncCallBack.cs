using System.Collections.Generic;

namespace JalvaRia.Common
{
    /// <summary>
    /// One persisted, already uploaded chunk of a resumable upload.
    /// </summary>
    public interface IIoOperationEntity
    {
        long Parent { get; set; }
        long Operation { get; set; }
        long Size { get; set; }
        string Token { get; set; }
        string Checksum { get; set; }
    }

    /// <summary>
    /// The callback of an asynchronous (chunked) upload.
    /// </summary>
    public interface IAsyncCallBack
    {
        void Error(object data);
        void Response(object data);
        void Progress(long progress, long size);
        void Persist(long size, string token, string checksum);
        List<IIoOperationEntity> Operations { get; }
        void ClearIoOperations();
    }
}
