/*
 * Shows a repository picker, a folder tree that loads on demand and a file list for the current
 * user's vault, and runs every vault call on a BackgroundWorker. Each request packs its inputs
 * into an object array, the worker calls the IVaultProvider off the UI thread, and the completion
 * handler updates the tree on the UI thread. Controls are disabled before each worker starts and
 * enabled when it finishes, so a second request cannot begin while one runs. A folder that has not
 * been fetched yet has one untagged "_DUD" child; expanding it cancels the expansion, loads the
 * folder and swaps the placeholder for real children.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Runtime.InteropServices;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using System.IO;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    public partial class BrowserForm : Form
    {
        /// <summary>
        /// Show-command values for the nCmdShow argument of ShowWindowAsync.
        /// </summary>
        const int SW_SHOWNORMAL = 1;
        const int SW_SHOWMINIMIZED = 2;
        const int SW_SHOWMAXIMIZED = 3;

        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Provider given to the constructor; all three workers call it.
        /// </summary>
        private IVaultProvider vault;
        /// <summary>
        /// Name of the repository being browsed, set on the UI thread and read by the workers when
        /// they call the vault.
        /// </summary>
        private String Repo;

        public BrowserForm(IVaultProvider vault)
        {
            InitializeComponent();
            this.vault = vault;
        }

        private void Browser_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// Fills the combo in the same order as Exec.Repositories.repositories, so a combo index
        /// can later be used as an index into that list.
        /// </summary>
        private void LoadRepos()
        {
            if (Exec.Repositories != null && Exec.Repositories.repositories != null)
            {
                foreach (Repository repo in Exec.Repositories.repositories)
                {
                    Repos.Items.Add(repo.name);
                }

                if (Repos.Items.Count > 0)
                {
                    Repo = Exec.Repositories.repositories[0].name;
                    Repos.SelectedIndex = 0;
                }
            }
            // Subscribed only after the first item is selected, so that selection does not load
            // the tree; Browser_Load does that load itself.
            Repos.SelectedIndexChanged += Repos_SelectedIndexChanged;
        }

        private void Browser_Load(object sender, EventArgs e)
        {
            LoadRepos();

            if (Repos.Items.Count > 0)
            {
                PopulateRepo();
            }
        }

        void Repos_SelectedIndexChanged(object sender, EventArgs e)
        {
            Repo = Exec.Repositories.repositories[Repos.SelectedIndex].name;
            PopulateRepo();
        }

        /// <summary>
        /// Clears the old repository's tree and file list, then fetches the root "/" into a fresh
        /// root node.
        /// </summary>
        private void PopulateRepo()
        {
            Structure.Nodes.Clear();
            Contents.Items.Clear();

            ToggleControls(false);
            RetrieveStructure("/", Structure.Nodes.Add("/"));
        }

        /// <summary>
        /// Disabling the combo and tree keeps the user from starting another RunWorkerAsync on a
        /// worker that is still busy, which would throw InvalidOperationException.
        /// </summary>
        private void ToggleControls(bool enabled)
        {
            Structure.Enabled = enabled;
            Contents.Enabled = enabled;
            Repos.Enabled = enabled;
            Busy.Visible = !enabled;
        }

        /// <summary>
        /// RunWorkerAsync takes a single argument, so the path and the node to fill travel together
        /// as [path, node].
        /// </summary>
        private void RetrieveStructure(String Path, TreeNode parent)
        {
            StructureWorker.RunWorkerAsync(new object[] {Path, parent});
        }

        /// <summary>
        /// Runs on a worker thread; the node is passed through untouched so the completion handler
        /// knows where to add the children.
        /// </summary>
        private void StructureWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] args =  e.Argument as object[];
            VaultFolder folder = vault.GetFolder(DomainDirector.ProviderManager.UserAuth.lcid, Repo, args[0].ToString(), "", "");
            e.Result = new object[] { folder, args[1] as TreeNode};
        }

        private void StructureWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failed fetch leaves the tree as it was; the user can try again.
            if (e.Error != null)
            {
                ToggleControls(true);
                return;
            }
            object[] result = e.Result as object[];
            TreeNode parent = result[1] as TreeNode;
            VaultFolder folder = result[0] as VaultFolder;
            
            //store vaultFolder
            parent.Tag = folder;

            //check if it has a dud node which means that we're expanding it and not updating
            bool update = parent.FirstNode != null && (parent.FirstNode.Tag == null);

            if (folder.folders != null)
            {
                foreach (VaultFolder subfolder in folder.folders)
                {
                    TreeNode node = parent.Nodes.Add(subfolder.name);
                    node.Tag = subfolder;

                    // Only subfolders with a size above zero get the placeholder, so empty folders
                    // show no expander.
                    if (subfolder.size > 0)
                    {
                        node.Nodes.Add("_DUD"); //dummy node to allow the expander to be shown
                    }
                }
            }

            //remove node if expanding
            if (update)
            {
                parent.Nodes.Remove(parent.FirstNode);

                parent.Expand();
                Structure.SelectedNode = parent;
            }

            ToggleControls(true);
        }

        /// <summary>
        /// Builds a path from the node texts, skipping the root's "/". For root "/" &gt; "docs"
        /// &gt; "a", the loop gives "//docs/a/"; dropping the last character gives "//docs/a", and
        /// Substring(1) gives "/docs/a".
        /// </summary>
        private String GetPath(TreeNode node)
        {
            if (node.Parent == null)
            {
                return "/";
            }
            else {
                String result = "";

                TreeNode current = node;
                while (current != null)
                {
                    result = current.Text + "/" + result;
                    current = current.Parent;
                }

                if (result.Length > 0)
                {
                    result = result.Substring(0, result.Length - 1).Substring(1);
                }
                
                return result;
            }
        }

        /// <summary>
        /// Cancels the expansion when the first child is an untagged placeholder; the fetch then
        /// fills the node and expands it in StructureWorker_RunWorkerCompleted.
        /// </summary>
        private void Structure_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            e.Cancel = e.Node.FirstNode != null && e.Node.FirstNode.Tag == null;
            if (e.Cancel)
            {
                ToggleControls(false);

                String path= GetPath(e.Node);
                
                RetrieveStructure(path, e.Node);
            }
        }

        private void Structure_AfterSelect(object sender, TreeViewEventArgs e)
        {

            VaultFolder folder = e.Node.Tag as VaultFolder;
            Contents.Items.Clear();

            // A folder not fetched (its listing failed), or whose files list is null, leaves the list empty.
            if (folder != null && folder.files != null)
            {
                foreach (VaultFile file in folder.files)
                {
                    ListViewItem item = Contents.Items.Add(file.name);

                    item.SubItems.Add(DataModelUtilities.FormatSize(file.size));
                    item.SubItems.Add(file.checksum);
                }
            }
        }

        private void Browser_StyleChanged(object sender, EventArgs e)
        {
        }

        private void Structure_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void Structure_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                // The root has no parent, so pressing Delete on the root does nothing.
                if (Structure.SelectedNode.Parent != null)
                {
                    DeleteFolder(Structure.SelectedNode);
                }
            }

        }

        private void DeleteFolder(TreeNode node)
        {
            ToggleControls(false);
            // The path is computed on the UI thread before the worker starts, so DoWork only needs
            // the string; the node is returned as the result for the completion handler.
            VaultOp.RunWorkerAsync(new object[] { GetPath(node), node });
        }

        private void VaultOp_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] args = e.Argument as object[];
            vault.DeleteFolder(DomainDirector.ProviderManager.UserAuth.lcid, Repo, args[0].ToString(), true);
            e.Result = args[1];
        }

        private void VaultOp_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failed delete keeps the node.
            if (e.Error == null)
            {
                Structure.Nodes.Remove(e.Result as TreeNode);
            }
            ToggleControls(true);
        }

        private void Structure_DragEnter(object sender, DragEventArgs e)
        {
            // Only file-drop data gets the copy cursor; any other drag is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        private void Structure_DragOver(object sender, DragEventArgs e)
        {
        }

        private void Structure_DragLeave(object sender, EventArgs e)
        {
        }

        private void Structure_DragDrop(object sender, DragEventArgs e)
        {
        }

        private void StructureMenu_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
        }

        private void Structure_MouseClick(object sender, MouseEventArgs e)
        {

        }

        private void StructerMenuAdd_Click(object sender, EventArgs e)
        {
            // The tag is set by a right-click in Structure_NodeMouseClick and stays null until a
            // node has been right-clicked.
            if (StructureMenu.Tag != null)
            {
                FolderBrowserDialog folderBrowserDialog1 = new FolderBrowserDialog();

                DialogResult result = folderBrowserDialog1.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    Structure.SelectedNode = (TreeNode) StructureMenu.Tag;
                    String path = folderBrowserDialog1.SelectedPath;
                    String dest = GetPath((TreeNode)StructureMenu.Tag);
                    
                    ToggleControls(false);      
                    // The completion handler reads StructureMenu.Tag again; the tree stays
                    // disabled until then, so no right-click can change the tag.
                    VaultUploadFolder.RunWorkerAsync(new object[] { path, dest });
                }
            }
            
        }

        private void StructureMenuDelete_Click(object sender, EventArgs e)
        {
        }

        private void Structure_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                StructureMenu.Tag = e.Node;
                StructureMenu.Show(PointToScreen(e.Location), ToolStripDropDownDirection.BelowRight);
            }
        }

        /// <summary>
        /// Uploads the chosen folder's files, then the files of each of its immediate subfolders;
        /// folders below that level are not visited.
        /// </summary>
        private void VaultUploadFolder_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] args = e.Argument as object[];

            DirectoryInfo info = new DirectoryInfo(args[0].ToString());
            UploadPath(info, args[1].ToString());
            DirectoryInfo[] infos = info.GetDirectories();

            String Parent = args[1].ToString();
            if (!Parent.EndsWith("/"))
            {
                Parent += "/";
            }

            // UploadPath adds each subfolder's own full path: for Parent "/docs" and
            // "C:\Photos\Trip" its files go to "/docs/C/Photos/Trip".
            foreach (DirectoryInfo subInfo in infos)
            {
                UploadPath(subInfo, Parent);
            }
        }

        /// <summary>
        /// Uploads every file directly inside info to Parent plus the local full path in vault
        /// form. For Parent "/docs" and "C:\Photos" the files go to "/docs/C/Photos".
        /// </summary>
        private void UploadPath(DirectoryInfo info, String Parent)
        {
            FileInfo[] infos = info.GetFiles();

            if (!Parent.EndsWith("/"))
            {
                Parent += "/";
            }

            String dest = Parent + info.FullName.Replace(":", "").Replace("\\", "/");

            foreach (FileInfo file in infos)
            {
                // A file whose upload throws is skipped without its "Uploaded" message, and the
                // loop goes on with the next file.
                try
                {
                    VaultUploadFolder.ReportProgress(0, "Uploading " + file.FullName);
                    vault.CreateFile(DomainDirector.ProviderManager.UserAuth.lcid, Repo, file.Name, dest, info.FullName, true, "");
                    VaultUploadFolder.ReportProgress(0, "Uploaded " + file.FullName);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// ReportProgress calls from the worker arrive here on the UI thread, where the status
        /// label can be set.
        /// </summary>
        private void VaultUploadFolder_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            statusLabel.Text = e.UserState.ToString();
        }

        /// <summary>
        /// Replaces the node's children with one untagged "_DUD" and expands it, so
        /// Structure_BeforeExpand fetches the folder again from the vault.
        /// </summary>
        private void VaultUploadFolder_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ((TreeNode)StructureMenu.Tag).Nodes.Clear();
            ((TreeNode)StructureMenu.Tag).Nodes.Add("_DUD");
            ((TreeNode)StructureMenu.Tag).Expand();

            statusLabel.Text = "";
            // The expansion above fetches the folder again; that fetch enables the controls when it ends.
            if (!StructureWorker.IsBusy)
            {
                ToggleControls(true);
            }

        }

        private void btnSynchNow_Click(object sender, EventArgs e)
        {
            // Passes a moment 1 day, 9 minutes and 9 seconds before now; the TimeSpan arguments
            // are days, hours, minutes and seconds.
            DomainDirector.ProviderManager.ForceSync(DateTime.Now - new TimeSpan(1,0,9,9));
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
            // The flag is set before ExitThread ends this thread's message loop.
            DomainDirector.WatchedFoldersCollection.IsExiting = true;
            System.Windows.Forms.Application.ExitThread();
        }
    }
}
