/*
 * Shows a saved QR code image and lets the user copy its file to another location. The image path
 * is passed to the constructor and stored in FilePath. The Load handler reads that path to fill
 * the stretched picture box, and the "Save to File" click handler reads it again as the copy
 * source. A null or empty path means no image: Load shows a blank box, and the click handler only
 * reports that no code was generated.
 */
using DordaZo.Helpers;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Drawing.Drawing2D;
using System.Net.Http.Json;
using System.Net.NetworkInformation;

namespace DordaZo
{
    public class NetQRCodeForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private PictureBox pboxSettingsQRCode;
        private SplitContainer splitContainer1;
        private Button buttonZoomNetQRCode;

        /// <summary>
        /// Set once by the constructor and never changed, so Load and the click handler always see
        /// the same source file.
        /// </summary>
        private string FilePath = String.Empty;

        public NetQRCodeForm(string filePath)
        {
            InitializeComponent();
            FilePath = filePath;
        }

        private void NetQRCodeForm_Load(object sender, EventArgs e)
        {
            if (FilePath != null && FilePath.Length > 0)
            {
                pboxSettingsQRCode.Image = Image.FromFile(FilePath);
            }
        }

        private async void buttonZoomNetQRCode_Click(object sender, EventArgs e)
        {
            if (FilePath == null || FilePath.Length == 0)
            {
                MessageBox.Show("QR Code not generated!");
                return;
            }

            try
            {
                var dialog = new CommonSaveFileDialog();


                dialog.DefaultFileName = "ServerQRCode.png";
                dialog.Filters.Add(new CommonFileDialogFilter("PNG File", "png"));
                // The dialog opens in the folder stored under "MainPath" in the "appSettings"
                // section, with the default name ServerQRCode.png.
                dialog.InitialDirectory = Utility.getSettings("appSettings", "MainPath");

                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    // ParsingName is the full file-system path of the file the user picked or
                    // typed.
                    var FileLocation = dialog.FileAsShellObject.ParsingName;

                    // File.Copy without the overwrite flag throws if the target exists. So an
                    // existing file is deleted only after the user answers Yes, and answering No
                    // returns before anything is copied.
                    if (File.Exists(FileLocation))
                    {
                        DialogResult YesNoResult = MessageBox.Show("Do you want to overwrite the existing file?", "Yes", MessageBoxButtons.YesNo);
                        if (YesNoResult == DialogResult.Yes)
                        {
                            File.Delete(FileLocation);
                        }
                        else
                        {
                            return;
                        }
                    }
                    File.Copy(FilePath, FileLocation);
                    MessageBox.Show("Network QR Code saved to file!");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dialog, the delete or the copy is awaited into the error
                // log first, and only then is the failure message shown.
                await Utility.LogError(ex);
                MessageBox.Show("Network QR Code did not saved!");
            }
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
            pboxSettingsQRCode = new PictureBox();
            splitContainer1 = new SplitContainer();
            buttonZoomNetQRCode = new Button();
            ((System.ComponentModel.ISupportInitialize)pboxSettingsQRCode).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitContainer1).BeginInit();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            SuspendLayout();
            // 
            // pboxSettingsQRCode
            // 
            pboxSettingsQRCode.BackColor = Color.White;
            pboxSettingsQRCode.BorderStyle = BorderStyle.FixedSingle;
            pboxSettingsQRCode.Dock = DockStyle.Fill;
            pboxSettingsQRCode.Location = new Point(0, 0);
            pboxSettingsQRCode.Name = "pboxSettingsQRCode";
            pboxSettingsQRCode.Size = new Size(389, 387);
            pboxSettingsQRCode.SizeMode = PictureBoxSizeMode.StretchImage;
            pboxSettingsQRCode.TabIndex = 42;
            pboxSettingsQRCode.TabStop = false;
            // 
            // splitContainer1
            // 
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Location = new Point(0, 0);
            splitContainer1.Name = "splitContainer1";
            splitContainer1.Orientation = Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            splitContainer1.Panel1.Controls.Add(buttonZoomNetQRCode);
            // 
            // splitContainer1.Panel2
            // 
            splitContainer1.Panel2.Controls.Add(pboxSettingsQRCode);
            splitContainer1.Size = new Size(389, 430);
            splitContainer1.SplitterDistance = 39;
            splitContainer1.TabIndex = 43;
            // 
            // buttonZoomNetQRCode
            // 
            buttonZoomNetQRCode.Location = new Point(293, 12);
            buttonZoomNetQRCode.Name = "buttonZoomNetQRCode";
            buttonZoomNetQRCode.Size = new Size(84, 23);
            buttonZoomNetQRCode.TabIndex = 30;
            buttonZoomNetQRCode.Text = "Save to File";
            buttonZoomNetQRCode.UseVisualStyleBackColor = true;
            buttonZoomNetQRCode.Click += buttonZoomNetQRCode_Click;
            // 
            // NetQRCodeForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(389, 430);
            Controls.Add(splitContainer1);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "NetQRCodeForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Server QR Code";
            Load += NetQRCodeForm_Load;
            ((System.ComponentModel.ISupportInitialize)pboxSettingsQRCode).EndInit();
            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainer1).EndInit();
            splitContainer1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
