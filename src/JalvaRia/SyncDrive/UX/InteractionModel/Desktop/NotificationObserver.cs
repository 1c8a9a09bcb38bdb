/*
 * Passes feature events to the tray: only BackupOfTooLargeFolderDisallowedFeatureEvent instances
 * become a balloon through NotificationProvider, and null, other events, completion and errors are
 * ignored.
 */
using System;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DomainModel;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    public class NotificationObserver : IObserver<IFeatureEvent>
    {
        public void OnCompleted() { }

        public void OnError(Exception error) { }

        public void OnNext(JalvaRia.Common.IFeatureEvent t)
        {
            if (t is BackupOfTooLargeFolderDisallowedFeatureEvent) {
            	NotificationProvider.NotificationForBackupOfTooLargeFolderDisallowed((BackupOfTooLargeFolderDisallowedFeatureEvent)t);
            }
        }
    }
}
