/*
 * The tray window of the client. Its NotifyIcon shows the sync status and the balloons, and its
 * menu opens the settings, Recent activity (when the feature list enables it) and the vault
 * browser (in development mode), pauses or resumes syncing, starts an offered application update
 * and exits. The form itself holds the settings pages in mainTabControl, whose tab headers are
 * hidden, so the list on the left picks the page: general options and the proxy page. The form
 * stays hidden until it is opened from the tray, reloads the settings each time it becomes
 * visible, and closing it by hand only hides it again. Members that engine, modem and update
 * threads call are queued onto the form's thread; the window is created at construction for that.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using ProductResources = global::UX.InteractionModel.Desktop.ProductSpecificResources;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// Tray icon, tray menu and settings window.
    /// </summary>
    public partial class SettingsForm : Form
    {
        #region Types

        /// <summary>
        /// The balloons the tray shows; each has its own text in StringTable.
        /// </summary>
        public enum balloonType
        {
            eBalloonLoggedIn,
            ePausedOnMobileBroadband,
            ePausedWhileRoaming,
            eBalloonNewFiles,
            eBalloonOutOfSpace,
            eBallonLocalStorageNowAvailable,
            eBallonLocalStorageLimitReached,
            eBallonBackupOfTooLargeFolderDisallowed,
            eBalloonWarningCapacity,
            eBalloonApplicationUpdateAvailable
        }

        /// <summary>
        /// Handler type for OnSettingsChangedAtLogIn.
        /// </summary>
        public delegate void SettingsChangedHandler();

        #endregion

        #region Data members

        /// <summary>
        /// Index of "Use this proxy server" in the proxy type list. The list's index is the value
        /// stored in RegistryProvider.ProxyType: 0 no proxy, 1 detect automatically, 2 manual.
        /// </summary>
        private const int ManualProxyType = 2;

        /// <summary>
        /// How long a balloon stays up, in milliseconds.
        /// </summary>
        private const int BalloonTimeout = 5000;

        private bool _warnRestart;

        /// <summary>
        /// Created on first use and then reused, because the window hides itself when closed.
        /// </summary>
        private global::UX.InteractionModel.Desktop.RecentActivity _recentActivity;

        #endregion

        public SettingsForm()
        {
            InitializeComponent();
            Text = string.Format(Text, System.Windows.Forms.Application.ProductName);
            SystemTray.Text = System.Windows.Forms.Application.ProductName;
            pauseSyncingMenuItem.Text = StringTable.PauseSyncing;
            foreach (TabPage page in mainTabControl.TabPages)
            {
                sectionListBox.Items.Add(page.Text);
            }
            sectionListBox.SelectedIndex = 0;
            Result = DialogResult.Cancel;

            // The window exists from now on, though hidden, so calls from other threads can be
            // queued onto this one before the form is ever shown.
            CreateHandle();
        }

        #region Public interfaces

        /// <summary>
        /// Raised when the proxy settings are saved while a login form listens, so the login form
        /// can tell the user when they apply.
        /// </summary>
        public event SettingsChangedHandler OnSettingsChangedAtLogIn;

        /// <summary>
        /// OK once the user has saved the settings since the form was last shown, otherwise
        /// Cancel.
        /// </summary>
        public DialogResult Result { get; private set; }

        /// <summary>
        /// When true, saving changed proxy settings tells the user to restart the program. Program
        /// turns it off for the start-up proxy dialog, whose new settings the next attempt uses.
        /// </summary>
        public bool WarnRestart
        {
            set { _warnRestart = value; }
        }

        /// <summary>
        /// Shows the tray icon for a root status: -1 error, 1 and 5 pending, 2 syncing, 4 paused
        /// or idle, anything else synced. Any status but the error one also restores the plain
        /// tooltip that a lost connection replaced.
        /// </summary>
        public long StatusIcon
        {
            set
            {
                if (QueuedOnUIThread(delegate { StatusIcon = value; }))
                {
                    return;
                }
                switch (value)
                {
                    case DBConstants.SQLDB_STATUS_ERROR:
                        SystemTray.Icon = ProductResources.TrayError;
                        break;
                    case DBConstants.SQLDB_STATUS_PENDING:
                    case DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY:
                        SystemTray.Icon = ProductResources.TrayPending;
                        break;
                    case DBConstants.SQLDB_STATUS_PROGRESS:
                        SystemTray.Icon = ProductResources.TraySyncing;
                        break;
                    case DBConstants.SQLDB_STATUS_PAUSED:
                        SystemTray.Icon = ProductResources.TrayPaused;
                        break;
                    default:
                        SystemTray.Icon = ProductResources.TraySynced;
                        break;
                }
                if (value != DBConstants.SQLDB_STATUS_ERROR)
                {
                    SystemTray.Text = System.Windows.Forms.Application.ProductName;
                }
            }
        }

        /// <summary>
        /// Shows the balloon of the given type with its own text.
        /// </summary>
        public void ShowSystemTrayBalloon(balloonType type)
        {
            ShowSystemTrayBalloon(type, "");
        }

        /// <summary>
        /// Shows the balloon of the given type, titled with the product name. A non-empty message
        /// is added on a new line under the type's own text. Nothing is shown while the user has
        /// turned notifications off.
        /// </summary>
        public void ShowSystemTrayBalloon(balloonType type, string message)
        {
            if (QueuedOnUIThread(delegate { ShowSystemTrayBalloon(type, message); }))
            {
                return;
            }
            if (!InfrastructureDirector.PersistenceManager.Registry.EnablePopupNotifications)
            {
                return;
            }

            string text;
            ToolTipIcon icon = ToolTipIcon.Info;
            switch (type)
            {
                case balloonType.eBalloonLoggedIn:
                    text = StringTable.BalloonLoggedIn;
                    break;
                case balloonType.ePausedOnMobileBroadband:
                    text = StringTable.BalloonPausedOnMobileBroadband;
                    break;
                case balloonType.ePausedWhileRoaming:
                    text = StringTable.BalloonPausedWhileRoaming;
                    break;
                case balloonType.eBalloonNewFiles:
                    text = StringTable.BalloonNewFiles;
                    break;
                case balloonType.eBalloonOutOfSpace:
                    text = StringTable.BalloonOutOfSpace;
                    icon = ToolTipIcon.Warning;
                    break;
                case balloonType.eBallonLocalStorageNowAvailable:
                    text = StringTable.BalloonLocalStorageNowAvailable;
                    break;
                case balloonType.eBallonLocalStorageLimitReached:
                    text = StringTable.BalloonLocalStorageLimitReached;
                    icon = ToolTipIcon.Warning;
                    break;
                case balloonType.eBallonBackupOfTooLargeFolderDisallowed:
                    text = StringTable.BalloonBackupOfTooLargeFolderDisallowed;
                    icon = ToolTipIcon.Warning;
                    break;
                case balloonType.eBalloonWarningCapacity:
                    text = StringTable.BalloonWarningCapacity;
                    icon = ToolTipIcon.Warning;
                    break;
                default:
                    text = StringTable.BalloonApplicationUpdateAvailable;
                    break;
            }
            text = string.Format(text, System.Windows.Forms.Application.ProductName);
            if (!string.IsNullOrEmpty(message))
            {
                text += Environment.NewLine + message;
            }
            SystemTray.ShowBalloonTip(BalloonTimeout, System.Windows.Forms.Application.ProductName, text, icon);
        }

        /// <summary>
        /// Enables the "Update application" item. Callers use it whenever an update is known and
        /// may be installed (again); clicking the item disables it until the next call.
        /// </summary>
        public void ToggleApplicationUpdateMenuItem()
        {
            if (QueuedOnUIThread(delegate { ToggleApplicationUpdateMenuItem(); }))
            {
                return;
            }
            applicationUpdateMenuItem.Enabled = true;
        }

        /// <summary>
        /// Shows whether syncing runs: true offers "Pause syncing", false offers "Resume syncing".
        /// </summary>
        public void TogglePauseSyncingMenuItem(bool syncing)
        {
            if (QueuedOnUIThread(delegate { TogglePauseSyncingMenuItem(syncing); }))
            {
                return;
            }
            pauseSyncingMenuItem.Text = syncing ? StringTable.PauseSyncing : StringTable.ResumeSyncing;
        }

        /// <summary>
        /// Opens the settings on the proxy page. The login form calls it while it is itself modal,
        /// so a hidden settings form opens as a modal dialog over it.
        /// </summary>
        public void ShowProxySettings()
        {
            mainTabControl.SelectTab(proxySettingsTabPage);
            if (Visible)
            {
                Activate();
            }
            else
            {
                ShowDialog();
            }
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// Queues the action onto the form's thread when called from another thread.
        /// </summary>
        /// <returns>True if the action was queued and the caller must not go on</returns>
        private bool QueuedOnUIThread(MethodInvoker action)
        {
            if (!InvokeRequired)
            {
                return false;
            }
            BeginInvoke(action);
            return true;
        }

        private void ShowSettings()
        {
            Show();
            Activate();
        }

        private void LoadSettings()
        {
            PersistenceManager persistence = InfrastructureDirector.PersistenceManager;
            RegistryProvider registry = persistence.Registry;
            keepSignedInCheckBox.Checked = registry.KeepSignedIn;
            popupNotificationsCheckBox.Checked = registry.EnablePopupNotifications;
            pauseOnModemCheckBox.Checked = registry.PauseSyncOnUsingUSBModem;
            pauseWhenRoamingCheckBox.Checked = registry.PauseSyncWhenRoaming;

            proxyTypeComboBox.SelectedIndex = registry.ProxyType;
            proxyHostTextBox.Text = registry.ProxyHost;
            proxyPortUpDown.Value = registry.ProxyPort;
            string user = "";
            string password = "";
            persistence.GetProxyCredentials(ref user, ref password);
            proxyUserTextBox.Text = user;
            proxyPasswordTextBox.Text = password;
        }

        /// <summary>
        /// Writes the general options, and the proxy settings only if one of them differs from
        /// what is stored.
        /// </summary>
        /// <returns>True if the proxy settings changed</returns>
        private bool SaveSettings()
        {
            PersistenceManager persistence = InfrastructureDirector.PersistenceManager;
            RegistryProvider registry = persistence.Registry;
            registry.KeepSignedIn = keepSignedInCheckBox.Checked;
            registry.EnablePopupNotifications = popupNotificationsCheckBox.Checked;
            registry.PauseSyncOnUsingUSBModem = pauseOnModemCheckBox.Checked;
            registry.PauseSyncWhenRoaming = pauseWhenRoamingCheckBox.Checked;

            string user = "";
            string password = "";
            persistence.GetProxyCredentials(ref user, ref password);
            bool proxyChanged = registry.ProxyType != proxyTypeComboBox.SelectedIndex
                || registry.ProxyHost != proxyHostTextBox.Text.Trim()
                || registry.ProxyPort != (int)proxyPortUpDown.Value
                || user != proxyUserTextBox.Text
                || password != proxyPasswordTextBox.Text;
            if (proxyChanged)
            {
                registry.ProxyType = proxyTypeComboBox.SelectedIndex;
                registry.ProxyHost = proxyHostTextBox.Text.Trim();
                registry.ProxyPort = (int)proxyPortUpDown.Value;
                persistence.StoreProxyCredentials(proxyUserTextBox.Text, proxyPasswordTextBox.Text);
            }
            return proxyChanged;
        }

        #endregion

        #region Form event handlers

        /// <summary>
        /// Each showing starts with Cancel as the result, the list on the page Program may have
        /// selected, and the settings as stored.
        /// </summary>
        private void SettingsForm_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                Result = DialogResult.Cancel;
                sectionListBox.SelectedIndex = mainTabControl.SelectedIndex;
                LoadSettings();
            }
        }

        /// <summary>
        /// The tray lives on this form, so a modeless form closed by hand is only hidden. Modal
        /// forms are hidden by closing anyway, and Application.Exit closes the form for good.
        /// </summary>
        private void SettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !Modal)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void sectionListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            mainTabControl.SelectedIndex = sectionListBox.SelectedIndex;
        }

        private void mainTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            sectionListBox.SelectedIndex = mainTabControl.SelectedIndex;
        }

        private void proxyTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool manual = (proxyTypeComboBox.SelectedIndex == ManualProxyType);
            proxyHostTextBox.Enabled = manual;
            proxyPortUpDown.Enabled = manual;
            proxyUserTextBox.Enabled = manual;
            proxyPasswordTextBox.Enabled = manual;
        }

        /// <summary>
        /// Saves the settings. Changed proxy settings are announced to a listening login form,
        /// or else, when WarnRestart is on, with a restart message.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            bool proxyChanged = SaveSettings();
            Result = DialogResult.OK;
            if (proxyChanged)
            {
                if (OnSettingsChangedAtLogIn != null)
                {
                    OnSettingsChangedAtLogIn();
                }
                else if (_warnRestart)
                {
                    MessageBox.Show(string.Format(StringTable.RestartToApplySettings, ApplicationUtilities.AssemblyProduct),
                                    System.Windows.Forms.Application.ProductName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                }
            }
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion

        #region Tray event handlers

        private void SystemTray_DoubleClick(object sender, EventArgs e)
        {
            ShowSettings();
        }

        /// <summary>
        /// The feature list and the command line are read when the menu opens, because the feature
        /// list is parsed only after this form may have been created.
        /// </summary>
        private void trayMenu_Opening(object sender, CancelEventArgs e)
        {
            IConfiguration configuration = InfrastructureDirector.PersistenceManager.Configuration;
            recentActivityMenuItem.Visible = (configuration != null && configuration.RecentActivity != 0);
            vaultBrowserMenuItem.Visible = ApplicationDirector.CommandLineManager.DevelopmentMode;
        }

        private void settingsMenuItem_Click(object sender, EventArgs e)
        {
            ShowSettings();
        }

        /// <summary>
        /// The window's designer title holds {0} for the product name.
        /// </summary>
        private void recentActivityMenuItem_Click(object sender, EventArgs e)
        {
            if (_recentActivity == null)
            {
                _recentActivity = new global::UX.InteractionModel.Desktop.RecentActivity();
                _recentActivity.Text = string.Format(_recentActivity.Text, System.Windows.Forms.Application.ProductName);
            }
            _recentActivity.Show();
            _recentActivity.Activate();
        }

        private void vaultBrowserMenuItem_Click(object sender, EventArgs e)
        {
            new BrowserForm(DomainDirector.ProviderManager.Vault).Show();
        }

        private void pauseSyncingMenuItem_Click(object sender, EventArgs e)
        {
            DomainDirector.NetworkAccessManager.TogglePause();
            TogglePauseSyncingMenuItem(DomainDirector.NetworkAccessManager.IsNotPaused);
        }

        private void applicationUpdateMenuItem_Click(object sender, EventArgs e)
        {
            applicationUpdateMenuItem.Enabled = false;
            ApplicationDirector.AppUpdateManager.StartManualUpdate();
        }

        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            Program.Exit();
        }

        #endregion
    }
}
