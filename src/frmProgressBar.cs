/*
 * Modal dialog showing the progress of a file growing on disk. Once shown, it polls TempFileName
 * every 100 ms, displays the size as a percentage of OrigFileSize, and closes when that size is
 * reached or Cancel sets Terminated. Cancel also cancels the WebClient when one has been assigned.
 * Callers set TempFileName and OrigFileSize before showing the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FilesObfuscator
{
    public class frmProgressBar : Form
    {
        public string TempFileName = "";
        public long OrigFileSize;
        public WebClient WebClient;
        public bool Terminated = false;
        public Task Task;
        System.IO.FileInfo FI;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnCancelDownload;
        private System.Windows.Forms.Label lbPerc;
        private System.Windows.Forms.ProgressBar ProgrBarAvvanzamento;

        public frmProgressBar()
        {
            InitializeComponent();
        }

        private async void frmProgressBar_Shown(object sender, EventArgs e)
        {
            FI = new System.IO.FileInfo(TempFileName);
            long FileSize = 0;
            Terminated = false;

            // When OrigFileSize is zero or negative, the loop never runs, so the division below is
            // never reached with zero.
            while (FileSize < OrigFileSize && !Terminated)
            {
                FI = new System.IO.FileInfo(TempFileName);
                if (FI.Exists)
                {
                    FileSize = FI.Length;
                }

                // Example: 2,500 of 10,000 bytes gives 25.
                int Perc = Convert.ToInt32(FileSize * 100 / OrigFileSize);
                ProgrBarAvvanzamento.Value = Perc;
                lbPerc.Text = Perc.ToString() + "%";
                System.Windows.Forms.Application.DoEvents();
                await Task.Delay(100);
            }
            ProgrBarAvvanzamento.Value = 0;
            lbPerc.Text = "0%";
            Close();
        }


        private void btnCancelDownload_Click(object sender, EventArgs e)
        {
            if (WebClient != null)
            {
                WebClient.CancelAsync();
            }
            // The polling loop reads this flag on its next pass and closes the form.
            Terminated = true;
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
            this.btnCancelDownload = new System.Windows.Forms.Button();
            this.lbPerc = new System.Windows.Forms.Label();
            this.ProgrBarAvvanzamento = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            //
            // btnCancelDownload
            //
            this.btnCancelDownload.ForeColor = System.Drawing.Color.Black;
            this.btnCancelDownload.Location = new System.Drawing.Point(160, 119);
            this.btnCancelDownload.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnCancelDownload.Name = "btnCancelDownload";
            this.btnCancelDownload.Size = new System.Drawing.Size(90, 50);
            this.btnCancelDownload.TabIndex = 18;
            this.btnCancelDownload.Text = "Cancel";
            this.btnCancelDownload.UseVisualStyleBackColor = true;
            this.btnCancelDownload.Click += new System.EventHandler(this.btnCancelDownload_Click);
            //
            // lbPerc
            //
            this.lbPerc.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
            this.lbPerc.BackColor = System.Drawing.Color.Black;
            this.lbPerc.ForeColor = System.Drawing.Color.White;
            this.lbPerc.Location = new System.Drawing.Point(14, 69);
            this.lbPerc.Name = "lbPerc";
            this.lbPerc.Size = new System.Drawing.Size(384, 27);
            this.lbPerc.TabIndex = 17;
            this.lbPerc.Text = "0%";
            this.lbPerc.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // ProgrBarAvvanzamento
            //
            this.ProgrBarAvvanzamento.Location = new System.Drawing.Point(14, 33);
            this.ProgrBarAvvanzamento.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.ProgrBarAvvanzamento.Name = "ProgrBarAvvanzamento";
            this.ProgrBarAvvanzamento.Size = new System.Drawing.Size(384, 31);
            this.ProgrBarAvvanzamento.Step = 1;
            this.ProgrBarAvvanzamento.TabIndex = 16;
            //
            // frmProgressBar
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = Color.Black;
            this.ClientSize = new System.Drawing.Size(410, 196);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancelDownload);
            this.Controls.Add(this.lbPerc);
            this.Controls.Add(this.ProgrBarAvvanzamento);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximumSize = new System.Drawing.Size(428, 243);
            this.MinimumSize = new System.Drawing.Size(428, 243);
            this.Name = "frmProgressBar";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Wait...";
            this.Shown += new System.EventHandler(this.frmProgressBar_Shown);
            this.ResumeLayout(false);
        }
    }
}
