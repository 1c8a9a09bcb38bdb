namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    public abstract class MultiStream : System.IO.Stream
    {
    }
}
