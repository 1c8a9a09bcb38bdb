/*
 * Routes the update events of ApplicationUpdateManager to the UI. The events come from timer and
 * worker threads, so each one is handed to the settings form's thread and handled there:
 * - an update offered at start-up, a mandatory one or one asked for from the tray menu opens
 *   UpdateAvailableForm, and accepting it starts the download through Program;
 * - a voluntary update found by a periodic check shows a balloon and enables the tray menu item;
 * - a finished download goes to Program.OnApplicationUpdateDownloaded, and a failed or timed-out
 *   one to Program.OnApplicationUpdateDownloadError.
 */
using System;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// Observer of the application update feature events.
    /// </summary>
    public class ApplicationUpdateObserver : IObserver<IFeatureEvent>
    {
        #region Public interfaces

        public void OnCompleted() { }

        public void OnError(Exception error) { }

        /// <summary>
        /// Dispatches by runtime type; other events are ignored.
        /// </summary>
        public void OnNext(IFeatureEvent t)
        {
            if (t is ApplicationUpdateManager.NewUpdateAvailableEvent)
            {
                ApplicationUpdateData updateData = ((ApplicationUpdateManager.NewUpdateAvailableEvent)t).UpdateData;
                RunOnUIThread(delegate { OnUpdateAvailable(updateData, false); });
            }
            else if (t is ApplicationUpdateManager.ManualUpdateEvent)
            {
                ApplicationUpdateData updateData = ((ApplicationUpdateManager.ManualUpdateEvent)t).UpdateData;
                RunOnUIThread(delegate { OnUpdateAvailable(updateData, true); });
            }
            else if (t is ApplicationUpdateManager.UpdateDownloadedEvent)
            {
                ApplicationUpdateManager.UpdateDownloadedEvent downloaded = (ApplicationUpdateManager.UpdateDownloadedEvent)t;
                RunOnUIThread(delegate { Program.OnApplicationUpdateDownloaded(downloaded.Installer, downloaded.Version); });
            }
            else if (t is ApplicationUpdateManager.DownloadErrorEvent)
            {
                ApplicationUpdateManager.DownloadErrorEvent error = (ApplicationUpdateManager.DownloadErrorEvent)t;
                RunOnUIThread(delegate { Program.OnApplicationUpdateDownloadError(error.Version, error.DownloadException); });
            }
            else if (t is ApplicationUpdateManager.UpdateDownTimeoutEvent)
            {
                // The manager cancels the download itself after raising this event, so the dialog
                // is dismissed here as for any other download failure.
                string version = ((ApplicationUpdateManager.UpdateDownTimeoutEvent)t).UpdateData.Version;
                RunOnUIThread(delegate { Program.OnApplicationUpdateDownloadError(version, new TimeoutException("Downloading of application update timed out.")); });
            }
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// Runs the action on the settings form's thread, queued so the raising thread is not held
        /// while a dialog is open; without a settings form it runs on the calling thread.
        /// </summary>
        private static void RunOnUIThread(MethodInvoker action)
        {
            SettingsForm form = Program.SettingsFormInstance;
            if (form != null && form.InvokeRequired)
            {
                form.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// A voluntary update found by a periodic check is only announced; otherwise the user is
        /// asked. Declining leaves the tray menu item enabled and resumes the periodic checks, as
        /// a cancelled download does.
        /// </summary>
        private static void OnUpdateAvailable(ApplicationUpdateData updateData, bool manual)
        {
            if (!manual && !updateData.InitialUpdate && updateData.Type != UpdateType.Mandatory)
            {
                NotificationProvider.NotificationForApplicationUpdateAvailable();
                Program.SettingsFormInstance.ToggleApplicationUpdateMenuItem();
                return;
            }

            using (UpdateAvailableForm updateAvailable = new UpdateAvailableForm(ref updateData))
            {
                if (updateAvailable.ShowDialog() == DialogResult.OK)
                {
                    Program.StartApplicationUpdateDownload(updateData.Version);
                    return;
                }
            }
            Program.SettingsFormInstance.ToggleApplicationUpdateMenuItem();
            ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();
        }

        #endregion
    }
}
