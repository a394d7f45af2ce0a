namespace UpdateAgent
{
    partial class Form1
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
            this.exitButton = new System.Windows.Forms.Button();
            this.updateButton = new System.Windows.Forms.Button();
            this.titleLabel = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.fileNotExistLabel = new System.Windows.Forms.Label();
            this.fileNotExistButton = new System.Windows.Forms.Button();
            this.update_progressBar = new System.Windows.Forms.ProgressBar();
            this.msgLabel = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // exitButton
            // 
            this.exitButton.Location = new System.Drawing.Point(154, 134);
            this.exitButton.Name = "exitButton";
            this.exitButton.Size = new System.Drawing.Size(54, 33);
            this.exitButton.TabIndex = 4;
            this.exitButton.Text = "No";
            this.exitButton.Click += new System.EventHandler(this.exitButton_Click);
            // 
            // updateButton
            // 
            this.updateButton.Location = new System.Drawing.Point(32, 134);
            this.updateButton.Name = "updateButton";
            this.updateButton.Size = new System.Drawing.Size(54, 33);
            this.updateButton.TabIndex = 3;
            this.updateButton.Text = "Yes";
            this.updateButton.Click += new System.EventHandler(this.updateButton_Click);
            // 
            // titleLabel
            // 
            this.titleLabel.Location = new System.Drawing.Point(13, 52);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(214, 33);
            this.titleLabel.Text = "Update Image?";
            this.titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.fileNotExistLabel);
            this.panel1.Controls.Add(this.fileNotExistButton);
            this.panel1.Location = new System.Drawing.Point(13, 115);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(214, 61);
            // 
            // fileNotExistLabel
            // 
            this.fileNotExistLabel.Location = new System.Drawing.Point(19, 24);
            this.fileNotExistLabel.Name = "fileNotExistLabel";
            this.fileNotExistLabel.Size = new System.Drawing.Size(132, 20);
            this.fileNotExistLabel.Text = "File not exist.";
            this.fileNotExistLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // fileNotExistButton
            // 
            this.fileNotExistButton.Location = new System.Drawing.Point(157, 24);
            this.fileNotExistButton.Name = "fileNotExistButton";
            this.fileNotExistButton.Size = new System.Drawing.Size(48, 23);
            this.fileNotExistButton.TabIndex = 0;
            this.fileNotExistButton.Text = "OK";
            this.fileNotExistButton.Click += new System.EventHandler(this.fileNotExistButton_Click);
            // 
            // update_progressBar
            // 
            this.update_progressBar.Location = new System.Drawing.Point(13, 234);
            this.update_progressBar.Name = "update_progressBar";
            this.update_progressBar.Size = new System.Drawing.Size(214, 26);
            // 
            // msgLabel
            // 
            this.msgLabel.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.msgLabel.ForeColor = System.Drawing.Color.DimGray;
            this.msgLabel.Location = new System.Drawing.Point(13, 205);
            this.msgLabel.Name = "msgLabel";
            this.msgLabel.Size = new System.Drawing.Size(214, 26);
            this.msgLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 320);
            this.ControlBox = false;
            this.Controls.Add(this.msgLabel);
            this.Controls.Add(this.update_progressBar);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.exitButton);
            this.Controls.Add(this.updateButton);
            this.Location = new System.Drawing.Point(0, 0);
            this.Name = "Form1";
            this.Text = "UpdateAgent";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button exitButton;
        private System.Windows.Forms.Button updateButton;
        private System.Windows.Forms.Label titleLabel;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label fileNotExistLabel;
        private System.Windows.Forms.Button fileNotExistButton;
        private System.Windows.Forms.ProgressBar update_progressBar;
        private System.Windows.Forms.Label msgLabel;
    }
}
