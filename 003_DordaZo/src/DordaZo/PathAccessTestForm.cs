/*
 * Runs three access checks for one path type and prints each outcome, coloured by success, into a
 * read-only rich text box. Load writes a bold heading and then starts StartTest on a thread-pool
 * task, so the form stays responsive. StartTest chains continuations in a fixed order. Each step
 * prints the previous check's Remarks and starts the next check with mode "0", "1" and then "2",
 * labelled current settings, with credentials and without credentials. Because the continuations
 * run off the UI thread, addToTextBox marshals every write back onto it.
 */
using DordaZo.Helpers;
using DordaZo.Models.Api;
using System.Drawing.Drawing2D;

namespace DordaZo
{
    public class PathAccessTestForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private RichTextBox richTextBoxTestResult;

        /// <summary>
        /// Passed unchanged as the first argument of every Utility.CheckServerPathAccess call and
        /// shown in the heading.
        /// </summary>
        public string PathType = String.Empty;
        public PathAccessTestForm(string pathType)
        {
            InitializeComponent();

            PathType = pathType;

        }

        private void PathAccessTestForm_Load(object sender, EventArgs e)
        {
            // Font and colour are set before AppendText, so only the appended heading gets bold
            // Consolas in chocolate.
            richTextBoxTestResult.SelectionFont = new System.Drawing.Font("Consolas", 10, System.Drawing.FontStyle.Bold);
            richTextBoxTestResult.BackColor = System.Drawing.Color.AliceBlue;
            richTextBoxTestResult.SelectionColor = Color.Chocolate;
            richTextBoxTestResult.AppendText("Testing Path " + this.PathType);

            Task.Run(() =>
            {
                StartTest();
            });
        }

        void StartTest()
        {
            // res.Result is the value returned by the previous step, and its own Result member
            // supplies Remarks and Success. Each check starts only after the previous one has been
            // printed, which keeps the lines in order. If a step faults, reading res.Result in the
            // next continuation rethrows, so no later lines are written.
            Task.Factory.StartNew(() =>
              {
                  return Utility.CheckServerPathAccess(PathType, "0");
              })

              .ContinueWith(res =>
              {
                  this.addToTextBox("Current Settings: ", System.Drawing.Color.Black);
                  this.addToTextBox("\t" + res.Result.Result.Remarks, res.Result.Result.Success ? Color.Green : Color.Red);
                  return Utility.CheckServerPathAccess(PathType, "1");
              })
              .ContinueWith(res =>
              {
                  this.addToTextBox("With Credentials: ", System.Drawing.Color.Black);
                  this.addToTextBox("\t" + res.Result.Result.Remarks, res.Result.Result.Success ? Color.Green : Color.Red);
                  return Utility.CheckServerPathAccess(PathType, "2");
              })
              .ContinueWith(res =>
              {
                  this.addToTextBox("Without Credentials: ", System.Drawing.Color.Black);
                  this.addToTextBox("\t" + res.Result.Result.Remarks, res.Result.Result.Success ? Color.Green : Color.Red);
                  this.addToTextBox("Test Finished", System.Drawing.Color.Blue);
              });
        }

        /// <summary>
        /// A null text is ignored. When called from a worker thread, the method re-enters itself on
        /// the UI thread through the synchronous Invoke and returns. The backColor argument becomes
        /// the text colour of the appended line.
        /// </summary>
        void addToTextBox(string text, Color backColor)
        {
            if (text != null)
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        addToTextBox(text, backColor);
                    }));
                    return;
                }
                // Resets the font to regular after the bold heading, so each result line starts on
                // a new line in plain Consolas.
                richTextBoxTestResult.SelectionFont = new System.Drawing.Font("Consolas", 10, System.Drawing.FontStyle.Regular);
                richTextBoxTestResult.SelectionColor = backColor;
                richTextBoxTestResult.AppendText(Environment.NewLine + text);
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
            richTextBoxTestResult = new RichTextBox();
            SuspendLayout();
            // 
            // richTextBoxTestResult
            // 
            richTextBoxTestResult.Dock = DockStyle.Fill;
            richTextBoxTestResult.Location = new Point(0, 0);
            richTextBoxTestResult.Name = "richTextBoxTestResult";
            richTextBoxTestResult.ReadOnly = true;
            richTextBoxTestResult.Size = new Size(354, 426);
            richTextBoxTestResult.TabIndex = 1;
            richTextBoxTestResult.Text = "";
            // 
            // PathAccessTestForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(354, 426);
            Controls.Add(richTextBoxTestResult);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PathAccessTestForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Server Path Access Test";
            Load += PathAccessTestForm_Load;
            ResumeLayout(false);
        }
    }
}
