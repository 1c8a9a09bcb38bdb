namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class ProviderManager
    {
    }
}
