using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models.Api;
using DordaZo.Services.Api;

namespace DordaZo
{
    /// <summary>
    /// Registration of this console with the licence server: sends a licence request for this
    /// server id, or activates with the key the vendor issued. Only a licence the server returns
    /// with status OK is stored (through DBUtility, which verifies it again on reload).
    /// </summary>
    public class RegistrationReqForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label labelServerId;
        private TextBox textBoxServerId;
        private Label labelCompName;
        private TextBox textBoxCompName;
        private Label labelRegName;
        private TextBox textBoxRegName;
        private Label labelRegKey;
        private TextBox textBoxRegKey;
        private Button buttonRequest;
        private Button buttonActivate;

        public RegistrationReqForm()
        {
            InitializeComponent();
        }

        private void RegistrationReqForm_Load(object sender, EventArgs e)
        {
            textBoxServerId.Text = Utility.GetProcessorID();
            if (Program.ApplicationLicence != null)
            {
                textBoxCompName.Text = Program.ApplicationLicence.companyname;
                textBoxRegName.Text = Program.ApplicationLicence.registeredname;
            }
        }

        private async void buttonRequest_Click(object sender, EventArgs e)
        {
            if (textBoxCompName.Text.Trim().Length == 0 || textBoxRegName.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Company name and registered name are required.", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                await RestService.Instance.LicenceReq(textBoxServerId.Text, textBoxRegName.Text.Trim(), textBoxCompName.Text.Trim());
                MessageBox.Show(this, "Licence request has been sent, you will receive the registration key.", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                MessageBox.Show(this, "Could not reach the licence server!", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void buttonActivate_Click(object sender, EventArgs e)
        {
            string regName = textBoxRegName.Text.Trim();
            string regKey = textBoxRegKey.Text.Trim();
            if (regName.Length == 0 || regKey.Length == 0)
            {
                MessageBox.Show(this, "Registered name and registration key are required.", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                Api_LicenceQryResp resp = await RestService.Instance.LicenceActivatePost(textBoxServerId.Text, Utility.GetFQDN(), regName, regKey,
                    Utility.AppVersion(), Utility.AppVersion());
                if (resp != null && resp.Status == "OK")
                {
                    await DBUtility.SaveAppControlSetting(resp, textBoxCompName.Text.Trim(), regName, regKey);
                    Utility.GetAppStatusFromDB();
                    MessageBox.Show(this, "Admin console has been activated, please restart it.", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
                else
                {
                    MessageBox.Show(this, $"Activation refused ({resp?.Status ?? "no answer"}).", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                MessageBox.Show(this, "Could not reach the licence server!", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Error);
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
            labelServerId = new Label();
            textBoxServerId = new TextBox();
            labelCompName = new Label();
            textBoxCompName = new TextBox();
            labelRegName = new Label();
            textBoxRegName = new TextBox();
            labelRegKey = new Label();
            textBoxRegKey = new TextBox();
            buttonRequest = new Button();
            buttonActivate = new Button();
            SuspendLayout();
            labelServerId.Location = new Point(12, 15);
            labelServerId.Size = new Size(110, 20);
            labelServerId.Text = "Server Id";
            textBoxServerId.Location = new Point(130, 12);
            textBoxServerId.Size = new Size(260, 20);
            textBoxServerId.ReadOnly = true;
            labelCompName.Location = new Point(12, 45);
            labelCompName.Size = new Size(110, 20);
            labelCompName.Text = "Company Name";
            textBoxCompName.Location = new Point(130, 42);
            textBoxCompName.Size = new Size(260, 20);
            labelRegName.Location = new Point(12, 75);
            labelRegName.Size = new Size(110, 20);
            labelRegName.Text = "Registered Name";
            textBoxRegName.Location = new Point(130, 72);
            textBoxRegName.Size = new Size(260, 20);
            labelRegKey.Location = new Point(12, 105);
            labelRegKey.Size = new Size(110, 20);
            labelRegKey.Text = "Registration Key";
            textBoxRegKey.Location = new Point(130, 102);
            textBoxRegKey.Size = new Size(260, 20);
            buttonRequest.Location = new Point(130, 140);
            buttonRequest.Size = new Size(120, 26);
            buttonRequest.Text = "Request Licence";
            buttonRequest.Click += buttonRequest_Click;
            buttonActivate.Location = new Point(270, 140);
            buttonActivate.Size = new Size(120, 26);
            buttonActivate.Text = "Activate";
            buttonActivate.Click += buttonActivate_Click;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(404, 182);
            Controls.AddRange(new Control[] { labelServerId, textBoxServerId, labelCompName, textBoxCompName, labelRegName, textBoxRegName,
                labelRegKey, textBoxRegKey, buttonRequest, buttonActivate });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "RegistrationReqForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Registration";
            Load += RegistrationReqForm_Load;
            ResumeLayout(false);
        }
    }
}
