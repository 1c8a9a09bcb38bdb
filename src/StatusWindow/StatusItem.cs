/*
 * A user control showing one file's shell icon, its name and its sync state. Setting Path wraps
 * the value in a FileInfo, shows the file name and calls UpdateImage. UpdateImage asks the shell
 * for the file's large icon, copies it and draws it into a bitmap for the picture box. Setting
 * Status changes the state text and shows the marquee progress bar only while syncing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

namespace StatusWindow
{
    public class StatusItem : UserControl
    {
        public const uint SHGFI_ICON = 0x000000100; 	// get icon 
        public const uint SHGFI_LARGEICON = 0x000000000; 	// get large icon 
        public const uint SHGFI_SMALLICON = 0x000000001;   	// get small icon 

        /// <summary>
        /// The layout must match the native shell structure, hence sequential layout and fixed-size
        /// inline strings. CharSet.Auto selects the Unicode form on current Windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, 
            ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("User32.dll")]
        public extern static int DestroyIcon(IntPtr hIcon);

        //////////////////////////
        // Instance vairables   //
        //////////////////////////

        private IContainer components;
        private PictureBox pictureBox1;
        private Panel panel2;
        private Label label1;
        private Label label2;
        public ProgressBar progressBar1;

        private FileInfo path;
        public String Path
        {
            get
            {
                // Path returns an empty string until it has been set.
                if (path == null)
                    return "";
                return path.FullName;
            }
            set
            {
                // new FileInfo throws on null or empty input, so a bad value throws before the
                // label or the icon changes.
                path = new FileInfo(value);
                // set label
                this.label1.Text = path.Name;
                // set icon
                UpdateImage();
            }
        }

        private long _Status;
        public long Status
        {
            get
            {
                return _Status;
            }
            set
            {
                _Status = value;
                // Only SYNCING and SYNCED change the display. Any other value is stored but leaves
                // the label and progress bar as they were.
                switch (_Status)
                {
                    case (long)SyncRootT.SYNCING:
                        label2.Text = "Syncing";
                        this.progressBar1.Visible = true;
                        break;
                    case (long)SyncRootT.SYNCED:
                        label2.Text = "Synced";
                        this.progressBar1.Visible = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Reads path.FullName, so it must run only after Path has been set. The picture box
        /// stretches the resulting bitmap to its 32 by 32 area.
        /// </summary>
        internal void UpdateImage()
        {
            // get Large Icon
            // A file with no icon (gone, or none from the shell) leaves the picture empty.
            Icon icon = GetLargeIcon(path.FullName);
            this.pictureBox1.Image = icon == null ? null : GetBitmap(icon);
        }

        public StatusItem()
        {
            InitializeComponent();
        }

        public static Icon GetSmallIcon(string fileName)
        {
            return GetIcon(fileName, SHGFI_SMALLICON);
        }

        public static Icon GetLargeIcon(string fileName)
        {
            return GetIcon(fileName, SHGFI_LARGEICON);
        }

        private static Icon GetIcon(string fileName, uint flags)
        {
            // Off Windows there is no shell to ask; the framework gives the file's associated icon.
            if (!JalvaRia.Common.OSDetails.IsWindows) return File.Exists(fileName) ? Icon.ExtractAssociatedIcon(fileName) : null;
            SHFILEINFO shfi = new SHFILEINFO();
            // The shell returns an icon handle owned by the caller. The icon is therefore cloned
            // into a managed copy before DestroyIcon frees the handle, and the clone stays usable
            // afterwards.
            SHGetFileInfo(fileName, 0, ref shfi, (uint)Marshal.SizeOf(shfi), SHGFI_ICON | flags);
            if (shfi.hIcon == IntPtr.Zero)
            {
                return null;
            }

            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();

            DestroyIcon(shfi.hIcon);

            return icon;
        }

        internal Bitmap GetBitmap(Icon icon)
        {
            // The bitmap takes the icon's own width and height, and the icon is drawn at the
            // origin.
            Bitmap bitmap = new Bitmap(icon.Width, icon.Height);
            Graphics gr = Graphics.FromImage(bitmap);

            gr.DrawIcon(icon, 0, 0);
            gr.Dispose();

            return bitmap;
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
            this.pictureBox1 = new PictureBox();
            this.panel2 = new Panel();
            this.label1 = new Label();
            this.label2 = new Label();
            this.progressBar1 = new ProgressBar();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = DockStyle.Left;
            this.pictureBox1.Location = new Point(2, 2);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(32, 32);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.label2);
            this.panel2.Controls.Add(this.progressBar1);
            this.panel2.Dock = DockStyle.Fill;
            this.panel2.Location = new Point(34, 2);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(239, 32);
            this.panel2.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.Dock = DockStyle.Fill;
            this.label1.Location = new Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(193, 22);
            this.label1.TabIndex = 0;
            this.label1.Text = "label1";
            this.label1.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label2
            // 
            this.label2.Dock = DockStyle.Right;
            this.label2.Location = new Point(193, 0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(46, 22);
            this.label2.TabIndex = 2;
            this.label2.TextAlign = ContentAlignment.MiddleRight;
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = DockStyle.Bottom;
            this.progressBar1.Location = new Point(0, 22);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(239, 10);
            this.progressBar1.Style = ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 1;
            this.progressBar1.Visible = false;
            // 
            // StatusItem
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.pictureBox1);
            this.Name = "StatusItem";
            this.Padding = new Padding(2);
            this.Size = new Size(275, 36);
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    } // class StatusItem
} // namespace StatusWindow
