namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    partial class SettingsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SystemTray = new System.Windows.Forms.NotifyIcon(this.components);
            this.trayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.settingsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.recentActivityMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.vaultBrowserMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.pauseSyncingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.applicationUpdateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sectionListBox = new System.Windows.Forms.ListBox();
            this.mainTabControl = new HiddenTabControl();
            this.generalTabPage = new System.Windows.Forms.TabPage();
            this.keepSignedInCheckBox = new System.Windows.Forms.CheckBox();
            this.popupNotificationsCheckBox = new System.Windows.Forms.CheckBox();
            this.pauseOnModemCheckBox = new System.Windows.Forms.CheckBox();
            this.pauseWhenRoamingCheckBox = new System.Windows.Forms.CheckBox();
            this.proxySettingsTabPage = new System.Windows.Forms.TabPage();
            this.proxyTypeLabel = new System.Windows.Forms.Label();
            this.proxyTypeComboBox = new System.Windows.Forms.ComboBox();
            this.proxyHostLabel = new System.Windows.Forms.Label();
            this.proxyHostTextBox = new System.Windows.Forms.TextBox();
            this.proxyPortLabel = new System.Windows.Forms.Label();
            this.proxyPortUpDown = new System.Windows.Forms.NumericUpDown();
            this.proxyUserLabel = new System.Windows.Forms.Label();
            this.proxyUserTextBox = new System.Windows.Forms.TextBox();
            this.proxyPasswordLabel = new System.Windows.Forms.Label();
            this.proxyPasswordTextBox = new System.Windows.Forms.TextBox();
            this.buttonPanel = new System.Windows.Forms.Panel();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.trayMenu.SuspendLayout();
            this.mainTabControl.SuspendLayout();
            this.generalTabPage.SuspendLayout();
            this.proxySettingsTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.proxyPortUpDown)).BeginInit();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // SystemTray
            // 
            this.SystemTray.ContextMenuStrip = this.trayMenu;
            this.SystemTray.Icon = global::UX.InteractionModel.Desktop.ProductSpecificResources.AppIcon;
            this.SystemTray.Visible = true;
            this.SystemTray.DoubleClick += new System.EventHandler(this.SystemTray_DoubleClick);
            // 
            // trayMenu
            // 
            this.trayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.settingsMenuItem,
            this.recentActivityMenuItem,
            this.vaultBrowserMenuItem,
            this.toolStripSeparator1,
            this.pauseSyncingMenuItem,
            this.applicationUpdateMenuItem,
            this.toolStripSeparator2,
            this.exitMenuItem});
            this.trayMenu.Name = "trayMenu";
            this.trayMenu.Size = new System.Drawing.Size(181, 148);
            this.trayMenu.Opening += new System.ComponentModel.CancelEventHandler(this.trayMenu_Opening);
            // 
            // settingsMenuItem
            // 
            this.settingsMenuItem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.settingsMenuItem.Name = "settingsMenuItem";
            this.settingsMenuItem.Size = new System.Drawing.Size(180, 22);
            this.settingsMenuItem.Text = "Settings...";
            this.settingsMenuItem.Click += new System.EventHandler(this.settingsMenuItem_Click);
            // 
            // recentActivityMenuItem
            // 
            this.recentActivityMenuItem.Name = "recentActivityMenuItem";
            this.recentActivityMenuItem.Size = new System.Drawing.Size(180, 22);
            this.recentActivityMenuItem.Text = "Recent activity";
            this.recentActivityMenuItem.Visible = false;
            this.recentActivityMenuItem.Click += new System.EventHandler(this.recentActivityMenuItem_Click);
            // 
            // vaultBrowserMenuItem
            // 
            this.vaultBrowserMenuItem.Name = "vaultBrowserMenuItem";
            this.vaultBrowserMenuItem.Size = new System.Drawing.Size(180, 22);
            this.vaultBrowserMenuItem.Text = "Vault browser";
            this.vaultBrowserMenuItem.Visible = false;
            this.vaultBrowserMenuItem.Click += new System.EventHandler(this.vaultBrowserMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(177, 6);
            // 
            // pauseSyncingMenuItem
            // 
            this.pauseSyncingMenuItem.Name = "pauseSyncingMenuItem";
            this.pauseSyncingMenuItem.Size = new System.Drawing.Size(180, 22);
            this.pauseSyncingMenuItem.Text = "Pause syncing";
            this.pauseSyncingMenuItem.Click += new System.EventHandler(this.pauseSyncingMenuItem_Click);
            // 
            // applicationUpdateMenuItem
            // 
            this.applicationUpdateMenuItem.Enabled = false;
            this.applicationUpdateMenuItem.Name = "applicationUpdateMenuItem";
            this.applicationUpdateMenuItem.Size = new System.Drawing.Size(180, 22);
            this.applicationUpdateMenuItem.Text = "Update application";
            this.applicationUpdateMenuItem.Click += new System.EventHandler(this.applicationUpdateMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(177, 6);
            // 
            // exitMenuItem
            // 
            this.exitMenuItem.Name = "exitMenuItem";
            this.exitMenuItem.Size = new System.Drawing.Size(180, 22);
            this.exitMenuItem.Text = "Exit";
            this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
            // 
            // sectionListBox
            // 
            this.sectionListBox.Dock = System.Windows.Forms.DockStyle.Left;
            this.sectionListBox.IntegralHeight = false;
            this.sectionListBox.ItemHeight = 15;
            this.sectionListBox.Location = new System.Drawing.Point(8, 8);
            this.sectionListBox.Name = "sectionListBox";
            this.sectionListBox.Size = new System.Drawing.Size(110, 196);
            this.sectionListBox.TabIndex = 0;
            this.sectionListBox.SelectedIndexChanged += new System.EventHandler(this.sectionListBox_SelectedIndexChanged);
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.generalTabPage);
            this.mainTabControl.Controls.Add(this.proxySettingsTabPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Location = new System.Drawing.Point(118, 8);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.Size = new System.Drawing.Size(394, 196);
            this.mainTabControl.TabIndex = 1;
            this.mainTabControl.SelectedIndexChanged += new System.EventHandler(this.mainTabControl_SelectedIndexChanged);
            // 
            // generalTabPage
            // 
            this.generalTabPage.Controls.Add(this.keepSignedInCheckBox);
            this.generalTabPage.Controls.Add(this.popupNotificationsCheckBox);
            this.generalTabPage.Controls.Add(this.pauseOnModemCheckBox);
            this.generalTabPage.Controls.Add(this.pauseWhenRoamingCheckBox);
            this.generalTabPage.Location = new System.Drawing.Point(4, 24);
            this.generalTabPage.Name = "generalTabPage";
            this.generalTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.generalTabPage.Size = new System.Drawing.Size(386, 168);
            this.generalTabPage.TabIndex = 0;
            this.generalTabPage.Text = "General";
            this.generalTabPage.UseVisualStyleBackColor = true;
            // 
            // keepSignedInCheckBox
            // 
            this.keepSignedInCheckBox.AutoSize = true;
            this.keepSignedInCheckBox.Location = new System.Drawing.Point(12, 12);
            this.keepSignedInCheckBox.Name = "keepSignedInCheckBox";
            this.keepSignedInCheckBox.TabIndex = 0;
            this.keepSignedInCheckBox.Text = "Keep me signed in";
            this.keepSignedInCheckBox.UseVisualStyleBackColor = true;
            // 
            // popupNotificationsCheckBox
            // 
            this.popupNotificationsCheckBox.AutoSize = true;
            this.popupNotificationsCheckBox.Location = new System.Drawing.Point(12, 40);
            this.popupNotificationsCheckBox.Name = "popupNotificationsCheckBox";
            this.popupNotificationsCheckBox.TabIndex = 1;
            this.popupNotificationsCheckBox.Text = "Show notifications";
            this.popupNotificationsCheckBox.UseVisualStyleBackColor = true;
            // 
            // pauseOnModemCheckBox
            // 
            this.pauseOnModemCheckBox.AutoSize = true;
            this.pauseOnModemCheckBox.Location = new System.Drawing.Point(12, 68);
            this.pauseOnModemCheckBox.Name = "pauseOnModemCheckBox";
            this.pauseOnModemCheckBox.TabIndex = 2;
            this.pauseOnModemCheckBox.Text = "Pause syncing on a mobile broadband connection";
            this.pauseOnModemCheckBox.UseVisualStyleBackColor = true;
            // 
            // pauseWhenRoamingCheckBox
            // 
            this.pauseWhenRoamingCheckBox.AutoSize = true;
            this.pauseWhenRoamingCheckBox.Location = new System.Drawing.Point(12, 96);
            this.pauseWhenRoamingCheckBox.Name = "pauseWhenRoamingCheckBox";
            this.pauseWhenRoamingCheckBox.TabIndex = 3;
            this.pauseWhenRoamingCheckBox.Text = "Pause syncing while roaming";
            this.pauseWhenRoamingCheckBox.UseVisualStyleBackColor = true;
            // 
            // proxySettingsTabPage
            // 
            this.proxySettingsTabPage.Controls.Add(this.proxyTypeLabel);
            this.proxySettingsTabPage.Controls.Add(this.proxyTypeComboBox);
            this.proxySettingsTabPage.Controls.Add(this.proxyHostLabel);
            this.proxySettingsTabPage.Controls.Add(this.proxyHostTextBox);
            this.proxySettingsTabPage.Controls.Add(this.proxyPortLabel);
            this.proxySettingsTabPage.Controls.Add(this.proxyPortUpDown);
            this.proxySettingsTabPage.Controls.Add(this.proxyUserLabel);
            this.proxySettingsTabPage.Controls.Add(this.proxyUserTextBox);
            this.proxySettingsTabPage.Controls.Add(this.proxyPasswordLabel);
            this.proxySettingsTabPage.Controls.Add(this.proxyPasswordTextBox);
            this.proxySettingsTabPage.Location = new System.Drawing.Point(4, 24);
            this.proxySettingsTabPage.Name = "proxySettingsTabPage";
            this.proxySettingsTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.proxySettingsTabPage.Size = new System.Drawing.Size(386, 168);
            this.proxySettingsTabPage.TabIndex = 1;
            this.proxySettingsTabPage.Text = "Proxy";
            this.proxySettingsTabPage.UseVisualStyleBackColor = true;
            // 
            // proxyTypeLabel
            // 
            this.proxyTypeLabel.AutoSize = true;
            this.proxyTypeLabel.Location = new System.Drawing.Point(12, 15);
            this.proxyTypeLabel.Name = "proxyTypeLabel";
            this.proxyTypeLabel.TabIndex = 0;
            this.proxyTypeLabel.Text = "Connection:";
            // 
            // proxyTypeComboBox
            // 
            this.proxyTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.proxyTypeComboBox.Items.AddRange(new object[] {
            "No proxy",
            "Detect proxy settings automatically",
            "Use this proxy server"});
            this.proxyTypeComboBox.Location = new System.Drawing.Point(100, 12);
            this.proxyTypeComboBox.Name = "proxyTypeComboBox";
            this.proxyTypeComboBox.Size = new System.Drawing.Size(270, 23);
            this.proxyTypeComboBox.TabIndex = 1;
            this.proxyTypeComboBox.SelectedIndexChanged += new System.EventHandler(this.proxyTypeComboBox_SelectedIndexChanged);
            // 
            // proxyHostLabel
            // 
            this.proxyHostLabel.AutoSize = true;
            this.proxyHostLabel.Location = new System.Drawing.Point(12, 47);
            this.proxyHostLabel.Name = "proxyHostLabel";
            this.proxyHostLabel.TabIndex = 2;
            this.proxyHostLabel.Text = "Address:";
            // 
            // proxyHostTextBox
            // 
            this.proxyHostTextBox.Location = new System.Drawing.Point(100, 44);
            this.proxyHostTextBox.Name = "proxyHostTextBox";
            this.proxyHostTextBox.Size = new System.Drawing.Size(170, 23);
            this.proxyHostTextBox.TabIndex = 3;
            // 
            // proxyPortLabel
            // 
            this.proxyPortLabel.AutoSize = true;
            this.proxyPortLabel.Location = new System.Drawing.Point(278, 47);
            this.proxyPortLabel.Name = "proxyPortLabel";
            this.proxyPortLabel.TabIndex = 4;
            this.proxyPortLabel.Text = "Port:";
            // 
            // proxyPortUpDown
            // 
            this.proxyPortUpDown.Location = new System.Drawing.Point(310, 44);
            this.proxyPortUpDown.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.proxyPortUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.proxyPortUpDown.Name = "proxyPortUpDown";
            this.proxyPortUpDown.Size = new System.Drawing.Size(60, 23);
            this.proxyPortUpDown.TabIndex = 5;
            this.proxyPortUpDown.Value = new decimal(new int[] {
            8080,
            0,
            0,
            0});
            // 
            // proxyUserLabel
            // 
            this.proxyUserLabel.AutoSize = true;
            this.proxyUserLabel.Location = new System.Drawing.Point(12, 79);
            this.proxyUserLabel.Name = "proxyUserLabel";
            this.proxyUserLabel.TabIndex = 6;
            this.proxyUserLabel.Text = "User name:";
            // 
            // proxyUserTextBox
            // 
            this.proxyUserTextBox.Location = new System.Drawing.Point(100, 76);
            this.proxyUserTextBox.Name = "proxyUserTextBox";
            this.proxyUserTextBox.Size = new System.Drawing.Size(270, 23);
            this.proxyUserTextBox.TabIndex = 7;
            // 
            // proxyPasswordLabel
            // 
            this.proxyPasswordLabel.AutoSize = true;
            this.proxyPasswordLabel.Location = new System.Drawing.Point(12, 111);
            this.proxyPasswordLabel.Name = "proxyPasswordLabel";
            this.proxyPasswordLabel.TabIndex = 8;
            this.proxyPasswordLabel.Text = "Password:";
            // 
            // proxyPasswordTextBox
            // 
            this.proxyPasswordTextBox.Location = new System.Drawing.Point(100, 108);
            this.proxyPasswordTextBox.Name = "proxyPasswordTextBox";
            this.proxyPasswordTextBox.Size = new System.Drawing.Size(270, 23);
            this.proxyPasswordTextBox.TabIndex = 9;
            this.proxyPasswordTextBox.UseSystemPasswordChar = true;
            // 
            // buttonPanel
            // 
            this.buttonPanel.Controls.Add(this.okButton);
            this.buttonPanel.Controls.Add(this.cancelButton);
            this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonPanel.Location = new System.Drawing.Point(8, 204);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Size = new System.Drawing.Size(504, 40);
            this.buttonPanel.TabIndex = 2;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(348, 10);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 25);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.Location = new System.Drawing.Point(429, 10);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 25);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // SettingsForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(520, 252);
            this.Controls.Add(this.mainTabControl);
            this.Controls.Add(this.sectionListBox);
            this.Controls.Add(this.buttonPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = global::UX.InteractionModel.Desktop.ProductSpecificResources.AppIcon;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsForm";
            this.Padding = new System.Windows.Forms.Padding(8, 8, 8, 0);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "{0} Settings";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SettingsForm_FormClosing);
            this.VisibleChanged += new System.EventHandler(this.SettingsForm_VisibleChanged);
            this.trayMenu.ResumeLayout(false);
            this.mainTabControl.ResumeLayout(false);
            this.generalTabPage.ResumeLayout(false);
            this.generalTabPage.PerformLayout();
            this.proxySettingsTabPage.ResumeLayout(false);
            this.proxySettingsTabPage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.proxyPortUpDown)).EndInit();
            this.buttonPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        internal System.Windows.Forms.NotifyIcon SystemTray;
        private System.Windows.Forms.ContextMenuStrip trayMenu;
        private System.Windows.Forms.ToolStripMenuItem settingsMenuItem;
        private System.Windows.Forms.ToolStripMenuItem recentActivityMenuItem;
        private System.Windows.Forms.ToolStripMenuItem vaultBrowserMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem pauseSyncingMenuItem;
        private System.Windows.Forms.ToolStripMenuItem applicationUpdateMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
        private System.Windows.Forms.ListBox sectionListBox;
        internal HiddenTabControl mainTabControl;
        private System.Windows.Forms.TabPage generalTabPage;
        private System.Windows.Forms.CheckBox keepSignedInCheckBox;
        private System.Windows.Forms.CheckBox popupNotificationsCheckBox;
        private System.Windows.Forms.CheckBox pauseOnModemCheckBox;
        private System.Windows.Forms.CheckBox pauseWhenRoamingCheckBox;
        internal System.Windows.Forms.TabPage proxySettingsTabPage;
        private System.Windows.Forms.Label proxyTypeLabel;
        private System.Windows.Forms.ComboBox proxyTypeComboBox;
        private System.Windows.Forms.Label proxyHostLabel;
        private System.Windows.Forms.TextBox proxyHostTextBox;
        private System.Windows.Forms.Label proxyPortLabel;
        private System.Windows.Forms.NumericUpDown proxyPortUpDown;
        private System.Windows.Forms.Label proxyUserLabel;
        private System.Windows.Forms.TextBox proxyUserTextBox;
        private System.Windows.Forms.Label proxyPasswordLabel;
        private System.Windows.Forms.TextBox proxyPasswordTextBox;
        private System.Windows.Forms.Panel buttonPanel;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
