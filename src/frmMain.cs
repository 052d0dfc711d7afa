using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FilesObfuscator
{
    public class frmMain : Form
    {
        /// <summary>
        /// Run on the UI thread after the started process exits; it gets the same args object, so
        /// it can read DirectRun and FileName.
        /// </summary>
        public delegate void TeminationFunc(RiprodutionFinishedEventArgs e);
        public delegate void RefreshFunc();
        public event EventHandler<RiprodutionFinishedEventArgs> RiprodutionFinished;
        /// <summary>
        /// Filled by RefreshList in the same order as the lstFiles items, so btnOpen_Click can pick
        /// an entry by list index.
        /// </summary>
        FileSystemInfo[] Entries;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lbFolder;
        private System.Windows.Forms.TextBox txtFolder;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Label lbPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Button btnObfuscate;
        private System.Windows.Forms.Button btnDeobfuscate;
        private System.Windows.Forms.Button btnOpen;
        private System.Windows.Forms.CheckBox chkTempCopy;
        private System.Windows.Forms.ListBox lstFiles;
        private System.Windows.Forms.ListBox lstLog;

        public frmMain()
        {
            InitializeComponent();
            // The form handles its own event, so the wait task in btnOpen_Click only has to raise
            // it.
            RiprodutionFinished += frmMain_RiprodutionFinished;
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog Dialog = new FolderBrowserDialog())
            {
                Dialog.SelectedPath = txtFolder.Text;
                if (Dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Setting the text raises TextChanged, which rebuilds the list.
                    txtFolder.Text = Dialog.SelectedPath;
                }
            }
        }

        private void txtFolder_TextChanged(object sender, EventArgs e)
        {
            RefreshList();
        }

        /// <summary>
        /// Lists only the top level of the folder, using a new engine built from the current
        /// password. An entry ending in .obfu gets its decrypted name appended, so a file shows as
        /// "x.obfu  -&gt;  big.bin". A missing folder leaves the list empty and Entries unchanged.
        /// </summary>
        private void RefreshList()
        {
            lstFiles.Items.Clear();
            if (!Directory.Exists(txtFolder.Text))
            {
                return;
            }

            ObfuscatorEngine Engine = new ObfuscatorEngine(txtPassword.Text);
            Entries = new DirectoryInfo(txtFolder.Text).GetFileSystemInfos();
            foreach (FileSystemInfo Entry in Entries)
            {
                string RealName = "";
                if (Entry.Extension == ".obfu")
                {
                    // Files pass their FileInfo to the engine, and folders pass only their name;
                    // an empty result keeps the bare name in the list.
                    RealName = Entry is FileInfo FI ? Engine.DecryptFileName(FI) : Engine.DecryptFolderName(Entry.Name);
                }
                lstFiles.Items.Add(RealName == "" ? Entry.Name : Entry.Name + "  ->  " + RealName);
            }
        }

        private void btnObfuscate_Click(object sender, EventArgs e)
        {
            RunJob(true);
        }

        private void btnDeobfuscate_Click(object sender, EventArgs e)
        {
            RunJob(false);
        }

        private void RunJob(bool Obfuscate)
        {
            if (Directory.Exists(txtFolder.Text))
            {
                // One engine built from the current password serves the whole tree.
                ProcessFolder(new DirectoryInfo(txtFolder.Text), new ObfuscatorEngine(txtPassword.Text), Obfuscate);
            }
            RefreshList();
        }

        /// <summary>
        /// Handles a folder's files first, then each sub-folder's contents before that sub-folder
        /// is renamed, because SubDI would point at the old path if it were renamed first. The
        /// chosen root is never renamed itself. Each engine call returns the line that gets logged.
        /// </summary>
        private void ProcessFolder(DirectoryInfo DI, ObfuscatorEngine Engine, bool Obfuscate)
        {
            foreach (FileInfo FI in DI.GetFiles())
            {
                Log(Obfuscate ? Engine.EncryptFile(FI) : Engine.DecryptFile(FI));
            }

            foreach (DirectoryInfo SubDI in DI.GetDirectories())
            {
                ProcessFolder(SubDI, Engine, Obfuscate);
                Log(Obfuscate ? Engine.EncryptFolder(SubDI) : Engine.DecryptFolder(SubDI));
            }
        }

        private void btnOpen_Click(object sender, EventArgs e)
        {
            // Only a selected entry that is a file can be opened; a folder or no selection returns
            // at once.
            if (lstFiles.SelectedIndex < 0 || !(Entries[lstFiles.SelectedIndex] is FileInfo FI))
            {
                return;
            }

            ObfuscatorEngine Engine = new ObfuscatorEngine(txtPassword.Text);
            RiprodutionFinishedEventArgs Args = new RiprodutionFinishedEventArgs();
            Args.DirectRun = !chkTempCopy.Checked;
            Args.FileObfuscatedName = FI.FullName;
            Args.TeminationFunc = Finished => Log(Finished.DirectRun ? Engine.EncryptFile(new FileInfo(Finished.FileName)) : DeleteFile(Finished.FileName));
            Args.RefreshFunc = RefreshList;

            // A temp copy replaces FI, so the steps below work on the copy; a cancelled copy
            // returns null and stops here.
            if (!Args.DirectRun && (FI = CopyToTempFolder(FI)) == null)
            {
                return;
            }

            Args.FileName = Path.Combine(FI.DirectoryName, Engine.DecryptFileName(FI));
            Log(Engine.DecryptFile(FI));
            if (!File.Exists(Args.FileName))
            {
                if (!Args.DirectRun)
                {
                    Log(DeleteFile(FI.FullName));
                }
                return;
            }
            RefreshList();

            Process Runner = null;
            try
            {
                Runner = Process.Start(Args.FileName);
                Log("Run: " + Args.FileName);
            }
            catch (Exception ex)
            {
                Log("Run fault for: " + Args.FileName + "(" + ex.Message + ")");
            }

            // Waiting happens off the UI thread, so the window stays responsive while the program
            // runs.
            Task.Run(() =>
            {
                Runner?.WaitForExit();
                RiprodutionFinished?.Invoke(this, Args);
            });
        }

        private FileInfo CopyToTempFolder(FileInfo FI)
        {
            string TempFileName = Path.Combine(Path.GetTempPath(), FI.Name);
            bool Completed = false;

            using (WebClient WebClient = new WebClient())
            using (frmProgressBar ProgressBar = new frmProgressBar())
            {
                WebClient.DownloadFileCompleted += (sender, e) => Completed = true;
                WebClient.DownloadFileAsync(new Uri(FI.FullName), TempFileName);
                ProgressBar.TempFileName = TempFileName;
                ProgressBar.OrigFileSize = FI.Length;
                ProgressBar.WebClient = WebClient;
                ProgressBar.ShowDialog(this);

                // ShowDialog can return before the completed event fires; pumping messages lets
                // that event run and set Completed.
                while (!Completed)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }

                if (ProgressBar.Terminated)
                {
                    Log("Copy cancelled: " + FI.Name);
                    // Any partial copy is removed after a cancel.
                    Log(DeleteFile(TempFileName));
                    return null;
                }
            }
            Log("Copy: " + FI.Name + " to " + TempFileName);
            return new FileInfo(TempFileName);
        }

        /// <summary>
        /// Returns the log line, so callers can pass the result straight to Log.
        /// </summary>
        private string DeleteFile(string FileName)
        {
            File.Delete(FileName);
            return "Delete: " + FileName;
        }

        private void frmMain_RiprodutionFinished(object sender, RiprodutionFinishedEventArgs e)
        {
            Invoke(new MethodInvoker(() =>
            {
                e.TeminationFunc(e);
                e.RefreshFunc();
            }));
        }

        private void Log(string Line)
        {
            // Add returns the new item's index; making that index TopIndex scrolls the log to the
            // latest line.
            lstLog.TopIndex = lstLog.Items.Add(Line);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// txtPassword shares txtFolder_TextChanged, so a password change also rebuilds the list of
        /// recovered names. A double-click on lstFiles goes to btnOpen_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbFolder = new System.Windows.Forms.Label();
            this.txtFolder = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.lbPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnObfuscate = new System.Windows.Forms.Button();
            this.btnDeobfuscate = new System.Windows.Forms.Button();
            this.btnOpen = new System.Windows.Forms.Button();
            this.chkTempCopy = new System.Windows.Forms.CheckBox();
            this.lstFiles = new System.Windows.Forms.ListBox();
            this.lstLog = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            //
            // lbFolder
            //
            this.lbFolder.Location = new System.Drawing.Point(12, 15);
            this.lbFolder.Name = "lbFolder";
            this.lbFolder.Size = new System.Drawing.Size(90, 25);
            this.lbFolder.Text = "Folder:";
            //
            // txtFolder
            //
            this.txtFolder.Location = new System.Drawing.Point(105, 12);
            this.txtFolder.Name = "txtFolder";
            this.txtFolder.Size = new System.Drawing.Size(470, 27);
            this.txtFolder.TabIndex = 0;
            this.txtFolder.TextChanged += new System.EventHandler(this.txtFolder_TextChanged);
            //
            // btnBrowse
            //
            this.btnBrowse.Location = new System.Drawing.Point(582, 10);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(90, 35);
            this.btnBrowse.TabIndex = 1;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            //
            // lbPassword
            //
            this.lbPassword.Location = new System.Drawing.Point(12, 52);
            this.lbPassword.Name = "lbPassword";
            this.lbPassword.Size = new System.Drawing.Size(90, 25);
            this.lbPassword.Text = "Password:";
            //
            // txtPassword
            //
            this.txtPassword.Location = new System.Drawing.Point(105, 49);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(250, 27);
            this.txtPassword.TabIndex = 2;
            this.txtPassword.TextChanged += new System.EventHandler(this.txtFolder_TextChanged);
            //
            // btnObfuscate
            //
            this.btnObfuscate.Location = new System.Drawing.Point(12, 88);
            this.btnObfuscate.Name = "btnObfuscate";
            this.btnObfuscate.Size = new System.Drawing.Size(120, 35);
            this.btnObfuscate.TabIndex = 3;
            this.btnObfuscate.Text = "Obfuscate";
            this.btnObfuscate.UseVisualStyleBackColor = true;
            this.btnObfuscate.Click += new System.EventHandler(this.btnObfuscate_Click);
            //
            // btnDeobfuscate
            //
            this.btnDeobfuscate.Location = new System.Drawing.Point(140, 88);
            this.btnDeobfuscate.Name = "btnDeobfuscate";
            this.btnDeobfuscate.Size = new System.Drawing.Size(120, 35);
            this.btnDeobfuscate.TabIndex = 4;
            this.btnDeobfuscate.Text = "Deobfuscate";
            this.btnDeobfuscate.UseVisualStyleBackColor = true;
            this.btnDeobfuscate.Click += new System.EventHandler(this.btnDeobfuscate_Click);
            //
            // btnOpen
            //
            this.btnOpen.Location = new System.Drawing.Point(268, 88);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new System.Drawing.Size(120, 35);
            this.btnOpen.TabIndex = 5;
            this.btnOpen.Text = "Open";
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
            //
            // chkTempCopy
            //
            this.chkTempCopy.Location = new System.Drawing.Point(400, 93);
            this.chkTempCopy.Name = "chkTempCopy";
            this.chkTempCopy.Size = new System.Drawing.Size(272, 25);
            this.chkTempCopy.TabIndex = 6;
            this.chkTempCopy.Text = "Open from a temporary copy";
            this.chkTempCopy.UseVisualStyleBackColor = true;
            //
            // lstFiles
            //
            this.lstFiles.Location = new System.Drawing.Point(12, 132);
            this.lstFiles.Name = "lstFiles";
            this.lstFiles.Size = new System.Drawing.Size(660, 200);
            this.lstFiles.TabIndex = 7;
            this.lstFiles.DoubleClick += new System.EventHandler(this.btnOpen_Click);
            //
            // lstLog
            //
            this.lstLog.Location = new System.Drawing.Point(12, 340);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new System.Drawing.Size(660, 160);
            this.lstLog.TabIndex = 8;
            //
            // frmMain
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(684, 512);
            this.Controls.Add(this.lbFolder);
            this.Controls.Add(this.txtFolder);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.lbPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.btnObfuscate);
            this.Controls.Add(this.btnDeobfuscate);
            this.Controls.Add(this.btnOpen);
            this.Controls.Add(this.chkTempCopy);
            this.Controls.Add(this.lstFiles);
            this.Controls.Add(this.lstLog);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "frmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Files Obfuscator";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
