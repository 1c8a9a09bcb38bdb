namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    public class BusyControl
    {
    }
}
