/*
 * Asks whether the local copy of the drive folder, which belongs to the account signed in before,
 * may be deleted so that another account can sign in on this computer. UICredentialsProvider sets
 * the culture first, shows the box and reads DeleteConfirm afterwards.
 */
using System.Windows.Forms;
using JalvaRia.SyncDrive.Application.TaskModel;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// Yes/No warning box for deleting the other account's local content.
    /// </summary>
    public class DeleteConfirmMessageBox
    {
        /// <summary>
        /// True only if the user answered Yes the last time the box was shown.
        /// </summary>
        public bool DeleteConfirm { get; private set; }

        /// <summary>
        /// Shows the warning modally with No as the default answer and records the answer.
        /// </summary>
        /// <returns>Yes or No</returns>
        public DialogResult ShowDialog()
        {
            DialogResult result = MessageBox.Show(
                string.Format(StringTable.DeleteConfirmMessage, ApplicationUtilities.AssemblyProduct),
                System.Windows.Forms.Application.ProductName,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            DeleteConfirm = (result == DialogResult.Yes);
            return result;
        }
    }
}
