namespace DordaZo
{
    partial class USBDataSyncForm
    {
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Creates the controls declared in USBDataSyncForm.cs: the device list on the left; on the right the
        /// device, reference data, transfer and app boxes above the sync log.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listBoxMTPDevices = new System.Windows.Forms.ListBox();
            this.iconButtonDeviceRefresh = new FontAwesome.Sharp.IconButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxDeviceId = new System.Windows.Forms.TextBox();
            this.textBoxDeviceGUID = new System.Windows.Forms.TextBox();
            this.textBoxDeviceSerialNo = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxTransFilesFound = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.textBoxTransFilesProcessed = new System.Windows.Forms.TextBox();
            this.labelFileProcessing = new System.Windows.Forms.Label();
            this.progressBarProcessFile = new System.Windows.Forms.ProgressBar();
            this.richTextBoxSyncLog = new System.Windows.Forms.RichTextBox();
            this.iconButtonResetDeviceControler = new FontAwesome.Sharp.IconButton();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnUsbSendRefData = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.textBoxManufacturer = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.textBoxModel = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.iconDropDownButton1 = new FontAwesome.Sharp.IconDropDownButton();
            this.btnAppCopy = new System.Windows.Forms.Button();
            this.comboBoxApps = new System.Windows.Forms.ComboBox();
            this.textBoxCUFileDate = new System.Windows.Forms.TextBox();
            this.textBoxCUFileSize = new System.Windows.Forms.TextBox();
            this.textBoxCUVersion = new System.Windows.Forms.TextBox();
            this.textBoxCUAppName = new System.Windows.Forms.TextBox();
            this.label37 = new System.Windows.Forms.Label();
            this.label35 = new System.Windows.Forms.Label();
            this.label34 = new System.Windows.Forms.Label();
            this.label33 = new System.Windows.Forms.Label();
            this.progressBarMarquee = new System.Windows.Forms.ProgressBar();
            this.progressBarMarquee2 = new System.Windows.Forms.ProgressBar();
            this.button1 = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.groupBox4);
            this.splitContainer1.Panel2.Controls.Add(this.splitContainer2);
            this.splitContainer1.Size = new System.Drawing.Size(984, 661);
            this.splitContainer1.SplitterDistance = 260;
            this.splitContainer1.TabIndex = 0;
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.listBoxMTPDevices);
            this.groupBox4.Controls.Add(this.label10);
            this.groupBox4.Controls.Add(this.iconButtonDeviceRefresh);
            this.groupBox4.Controls.Add(this.iconButtonResetDeviceControler);
            this.groupBox4.Controls.Add(this.progressBarMarquee2);
            this.groupBox4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.TabIndex = 0;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "USB Devices";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(8, 22);
            this.label10.Name = "label10";
            this.label10.Text = "Connected devices";
            // 
            // iconButtonDeviceRefresh
            // 
            this.iconButtonDeviceRefresh.Location = new System.Drawing.Point(8, 44);
            this.iconButtonDeviceRefresh.Name = "iconButtonDeviceRefresh";
            this.iconButtonDeviceRefresh.Size = new System.Drawing.Size(115, 30);
            this.iconButtonDeviceRefresh.TabIndex = 1;
            this.iconButtonDeviceRefresh.Text = "Refresh";
            this.iconButtonDeviceRefresh.Click += new System.EventHandler(this.iconButtonDeviceRefresh_Click);
            // 
            // iconButtonResetDeviceControler
            // 
            this.iconButtonResetDeviceControler.Location = new System.Drawing.Point(130, 44);
            this.iconButtonResetDeviceControler.Name = "iconButtonResetDeviceControler";
            this.iconButtonResetDeviceControler.Size = new System.Drawing.Size(115, 30);
            this.iconButtonResetDeviceControler.TabIndex = 2;
            this.iconButtonResetDeviceControler.Text = "Reset";
            this.iconButtonResetDeviceControler.Click += new System.EventHandler(this.iconButtonResetDeviceControler_Click);
            // 
            // progressBarMarquee2
            // 
            this.progressBarMarquee2.Location = new System.Drawing.Point(8, 80);
            this.progressBarMarquee2.Name = "progressBarMarquee2";
            this.progressBarMarquee2.Size = new System.Drawing.Size(237, 8);
            this.progressBarMarquee2.Visible = false;
            // 
            // listBoxMTPDevices
            // 
            this.listBoxMTPDevices.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxMTPDevices.Location = new System.Drawing.Point(8, 94);
            this.listBoxMTPDevices.Name = "listBoxMTPDevices";
            this.listBoxMTPDevices.Size = new System.Drawing.Size(237, 555);
            this.listBoxMTPDevices.TabIndex = 3;
            this.listBoxMTPDevices.DataSourceChanged += new System.EventHandler(this.listBoxMTPDevices_DataSourceChanged);
            this.listBoxMTPDevices.SelectedValueChanged += new System.EventHandler(this.listBoxMTPDevices_SelectedValueChanged);
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer2.Panel1.Controls.Add(this.groupBox5);
            this.splitContainer2.Panel2.Controls.Add(this.groupBox6);
            this.splitContainer2.Size = new System.Drawing.Size(720, 661);
            this.splitContainer2.SplitterDistance = 440;
            this.splitContainer2.TabIndex = 0;
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.label11);
            this.groupBox5.Controls.Add(this.label1);
            this.groupBox5.Controls.Add(this.textBoxDeviceId);
            this.groupBox5.Controls.Add(this.label2);
            this.groupBox5.Controls.Add(this.textBoxDeviceGUID);
            this.groupBox5.Controls.Add(this.label3);
            this.groupBox5.Controls.Add(this.textBoxDeviceSerialNo);
            this.groupBox5.Controls.Add(this.label8);
            this.groupBox5.Controls.Add(this.textBoxManufacturer);
            this.groupBox5.Controls.Add(this.label9);
            this.groupBox5.Controls.Add(this.textBoxModel);
            this.groupBox5.Controls.Add(this.label7);
            this.groupBox5.Controls.Add(this.pictureBox1);
            this.groupBox5.Controls.Add(this.groupBox2);
            this.groupBox5.Controls.Add(this.groupBox1);
            this.groupBox5.Controls.Add(this.groupBox3);
            this.groupBox5.Controls.Add(this.groupBox7);
            this.groupBox5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.TabIndex = 0;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Device";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(10, 20);
            this.label11.Name = "label11";
            this.label11.Text = "Selected device";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 45);
            this.label1.Name = "label1";
            this.label1.Text = "Device Id";
            // 
            // textBoxDeviceId
            // 
            this.textBoxDeviceId.Location = new System.Drawing.Point(110, 42);
            this.textBoxDeviceId.Name = "textBoxDeviceId";
            this.textBoxDeviceId.ReadOnly = true;
            this.textBoxDeviceId.Size = new System.Drawing.Size(250, 23);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 75);
            this.label2.Name = "label2";
            this.label2.Text = "Device GUID";
            // 
            // textBoxDeviceGUID
            // 
            this.textBoxDeviceGUID.Location = new System.Drawing.Point(110, 72);
            this.textBoxDeviceGUID.Name = "textBoxDeviceGUID";
            this.textBoxDeviceGUID.ReadOnly = true;
            this.textBoxDeviceGUID.Size = new System.Drawing.Size(250, 23);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(10, 105);
            this.label3.Name = "label3";
            this.label3.Text = "Serial No";
            // 
            // textBoxDeviceSerialNo
            // 
            this.textBoxDeviceSerialNo.Location = new System.Drawing.Point(110, 102);
            this.textBoxDeviceSerialNo.Name = "textBoxDeviceSerialNo";
            this.textBoxDeviceSerialNo.ReadOnly = true;
            this.textBoxDeviceSerialNo.Size = new System.Drawing.Size(250, 23);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(10, 135);
            this.label8.Name = "label8";
            this.label8.Text = "Manufacturer";
            // 
            // textBoxManufacturer
            // 
            this.textBoxManufacturer.Location = new System.Drawing.Point(110, 132);
            this.textBoxManufacturer.Name = "textBoxManufacturer";
            this.textBoxManufacturer.ReadOnly = true;
            this.textBoxManufacturer.Size = new System.Drawing.Size(250, 23);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(10, 165);
            this.label9.Name = "label9";
            this.label9.Text = "Model";
            // 
            // textBoxModel
            // 
            this.textBoxModel.Location = new System.Drawing.Point(110, 162);
            this.textBoxModel.Name = "textBoxModel";
            this.textBoxModel.ReadOnly = true;
            this.textBoxModel.Size = new System.Drawing.Size(250, 23);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(380, 45);
            this.label7.Name = "label7";
            this.label7.Text = "InStock app";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(460, 40);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Image = new System.Drawing.Bitmap(32, 32);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnUsbSendRefData);
            this.groupBox2.Location = new System.Drawing.Point(380, 80);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(160, 60);
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Reference Data";
            // 
            // btnUsbSendRefData
            // 
            this.btnUsbSendRefData.Location = new System.Drawing.Point(10, 22);
            this.btnUsbSendRefData.Name = "btnUsbSendRefData";
            this.btnUsbSendRefData.Size = new System.Drawing.Size(140, 28);
            this.btnUsbSendRefData.Text = "Send RefData";
            this.btnUsbSendRefData.Click += new System.EventHandler(this.btnUsbSendRefData_Click);
            // 
            // groupBox7
            // 
            this.groupBox7.Controls.Add(this.label13);
            this.groupBox7.Controls.Add(this.button1);
            this.groupBox7.Location = new System.Drawing.Point(550, 80);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.Size = new System.Drawing.Size(160, 90);
            this.groupBox7.TabStop = false;
            this.groupBox7.Text = "Patch";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(10, 20);
            this.label13.Name = "label13";
            this.label13.Text = "patchinfo.req";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(10, 45);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(140, 28);
            this.button1.Text = "Copy Patch";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.textBoxTransFilesFound);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.textBoxTransFilesProcessed);
            this.groupBox1.Controls.Add(this.labelFileProcessing);
            this.groupBox1.Controls.Add(this.progressBarProcessFile);
            this.groupBox1.Location = new System.Drawing.Point(10, 200);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(350, 130);
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Transactions";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(10, 25);
            this.label4.Name = "label4";
            this.label4.Text = "Files found";
            // 
            // textBoxTransFilesFound
            // 
            this.textBoxTransFilesFound.Location = new System.Drawing.Point(120, 22);
            this.textBoxTransFilesFound.Name = "textBoxTransFilesFound";
            this.textBoxTransFilesFound.ReadOnly = true;
            this.textBoxTransFilesFound.Size = new System.Drawing.Size(80, 23);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(10, 55);
            this.label5.Name = "label5";
            this.label5.Text = "Files processed";
            // 
            // textBoxTransFilesProcessed
            // 
            this.textBoxTransFilesProcessed.Location = new System.Drawing.Point(120, 52);
            this.textBoxTransFilesProcessed.Name = "textBoxTransFilesProcessed";
            this.textBoxTransFilesProcessed.ReadOnly = true;
            this.textBoxTransFilesProcessed.Size = new System.Drawing.Size(80, 23);
            // 
            // labelFileProcessing
            // 
            this.labelFileProcessing.AutoSize = true;
            this.labelFileProcessing.Location = new System.Drawing.Point(10, 82);
            this.labelFileProcessing.Name = "labelFileProcessing";
            this.labelFileProcessing.Text = "";
            // 
            // progressBarProcessFile
            // 
            this.progressBarProcessFile.Location = new System.Drawing.Point(10, 100);
            this.progressBarProcessFile.Name = "progressBarProcessFile";
            this.progressBarProcessFile.Size = new System.Drawing.Size(330, 18);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label6);
            this.groupBox3.Controls.Add(this.comboBoxApps);
            this.groupBox3.Controls.Add(this.btnAppCopy);
            this.groupBox3.Controls.Add(this.label33);
            this.groupBox3.Controls.Add(this.textBoxCUAppName);
            this.groupBox3.Controls.Add(this.label34);
            this.groupBox3.Controls.Add(this.textBoxCUVersion);
            this.groupBox3.Controls.Add(this.label35);
            this.groupBox3.Controls.Add(this.textBoxCUFileSize);
            this.groupBox3.Controls.Add(this.label37);
            this.groupBox3.Controls.Add(this.textBoxCUFileDate);
            this.groupBox3.Controls.Add(this.label12);
            this.groupBox3.Controls.Add(this.progressBarMarquee);
            this.groupBox3.Location = new System.Drawing.Point(380, 180);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(330, 230);
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Apps";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(10, 25);
            this.label6.Name = "label6";
            this.label6.Text = "App";
            // 
            // comboBoxApps
            // 
            this.comboBoxApps.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxApps.Location = new System.Drawing.Point(90, 22);
            this.comboBoxApps.Name = "comboBoxApps";
            this.comboBoxApps.Size = new System.Drawing.Size(230, 23);
            this.comboBoxApps.SelectedIndexChanged += new System.EventHandler(this.comboBoxApps_SelectedIndexChanged);
            // 
            // label33
            // 
            this.label33.AutoSize = true;
            this.label33.Location = new System.Drawing.Point(10, 58);
            this.label33.Name = "label33";
            this.label33.Text = "Name";
            // 
            // textBoxCUAppName
            // 
            this.textBoxCUAppName.Location = new System.Drawing.Point(90, 55);
            this.textBoxCUAppName.Name = "textBoxCUAppName";
            this.textBoxCUAppName.ReadOnly = true;
            this.textBoxCUAppName.Size = new System.Drawing.Size(230, 23);
            // 
            // label34
            // 
            this.label34.AutoSize = true;
            this.label34.Location = new System.Drawing.Point(10, 88);
            this.label34.Name = "label34";
            this.label34.Text = "Version";
            // 
            // textBoxCUVersion
            // 
            this.textBoxCUVersion.Location = new System.Drawing.Point(90, 85);
            this.textBoxCUVersion.Name = "textBoxCUVersion";
            this.textBoxCUVersion.ReadOnly = true;
            this.textBoxCUVersion.Size = new System.Drawing.Size(230, 23);
            // 
            // label35
            // 
            this.label35.AutoSize = true;
            this.label35.Location = new System.Drawing.Point(10, 118);
            this.label35.Name = "label35";
            this.label35.Text = "Size";
            // 
            // textBoxCUFileSize
            // 
            this.textBoxCUFileSize.Location = new System.Drawing.Point(90, 115);
            this.textBoxCUFileSize.Name = "textBoxCUFileSize";
            this.textBoxCUFileSize.ReadOnly = true;
            this.textBoxCUFileSize.Size = new System.Drawing.Size(230, 23);
            // 
            // label37
            // 
            this.label37.AutoSize = true;
            this.label37.Location = new System.Drawing.Point(10, 148);
            this.label37.Name = "label37";
            this.label37.Text = "Date";
            // 
            // textBoxCUFileDate
            // 
            this.textBoxCUFileDate.Location = new System.Drawing.Point(90, 145);
            this.textBoxCUFileDate.Name = "textBoxCUFileDate";
            this.textBoxCUFileDate.ReadOnly = true;
            this.textBoxCUFileDate.Size = new System.Drawing.Size(230, 23);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(10, 180);
            this.label12.Name = "label12";
            this.label12.Text = "Copy to device";
            // 
            // btnAppCopy
            // 
            this.btnAppCopy.Location = new System.Drawing.Point(190, 175);
            this.btnAppCopy.Name = "btnAppCopy";
            this.btnAppCopy.Size = new System.Drawing.Size(130, 28);
            this.btnAppCopy.Text = "Copy App";
            this.btnAppCopy.Click += new System.EventHandler(this.btnCopyUpdateApp_Click);
            // 
            // progressBarMarquee
            // 
            this.progressBarMarquee.Location = new System.Drawing.Point(10, 209);
            this.progressBarMarquee.Name = "progressBarMarquee";
            this.progressBarMarquee.Size = new System.Drawing.Size(310, 8);
            this.progressBarMarquee.Visible = false;
            // 
            // iconDropDownButton1
            // 
            this.iconDropDownButton1.Name = "iconDropDownButton1";
            this.iconDropDownButton1.Text = "";
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.richTextBoxSyncLog);
            this.groupBox6.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Sync Log";
            // 
            // richTextBoxSyncLog
            // 
            this.richTextBoxSyncLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBoxSyncLog.Name = "richTextBoxSyncLog";
            this.richTextBoxSyncLog.ReadOnly = true;
            this.richTextBoxSyncLog.Text = "";
            // 
            // USBDataSyncForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(984, 661);
            this.Controls.Add(this.splitContainer1);
            this.Name = "USBDataSyncForm";
            this.Text = "USB Data Sync";
            this.Load += new System.EventHandler(this.USBDataSyncForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            this.splitContainer2.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
