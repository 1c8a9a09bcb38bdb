/*
 * Shows the progress of an application update download. Program creates the dialog, sets its
 * description, subscribes to OnDownloadCancelled, starts the download with UpdateDownloadProgress
 * as its progress handler and then shows the dialog modally. Progress can arrive on another thread,
 * and even before the dialog is shown, so the handler marshals onto the dialog's thread once its
 * window exists. The Cancel button only raises OnDownloadCancelled; Program closes the dialog.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// Modal progress dialog for the application update download.
    /// </summary>
    public partial class DownloadProgressForm : Form
    {
        /// <summary>
        /// Handler type for OnDownloadCancelled.
        /// </summary>
        public delegate void DownloadCancelledHandler();

        /// <summary>
        /// Raised once when the user presses Cancel.
        /// </summary>
        public event DownloadCancelledHandler OnDownloadCancelled;

        public DownloadProgressForm()
        {
            InitializeComponent();
            Text = System.Windows.Forms.Application.ProductName;
        }

        /// <summary>
        /// Sets the text shown above the progress bar.
        /// </summary>
        /// <param name="description">The text to show</param>
        public void SetDescription(string description)
        {
            descriptionLabel.Text = description;
        }

        /// <summary>
        /// Progress handler for the download. Example: 512 KiB of 2 MiB received gives 25 on the
        /// bar.
        /// </summary>
        public void UpdateDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new DownloadProgressChangedEventHandler(UpdateDownloadProgress), sender, e);
                return;
            }
            downloadProgressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Disabled so a second press cannot raise the event twice while Program closes the
            // dialog.
            cancelButton.Enabled = false;
            if (OnDownloadCancelled != null)
            {
                OnDownloadCancelled();
            }
        }
    }
}
