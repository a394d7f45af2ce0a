/*
 * Copies an OS image package and a splash bitmap either to a device over the rapi connection or
 * onto a removable drive, and shows progress in a Windows Forms window. A polling thread writes
 * the device kind into iConnectState, and a one-second UI timer turns that value into the label
 * and the Update button's state. Clicking Update checks the input, locks the controls and starts
 * TransFile on a worker thread. TransFile runs an image stage and a splash stage and blocks on
 * m_stepEvent and m_step3Event while the copies run. CopyFile, TransferFile, FileCopy and
 * AsyncCopyFile copy one file at a time in chunks through thread-pool read callbacks. Workers
 * reach the UI only through Invoke calls to ChangeTransferName, SynchProgressBar and UpdateFinish,
 * which also reset the shared counters between runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Data;
using System.Text;
using System.Runtime.InteropServices;

using System.Threading;
using System.Reflection;
using Microsoft.Win32;
using System.CodeDom.Compiler;
namespace OSUpdateTool
{
    public class OSUpdateForm : Form
    {
        /// <summary>
        /// Fills largeIcon and smallIcon with up to nIcons icon handles from libName, starting at
        /// iconIndex. The constructor uses this to get one small icon for the drive list.
        /// </summary>
        [DllImport("Shell32.dll")]
        public static extern int ExtractIconEx(string libName, int iconIndex, IntPtr[] largeIcon, IntPtr[] smallIcon, int nIcons);
        private System.ComponentModel.IContainer components;
        private Button imageBrowse_button;
        private TextBox image_textBox;
        private Button update_button;
        private Label label2;
        private Panel panel1;
        private RadioButton usb_radioButton;
        private RadioButton sdCard_radioButton;
        private System.Windows.Forms.Timer timer1;
        private Label targetLabel;
        /// <summary>
        /// Holds OSIMAGE or SPLASHBMP while a stage runs. AsyncCopyFile reads it to decide what
        /// follows a finished file: the next image file or the splash completion.
        /// </summary>
        private int m_UpdateType = 0;
        /// <summary>
        /// The last device kind the UI acted on. timer1_Tick changes the controls only when
        /// iConnectState differs from it, so the label and progress bar are not reset on every
        /// tick.
        /// </summary>
        private int m_TargetType = UNKNOW_TARGET;
        private TextBox splash_textBox;
        private Button splashBrowse_button;
        private CheckBox splash_checkbox;
        private CheckBox image_checkbox;
        private Label update_label;
        private ProgressBar update_progressBar;
        /// <summary>
        /// Set by CopyFile when an NK.bin or FLASH.bin file is queued. It selects the final message
        /// in TransferFile and, on USB, makes TransFile write the flag file and cold-boot the
        /// device. UpdateFinish and the cancel path clear it.
        /// </summary>
        private bool bChangeFlash = false;
        /// <summary>
        /// Set only by AsyncCopyFile on a zero-length source. TransFile reads it and clears it
        /// after the splash stage so the cancel message is not replaced.
        /// </summary>
        private bool bCancel = false;
        /// <summary>
        /// DeleteTargetFile writes true here when the most recent delete did not return 1, and
        /// false when it did.
        /// </summary>
        private bool bCleanFile = false;
        private ComboBoxEX SDcomboBox;

        /// <summary>
        /// TransFile waits on this after starting the image copy. It is set by TransferFile once
        /// every file is renamed, or by FileCopy and AsyncCopyFile when they give up, so the wait
        /// always has a release path.
        /// </summary>
        public AutoResetEvent m_stepEvent = new AutoResetEvent(false);       
        /// <summary>
        /// Same as m_stepEvent but for the splash stage. It is released by the end of the splash
        /// copy in AsyncCopyFile or by a failure path.
        /// </summary>
        public AutoResetEvent m_step3Event = new AutoResetEvent(false);
        Thread transThread;
        Thread activeThread;
        private EvlaZo.ImageButton versionLabel;
        /// <summary>
        /// While true, CheckTarget polls the device. The Update click clears it so polling does not
        /// connect and disconnect during a transfer. Failure paths set it again, and TransFile then
        /// skips the splash stage.
        /// </summary>
        private bool bStartCheck;
        /// <summary>
        /// Written by the CheckTarget thread, and by FileCopy when a device file can't be created.
        /// It is read by timer1_Tick on the UI thread and by TransFile when choosing the final
        /// message.
        /// </summary>
        private int iConnectState;
        /// <summary>
        /// Folder the package was extracted into. A non-empty value makes TransFile delete that
        /// folder at the end of the run.
        /// </summary>
        private string unzipPath = "";
        /// <summary>
        /// Destination folder of the current stage. It is \SYSTEM on USB. On SD it is the drive
        /// folder, which TransFile changes to its OS subfolder before copying.
        /// </summary>
        private string destPath;
        private string sSDCard = "";
        /// <summary>
        /// Guards the start of the CopyFile recursion. Only the outermost call, which sees it
        /// false, starts TransferFile.
        /// </summary>
        private bool onceBool = false;
        private int iImageFileCount = 0;
        /// <summary>
        /// Index in fileArray of the next file TransferFile will copy. ChangeTransferName resets it
        /// to 0 on final messages.
        /// </summary>
        private int TransferNum = 0;
        /// <summary>
        /// Source paths queued by CopyFile, from subfolders first and then from the folder itself.
        /// TransferFile copies them in this order, and RenameImage uses the same list.
        /// </summary>
        private List<string> fileArray = new List<string>();
        RAPI rapi = new RAPI();
        // File copy Define
        #region Define
        private const int UNKNOW_TARGET = 0;
        /// <summary>
        /// Device kinds that ReadReg stores and timer1_Tick displays. TransFile also compares them
        /// with the kind read from the package's version file.
        /// </summary>
        private const int CE_TARGET = 2;
        private const int MOBILE_TARGET = 3;
        private const int TAURUS_TARGET = 4;
        /// <summary>
        /// Values of m_UpdateType that tell AsyncCopyFile which stage the finished file belonged
        /// to.
        /// </summary>
        private const int OSIMAGE = 16;
        private const int SPLASHBMP = 48;
        private const int updateOK = 1;
        private const int updateFail = 2;
        private const int sameFile = 3;
        private const int OSUPDATEITEM = 1;
        private const int HPUPDATEITEM = 2;
        private const int SPLASHITEM = 3;
        private const int BACKGROUNDITEM = 4;
        /// <summary>
        /// Largest read per async step: 409600 bytes, which is 400 × 1024.
        /// </summary>
        private const int BUFFER_SIZE = 409600;
        /// <summary>
        /// Shared chunk buffer. It is replaced with a smaller array for the last partial chunk of a
        /// file, so its Length always equals the size of the read that was requested.
        /// </summary>
        private byte[] buffer;
        private System.IO.FileStream fileWriteStream;
        private System.IO.FileStream fileReadStream;
        
        /// <summary>
        /// Sum of source sizes for the run and the denominator of the progress percentage.
        /// UpdatePackages zeroes it, and TransFile and CopySplash add to it before copying.
        /// </summary>
        private long fileTotalSize;
        /// <summary>
        /// Bytes read so far from the current file. It is compared with fileSize to detect the end
        /// of the file and reset for the next one.
        /// </summary>
        private long readPosition;
        private long fileSize;
        private IntPtr fileHandle;
        private int bytesWritten;
        /// <summary>
        /// Bytes read across the current stage and the numerator of the progress percentage.
        /// ChangeTransferName zeroes it on stage and final messages.
        /// </summary>
        private long fileRead;
        private int iResult = 0; 
        #endregion
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region InitializeComponent
        /// <summary>
        /// Builds the layout and wires the handlers: both Browse buttons, Update, both radio
        /// buttons' CheckedChanged, the one-second enabled timer and FormClosing. usb_radioButton
        /// starts checked, so USB is the default route.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OSUpdateForm));
            this.imageBrowse_button = new System.Windows.Forms.Button();
            this.image_textBox = new System.Windows.Forms.TextBox();
            this.update_button = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.update_label = new System.Windows.Forms.Label();
            this.update_progressBar = new System.Windows.Forms.ProgressBar();
            this.splash_checkbox = new System.Windows.Forms.CheckBox();
            this.image_checkbox = new System.Windows.Forms.CheckBox();
            this.splash_textBox = new System.Windows.Forms.TextBox();
            this.splashBrowse_button = new System.Windows.Forms.Button();
            this.targetLabel = new System.Windows.Forms.Label();
            this.usb_radioButton = new System.Windows.Forms.RadioButton();
            this.sdCard_radioButton = new System.Windows.Forms.RadioButton();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.panel1.SuspendLayout();
            this.SuspendLayout();
          
            // 
            // imageBrowse_button
            // 
            this.imageBrowse_button.Font = new System.Drawing.Font("PMingLiU", 11.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            this.imageBrowse_button.Location = new System.Drawing.Point(429, 95);
            this.imageBrowse_button.Name = "imageBrowse_button";
            this.imageBrowse_button.Size = new System.Drawing.Size(69, 36);
            this.imageBrowse_button.TabIndex = 0;
            this.imageBrowse_button.Text = "Browse";
            this.imageBrowse_button.UseVisualStyleBackColor = true;
            this.imageBrowse_button.Click += new System.EventHandler(this.browse_button_Click);
            // 
            // image_textBox
            // 
            this.image_textBox.BackColor = System.Drawing.Color.White;
            this.image_textBox.Location = new System.Drawing.Point(41, 107);
            this.image_textBox.Name = "image_textBox";
            this.image_textBox.ReadOnly = true;
            this.image_textBox.Size = new System.Drawing.Size(347, 22);
            this.image_textBox.TabIndex = 2;
            // 
            // update_button
            // 
            this.update_button.Font = new System.Drawing.Font("PMingLiU", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            this.update_button.Location = new System.Drawing.Point(388, 310);
            this.update_button.Name = "update_button";
            this.update_button.Size = new System.Drawing.Size(110, 38);
            this.update_button.TabIndex = 4;
            this.update_button.Text = "Update";
            this.update_button.UseVisualStyleBackColor = true;
            this.update_button.Click += new System.EventHandler(this.update_button_Click);
            
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Font = new System.Drawing.Font("Times New Roman", 26.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label2.Location = new System.Drawing.Point(193, 40);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(431, 40);
            this.label2.TabIndex = 6;
            this.label2.Text = "TalvaVel OS Update Tool";
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Transparent;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.update_label);
            this.panel1.Controls.Add(this.update_progressBar);
            this.panel1.Controls.Add(this.update_button);
            this.panel1.Controls.Add(this.splash_checkbox);
            this.panel1.Controls.Add(this.image_checkbox);
            this.panel1.Controls.Add(this.splash_textBox);
            this.panel1.Controls.Add(this.splashBrowse_button);
            this.panel1.Controls.Add(this.targetLabel);
            this.panel1.Controls.Add(this.usb_radioButton);
            this.panel1.Controls.Add(this.sdCard_radioButton);
            this.panel1.Controls.Add(this.image_textBox);
            this.panel1.Controls.Add(this.imageBrowse_button);
            this.panel1.Location = new System.Drawing.Point(144, 111);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(541, 370);
            this.panel1.TabIndex = 7;
            // 
            // update_label
            // 
            this.update_label.Font = new System.Drawing.Font("PMingLiU", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            this.update_label.Location = new System.Drawing.Point(51, 234);
            this.update_label.Name = "update_label";
            this.update_label.Size = new System.Drawing.Size(427, 25);
            this.update_label.TabIndex = 22;
            this.update_label.Text = "file text";
            // 
            // update_progressBar
            // 
            this.update_progressBar.Location = new System.Drawing.Point(51, 262);
            this.update_progressBar.Name = "update_progressBar";
            this.update_progressBar.Size = new System.Drawing.Size(438, 24);
            this.update_progressBar.TabIndex = 21;
            // 
            // splash_checkbox
            // 
            this.splash_checkbox.AutoSize = true;
            this.splash_checkbox.Font = new System.Drawing.Font("PMingLiU", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            this.splash_checkbox.Location = new System.Drawing.Point(41, 143);
            this.splash_checkbox.Name = "splash_checkbox";
            this.splash_checkbox.Size = new System.Drawing.Size(84, 20);
            this.splash_checkbox.TabIndex = 20;
            this.splash_checkbox.Text = "Splash :";
            this.splash_checkbox.UseVisualStyleBackColor = true;
            // 
            // image_checkbox
            // 
            this.image_checkbox.AutoSize = true;
            this.image_checkbox.Font = new System.Drawing.Font("PMingLiU", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            this.image_checkbox.Location = new System.Drawing.Point(41, 82);
            this.image_checkbox.Name = "image_checkbox";
            this.image_checkbox.Size = new System.Drawing.Size(132, 20);
            this.image_checkbox.TabIndex = 19;
            this.image_checkbox.Text = "System Image:";
            this.image_checkbox.UseVisualStyleBackColor = true;
            // 
            // splash_textBox
            // 
            this.splash_textBox.BackColor = System.Drawing.Color.White;
            this.splash_textBox.Location = new System.Drawing.Point(41, 166);
            this.splash_textBox.Name = "splash_textBox";
            this.splash_textBox.ReadOnly = true;
            this.splash_textBox.Size = new System.Drawing.Size(347, 22);
            this.splash_textBox.TabIndex = 17;
            // 
            // splashBrowse_button
            // 
            this.splashBrowse_button.Font = new System.Drawing.Font("PMingLiU", 11.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            this.splashBrowse_button.Location = new System.Drawing.Point(429, 152);
            this.splashBrowse_button.Name = "splashBrowse_button";
            this.splashBrowse_button.Size = new System.Drawing.Size(69, 36);
            this.splashBrowse_button.TabIndex = 16;
            this.splashBrowse_button.Text = "Browse";
            this.splashBrowse_button.UseVisualStyleBackColor = true;
            this.splashBrowse_button.Click += new System.EventHandler(this.splashBrowse_button_Click);
            // 
            // targetLabel
            // 
            this.targetLabel.AutoSize = true;
            this.targetLabel.Font = new System.Drawing.Font("PMingLiU", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            this.targetLabel.Location = new System.Drawing.Point(373, 45);
            this.targetLabel.Name = "targetLabel";
            this.targetLabel.Size = new System.Drawing.Size(137, 16);
            this.targetLabel.TabIndex = 14;
            this.targetLabel.Text = "Search target...         ";
            // 
            // usb_radioButton
            // 
            this.usb_radioButton.AutoSize = true;
            this.usb_radioButton.Checked = true;
            this.usb_radioButton.Font = new System.Drawing.Font("PMingLiU", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            this.usb_radioButton.Location = new System.Drawing.Point(328, 15);
            this.usb_radioButton.Name = "usb_radioButton";
            this.usb_radioButton.Size = new System.Drawing.Size(124, 20);
            this.usb_radioButton.TabIndex = 12;
            this.usb_radioButton.TabStop = true;
            this.usb_radioButton.Text = "Through USB";
            this.usb_radioButton.UseVisualStyleBackColor = true;
            this.usb_radioButton.CheckedChanged += new System.EventHandler(this.usb_radioButton_CheckedChanged);
            // 
            // sdCard_radioButton
            // 
            this.sdCard_radioButton.AutoSize = true;
            this.sdCard_radioButton.Font = new System.Drawing.Font("PMingLiU", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(136)));
            this.sdCard_radioButton.Location = new System.Drawing.Point(54, 15);
            this.sdCard_radioButton.Name = "sdCard_radioButton";
            this.sdCard_radioButton.Size = new System.Drawing.Size(152, 20);
            this.sdCard_radioButton.TabIndex = 13;
            this.sdCard_radioButton.TabStop = true;
            this.sdCard_radioButton.Text = "Through SD Card";
            this.sdCard_radioButton.UseVisualStyleBackColor = true;
            this.sdCard_radioButton.CheckedChanged += new System.EventHandler(this.sdCard_radioButton_CheckedChanged);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // OSUpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::OSUpdateTool.Resource.back;
            this.ClientSize = new System.Drawing.Size(749, 560);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label2);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(757, 594);
            this.MinimumSize = new System.Drawing.Size(757, 594);
            this.Name = "OSUpdateForm";
            this.Text = "TalvaVel OS Update Tool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OSUpdateForm_FormClosing);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        #region WndProc
        /// <summary>
        /// WM_DEVICECHANGE and its arrival and removal-complete wParam codes, used to refresh the
        /// removable drive list.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// Rebuilds the drive list when a device arrives or is removed, so the combo box follows
        /// cards being inserted and pulled. An exception is shown in a message box and not
        /// rethrown, and base.WndProc still runs for every message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                if (m.Msg == WM_DEVICECHANGE)
                {
                    switch (m.WParam.ToInt32())
                    {
                        case DBT_DEVICEARRIVAL: // Device is inserted
                            SDComboboxChange();
                            break;

                        case DBT_DEVICEREMOVECOMPLETE:// Device is removed
                            SDComboboxChange();
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message);
            }
            base.WndProc(ref m);
        }
        #endregion

        #region OSUpdateForm
        /// <summary>
        /// Order matters here. Controls must exist before the extra controls are added, and
        /// SDcomboBox must exist before SDComboboxChange fills it. The polling thread starts last,
        /// once all UI state is ready.
        /// </summary>
        public OSUpdateForm()
        {
            InitializeComponent();

            update_button.Enabled = false;
            update_label.Text = "Waiting for update...";
            bStartCheck = true;

            // Ten handles are requested because the code indexes smallicon[7], so the arrays need
            // at least eight slots.
            int iIconCount = 10;
            IntPtr[] largeicon = new IntPtr[iIconCount];
            IntPtr[] smallicon = new IntPtr[iIconCount];
            ExtractIconEx("shell32.dll", 0, largeicon, smallicon, iIconCount);

            // The one-icon list serves every drive entry, since SDComboboxChange adds each item
            // with image index 0.
            Icon iconpic = Icon.FromHandle(smallicon[7]);
            ImageList imgIcon = new ImageList();
            imgIcon.Images.Add(iconpic);

            // Built in code rather than in InitializeComponent and kept hidden until the SD card
            // route is selected.
            SDcomboBox = new ComboBoxEX();
            SDcomboBox.DropDownStyle = ComboBoxStyle.DropDownList; // 設計圖 + 判斷
            SDcomboBox.ImageList = imgIcon;
            SDcomboBox.FormattingEnabled = true;
            SDcomboBox.Location = new Point(520, 160);                       // 設計圖
            SDcomboBox.Size = new System.Drawing.Size(85, 20);
            this.Controls.Add(SDcomboBox);
            SDcomboBox.BringToFront();
            SDcomboBox.Hide();

            versionLabel = new EvlaZo.ImageButton();
            versionLabel.BackgroundImage = Resource.back;                      // 設計圖
            versionLabel.Text = "Ver:";
            versionLabel.FontColor = Color.Navy;
            versionLabel.Location = new System.Drawing.Point(629, 489);
            versionLabel.Size = new System.Drawing.Size(100, 20);
            this.Controls.Add(versionLabel);
            versionLabel.BringToFront();

            // SDComboboxChange runs here once because WndProc only refreshes the list on later
            // device changes.
            ShowVersion();
            SDComboboxChange();
            activeThread = new Thread(new ThreadStart(CheckTarget));
            activeThread.Start();
        }

        private void ShowVersion()
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            versionLabel.Text = "Ver: " + version;
        }

        /// <summary>
        /// Cancelling keeps the previous path. Picking a file also ticks the image checkbox, so the
        /// file is included without a separate click.
        /// </summary>
        private void browse_button_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Filter = "*.CLP|*.clp";    //Add Large Image Update

            if (openFile.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }
            image_checkbox.Checked = true;
            image_textBox.Text = openFile.FileName;
        }

        private void splashBrowse_button_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Filter = "*.BMP|*.bmp";

            if (openFile.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }
            splash_checkbox.Checked = true;
            splash_textBox.Text = openFile.FileName;
        }

        /// <summary>
        /// Runs whenever this button's Checked state changes. Calling timer1_Tick directly sets the
        /// Update button at once instead of on the next tick.
        /// </summary>
        private void sdCard_radioButton_CheckedChanged(object sender, EventArgs e)
        {
            SDcomboBox.Show();
            targetLabel.Hide();
            timer1_Tick(sender, e);
        }

        /// <summary>
        /// On USB, Update is enabled only if the last seen device kind is one of the three known
        /// kinds.
        /// </summary>
        private void usb_radioButton_CheckedChanged(object sender, EventArgs e)
        {
            SDcomboBox.Hide();
            targetLabel.Show();
            if (m_TargetType == CE_TARGET || m_TargetType == MOBILE_TARGET || m_TargetType == TAURUS_TARGET)
                update_button.Enabled = true; 
            else 
                update_button.Enabled = false;
        }

        /// <summary>
        /// Checks run in this order: nothing selected, image ticked without a path, splash ticked
        /// without a path. Each failure returns before any state changes.
        /// </summary>
        private void update_button_Click(object sender, EventArgs e)
        {

            if (!image_checkbox.Checked && !splash_checkbox.Checked)
            {
                MessageBox.Show("Please select the file");
                return;
            }

            if (image_checkbox.Checked && image_textBox.Text == "")
            {
                MessageBox.Show("Please choose image file");
                return;
            }
            if (splash_checkbox.Checked && splash_textBox.Text == "")
            {
                MessageBox.Show("Please choose splash");
                return;
            }

            // Polling is stopped before the transfer opens its own connection.
            bStartCheck = false;
            update_label.Text = "Start update file...";
            SynchProgressBar(0);
            Cursor.Current = Cursors.WaitCursor;
            // The controls stay locked until ChangeTransferName receives a final message, or
            // UpdatePackages can't start the run.
            ItemDisable(false);
            UpdatePackages();
        }

        /// <summary>
        /// True unlocks the controls and false locks them. Turning off AutoCheck stops clicks from
        /// switching the route while a run is in progress, and hiding Update prevents a second run.
        /// </summary>
        private void ItemDisable(bool onOff)
        {
            if (onOff)
            {
                update_button.Show();
                sdCard_radioButton.AutoCheck = true;
                usb_radioButton.AutoCheck = true;
                image_checkbox.Enabled = true;
                image_textBox.Enabled = true;
                splash_checkbox.Enabled = true;
                splash_textBox.Enabled = true;
                imageBrowse_button.Enabled = true;
                splashBrowse_button.Enabled = true;
            }
            else
            {
                update_button.Hide();
                sdCard_radioButton.AutoCheck = false;
                usb_radioButton.AutoCheck = false;
                image_checkbox.Enabled = false;
                image_textBox.Enabled = false;
                splash_checkbox.Enabled = false;
                splash_textBox.Enabled = false;
                imageBrowse_button.Enabled = false;
                splashBrowse_button.Enabled = false;
            }
        }
        /// <summary>
        /// Lists every removable drive by its root name, such as E:\, and selects the first. With
        /// no removable drive the list stays empty and Text is "", which timer1_Tick and
        /// UpdatePackages treat as no card.
        /// </summary>
        private void SDComboboxChange()
        {
            SDcomboBox.Items.Clear();
            DriveInfo[] drive = DriveInfo.GetDrives();
            foreach (DriveInfo d in drive)
            {
                if (d.DriveType == DriveType.Removable)
                {
                    SDcomboBox.Items.Add(new ComboBoxExItem(d.Name, 0));
                }
            }
            if (SDcomboBox.Items.Count > 0)
                SDcomboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// USB active timer 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (usb_radioButton.Checked)
            {
                if (m_TargetType != iConnectState)
                {
                    m_TargetType = iConnectState;
                    switch (m_TargetType)
                    {
                        case UNKNOW_TARGET:
                            fileArray.Clear();
                            TransferNum = 0;
                            targetLabel.Text = "Unconnected";
                            ItemDisable(true);
                            update_button.Enabled = false;
                            break;
                        case CE_TARGET:
                            targetLabel.Text = "Device CE connect";
                            update_button.Enabled = true;
                            update_progressBar.Value = 0;
                            update_label.Text = "Waiting for update...";
                            break;
                        case MOBILE_TARGET:
                            targetLabel.Text = "Device Mobile connect";
                            update_button.Enabled = true;
                            update_progressBar.Value = 0;
                            update_label.Text = "Waiting for update...";
                            break;
                        case TAURUS_TARGET:
                            targetLabel.Text = "Taurus connect";
                            update_button.Enabled = true;
                            update_progressBar.Value = 0;
                            update_label.Text = "Waiting for update...";
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                if (SDcomboBox.Text == "")
                    update_button.Enabled = false;
                else
                    update_button.Enabled = true;
            }
        }

        /// <summary>
        /// Events are reset so a stale Set cannot release the next run's WaitOne early, and
        /// bChangeFlash so an image of this run flags no later one.
        /// </summary>
        private void UpdateFinish()
        {
            m_stepEvent.Reset();
            m_step3Event.Reset();
            bChangeFlash = false;
            // Lets CheckTarget resume polling once the run is over.
            bStartCheck = true;
            if (!usb_radioButton.Checked)
            {
                SDcomboBox.Show();
            }            
        }
        #region Transfer File Function
        /// <summary>
        /// Runs for the life of the form on its own thread and ends only through Abort in
        /// FormClosing. Each pass connects only to test reachability and disconnects at once,
        /// because ReadReg opens its own connection. While bStartCheck is false, iConnectState
        /// keeps its last value.
        /// </summary>
        private void CheckTarget()
        {
            while (true)
            {
                if (bStartCheck)
                {
                    bool bConnect = rapi.RapiConnect();
                    rapi.RapiDisconnect();
                    if (bConnect)
                    {
                        ReadReg(ref iConnectState);
                    }
                    else
                    {
                        iConnectState = UNKNOW_TARGET;
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Reads the Platform value under the Windows CE Tools key on the device into a 256-byte
        /// buffer as UTF-16 text. It then maps three fixed strings to MOBILE, CE and TAURUS and
        /// anything else to UNKNOW_TARGET. The result is written through target so the caller's
        /// field is updated in place.
        /// </summary>
        private void ReadReg(ref int target)
        {
            RegistryKey hKey = null;
            uint hToolsKey;
            string tmpString = "";
            rapi.RapiConnect();
            hKey = Registry.LocalMachine;
            rapi.RapiRegOpenKey(hKey, "Windows CE Tools", out hToolsKey);
            int valueType = 0;
            byte[] value = new byte[256];
            int valueSize = value.Length;
            rapi.RapiRegGetValue(hToolsKey, "Platform", 0, ref valueType, value, ref valueSize);
            // The unused tail of the fixed buffer stays zero, so trailing NUL characters are
            // trimmed before comparing.
            tmpString = System.Text.Encoding.Unicode.GetString(value).Trim(new Char[] { '\0' });
            if (tmpString == "{8786CEC0-7256-413A-BAA3-39B5F435A826}")
            {
                target = MOBILE_TARGET;
            }
            else if (tmpString == "{733fbced-d7f5-46db-99d5-b96a8a7efdb8}")
            {
                target = CE_TARGET;
            }
            else if (tmpString == "{8007c3cf-78a8-44bf-99d0-d26980477a1a}")
            {
                target = TAURUS_TARGET;
            }
            else
            {
                target = UNKNOW_TARGET;
            }
            rapi.RapiRegCloseKey(hToolsKey);
            rapi.RapiDisconnect();
        }

        /// <summary>
        /// Deletes a device folder recursively. Each RapiFindAllFiles call fills fd with one entry.
        /// Files flagged Archive or Normal are deleted, and entries whose attributes equal exactly
        /// Directory are recursed into. After a 100 ms pause the folder itself is removed.
        /// </summary>
        private void DeleteTargetFile(string filePath)
        {
            bool isNext = true;
            RAPI.CE_FIND_DATA[] fd = new RAPI.CE_FIND_DATA[1];
            while (isNext)
            {
                isNext = rapi.RapiFindAllFiles(filePath + "\\*.*", ref fd);
                if (fd != null)
                {
                    if ((fd[0].dwFileAttributes & (uint)System.IO.FileAttributes.Archive) == (uint)System.IO.FileAttributes.Archive ||
                               (fd[0].dwFileAttributes & (uint)System.IO.FileAttributes.Normal) == (uint)System.IO.FileAttributes.Normal)
                    {
                        iResult = rapi.RapiDeleteFile(filePath + "\\" + fd[0].cFileName);
                        if (iResult != 1)
                            bCleanFile = true;
                        else
                            bCleanFile = false;

                    }
                    else if (fd[0].dwFileAttributes == (uint)System.IO.FileAttributes.Directory)
                        DeleteTargetFile(filePath + "\\" + fd[0].cFileName);
                }
                else
                    isNext = false;
            }
            System.Threading.Thread.Sleep(100);
            rapi.RapiDeleteDirectory(filePath);
        }

        #region Check&Copy
        /// <summary>
        /// Runs on the UI thread and picks destPath for the route. If there is no connection or no
        /// card, it restores polling and the controls and returns. Otherwise it leaves the USB
        /// connection open for TransFile, which disconnects at the end, and starts the worker.
        /// </summary>
        private void UpdatePackages()
        {
            if (usb_radioButton.Checked)
            {
                destPath = @"\SYSTEM";
                bool connect = rapi.RapiConnect();
                if (!connect)
                {
                    MessageBox.Show("Can't Connect Target");
                    bStartCheck = true;
                    rapi.RapiDisconnect();
                    update_label.Text = "";//文字
                    ItemDisable(true);
                    update_button.Enabled = true;
                    return;
                }
            }
            else
            {
                if (SDcomboBox.Text == "")
                {
                    MessageBox.Show("No SD Card");
                    bStartCheck = true;
                    update_label.Text = "";//文字
                    ItemDisable(true);
                    update_button.Enabled = true;
                    return;
                }
                else
                {
                    sSDCard = SDcomboBox.Text;
                    // DriveInfo names end in a backslash. Example: E:\ gives E:\_TALVAVEL_.
                    destPath = sSDCard + @"_TALVAVEL_";
                    // The card folder is created on demand. UpdateAgent.exe and UpdateAgent.xml
                    // from the program folder are copied into it when present, overwriting older
                    // copies.
                    if (!System.IO.Directory.Exists(destPath))
                    {
                        System.IO.Directory.CreateDirectory(destPath);
                    }
                    if (File.Exists(Application.StartupPath + @"\UpdateAgent.exe"))
                    {
                        File.Copy(Application.StartupPath + @"\UpdateAgent.exe", destPath + @"\UpdateAgent.exe", true);
                    }
                    if (File.Exists(Application.StartupPath + @"\UpdateAgent.xml"))
                    {
                        File.Copy(Application.StartupPath + @"\UpdateAgent.xml", destPath + @"\UpdateAgent.xml", true);
                    }
                }
            }

            // Zeroed before the worker starts, so the run's progress is measured only against
            // files added in this run.
            fileTotalSize = 0;

            transThread = new Thread(new ThreadStart(TransFile));
            transThread.Start();
        }

        /// <summary>
        /// Runs on the worker thread and reads the checkbox, radio and textbox state directly. The
        /// USB SYSTEM mount is paired with the UNMOUNT near the end. The image stage and splash
        /// stage each start async copies and then block on their event until the copy chain
        /// finishes.
        /// </summary>
        private void TransFile()
        {
            int iBinaryType = 0;
            // With no image chosen there is no image to refuse.
            bool bCheckOK = !image_checkbox.Checked;
            if (usb_radioButton.Checked)
            {
                rapi.RapiProcess(@"Unlock.exe", "MOUNT SYSTEM");
            }
            
            if (image_checkbox.Checked)
            {
                unzipPath = UnzipFile(image_textBox.Text);
                StreamReader versionStream;
                string versionString;
                string[] versionArray;
                // The first line of version.cip is split on dots, and the fourth field sets
                // iBinaryType. For example, "x.y.z.60" gives CE_TARGET and "x.y.z.97" gives
                // TAURUS_TARGET. Any other value leaves 0, which matches no target.
                foreach (string filePath in Directory.GetFiles(unzipPath))
                {
                    if (string.Compare(Path.GetFileName(filePath), "version.cip", true) == 0)// ignore character case
                    {
                        versionStream = File.OpenText(filePath);
                        versionString = versionStream.ReadLine();
                        versionArray = versionString.Split('.');
                        if (versionArray[3] == "60")
                            iBinaryType = CE_TARGET;
                        else if (versionArray[3] == "97")
                            iBinaryType = TAURUS_TARGET;
                        versionStream.Close();
                    }
                }
                // Each NK.bin or Flash.bin file overwrites bCheckOK, so the last match decides.
                // For example, a package with NK.bin sent to a MOBILE_TARGET gives false, so on
                // USB the image stage is skipped and "Unavailable Image" is reported.
                foreach (string filePath in Directory.GetFiles(unzipPath))
                {
                    if (string.Compare(Path.GetFileName(filePath), "NK.bin", true) == 0)// ignore character case
                    {
                        if (m_TargetType == CE_TARGET && iBinaryType == CE_TARGET)
                            bCheckOK = true;
                        else if (m_TargetType == TAURUS_TARGET && iBinaryType == TAURUS_TARGET)
                            bCheckOK = true;
                        else
                            bCheckOK = false;
                    }
                    else if (string.Compare(Path.GetFileName(filePath), "Flash.bin", true) == 0)// ignore character case
                    {
                        if (m_TargetType == MOBILE_TARGET)
                            bCheckOK = true;
                        else
                            bCheckOK = false;
                    }
                }
                // The SD route copies without this check because no device kind is known for a
                // card.
                if (bCheckOK || !usb_radioButton.Checked)
                {
                    m_UpdateType = OSIMAGE;
                    if (!usb_radioButton.Checked)
                    {
                        // On SD, the image goes into an OS subfolder next to FL, which lists every
                        // extracted file name, one per line.
                        destPath = sSDCard + "_TALVAVEL_\\OS";
                        Directory.CreateDirectory(destPath);
                        StreamWriter FLsw = File.CreateText(destPath + "\\FL");
                        foreach (string srcPath in Directory.GetFiles(unzipPath))
                        {
                            FileInfo info = new FileInfo(srcPath);
                            FLsw.WriteLine(info.Name);
                        }
                        FLsw.Close();
                    }
                    Cursor.Current = Cursors.Default;
                    // All image sizes are summed before copying so the percentage covers the whole
                    // image. For example, 400000 read of 1000000 shows 40.
                    foreach (string srcPath in Directory.GetFiles(unzipPath))
                    {
                        FileStream fsr = new FileStream(srcPath, FileMode.Open, FileAccess.Read);
                        fileTotalSize += fsr.Length;
                        fsr.Close();
                    }
                    
                    // CopyFile returns after the first async read is issued. The chain then
                    // continues on callback threads, and this wait holds the worker until
                    // TransferFile or a failure path sets the event.
                    CopyFile(unzipPath, destPath);

                    m_stepEvent.WaitOne();
                }
            }
           

            // Add file transfer function
            if (splash_checkbox.Checked && !bStartCheck)
            {
                m_UpdateType = SPLASHBMP;

                if (!usb_radioButton.Checked)
                {
                    // Ensures FL starts with VLOGO.bmp. For example, FL holding NK.bin and
                    // version.cip becomes VLOGO.bmp, NK.bin, version.cip. A file already starting
                    // with it is left unchanged.
                    destPath = sSDCard + "_TALVAVEL_\\OS";
                    if (File.Exists(destPath + "\\FL"))
                    {
                        StreamReader LOGOsr = File.OpenText(destPath + "\\FL");
                        string firstString = LOGOsr.ReadLine();
                        LOGOsr.Close();
                        if (firstString != "VLOGO.bmp")
                        {
                            String[] tempString = File.ReadAllLines(destPath + "\\FL");
                            TextWriter tmpWriter = new StreamWriter(destPath + "\\FL");
                            tmpWriter.WriteLine("VLOGO.bmp");
                            for (int i = 0; i < tempString.Length; i++)
                            {
                                tmpWriter.WriteLine(tempString[i]);
                            }
                            tmpWriter.Close();
                        }
                    }
                    else
                    {
                        StreamWriter LOGOsw = File.CreateText(destPath + "\\FL");
                        LOGOsw.WriteLine("VLOGO.bmp");
                        LOGOsw.Close();
                    }
                }
                // On USB, destPath is still \SYSTEM from UpdatePackages. The splash is written
                // under its final name with no _NEW rename.
                CopySplash(splash_textBox.Text, destPath);

                m_step3Event.WaitOne();
            }

            if (bCancel)
            {
                // AsyncCopyFile has reported "Transfer Cancel" already.
                bCancel = false;
            }
            else if (usb_radioButton.Checked)
            {
                // iConnectState reads UNKNOW_TARGET here after FileCopy gave up on the device.
                // That is reported as failure before bCheckOK is considered.
                if (iConnectState == UNKNOW_TARGET)
                {
                    this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transfer Fail" });
                }
                else if (bCheckOK)
                {
                    this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transfer Complete" });
                }
                else
                {
                    this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Unavailable Image" });
                }
            }
            else // Through SD card
            {
                this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transfer Complete" });
            }
            // The flag file is created while SYSTEM is still mounted. The unmount comes before the
            // cold boot, and both happen only when an image file was queued in this run.
            if (usb_radioButton.Checked)
            {             
                if (bChangeFlash)
                {
                    rapi.RapiCreateFile(@"\SYSTEM\CP60Flag.111", 3, 1);
                }

                rapi.RapiProcess(@"Unlock.exe", "UNMOUNT SYSTEM");

                if(bChangeFlash)
                {
                    rapi.RapiProcess(@"Unlock.exe", "COLDBOOT");
                    bChangeFlash = false;
                }
                
                
                rapi.RapiDisconnect();
                
            }
            // Reset and UI work run on the UI thread through Invoke. The temporary extract folder
            // is deleted afterwards on this thread.
            this.Invoke(new InvokeUpdateFinish(UpdateFinish));

            if (unzipPath != "")
            {
                DeleteTempFile(unzipPath);
                unzipPath = "";
            }
        }

        /// <summary>
        /// Copies the package to the temp folder under a .zip name, extracts it into T~ plus the
        /// package name and deletes the copy. For example, C:\pkg\OS.clp uses %TEMP%\OS.zip and
        /// returns %TEMP%\T~OS. A leftover folder of that name is removed first so older files
        /// don't join the new image.
        /// </summary>
        private string UnzipFile(string filePath)
        {
            this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Extracting files from packet..." });
            string destPath = Path.GetTempPath();
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string tempFilePath = destPath + fileName + ".zip";
            if (Directory.Exists(destPath + "T~" + fileName))
            {
                DeleteTempFile(destPath + "T~" + fileName);
            }
            File.Copy(filePath, tempFilePath, true);
            DirectoryInfo directory = Directory.CreateDirectory(destPath + "T~" + fileName);
            UnZip unzip = new UnZip(tempFilePath, directory.FullName); // For OS image
            File.Delete(tempFilePath);
            return (destPath + "T~" + fileName);
        }

        /// <summary>
        /// Directory.Delete without recursion needs an empty folder. So subfolders are removed
        /// depth-first, then the files, and only then the folder itself.
        /// </summary>
        private void DeleteTempFile(string filePath)
        {
            if (Directory.GetDirectories(filePath).Length == 0 && Directory.GetFiles(filePath).Length == 0)
            {
                Directory.Delete(filePath); 
            }
            else
            {
                foreach (string directory in Directory.GetDirectories(filePath))
                {
                    DeleteTempFile(directory);
                }

                foreach (string file in Directory.GetFiles(filePath))
                {
                    File.Delete(file);
                }

                Directory.Delete(filePath);
            }
        }

        /// <summary>
        /// Adds the bitmap's size to fileTotalSize before copying so the progress bar includes it.
        /// It is written as VLOGO.bmp in destFilePath.
        /// </summary>
        private void CopySplash(string filePath, string destFilePath)
        {
            this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transmitting Splash..." });
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            fileTotalSize += fs.Length;
            fs.Close();
            FileCopy(filePath, destFilePath + @"\VLOGO.bmp");
        }

        /// <summary>
        /// Same pattern as CopySplash, writing LoaderBackground.png in destFilePath.
        /// </summary>
        private void CopyBackground(string filePath, string destFilePath)
        {
            this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transmitting Background..." });
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            fileTotalSize += fs.Length;
            fs.Close();
            FileCopy(filePath, destFilePath + @"\LoaderBackground.png");
        }

        /// <summary>
        /// Reads the whole PC file into memory and compares the device copy against it in 4096-byte
        /// chunks. bDifferent turns true on the first differing byte and stops the loop. The result
        /// is true only when no byte differed and the device length equals the PC length.
        /// </summary>
        private bool CheckFlash(string path, string imageBin)
        {
            this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Check OS Version..." });
            FileStream pcBinaryStream = new FileStream(path, FileMode.Open);
            byte[] pcData = new byte[pcBinaryStream.Length];
            byte[] ceData = new byte[4096];
            pcBinaryStream.Read(pcData, 0, (int)pcBinaryStream.Length);
            int ceLength = 0;
            long totalCeLength = 0;
            bool bDifferent = false;
            // A handle of -1 means the device file could not be opened, and the method then
            // returns false.
            IntPtr handle = rapi.RapiCreateFile(@"\SYSTEM\" + imageBin, 1, 3);
            if (handle != (IntPtr)(-1))
            {
                do
                {
                    if (Convert.ToBoolean(rapi.RapiReadFile(handle, ceData, ceData.Length, ref ceLength)))
                    {
                        for (int i = 0; i < ceLength; i++)
                        {
                            // Device bytes are compared with the PC bytes at the same offset,
                            // totalCeLength + i.
                            if (ceData[i] != pcData[totalCeLength + i])
                            {
                                bDifferent = true;
                                break;
                            }
                        }
                    }
                    totalCeLength += ceLength;
                    try
                    {
                        // For example, 8192 bytes compared of a 16384-byte file shows 50. A failed
                        // Invoke is swallowed so the comparison continues.
                        this.Invoke(new InvokeProgress(SynchProgressBar), new object[] { (int)(totalCeLength * 100 / pcBinaryStream.Length) });
                    }
                    catch
                    { }
                }
                while (!bDifferent && Convert.ToBoolean(ceLength));
                rapi.RapiCloseHandle(handle);
                if (!bDifferent)
                {
                    if (totalCeLength == pcBinaryStream.Length)
                    {
                        pcBinaryStream.Close();
                        return true;
                    }
                    pcBinaryStream.Close();
                    return false;
                }
            }
            pcBinaryStream.Close();
            return false;
        }

        private void CopyFile(string filePath, string destFilePath)
        {
            // Captured before onceBool is set, so the nested calls for subfolders see it as
            // already started.
            bool bFirstCall = !onceBool;
            onceBool = true;
            foreach (string directory in Directory.GetDirectories(filePath))
            {
                CopyFile(directory, destFilePath);
            }
            FileInfo sourceInfo;
            foreach (string srcPath in Directory.GetFiles(filePath))
            {
                sourceInfo = new FileInfo(srcPath);
                // This match ignores case, like the NK.bin and Flash.bin checks in TransFile.
                if (string.Compare(sourceInfo.Name, "FLASH.bin", true) == 0 || string.Compare(sourceInfo.Name, "NK.bin", true) == 0)
                {
                    if (usb_radioButton.Checked)
                    {
                        bChangeFlash = true;
                        this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transmitting Image files..." });
                    }
                    else
                    {
                        bChangeFlash = true;
                        this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transmitting Image files..." });
                    }
                }
                fileArray.Add(srcPath);
            }

            // Subdirectories are walked first, and their files go flat into the same destination.
            // Only the first call starts the chain, once its subfolders have added their files.
            // onceBool keeps the chain from starting twice in one run. ChangeTransferName resets
            // it on every final or per-stage message.
            if (bFirstCall)
            {
                iImageFileCount = fileArray.Count;
                TransferFile(destFilePath);
            }
        }
        /// <summary>
        /// Swaps the copies in only after every file has arrived. A run that stops midway therefore
        /// leaves the existing files in place, with only _NEW copies beside them. For example,
        /// NK.bin becomes NK.bin_OLD, NK.bin_NEW becomes NK.bin, and NK.bin_OLD is deleted. On SD
        /// the existence checks cover a first run with no old file.
        /// </summary>
        private void RenameImage(string destFilePath)
        {
            if (usb_radioButton.Checked)
            { 
                for (int tmpCount = 0; tmpCount < fileArray.Count; tmpCount++)
                {
                    string tmpBinaryName = Path.GetFileName(fileArray[tmpCount]);
                    rapi.RapiMoveFile(@"\System\" + tmpBinaryName, @"\System\" + tmpBinaryName + "_OLD");
                    rapi.RapiMoveFile(@"\System\" + tmpBinaryName + "_NEW", @"\System\" + tmpBinaryName);
                    rapi.RapiDeleteFile(@"\System\" + tmpBinaryName + "_OLD");
                }
            }
            else // Through SD Card
            {
                for (int tmpCount = 0; tmpCount < fileArray.Count; tmpCount++)
                {
                    string tmpBinaryName = Path.GetFileName(fileArray[tmpCount]);
                    if (File.Exists(destFilePath + "\\" + tmpBinaryName))
                    {
                        File.Move(destFilePath + "\\" + tmpBinaryName, destFilePath + "\\" + tmpBinaryName + "_OLD");
                    }
                    File.Move(destFilePath + "\\" + tmpBinaryName + "_NEW", destFilePath + "\\" + tmpBinaryName);
                    if (File.Exists(destFilePath + "\\" + tmpBinaryName + "_OLD"))
                    {
                        File.Delete(destFilePath + "\\" + tmpBinaryName + "_OLD");
                    }
                }
            }
        }
        /// <summary>
        /// CopyFile calls this once and AsyncCopyFile calls it after each finished file. With three
        /// files, the first three calls start copies at TransferNum 0, 1 and 2. The fourth call
        /// renames everything, posts the stage message and releases TransFile.
        /// </summary>
        private void TransferFile(string destFilePath)
        {
            if (TransferNum < fileArray.Count)
            {
                string tmpBinaryName = Path.GetFileName(fileArray[TransferNum]);
                FileCopy(fileArray[TransferNum], destFilePath + @"\" + tmpBinaryName + "_NEW");
                TransferNum++;
            }
            else
            {
                RenameImage(destFilePath);
                if (!bChangeFlash)
                {
                    this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transfer Bootloader Complete" });
                }
                else
                {
                    this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transfer OS Image Complete" });
                }
                m_stepEvent.Set();
            }
        }
        /// <summary>
        /// Runs on the UI thread through Invoke and shows any text it is given. Final messages
        /// clear the queue and unlock the controls. Stage messages reset only fileRead and
        /// onceBool, so the next stage's progress starts at zero and CopyFile can start a new
        /// chain.
        /// </summary>
        public void ChangeTransferName(string fileName)
        {
            if (fileName == "Transfer Fail" || fileName == "Unavailable Image")
            {
                fileRead = 0;
                onceBool = false;
                fileArray.Clear();
                TransferNum = 0;
                ItemDisable(true);
            }
            if (fileName == "Transfer Complete" || fileName == "Transfer Cancel")
            {
                fileRead = 0;
                onceBool = false;
                fileArray.Clear();
                TransferNum = 0;
                ItemDisable(true);
            }
            if (fileName == "Transfer OS Image Complete" || 
                fileName == "Transfer hidden partition Complete" || 
                fileName == "Transfer Bootloader Complete")
            {
                fileRead = 0;
                onceBool = false;
            }
            update_label.Text = fileName;
        }

        /// <summary>
        /// Starts copying one file. After the first read is issued it returns, and AsyncCopyFile
        /// carries the copy on. On USB a failed create deletes the target and tries once more. A
        /// second failure marks the device unconnected, restarts polling and sets m_stepEvent and
        /// m_step3Event so TransFile is not left waiting.
        /// </summary>
        private void FileCopy(string fileFullPath, string destFullPath)
        {
            // One read stream field is shared by every file, so the previous file's stream is
            // closed before reuse.
            if (fileReadStream != null)
            {
                fileReadStream.Close();
            }
            fileReadStream = new FileStream(fileFullPath, FileMode.Open, FileAccess.Read);
            if (usb_radioButton.Checked)
            {
                fileHandle = rapi.RapiCreateFile(destFullPath, 3, 1);
                if (fileHandle == (IntPtr)(-1))
                {
                    rapi.RapiCloseHandle(fileHandle);
                    rapi.RapiDeleteFile(destFullPath);
                    fileHandle = rapi.RapiCreateFile(destFullPath, 3, 1);
                    if (fileHandle == (IntPtr)(-1))
                    {
                        fileReadStream.Close();
                        rapi.RapiCloseHandle(fileHandle);
                        iConnectState = UNKNOW_TARGET;
                        m_stepEvent.Set();
                        m_step3Event.Set();
                        bStartCheck = true;
                        return;
                    }
                }
            }
            else
            {
                if (fileWriteStream != null)
                {
                    fileWriteStream.Close();
                }
                // FileMode.Create overwrites any earlier _NEW file of the same name.
                fileWriteStream = new FileStream(destFullPath, FileMode.Create, FileAccess.Write);   //開檔複製至sd card
            }
            fileSize = (int)fileReadStream.Length;
            // The first read is the smaller of the file size and BUFFER_SIZE. A 1000000-byte file
            // starts with 409600 bytes. A zero-length file issues a zero-byte read, which
            // AsyncCopyFile handles as a cancel.
            if (fileSize > BUFFER_SIZE)
            {
                buffer = new byte[BUFFER_SIZE];
                fileReadStream.BeginRead(buffer, 0, BUFFER_SIZE, new AsyncCallback(AsyncCopyFile), null);
            }
            else
            {
                buffer = new byte[fileSize];
                fileReadStream.BeginRead(buffer, 0, (int)fileSize, new AsyncCallback(AsyncCopyFile), null);
            }
        }

        /// <summary>
        /// Runs on a thread-pool callback once per chunk, so every UI update goes through Invoke.
        /// Each call writes the chunk. It then either ends the file and moves the chain on, or
        /// issues the next read. For example, 1000000 bytes are read as 409600, 409600 and 180800,
        /// and the last chunk gets its own smaller buffer.
        /// </summary>
        private void AsyncCopyFile(IAsyncResult ar)
        {
            // A zero-length source ends up here. The run is reported as "Transfer Cancel", the
            // streams are closed, and TransFile ends the run and deletes the extract folder.
            if (fileSize == 0)
            {
                this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transfer Cancel" });
                readPosition = 0;
                if (usb_radioButton.Checked)
                {
                    rapi.RapiDisconnect();
                }
                if (fileReadStream != null)
                {
                    fileReadStream.Close();
                }
                if (fileWriteStream != null)
                {
                    fileWriteStream.Close();
                }                
                // TransFile skips the stages left, reports nothing more and neither flags nor
                // cold-boots the device.
                bCancel = true;
                bChangeFlash = false;
                bStartCheck = true;
                m_stepEvent.Set();
                m_step3Event.Set();
                return;
            }
            int numBytesRead = 0;
            lock (fileReadStream)
            {
                numBytesRead = fileReadStream.EndRead(ar);
            }
            if (usb_radioButton.Checked)
            {
                // buffer.Length equals the size that was requested for this read, because the
                // buffer is resized for the last partial chunk.
                iResult=rapi.RapiWriteFile(fileHandle, buffer, buffer.Length, ref bytesWritten);
                 
            }
            else
            {
                fileWriteStream.Write(buffer, 0, buffer.Length);
            }
            fileRead += numBytesRead;
            readPosition += numBytesRead;
            try
            {
                // The progress percentage is fileRead × 100 / fileTotalSize. A failed Invoke, for
                // example after the form closes, is swallowed so the copy continues.
                this.Invoke(new InvokeProgress(SynchProgressBar), new object[] { (int)(fileRead * 100 / fileTotalSize) });
            }
            catch
            { }

            /*
             * 修改讀寫sd卡速度問題，排除讀取時間(暫時以 400K = BUFFER_SIZE) 單位為Byte
             */
            if (readPosition >= fileSize)
            {

                // End of the current file. The image stage continues with the next file on this
                // same callback thread. The splash stage reports completion and releases
                // TransFile.
                fileReadStream.Close();
                readPosition = 0;

                if (usb_radioButton.Checked)
                {
                    rapi.RapiCloseHandle(fileHandle);
                    if (m_UpdateType == OSIMAGE)
                    {
                        TransferFile(destPath);
                    }
                    else if (m_UpdateType == SPLASHBMP)
                    {
                        this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transfer splash Complete" });
                        m_step3Event.Set();
                    }
                }
                else
                {
                    fileWriteStream.Close();
                    if (m_UpdateType == OSIMAGE)
                    {
                        // On SD the next file goes to the folder this file was written to, taken
                        // from the closed write stream's name.
                        FileInfo fileInfo = new FileInfo(fileWriteStream.Name);
                        TransferFile(fileInfo.DirectoryName);
                    }
                    else if (m_UpdateType == SPLASHBMP)
                    {
                        this.Invoke(new InvokeFileName(ChangeTransferName), new object[] { "Transfer splash Complete" });
                        m_step3Event.Set();
                    }
                }
            }
            else
            {
                long bytesRemaining;
                lock (fileReadStream)
                {
                        bytesRemaining = fileSize - readPosition;
                        if (bytesRemaining < BUFFER_SIZE)
                        {
                            buffer = new byte[bytesRemaining];
                        }
                        fileReadStream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(AsyncCopyFile), null);
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread. Workers call it through Invoke with a value from 0 to 100,
        /// matching the ProgressBar's default range.
        /// </summary>
        public void SynchProgressBar(int value)
        {
            update_progressBar.Value = value;
        }

        /// <summary>
        /// Signatures of ChangeTransferName, SynchProgressBar and UpdateFinish, so workers can call
        /// them through Control.Invoke.
        /// </summary>
        public delegate void InvokeFileName(string value);
        public delegate void InvokeProgress(int value);
        public delegate void InvokeUpdateFinish();
        #endregion
        #endregion

        /// <summary>
        /// Aborts the worker and polling threads before closing the events they wait on or set.
        /// </summary>
        private void OSUpdateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (transThread != null)
                transThread.Abort();
            if (activeThread != null)
                activeThread.Abort();
            m_stepEvent.Close();
            m_step3Event.Close();
        }
        #endregion

    }
}
