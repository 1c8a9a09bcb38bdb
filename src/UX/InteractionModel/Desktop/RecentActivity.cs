namespace UX.InteractionModel.Desktop
{
    using JalvaRia.SyncDrive.Application.TaskModel;
    using JalvaRia.SyncDrive.Domain.DataModel;
    using JalvaRia.SyncDrive.Domain.DomainModel;
    using JalvaRia.Common;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using System;

    public class RecentActivity : Form
    {
        private IDBProvider _db;
        private delegate void HandleFileDelegate(FileEntity file);
        public long Maximum { set; get; }

        private System.ComponentModel.IContainer components;
        private Panel panel1;
        private Panel itemList;
        private Button clearList;
        private Label itemCount;

        public RecentActivity()
        {
            JalvaRia.SyncDrive.Infrastructure.SubstrateModel.InfrastructureDirector.ThreadingManager.SetCulture(
                JalvaRia.SyncDrive.Infrastructure.SubstrateModel.InfrastructureDirector.PersistenceManager.Registry.LanguageToUse);
            InitializeComponent();

            // Send existing items to list
            foreach(ILayerDirector director in Exec.Current.LayerDirectors)
            {
                if(director is DomainDirector)
                {
                    DomainDirector domainDirector = (DomainDirector)director;
                    _db = domainDirector.SyncDriveEngineInstance.DB;

                    // Get last 10 modified items
                    List<FileEntity> files = _db.GetLastModified(10);
                    foreach (FileEntity file in files)
                    {
                        DB_OnFileModified(file);
                    }

                    domainDirector.SyncDriveEngineInstance.DB.OnFileModified += DB_OnFileModified;
                    break;
                }
            }                        
        }

        private void DB_OnFileModified(FileEntity file)
        {
            if (ShouldProcess(file))
                HandleFile(file);
        }

        private bool ShouldProcess(FileEntity file)
        {
            switch(file.Operation)
            {
                case DBConstants.SQLDB_OPERATION_UPLOAD:
                    return (file.Status == DBConstants.SQLDB_STATUS_PROGRESS) || (file.Status == DBConstants.SQLDB_STATUS_SYNCED);
                case DBConstants.SQLDB_OPERATION_DOWNLOAD:
                    return (file.Status == DBConstants.SQLDB_STATUS_PROGRESS) || (file.Status == DBConstants.SQLDB_STATUS_SYNCED);
                default:return false;

            }
        }

        private int CalculatePercentage(long progress, long size)
        {
            if (progress == 0 || size == 0)
                return 0;
            return (int)((((double)progress) / size) * 100);
        }

        private void HandleFile(FileEntity file)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HandleFileDelegate(HandleFile), file );
                return;
            }

            StatusWindow.StatusItem item = Find(file);
            bool add = (item == null);
            if (add)
            {
                FileInfo fileInfo = new FileInfo(file.Parent.LocalPath + "\\" + file.Local);                
                item = new StatusWindow.StatusItem();
                item.Path = fileInfo.FullName;
                item.Dock = DockStyle.Top;
            }
            item.Status = file.Status;
            if (item.Status == DBConstants.SQLDB_STATUS_PROGRESS)
            {
                // Update the progress
                int progress = item.progressBar1.Value = CalculatePercentage(file.Progress, file.Length);
                if (progress == 100)
                {
                    item.progressBar1.Style = ProgressBarStyle.Marquee;
                }
                else
                {
                    item.progressBar1.Style = ProgressBarStyle.Blocks;
                    item.progressBar1.Value = progress;
                }
            }
            item.Tag = file;
            if (add)
                itemList.Controls.Add(item);

            UpdateItemCount();
        }

        private StatusWindow.StatusItem Find(FileEntity file)
        {
            foreach(Control control in itemList.Controls)
            {
                if (file.RowId == ((FileEntity)control.Tag).RowId)
                {
                    return (StatusWindow.StatusItem)control;
                }
            }
            return null;
        }        

        private void RecentActivity_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Never let the form close; just hide it.
            e.Cancel = true;
            this.Hide();
        }

        private void clearList_Click(object sender, EventArgs e)
        {
            itemList.Controls.Clear();
            UpdateItemCount();
        }

        private void UpdateItemCount()
        {
            itemCount.Text = string.Format("{0} item{1}", 
                itemList.Controls.Count, 
                (itemList.Controls.Count == 1) ? "" : "s");

            int DownloadCnt = 0;
            int UploadCnt = 0;

            _db.GetCountOfFilesPending(ref UploadCnt, ref DownloadCnt);
            itemCount.Text = string.Format("{0} item{1} [Pending uploads:{2}, Pending downloads:{3}]",
                itemList.Controls.Count,
                (itemList.Controls.Count == 1) ? "" : "s", UploadCnt, DownloadCnt);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.itemList = new Panel();
            this.clearList = new Button();
            this.itemCount = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.itemCount);
            this.panel1.Controls.Add(this.clearList);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 241);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(284, 21);
            this.panel1.TabIndex = 0;
            // 
            // itemList
            // 
            this.itemList.AutoScroll = true;
            this.itemList.BackColor = SystemColors.ControlLightLight;
            this.itemList.Dock = DockStyle.Fill;
            this.itemList.Location = new Point(0, 0);
            this.itemList.Name = "itemList";
            this.itemList.Size = new Size(284, 241);
            this.itemList.TabIndex = 1;
            // 
            // clearList
            // 
            this.clearList.Dock = DockStyle.Right;
            this.clearList.Location = new Point(222, 0);
            this.clearList.Name = "clearList";
            this.clearList.Size = new Size(62, 21);
            this.clearList.TabIndex = 1;
            this.clearList.Text = "Clear";
            this.clearList.UseVisualStyleBackColor = true;
            this.clearList.Click += new EventHandler(this.clearList_Click);
            // 
            // itemCount
            // 
            this.itemCount.Dock = DockStyle.Fill;
            this.itemCount.Location = new Point(0, 0);
            this.itemCount.Name = "itemCount";
            this.itemCount.Size = new Size(222, 21);
            this.itemCount.TabIndex = 2;
            this.itemCount.Text = "{0} item{1}";
            this.itemCount.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // RecentActivity
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new Size(284, 262);
            this.Controls.Add(this.itemList);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.MinimizeBox = false;
            this.Name = "RecentActivity";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Show;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "{0} Recent Activity";
            this.FormClosing += new FormClosingEventHandler(this.RecentActivity_FormClosing);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
