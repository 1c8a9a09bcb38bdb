namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop 
{
}
