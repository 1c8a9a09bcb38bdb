namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class ExplorerCommsManager
    {
    }
}
