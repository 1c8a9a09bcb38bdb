/*
 * Shows a modal prompt offering an application update. The constructor stores the update data and
 * sets the culture, and Load fills in the title and message text. For mandatory updates, Load also
 * removes the option to decline.
 */
using System;
using System.Windows.Forms;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    public partial class UpdateAvailableForm : Form
    {
        private ApplicationUpdateData _updateData;
        
        public UpdateAvailableForm(ref ApplicationUpdateData updateData)
        {
            _updateData = updateData;
            
            // Runs before InitializeComponent, which applies the form's localized resources.
            string clientLanguage = InfrastructureDirector.PersistenceManager.Registry.LanguageToUse;
			InfrastructureDirector.ThreadingManager.SetCulture(clientLanguage);
            
            InitializeComponent();
        }

        private void UpdateAvailableForm_Load(object sender, EventArgs e)
        {
            // For a mandatory update, button1 (OK in the designer) is hidden and its column
            // collapsed, and button2 is relabelled and switched from Cancel to OK, so the only
            // visible button returns OK. Voluntary updates keep both buttons; other types keep the
            // designer label text.
            if (_updateData.Type == UpdateType.Mandatory) {
                this.button1.Visible = false;
                tableLayoutPanel1.ColumnStyles[0].Width = 0;
                button2.Text = StringTable.DownloadAndInstall;
                button2.DialogResult = System.Windows.Forms.DialogResult.OK;
            	this.label1.Text = string.Format(StringTable.MandatoryUpdate, System.Windows.Forms.Application.ProductName, _updateData.Version);
            }
            else if (_updateData.Type == UpdateType.Voluntary) {
                this.label1.Text = string.Format(StringTable.VoluntaryUpdate, _updateData.Version, System.Windows.Forms.Application.ProductName);
            }
			// The title is set for every update type and uses the assembly product name rather
			// than Application.ProductName.
			this.Text = string.Format(StringTable.UpdateMessageTitle, ApplicationUtilities.AssemblyProduct);
    	}

        private void button2_Click(object sender, EventArgs e)
        {

        }

        private void button1_Click(object sender, EventArgs e)
        {

        }
    }
}
