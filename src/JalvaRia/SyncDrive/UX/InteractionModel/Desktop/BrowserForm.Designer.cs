namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    partial class BrowserForm
    {
        private System.ComponentModel.IContainer components = null;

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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BrowserForm));
            this.TopPanel = new System.Windows.Forms.Panel();
            this.Busy = new BusyControl();
            this.Repos = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.Explorer = new System.Windows.Forms.SplitContainer();
            this.Structure = new System.Windows.Forms.TreeView();
            this.Contents = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.StructureWorker = new System.ComponentModel.BackgroundWorker();
            this.VaultOp = new System.ComponentModel.BackgroundWorker();
            this.StructureMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.StructerMenuAdd = new System.Windows.Forms.ToolStripMenuItem();
            this.StructureMenuDelete = new System.Windows.Forms.ToolStripMenuItem();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.VaultUploadFolder = new System.ComponentModel.BackgroundWorker();
            this.panel1 = new System.Windows.Forms.Panel();
            this.button1 = new System.Windows.Forms.Button();
            this.btnSynchNow = new System.Windows.Forms.Button();
            this.TopPanel.SuspendLayout();
            this.Explorer.Panel1.SuspendLayout();
            this.Explorer.Panel2.SuspendLayout();
            this.Explorer.SuspendLayout();
            this.StructureMenu.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // TopPanel
            // 
            this.TopPanel.Controls.Add(this.Busy);
            this.TopPanel.Controls.Add(this.Repos);
            this.TopPanel.Controls.Add(this.label1);
            this.TopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.TopPanel.Location = new System.Drawing.Point(0, 0);
            this.TopPanel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.TopPanel.Name = "TopPanel";
            this.TopPanel.Size = new System.Drawing.Size(703, 25);
            this.TopPanel.TabIndex = 0;
            // 
            // Busy
            // 
            this.Busy.Dock = System.Windows.Forms.DockStyle.Right;
            this.Busy.Location = new System.Drawing.Point(667, 0);
            this.Busy.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Busy.Name = "Busy";
            this.Busy.Segments = 20;
            this.Busy.Size = new System.Drawing.Size(36, 25);
            this.Busy.TabIndex = 2;
            this.Busy.Text = "busy1";
            this.Busy.Visible = false;
            // 
            // Repos
            // 
            this.Repos.Dock = System.Windows.Forms.DockStyle.Left;
            this.Repos.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Repos.FormattingEnabled = true;
            this.Repos.Location = new System.Drawing.Point(78, 0);
            this.Repos.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Repos.Name = "Repos";
            this.Repos.Size = new System.Drawing.Size(156, 23);
            this.Repos.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Left;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(78, 25);
            this.label1.TabIndex = 0;
            this.label1.Text = "Repository:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Explorer
            // 
            this.Explorer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Explorer.Location = new System.Drawing.Point(0, 25);
            this.Explorer.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Explorer.Name = "Explorer";
            // 
            // Explorer.Panel1
            // 
            this.Explorer.Panel1.Controls.Add(this.Structure);
            // 
            // Explorer.Panel2
            // 
            this.Explorer.Panel2.Controls.Add(this.Contents);
            this.Explorer.Size = new System.Drawing.Size(703, 500);
            this.Explorer.SplitterDistance = 234;
            this.Explorer.SplitterWidth = 5;
            this.Explorer.TabIndex = 2;
            // 
            // Structure
            // 
            this.Structure.AllowDrop = true;
            this.Structure.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Structure.HideSelection = false;
            this.Structure.Location = new System.Drawing.Point(0, 0);
            this.Structure.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Structure.Name = "Structure";
            this.Structure.ShowNodeToolTips = true;
            this.Structure.Size = new System.Drawing.Size(234, 500);
            this.Structure.TabIndex = 0;
            this.Structure.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.Structure_BeforeExpand);
            this.Structure.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.Structure_AfterSelect);
            this.Structure.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.Structure_NodeMouseClick);
            this.Structure.DragDrop += new System.Windows.Forms.DragEventHandler(this.Structure_DragDrop);
            this.Structure.DragEnter += new System.Windows.Forms.DragEventHandler(this.Structure_DragEnter);
            this.Structure.DragOver += new System.Windows.Forms.DragEventHandler(this.Structure_DragOver);
            this.Structure.DragLeave += new System.EventHandler(this.Structure_DragLeave);
            this.Structure.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Structure_KeyPress);
            this.Structure.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Structure_KeyUp);
            this.Structure.MouseClick += new System.Windows.Forms.MouseEventHandler(this.Structure_MouseClick);
            // 
            // Contents
            // 
            this.Contents.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.Contents.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Contents.FullRowSelect = true;
            this.Contents.GridLines = true;
            this.Contents.Location = new System.Drawing.Point(0, 0);
            this.Contents.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Contents.Name = "Contents";
            this.Contents.ShowItemToolTips = true;
            this.Contents.Size = new System.Drawing.Size(464, 500);
            this.Contents.TabIndex = 0;
            this.Contents.UseCompatibleStateImageBehavior = false;
            this.Contents.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 200;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Size";
            this.columnHeader2.Width = 80;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Checksum";
            this.columnHeader3.Width = 200;
            // 
            // StructureWorker
            // 
            this.StructureWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.StructureWorker_DoWork);
            this.StructureWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.StructureWorker_RunWorkerCompleted);
            // 
            // VaultOp
            // 
            this.VaultOp.DoWork += new System.ComponentModel.DoWorkEventHandler(this.VaultOp_DoWork);
            this.VaultOp.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.VaultOp_RunWorkerCompleted);
            // 
            // StructureMenu
            // 
            this.StructureMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.StructerMenuAdd,
            this.StructureMenuDelete});
            this.StructureMenu.Name = "StructureMenu";
            this.StructureMenu.Size = new System.Drawing.Size(108, 48);
            // 
            // StructerMenuAdd
            // 
            this.StructerMenuAdd.Name = "StructerMenuAdd";
            this.StructerMenuAdd.Size = new System.Drawing.Size(107, 22);
            this.StructerMenuAdd.Text = "Add";
            this.StructerMenuAdd.Click += new System.EventHandler(this.StructerMenuAdd_Click);
            // 
            // StructureMenuDelete
            // 
            this.StructureMenuDelete.Name = "StructureMenuDelete";
            this.StructureMenuDelete.Size = new System.Drawing.Size(107, 22);
            this.StructureMenuDelete.Text = "Delete";
            this.StructureMenuDelete.Click += new System.EventHandler(this.StructureMenuDelete_Click);
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel});
            this.statusStrip.Location = new System.Drawing.Point(0, 562);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Padding = new System.Windows.Forms.Padding(1, 0, 16, 0);
            this.statusStrip.Size = new System.Drawing.Size(703, 22);
            this.statusStrip.TabIndex = 3;
            this.statusStrip.Text = "statusStrip1";
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(686, 17);
            this.statusLabel.Spring = true;
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // VaultUploadFolder
            // 
            this.VaultUploadFolder.WorkerReportsProgress = true;
            this.VaultUploadFolder.DoWork += new System.ComponentModel.DoWorkEventHandler(this.VaultUploadFolder_DoWork);
            this.VaultUploadFolder.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.VaultUploadFolder_ProgressChanged);
            this.VaultUploadFolder.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.VaultUploadFolder_RunWorkerCompleted);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.button1);
            this.panel1.Controls.Add(this.btnSynchNow);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 525);
            this.panel1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(703, 37);
            this.panel1.TabIndex = 4;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(125, 6);
            this.button1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(87, 26);
            this.button1.TabIndex = 1;
            this.button1.Text = "Exit";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // btnSynchNow
            // 
            this.btnSynchNow.Location = new System.Drawing.Point(14, 7);
            this.btnSynchNow.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnSynchNow.Name = "btnSynchNow";
            this.btnSynchNow.Size = new System.Drawing.Size(87, 26);
            this.btnSynchNow.TabIndex = 0;
            this.btnSynchNow.Text = "Synch Now";
            this.btnSynchNow.UseVisualStyleBackColor = true;
            this.btnSynchNow.Click += new System.EventHandler(this.btnSynchNow_Click);
            // 
            // BrowserForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(703, 584);
            this.Controls.Add(this.Explorer);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.TopPanel);
            this.Controls.Add(this.statusStrip);
            this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "BrowserForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Vault Browser";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Browser_FormClosing);
            this.Load += new System.EventHandler(this.Browser_Load);
            this.StyleChanged += new System.EventHandler(this.Browser_StyleChanged);
            this.TopPanel.ResumeLayout(false);
            this.Explorer.Panel1.ResumeLayout(false);
            this.Explorer.Panel2.ResumeLayout(false);
            this.Explorer.ResumeLayout(false);
            this.StructureMenu.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Panel TopPanel;
        private System.Windows.Forms.SplitContainer Explorer;
        private System.Windows.Forms.TreeView Structure;
        private System.Windows.Forms.ListView Contents;
        private System.Windows.Forms.ComboBox Repos;
        private System.Windows.Forms.Label label1;
        private System.ComponentModel.BackgroundWorker StructureWorker;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.ComponentModel.BackgroundWorker VaultOp;
        private BusyControl Busy;
        private System.Windows.Forms.ContextMenuStrip StructureMenu;
        private System.Windows.Forms.ToolStripMenuItem StructerMenuAdd;
        private System.Windows.Forms.ToolStripMenuItem StructureMenuDelete;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.ComponentModel.BackgroundWorker VaultUploadFolder;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnSynchNow;
        private System.Windows.Forms.Button button1;
    }
}
