/*
 * Provides the single window that lists disk drives, checks whether the selected USB drive is
 * suitable, and writes a FATX header to it. A full format zeroes the whole device on a
 * BackgroundWorker before writing the header, while a quick format writes only the header,
 * directly on the UI thread. Drive data flows from DiskDrives.GetDiskDrives into dDriveArray,
 * which the combo box indexes by position, so the array and the combo items must stay in the same
 * order. Config supplies the compatibility list, an optional buffer size and an optional custom
 * header. A one-second timer rebuilds the drive list when the set of drives changes, several
 * opacity timers dim and restore the form around formats, and a width timer slides the advanced
 * panel into view.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using USBFATXFormatter.Config;
using USBFATXFormatter.DiskDrives;

namespace USBFATXFormatter
{
    /// <summary>
    /// Holds all UI state. Methods that can run on a worker thread reach every control through
    /// Invoke, while click handlers touch controls directly.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Owns the five timers created with it, so disposing it stops them.
        /// </summary>
        private IContainer components = null;
        private GroupBox groupBoxMain;
        private Label labelDevice;
        private ComboBox comboBoxNames;
        private Label labelCompatability;
        private Label labelDeviceID;
        private Label labelTotalSectors;
        private Label labelStatus;
        private Button buttonFormat;
        private ProgressBar progressBarMain;
        private Label labelAbout;
        private Label labelAmount;
        private Label labelCustom;
        private GroupBox groupBoxAdvanced;
        private Label labelClusterSize;
        private ComboBox comboBoxClusterSize;
        private System.Windows.Forms.Timer timerSlide;
        private CheckBox checkBoxAdvanced;
        private System.Windows.Forms.Timer FadeIn;
        private System.Windows.Forms.Timer FadeOutToHalf;
        private System.Windows.Forms.Timer FadeOutExit;
        private System.Windows.Forms.Timer FadeInFromHalf;
        private System.Windows.Forms.Timer timerRefresh;
        private BackgroundWorker backgroundWorkerRefresh;
        private Button buttonAboutHelp;
        private BackgroundWorker backgroundWorkerIO;
        private Button buttonQuickFormat;
        private GroupBox groupBoxDevice;
        private TextBox textBoxDeviceNotes;
        private CheckBox checkBoxUseCustomHeader;
        private Label labelBufferSize;
        /// <summary>
        /// Compatibility entries loaded from Config. It stays null when no config file exists, so
        /// every use is guarded by ConfigExists.
        /// </summary>
        private UsbItem[] usbItemArray;
        /// <summary>
        /// Captured once at load by InitializeConfigBuffer. DisableAll, EnableAll and the format
        /// worker query Config again instead of reading this cached value.
        /// </summary>
        private bool ConfigExists;
        /// <summary>
        /// Drives in the same order as the comboBoxNames items, so SelectedIndex is used directly
        /// as an index into this array. ListAllDrives replaces it wholesale, possibly from the
        /// refresh worker thread.
        /// </summary>
        private DiskDrive[] dDriveArray;

        /// <summary>
        /// Disposes the designer container, which owns the timers, before the base form releases
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout with the form fully transparent (Opacity 0) and 652 wide.
        /// MainForm_Load narrows it to 384, so the advanced group at x 386 stays hidden until the
        /// slide timer widens the window. timerRefresh is enabled here, so polling needs no call
        /// from Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.groupBoxMain = new System.Windows.Forms.GroupBox();
            this.buttonQuickFormat = new System.Windows.Forms.Button();
            this.buttonAboutHelp = new System.Windows.Forms.Button();
            this.labelAmount = new System.Windows.Forms.Label();
            this.progressBarMain = new System.Windows.Forms.ProgressBar();
            this.labelStatus = new System.Windows.Forms.Label();
            this.buttonFormat = new System.Windows.Forms.Button();
            this.labelTotalSectors = new System.Windows.Forms.Label();
            this.labelDeviceID = new System.Windows.Forms.Label();
            this.labelCompatability = new System.Windows.Forms.Label();
            this.labelDevice = new System.Windows.Forms.Label();
            this.comboBoxNames = new System.Windows.Forms.ComboBox();
            this.labelAbout = new System.Windows.Forms.Label();
            this.labelCustom = new System.Windows.Forms.Label();
            this.groupBoxAdvanced = new System.Windows.Forms.GroupBox();
            this.labelClusterSize = new System.Windows.Forms.Label();
            this.comboBoxClusterSize = new System.Windows.Forms.ComboBox();
            this.timerSlide = new System.Windows.Forms.Timer(this.components);
            this.checkBoxAdvanced = new System.Windows.Forms.CheckBox();
            this.FadeIn = new System.Windows.Forms.Timer(this.components);
            this.FadeOutToHalf = new System.Windows.Forms.Timer(this.components);
            this.FadeOutExit = new System.Windows.Forms.Timer(this.components);
            this.FadeInFromHalf = new System.Windows.Forms.Timer(this.components);
            this.timerRefresh = new System.Windows.Forms.Timer(this.components);
            this.backgroundWorkerRefresh = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerIO = new System.ComponentModel.BackgroundWorker();
            this.groupBoxDevice = new System.Windows.Forms.GroupBox();
            this.textBoxDeviceNotes = new System.Windows.Forms.TextBox();
            this.checkBoxUseCustomHeader = new System.Windows.Forms.CheckBox();
            this.labelBufferSize = new System.Windows.Forms.Label();
            this.groupBoxMain.SuspendLayout();
            this.groupBoxAdvanced.SuspendLayout();
            this.groupBoxDevice.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxMain
            // 
            this.groupBoxMain.Controls.Add(this.buttonQuickFormat);
            this.groupBoxMain.Controls.Add(this.buttonAboutHelp);
            this.groupBoxMain.Controls.Add(this.labelAmount);
            this.groupBoxMain.Controls.Add(this.progressBarMain);
            this.groupBoxMain.Controls.Add(this.labelStatus);
            this.groupBoxMain.Controls.Add(this.buttonFormat);
            this.groupBoxMain.Controls.Add(this.labelTotalSectors);
            this.groupBoxMain.Controls.Add(this.labelDeviceID);
            this.groupBoxMain.Controls.Add(this.labelCompatability);
            this.groupBoxMain.Controls.Add(this.labelDevice);
            this.groupBoxMain.Controls.Add(this.comboBoxNames);
            this.groupBoxMain.Location = new System.Drawing.Point(13, 17);
            this.groupBoxMain.Margin = new System.Windows.Forms.Padding(4);
            this.groupBoxMain.Name = "groupBoxMain";
            this.groupBoxMain.Padding = new System.Windows.Forms.Padding(4);
            this.groupBoxMain.Size = new System.Drawing.Size(352, 268);
            this.groupBoxMain.TabIndex = 0;
            this.groupBoxMain.TabStop = false;
            this.groupBoxMain.Text = "Xbox USB Formatter (Xbox 1 Only)";
            // 
            // buttonQuickFormat
            // 
            this.buttonQuickFormat.Enabled = false;
            this.buttonQuickFormat.Location = new System.Drawing.Point(165, 130);
            this.buttonQuickFormat.Name = "buttonQuickFormat";
            this.buttonQuickFormat.Size = new System.Drawing.Size(152, 30);
            this.buttonQuickFormat.TabIndex = 12;
            this.buttonQuickFormat.Text = "Quick Format USB";
            this.buttonQuickFormat.UseVisualStyleBackColor = true;
            this.buttonQuickFormat.Click += new System.EventHandler(this.buttonQuickFormat_Click);
            // 
            // buttonAboutHelp
            // 
            this.buttonAboutHelp.Location = new System.Drawing.Point(165, 192);
            this.buttonAboutHelp.Name = "buttonAboutHelp";
            this.buttonAboutHelp.Size = new System.Drawing.Size(145, 30);
            this.buttonAboutHelp.TabIndex = 11;
            this.buttonAboutHelp.Text = "About and Help";
            this.buttonAboutHelp.UseVisualStyleBackColor = true;
            this.buttonAboutHelp.Click += new System.EventHandler(this.buttonAboutHelp_Click);
            // 
            // labelAmount
            // 
            this.labelAmount.AutoSize = true;
            this.labelAmount.Location = new System.Drawing.Point(7, 225);
            this.labelAmount.Name = "labelAmount";
            this.labelAmount.Size = new System.Drawing.Size(127, 18);
            this.labelAmount.TabIndex = 9;
            this.labelAmount.Text = "Progress: Unknown";
            // 
            // progressBarMain
            // 
            this.progressBarMain.Location = new System.Drawing.Point(10, 166);
            this.progressBarMain.Name = "progressBarMain";
            this.progressBarMain.Size = new System.Drawing.Size(300, 20);
            this.progressBarMain.TabIndex = 7;
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(7, 243);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(156, 18);
            this.labelStatus.TabIndex = 6;
            this.labelStatus.Text = "Status: Waiting for User!";
            // 
            // buttonFormat
            // 
            this.buttonFormat.Enabled = false;
            this.buttonFormat.Location = new System.Drawing.Point(7, 130);
            this.buttonFormat.Name = "buttonFormat";
            this.buttonFormat.Size = new System.Drawing.Size(152, 30);
            this.buttonFormat.TabIndex = 5;
            this.buttonFormat.Text = "Format USB";
            this.buttonFormat.UseVisualStyleBackColor = true;
            this.buttonFormat.Click += new System.EventHandler(this.buttonFormat_Click);
            // 
            // labelTotalSectors
            // 
            this.labelTotalSectors.AutoSize = true;
            this.labelTotalSectors.Location = new System.Drawing.Point(7, 109);
            this.labelTotalSectors.Name = "labelTotalSectors";
            this.labelTotalSectors.Size = new System.Drawing.Size(152, 18);
            this.labelTotalSectors.TabIndex = 4;
            this.labelTotalSectors.Text = "Total Sectors: Unknown";
            // 
            // labelDeviceID
            // 
            this.labelDeviceID.AutoSize = true;
            this.labelDeviceID.Location = new System.Drawing.Point(7, 91);
            this.labelDeviceID.Name = "labelDeviceID";
            this.labelDeviceID.Size = new System.Drawing.Size(132, 18);
            this.labelDeviceID.TabIndex = 3;
            this.labelDeviceID.Text = "Device ID: Unknown";
            // 
            // labelCompatability
            // 
            this.labelCompatability.AutoSize = true;
            this.labelCompatability.Location = new System.Drawing.Point(7, 73);
            this.labelCompatability.Name = "labelCompatability";
            this.labelCompatability.Size = new System.Drawing.Size(161, 18);
            this.labelCompatability.TabIndex = 2;
            this.labelCompatability.Text = "Compatability: Unknown";
            // 
            // labelDevice
            // 
            this.labelDevice.AutoSize = true;
            this.labelDevice.Location = new System.Drawing.Point(7, 23);
            this.labelDevice.Name = "labelDevice";
            this.labelDevice.Size = new System.Drawing.Size(77, 18);
            this.labelDevice.TabIndex = 1;
            this.labelDevice.Text = "USB Device";
            // 
            // comboBoxNames
            // 
            this.comboBoxNames.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxNames.FormattingEnabled = true;
            this.comboBoxNames.Location = new System.Drawing.Point(7, 44);
            this.comboBoxNames.Name = "comboBoxNames";
            this.comboBoxNames.Size = new System.Drawing.Size(303, 26);
            this.comboBoxNames.TabIndex = 0;
            this.comboBoxNames.SelectedIndexChanged += new System.EventHandler(this.comboBoxNames_SelectedIndexChanged);
            // 
            // labelAbout
            // 
            this.labelAbout.AutoSize = true;
            this.labelAbout.Location = new System.Drawing.Point(10, 289);
            this.labelAbout.Name = "labelAbout";
            this.labelAbout.Size = new System.Drawing.Size(296, 18);
            this.labelAbout.TabIndex = 9;
            this.labelAbout.Text = "Created by TalsaVik (www.formatter-home.example)";
            // 
            // labelCustom
            // 
            this.labelCustom.AutoSize = true;
            this.labelCustom.Location = new System.Drawing.Point(10, 307);
            this.labelCustom.Name = "labelCustom";
            this.labelCustom.Size = new System.Drawing.Size(188, 18);
            this.labelCustom.TabIndex = 10;
            this.labelCustom.Text = "Custom Header Detected: No";
            // 
            // groupBoxAdvanced
            // 
            this.groupBoxAdvanced.Controls.Add(this.labelClusterSize);
            this.groupBoxAdvanced.Controls.Add(this.comboBoxClusterSize);
            this.groupBoxAdvanced.Location = new System.Drawing.Point(386, 17);
            this.groupBoxAdvanced.Name = "groupBoxAdvanced";
            this.groupBoxAdvanced.Size = new System.Drawing.Size(254, 53);
            this.groupBoxAdvanced.TabIndex = 11;
            this.groupBoxAdvanced.TabStop = false;
            this.groupBoxAdvanced.Text = "Advanced Options";
            // 
            // labelClusterSize
            // 
            this.labelClusterSize.AutoSize = true;
            this.labelClusterSize.Location = new System.Drawing.Point(6, 22);
            this.labelClusterSize.Name = "labelClusterSize";
            this.labelClusterSize.Size = new System.Drawing.Size(87, 18);
            this.labelClusterSize.TabIndex = 11;
            this.labelClusterSize.Text = "Cluster Size: ";
            // 
            // comboBoxClusterSize
            // 
            this.comboBoxClusterSize.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxClusterSize.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,
                ((byte)(0)));
            this.comboBoxClusterSize.FormattingEnabled = true;
            this.comboBoxClusterSize.Items.AddRange(new object[]
            {
                "16KB (0x40)",
                "32KB (0x80)"
            });
            this.comboBoxClusterSize.Location = new System.Drawing.Point(99, 21);
            this.comboBoxClusterSize.Name = "comboBoxClusterSize";
            this.comboBoxClusterSize.Size = new System.Drawing.Size(149, 23);
            this.comboBoxClusterSize.TabIndex = 0;
            // 
            // timerSlide
            // 
            this.timerSlide.Interval = 10;
            this.timerSlide.Tick += new System.EventHandler(this.timerSlide_Tick);
            // 
            // checkBoxAdvanced
            // 
            this.checkBoxAdvanced.AutoSize = true;
            this.checkBoxAdvanced.Location = new System.Drawing.Point(12, 328);
            this.checkBoxAdvanced.Name = "checkBoxAdvanced";
            this.checkBoxAdvanced.Size = new System.Drawing.Size(252, 22);
            this.checkBoxAdvanced.TabIndex = 12;
            this.checkBoxAdvanced.Text = "Advanced and Extra Options Enabled";
            this.checkBoxAdvanced.UseVisualStyleBackColor = true;
            this.checkBoxAdvanced.CheckedChanged += new System.EventHandler(this.checkBoxAdvanced_CheckedChanged);
            // 
            // FadeIn
            // 
            this.FadeIn.Interval = 5;
            this.FadeIn.Tick += new System.EventHandler(this.FadeIn_Tick);
            // 
            // FadeOutToHalf
            // 
            this.FadeOutToHalf.Interval = 5;
            this.FadeOutToHalf.Tick += new System.EventHandler(this.FadeOutToHalf_Tick);
            // 
            // FadeOutExit
            // 
            this.FadeOutExit.Interval = 5;
            this.FadeOutExit.Tick += new System.EventHandler(this.FadeOut_Tick);
            // 
            // FadeInFromHalf
            // 
            this.FadeInFromHalf.Interval = 5;
            this.FadeInFromHalf.Tick += new System.EventHandler(this.FadeInFromHalf_Tick);
            // 
            // timerRefresh
            // 
            this.timerRefresh.Enabled = true;
            this.timerRefresh.Interval = 1000;
            this.timerRefresh.Tick += new System.EventHandler(this.timerRefresh_Tick);
            // 
            // backgroundWorkerRefresh
            // 
            this.backgroundWorkerRefresh.WorkerReportsProgress = true;
            this.backgroundWorkerRefresh.WorkerSupportsCancellation = true;
            this.backgroundWorkerRefresh.DoWork +=
                new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerRefresh_DoWork);
            // 
            // backgroundWorkerIO
            // 
            this.backgroundWorkerIO.WorkerReportsProgress = true;
            this.backgroundWorkerIO.WorkerSupportsCancellation = true;
            this.backgroundWorkerIO.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerIO_DoWork);
            this.backgroundWorkerIO.ProgressChanged +=
                new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerIO_ProgressChanged);
            this.backgroundWorkerIO.RunWorkerCompleted +=
                new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerIO_RunWorkerCompleted);
            // 
            // groupBoxDevice
            // 
            this.groupBoxDevice.Controls.Add(this.textBoxDeviceNotes);
            this.groupBoxDevice.Location = new System.Drawing.Point(386, 76);
            this.groupBoxDevice.Name = "groupBoxDevice";
            this.groupBoxDevice.Size = new System.Drawing.Size(254, 101);
            this.groupBoxDevice.TabIndex = 13;
            this.groupBoxDevice.TabStop = false;
            this.groupBoxDevice.Text = "Device Compatibility Information";
            // 
            // textBoxDeviceNotes
            // 
            this.textBoxDeviceNotes.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxDeviceNotes.Location = new System.Drawing.Point(6, 24);
            this.textBoxDeviceNotes.Multiline = true;
            this.textBoxDeviceNotes.Name = "textBoxDeviceNotes";
            this.textBoxDeviceNotes.ReadOnly = true;
            this.textBoxDeviceNotes.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxDeviceNotes.Size = new System.Drawing.Size(242, 71);
            this.textBoxDeviceNotes.TabIndex = 0;
            // 
            // checkBoxUseCustomHeader
            // 
            this.checkBoxUseCustomHeader.AutoSize = true;
            this.checkBoxUseCustomHeader.Enabled = false;
            this.checkBoxUseCustomHeader.Location = new System.Drawing.Point(386, 183);
            this.checkBoxUseCustomHeader.Name = "checkBoxUseCustomHeader";
            this.checkBoxUseCustomHeader.Size = new System.Drawing.Size(148, 22);
            this.checkBoxUseCustomHeader.TabIndex = 14;
            this.checkBoxUseCustomHeader.Text = "Use Custom Header";
            this.checkBoxUseCustomHeader.UseVisualStyleBackColor = true;
            // 
            // labelBufferSize
            // 
            this.labelBufferSize.AutoSize = true;
            this.labelBufferSize.Location = new System.Drawing.Point(383, 209);
            this.labelBufferSize.Name = "labelBufferSize";
            this.labelBufferSize.Size = new System.Drawing.Size(233, 18);
            this.labelBufferSize.TabIndex = 15;
            this.labelBufferSize.Text = "Buffer Size: Default (16777216 Bytes)";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(652, 357);
            this.Controls.Add(this.labelBufferSize);
            this.Controls.Add(this.checkBoxUseCustomHeader);
            this.Controls.Add(this.groupBoxDevice);
            this.Controls.Add(this.checkBoxAdvanced);
            this.Controls.Add(this.groupBoxAdvanced);
            this.Controls.Add(this.labelCustom);
            this.Controls.Add(this.labelAbout);
            this.Controls.Add(this.groupBoxMain);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,
                ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Opacity = 0D;
            this.Text = "USB FATX Formatter for Xbox 1";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.groupBoxMain.ResumeLayout(false);
            this.groupBoxMain.PerformLayout();
            this.groupBoxAdvanced.ResumeLayout(false);
            this.groupBoxAdvanced.PerformLayout();
            this.groupBoxDevice.ResumeLayout(false);
            this.groupBoxDevice.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Bytes written per loop in a full format, and the size of the zeroed buffer. It is
        /// 16777216 unless the config provides a custom value. The main loop writes only whole
        /// multiples, and the remainder is written separately.
        /// </summary>
        private int BufferSize = 16777216;

        /// <summary>
        /// Number of progress reports handled during the current format. It is multiplied by
        /// BufferSize to show the bytes written so far, and reset in RunWorkerCompleted.
        /// </summary>
        private long progressCount = 0;
        /// <summary>
        /// Total drive size in bytes for the running full format. The worker sets it, and it is
        /// shown as the first figure of the progress label.
        /// </summary>
        private long totalProgress = 0;
        /// <summary>
        /// Set when FadeInFromHalf fires while FadeOutToHalf is still dimming. FadeOutToHalf then
        /// restarts the fade-in once it finishes, so the two timers never change Opacity at the
        /// same time.
        /// </summary>
        private bool FadeCrash = false;
        /// <summary>
        /// The worker clears this when a write throws. It is reset to true before each full format
        /// so a previous failure does not carry over.
        /// </summary>
        private bool FormatSuccess = true;

        public MainForm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Starts with the GB divisor and steps it down by 1024 until the value strictly exceeds
        /// it, then formats the quotient with up to two decimals. Example: 3,000,000,000 exceeds
        /// 1,073,741,824, giving 2.79 GB. Exactly 1024 does not exceed the KB divisor of 1024, so
        /// it reaches the Bytes step and prints 1024 Bytes. Values of 1 or less exceed no divisor
        /// and return 0 Bytes.
        /// </summary>
        public string FormatBytes(long bytes)
        {
            string[] Suffix = {"GB", "MB", "KB", "Bytes"};
            // Suffix.Length - 1 is 3, so the first divisor is 1024^3, paired with GB.
            long bytesDivided = (long) Math.Pow(1024, Suffix.Length - 1);
            foreach (string s in Suffix)
            {
                if (bytes > bytesDivided)
                    return (String.Format("{0:##.##} {1}", decimal.Divide(bytes, bytesDivided), s));
                bytesDivided /= 1024;
            }

            return "0 Bytes";
        }

        /// <summary>
        /// Disables every interactive control while a format runs. Each control is set through
        /// Invoke when called off the UI thread, so either thread may call this. The custom header
        /// checkbox is forced off when no config exists. With a config but no custom header, it
        /// keeps its current state.
        /// </summary>
        public void DisableAll()
        {
            if (comboBoxNames.InvokeRequired)
            {
                comboBoxNames.Invoke((MethodInvoker) delegate { comboBoxNames.Enabled = false; });
            }
            else
            {
                comboBoxNames.Enabled = false;
            }
            if (buttonFormat.InvokeRequired)
            {
                buttonFormat.Invoke((MethodInvoker) delegate { buttonFormat.Enabled = false; });
            }
            else
            {
                buttonFormat.Enabled = false;
            }
            if (buttonQuickFormat.InvokeRequired)
            {
                buttonQuickFormat.Invoke((MethodInvoker) delegate { buttonQuickFormat.Enabled = false; });
            }
            else
            {
                buttonQuickFormat.Enabled = false;
            }
            if (buttonAboutHelp.InvokeRequired)
            {
                buttonAboutHelp.Invoke((MethodInvoker) delegate { buttonAboutHelp.Enabled = false; });
            }
            else
            {
                buttonAboutHelp.Enabled = false;
            }
            if (comboBoxClusterSize.InvokeRequired)
            {
                comboBoxClusterSize.Invoke((MethodInvoker) delegate { comboBoxClusterSize.Enabled = false; });
            }
            else
            {
                comboBoxClusterSize.Enabled = false;
            }
            // Config is queried again here rather than using the cached ConfigExists, so the file
            // state at call time decides.
            if (Config.Config.ConfigExists())
            {
                // Read before the Invoke, so the file check runs on the calling thread and the
                // delegate only captures the result.
                bool CustomHeaderExists = Config.Config.CustomHeaderExists();
                if (checkBoxUseCustomHeader.InvokeRequired)
                {
                    checkBoxUseCustomHeader.Invoke((MethodInvoker) delegate
                    {
                        if (CustomHeaderExists)
                        {
                            checkBoxUseCustomHeader.Enabled = false;
                        }
                    });
                }
                else
                {
                    if (CustomHeaderExists)
                    {
                        checkBoxUseCustomHeader.Enabled = false;
                    }
                }
            }
            else
            {
                if (checkBoxUseCustomHeader.InvokeRequired)
                {
                    checkBoxUseCustomHeader.Invoke((MethodInvoker) delegate { checkBoxUseCustomHeader.Enabled = false; });
                }
                else
                {
                    checkBoxUseCustomHeader.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Mirror of DisableAll that re-enables the drive list, both format buttons, the help
        /// button and the cluster size list. The custom header checkbox is enabled only when the
        /// config holds a custom header, and is kept disabled when there is no config. The selected
        /// drive's type is not checked here, so callers decide when this is appropriate.
        /// </summary>
        public void EnableAll()
        {
            if (comboBoxNames.InvokeRequired)
            {
                comboBoxNames.Invoke((MethodInvoker) delegate { comboBoxNames.Enabled = true; });
            }
            else
            {
                comboBoxNames.Enabled = true;
            }
            if (buttonFormat.InvokeRequired)
            {
                buttonFormat.Invoke((MethodInvoker) delegate { buttonFormat.Enabled = true; });
            }
            else
            {
                buttonFormat.Enabled = true;
            }
            if (buttonQuickFormat.InvokeRequired)
            {
                buttonQuickFormat.Invoke((MethodInvoker) delegate { buttonQuickFormat.Enabled = true; });
            }
            else
            {
                buttonQuickFormat.Enabled = true;
            }
            if (buttonAboutHelp.InvokeRequired)
            {
                buttonAboutHelp.Invoke((MethodInvoker) delegate { buttonAboutHelp.Enabled = true; });
            }
            else
            {
                buttonAboutHelp.Enabled = true;
            }
            if (comboBoxClusterSize.InvokeRequired)
            {
                comboBoxClusterSize.Invoke((MethodInvoker) delegate { comboBoxClusterSize.Enabled = true; });
            }
            else
            {
                comboBoxClusterSize.Enabled = true;
            }
            if (Config.Config.ConfigExists())
            {
                bool CustomHeaderExists = Config.Config.CustomHeaderExists();
                if (checkBoxUseCustomHeader.InvokeRequired)
                {
                    checkBoxUseCustomHeader.Invoke((MethodInvoker) delegate
                    {
                        if (CustomHeaderExists)
                        {
                            checkBoxUseCustomHeader.Enabled = true;
                        }
                    });
                }
                else
                {
                    if (CustomHeaderExists)
                    {
                        checkBoxUseCustomHeader.Enabled = true;
                    }
                }
            }
            else
            {
                if (checkBoxUseCustomHeader.InvokeRequired)
                {
                    checkBoxUseCustomHeader.Invoke((MethodInvoker) delegate { checkBoxUseCustomHeader.Enabled = false; });
                }
                else
                {
                    checkBoxUseCustomHeader.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Initial state before any drive is evaluated. The list is usable, but both format buttons
        /// and the cluster size stay off until comboBoxNames_SelectedIndexChanged finds a USB drive
        /// with sectors. The help button keeps its designed state.
        /// </summary>
        public void SetStartupControlSettings()
        {
            if (comboBoxNames.InvokeRequired)
            {
                comboBoxNames.Invoke((MethodInvoker) delegate { comboBoxNames.Enabled = true; });
            }
            else
            {
                comboBoxNames.Enabled = true;
            }
            if (buttonFormat.InvokeRequired)
            {
                buttonFormat.Invoke((MethodInvoker) delegate { buttonFormat.Enabled = false; });
            }
            else
            {
                buttonFormat.Enabled = false;
            }
            if (buttonQuickFormat.InvokeRequired)
            {
                buttonQuickFormat.Invoke((MethodInvoker) delegate { buttonQuickFormat.Enabled = false; });
            }
            else
            {
                buttonQuickFormat.Enabled = false;
            }
            if (comboBoxClusterSize.InvokeRequired)
            {
                comboBoxClusterSize.Invoke((MethodInvoker) delegate { comboBoxClusterSize.Enabled = false; });
            }
            else
            {
                comboBoxClusterSize.Enabled = false;
            }
        }

        /// <summary>
        /// Used when the selection is not a usable USB drive. Unlike DisableAll, it leaves the
        /// drive list and help button enabled so the user can pick another drive.
        /// </summary>
        public void DisableNonUSB()
        {
            if (buttonFormat.InvokeRequired)
            {
                buttonFormat.Invoke((MethodInvoker) delegate { buttonFormat.Enabled = false; });
            }
            else
            {
                buttonFormat.Enabled = false;
            }
            if (buttonQuickFormat.InvokeRequired)
            {
                buttonQuickFormat.Invoke((MethodInvoker) delegate { buttonQuickFormat.Enabled = false; });
            }
            else
            {
                buttonQuickFormat.Enabled = false;
            }
            if (comboBoxClusterSize.InvokeRequired)
            {
                comboBoxClusterSize.Invoke((MethodInvoker) delegate { comboBoxClusterSize.Enabled = false; });
            }
            else
            {
                comboBoxClusterSize.Enabled = false;
            }
            if (Config.Config.ConfigExists())
            {
                bool CustomHeaderExists = Config.Config.CustomHeaderExists();
                if (checkBoxUseCustomHeader.InvokeRequired)
                {
                    checkBoxUseCustomHeader.Invoke((MethodInvoker) delegate
                    {
                        if (CustomHeaderExists)
                        {
                            checkBoxUseCustomHeader.Enabled = false;
                        }
                    });
                }
                else
                {
                    if (CustomHeaderExists)
                    {
                        checkBoxUseCustomHeader.Enabled = false;
                    }
                }
            }
            else
            {
                if (checkBoxUseCustomHeader.InvokeRequired)
                {
                    checkBoxUseCustomHeader.Invoke((MethodInvoker) delegate { checkBoxUseCustomHeader.Enabled = false; });
                }
                else
                {
                    checkBoxUseCustomHeader.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Counterpart of DisableNonUSB. It enables only the format controls and, when a custom
        /// header is configured, its checkbox.
        /// </summary>
        public void EnableUSB()
        {
            if (buttonFormat.InvokeRequired)
            {
                buttonFormat.Invoke((MethodInvoker) delegate { buttonFormat.Enabled = true; });
            }
            else
            {
                buttonFormat.Enabled = true;
            }
            if (buttonQuickFormat.InvokeRequired)
            {
                buttonQuickFormat.Invoke((MethodInvoker) delegate { buttonQuickFormat.Enabled = true; });
            }
            else
            {
                buttonQuickFormat.Enabled = true;
            }
            if (comboBoxClusterSize.InvokeRequired)
            {
                comboBoxClusterSize.Invoke((MethodInvoker) delegate { comboBoxClusterSize.Enabled = true; });
            }
            else
            {
                comboBoxClusterSize.Enabled = true;
            }
            if (Config.Config.ConfigExists())
            {
                bool CustomHeaderExists = Config.Config.CustomHeaderExists();
                if (checkBoxUseCustomHeader.InvokeRequired)
                {
                    checkBoxUseCustomHeader.Invoke((MethodInvoker) delegate
                    {
                        if (CustomHeaderExists)
                        {
                            checkBoxUseCustomHeader.Enabled = true;
                        }
                    });
                }
                else
                {
                    if (CustomHeaderExists)
                    {
                        checkBoxUseCustomHeader.Enabled = true;
                    }
                }
            }
            else
            {
                if (checkBoxUseCustomHeader.InvokeRequired)
                {
                    checkBoxUseCustomHeader.Invoke((MethodInvoker) delegate { checkBoxUseCustomHeader.Enabled = false; });
                }
                else
                {
                    checkBoxUseCustomHeader.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Fetches the drives into dDriveArray, then rebuilds the combo items in the same order.
        /// Setting SelectedIndex to 0 raises SelectedIndexChanged when the index changes, which
        /// refreshes the labels and enabled state for the first drive. When called from the refresh
        /// worker, the rebuild runs on the UI thread through Invoke.
        /// </summary>
        public void ListAllDrives()
        {
            // Assigned on the calling thread before the Invoke, so the array is already in place
            // when the selection handler reads it.
            dDriveArray = DiskDrives.DiskDrives.GetDiskDrives();

            if (comboBoxNames.InvokeRequired)
            {
                comboBoxNames.Invoke((MethodInvoker) delegate
                {
                    comboBoxNames.Items.Clear();
                    foreach (DiskDrive d in dDriveArray)
                    {
                        comboBoxNames.Items.Add(d.deviceCaption);
                    }
                    comboBoxNames.SelectedIndex = 0;
                });
            }
            else
            {
                comboBoxNames.Items.Clear();
                foreach (DiskDrive d in dDriveArray)
                {
                    comboBoxNames.Items.Add(d.deviceCaption);
                }
                comboBoxNames.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shows the device ID and size of the selected drive, where size is totalSectors times 512
        /// bytes. Example: 1953525168 sectors gives 1000204886016 bytes, shown as 931.51 GB.
        /// </summary>
        public void SetLabelDriveInfo()
        {
            labelDeviceID.Text = "Device ID: " + dDriveArray[comboBoxNames.SelectedIndex].deviceID;
            // The cast to long applies to totalSectors before multiplying, so the product is
            // computed in 64 bits.
            labelTotalSectors.Text = "Size: " + FormatBytes((long) dDriveArray[comboBoxNames.SelectedIndex].totalSectors*512) + " (" +
                                     dDriveArray[comboBoxNames.SelectedIndex].totalSectors +
                                     " Sectors)";
        }

        /// <summary>
        /// Returns true when the selected drive reports the interface type USB. Off the UI thread,
        /// the index lookup and comparison run inside Invoke, and the result comes out through the
        /// captured local isItemUSB.
        /// </summary>
        public bool IsSelectedItemDriveUSB(bool invokeRequired)
        {
            bool isItemUSB = false;
            if (!comboBoxNames.InvokeRequired)
            {
                if (!(dDriveArray[comboBoxNames.SelectedIndex].deviceInterfaceType == "USB"))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                comboBoxNames.Invoke((MethodInvoker) delegate
                {
                    if (!(dDriveArray[comboBoxNames.SelectedIndex].deviceInterfaceType == "USB"))
                    {
                        isItemUSB = false;
                    }
                    else
                    {
                        isItemUSB = true;
                    }
                });
                return isItemUSB;
            }
        }

        /// <summary>
        /// Set to true when a new format starts, so a pending 10-second status-reset thread from
        /// the last format leaves the label alone. Each new reset thread clears it when it starts.
        /// </summary>
        private bool LabelThreadCancel;

        /// <summary>
        /// The if both stores and tests the config check, so ConfigExists is set even when the
        /// result is false. With no config, usbItemArray stays null and BufferSize keeps 16777216.
        /// </summary>
        private void InitializeConfigBuffer()
        {
            if (ConfigExists = Config.Config.ConfigExists())
            {
                usbItemArray = Config.Config.GetCompatibilityList();
                if (Config.Config.CustomBufferSizeExists())
                {
                    BufferSize = Config.Config.GetCustomBufferSize();
                    labelBufferSize.Text = "Buffer Size: " + BufferSize + " Bytes";
                }
                else
                {
                    labelBufferSize.Text = "Buffer Size: Default (16777216 Bytes)";
                }
            }
        }

        /// <summary>
        /// Config must load before ListAllDrives, because selecting the first drive runs the
        /// selection handler, which reads ConfigExists and usbItemArray.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            //Initialize the configurations!
            InitializeConfigBuffer();

            // Starts the fade from the designer's Opacity of 0.
            FadeIn.Enabled = true;
            // Index 1 is the 32KB entry, the default cluster size.
            comboBoxClusterSize.SelectedIndex = 1;
            SetStartupControlSettings();
            // Narrows the window so only the main group shows. timerSlide widens it to 658 when
            // advanced options are checked.
            Size = new Size(384, 385);

            if (ConfigExists)
            {
                if (Config.Config.CustomHeaderExists())
                {
                    labelCustom.Text = "Custom Header Detected: Yes";
                    checkBoxUseCustomHeader.Enabled = true;
                }
                else
                {
                    labelCustom.Text = "Custom Header Detected: No";
                    checkBoxUseCustomHeader.Enabled = false;
                }
            }
            else
            {
                labelCustom.Text = "No Configuration Found (Config.xml)";
                checkBoxUseCustomHeader.Enabled = false;
            }
            ListAllDrives();
        }

        /// <summary>
        /// Sets labels and enabled state for the chosen drive. Non-USB drives disable formatting.
        /// For USB drives, the config compatibility result sets the text, and a drive reporting
        /// zero sectors is then treated as absent, which overrides that text and disables
        /// formatting.
        /// </summary>
        private void comboBoxNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Runs before the length check, so it relies on SelectedIndex pointing at an existing
            // entry.
            SetLabelDriveInfo();

            if (!(dDriveArray.Length.Equals(0)))
            {
                if (!(dDriveArray[comboBoxNames.SelectedIndex].deviceInterfaceType == "USB"))
                {
                    DisableNonUSB();
                    labelCompatability.Text = "Compatability: USB Devices Only";
                    textBoxDeviceNotes.Text = "You must select a valid USB device only.";
                }
                else
                {
                    if (ConfigExists)
                    {
                        //Updates the Compatibility Label accordingly
                        Config.Config.IsCompatible compatible =
                            Config.Config.IsDeviceCompatible(dDriveArray[comboBoxNames.SelectedIndex].deviceCaption,
                                usbItemArray);
                        // Yes and No both show the notes of the matching config entry. If the
                        // lookup returns null, GetValueOrDefault yields a default entry and its
                        // Notes.
                        if (compatible == Config.Config.IsCompatible.Yes)
                        {
                            //Update the labels!
                            labelCompatability.Text = "Compatability: Confirmed Working";
                            textBoxDeviceNotes.Text =
                                Config.Config.GetUsbDeviceByName(dDriveArray[comboBoxNames.SelectedIndex].deviceCaption, usbItemArray)
                                    .GetValueOrDefault()
                                    .Notes;
                        }
                        else if (compatible == Config.Config.IsCompatible.No)
                        {
                            //Update the labels!
                            labelCompatability.Text = "Compatability: Confirmed Not Working";
                            textBoxDeviceNotes.Text =
                                Config.Config.GetUsbDeviceByName(dDriveArray[comboBoxNames.SelectedIndex].deviceCaption, usbItemArray)
                                    .GetValueOrDefault()
                                    .Notes;
                        }
                        else if (compatible == Config.Config.IsCompatible.Unknown)
                        {
                            //Update the labels!
                            labelCompatability.Text = "Compatability: Unknown";
                            textBoxDeviceNotes.Text = "There is no information on this USB drive.";
                        }

                        // Checked after the compatibility text, so a drive with zero sectors
                        // overrides whatever was set above.
                        if (dDriveArray[comboBoxNames.SelectedIndex].totalSectors.Equals(0UL))
                        {
                            labelCompatability.Text = "Compatability: No Device Found";
                            textBoxDeviceNotes.Text = "No device has been found.";
                            DisableNonUSB();
                        }
                        else
                        {
                            EnableAll();
                        }
                    }
                    else
                    {
                        // Without a config there is no list to consult, so any USB drive with
                        // sectors is enabled and marked Unknown.
                        if (dDriveArray[comboBoxNames.SelectedIndex].totalSectors.Equals(0UL))
                        {
                            labelCompatability.Text = "Compatability: No Device Found";
                            textBoxDeviceNotes.Text = "No device has been found.";
                            DisableNonUSB();
                        }
                        else
                        {
                            EnableAll();
                            labelCompatability.Text = "Compatability: Unknown";
                            textBoxDeviceNotes.Text =
                                "There is no information on this USB drive. No configuration has been found.";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the first 512-byte sector of the selected USB drive. It returns true only when the
        /// first 15 bytes contain none of NTFS, MSDOS5 or EXFAT. A drive that still carries one of
        /// those markers, or a non-USB selection, returns false. Both format buttons require true
        /// before writing.
        /// </summary>
        public bool IsSelectedDriveCorrupted()
        {
            int driveIndex = 0;
            // Invoke reads the index on the UI thread. From a click handler it runs synchronously
            // on that same thread.
            comboBoxNames.Invoke((MethodInvoker) delegate { driveIndex = comboBoxNames.SelectedIndex; });

            if (IsSelectedItemDriveUSB(false))
            {
                SafeFileHandle driveHandle = IO.CreateFile(dDriveArray[driveIndex].deviceID, FileAccess.Read,
                    FileShare.Read, 0, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);

                // The 512-byte buffer matches one sector, since reads from a raw device are made
                // in whole sectors.
                BufferedStream safeStream = new BufferedStream(new FileStream(driveHandle, FileAccess.Read), 512);

                safeStream.Seek(0, SeekOrigin.Begin);

                byte[] buffer = new byte[512];
                safeStream.Read(buffer, 0, 512);
                safeStream.Dispose();
                safeStream.Close();
                driveHandle.Dispose();
                driveHandle.Close();
                byte[] curByteArray = new byte[0x0F];
                Array.Copy(buffer, 0, curByteArray, 0, 0x0F);
                // Encoding.Default decodes with the system code page. Only the ASCII markers
                // checked below matter.
                string headerData = Encoding.Default.GetString(curByteArray);

                //device incompatible!
                if (headerData.Contains("NTFS") || headerData.Contains("MSDOS5") || headerData.Contains("EXFAT"))
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Entry point for a full format. After confirmation it blocks other input, dims the form
        /// and hands the work to backgroundWorkerIO, and RunWorkerCompleted undoes these steps. If
        /// the drive still carries a recognised file system, it offers the help window instead.
        /// </summary>
        private void buttonFormat_Click(object sender, EventArgs e)
        {
            if (IsSelectedDriveCorrupted())
            {
                if (
                    MessageBox.Show(this,
                        "All data on this drive will be  completely erased. Are you sure you want to continue with this operation? By clicking yes, you also agree to take full responsibility to any damage or loss that may happen to any hardware or software of yours which might have been caused by this operation.",
                        "USB FATX Formatter", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    // Stops a pending status-reset thread from overwriting the formatting message.
                    LabelThreadCancel = true;
                    labelStatus.Text = "Status: Formatting, please wait!";
                    DisableAll();
                    // Paused so the refresh worker cannot rebuild dDriveArray and the combo box
                    // while the format worker is indexing them.
                    timerRefresh.Enabled = false;
                    FadeOutToHalf.Enabled = true;
                    // Reset before starting, since only the worker clears it.
                    FormatSuccess = true;
                    backgroundWorkerIO.RunWorkerAsync();
                }
            }
            else
            {
                if (
                    MessageBox.Show(this,
                        "This drive has not been corrupted! You must corrupt the drive before continuing. Would you like to launch the tutorial on how to corrupt a drive?",
                        "USB FATX Formatter", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) ==
                    DialogResult.Yes)
                {
                    // Polling is paused while the modal help window is open and resumes when it
                    // closes.
                    timerRefresh.Enabled = false;
                    AboutHelp aboutHelp = new AboutHelp();
                    aboutHelp.ShowDialog();
                    timerRefresh.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress. The bar moves only while the percentage
        /// is below Maximum, but the label updates either way. Before the increment, progressCount
        /// equals the number of buffers already written. Example: the fourth report shows 3 ×
        /// 16777216 bytes, i.e. 48 MB, after the total size.
        /// </summary>
        private void backgroundWorkerIO_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (progressBarMain.Maximum > e.ProgressPercentage)
            {
                progressBarMain.Value = e.ProgressPercentage;

                // Maximum is the ProgressBar default of 100, so the ratio prints as a whole
                // percentage such as 42%.
                string percentage = String.Format("{0:0%}", (double) e.ProgressPercentage/progressBarMain.Maximum);
                labelAmount.Text = "Progress: " + percentage + " - " + FormatBytes(totalProgress) + "/" +
                                   FormatBytes(progressCount*BufferSize);
            }
            else
            {
                string percentage = String.Format("{0:0%}", (double) e.ProgressPercentage/progressBarMain.Maximum);
                labelAmount.Text = "Progress: " + percentage + " - " + FormatBytes(totalProgress) + "/" +
                                   FormatBytes(progressCount*BufferSize);
            }

            progressCount++;
        }

        /// <summary>
        /// Restores the UI after a full format. The quick format handler also calls it directly,
        /// passing an error. Success requires FormatSuccess and no Error. In both branches, a
        /// background thread resets the status text after 10 seconds unless a newer format has set
        /// LabelThreadCancel, and the fade back to full opacity starts last.
        /// </summary>
        private void backgroundWorkerIO_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Counters are reset so the next format's progress label starts from zero.
            totalProgress = 0;
            progressCount = 0;
            EnableAll();
            timerRefresh.Enabled = true;
            labelAmount.Text = "Progress: Unknown";

            if (FormatSuccess && e.Error == null)
            {
                labelStatus.Text = "Status: Format Completed! Waiting for user!";
                // The thread sleeps off the UI thread, then marshals the label change back with
                // Invoke.
                new Thread(delegate()
                {
                    LabelThreadCancel = false;
                    Thread.Sleep(10000);
                    if (!LabelThreadCancel)
                    {
                        if (labelStatus.InvokeRequired)
                        {
                            labelStatus.Invoke((MethodInvoker) delegate { labelStatus.Text = "Status: Waiting for user!"; });
                        }
                        else
                        {
                            labelStatus.Text = "Status: Waiting for user!";
                        }
                    }
                }).Start();
                // Any exception from resetting the bar is swallowed, so the message box still
                // appears.
                try
                {
                    progressBarMain.Value = 0;
                }
                catch
                {
                }
                MessageBox.Show(this, comboBoxNames.Text + " has been formatted as FATX!", "USB FATX Formatter by TalsaVik");
            }
            else
            {
                // Failure path, taken when the worker cleared FormatSuccess or when an error was
                // passed in, for example by the quick format handler.
                labelStatus.Text = "Status: Format Failed! Waiting for user!";
                new Thread(delegate()
                {
                    LabelThreadCancel = false;
                    Thread.Sleep(10000);
                    if (!LabelThreadCancel)
                    {
                        if (labelStatus.InvokeRequired)
                        {
                            labelStatus.Invoke((MethodInvoker) delegate { labelStatus.Text = "Status: Waiting for user!"; });
                        }
                        else
                        {
                            labelStatus.Text = "Status: Waiting for user!";
                        }
                    }
                }).Start();
                try
                {
                    progressBarMain.Value = 0;
                }
                catch
                {
                }
                MessageBox.Show(this,
                    comboBoxNames.Text +
                    " could not be formatted! The device was possibly unplugged during the format!",
                    "USB FATX Formatter by TalsaVik",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            // Runs after the modal message box returns, so the form stays dimmed while the message
            // is shown.
            FadeInFromHalf.Enabled = true;
        }

        /// <summary>
        /// Only starts the slide. timerSlide reads Checked on each tick to choose the direction.
        /// </summary>
        private void checkBoxAdvanced_CheckedChanged(object sender, EventArgs e)
        {
            timerSlide.Enabled = true;
        }

        /// <summary>
        /// Every 10 ms, steps the width toward 658 when checked or 384 when not. It moves 8 pixels
        /// per tick far from the target and 2 pixels over the last 28, then snaps to the exact
        /// width and stops. From 384, 31 steps of 8 reach 632 and 13 steps of 2 reach 658.
        /// Shrinking mirrors this: 31 steps reach 410 and 13 more reach 384.
        /// </summary>
        private void timerSlide_Tick(object sender, EventArgs e)
        {
            if (checkBoxAdvanced.Checked)
            {
                if (Size.Width < 658)
                {
                    if (Size.Width < 630)
                    {
                        Size = new Size(Width + 8, Size.Height);
                    }
                    else
                    {
                        this.Size = new Size(Width + 2, Size.Height);
                    }
                }
                else
                {
                    Size = new Size(658, Size.Height);
                    timerSlide.Enabled = false;
                }
            }
            else
            {
                if (Size.Width > 384)
                {
                    if (Size.Width > 412)
                    {
                        Size = new Size(Width - 8, Size.Height);
                    }
                    else
                    {
                        this.Size = new Size(Width - 2, Size.Height);
                    }
                }
                else
                {
                    Size = new Size(384, Size.Height);
                    timerSlide.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Raises opacity by 0.05 every 5 ms until it equals 1.0. Form.Opacity clamps at 1.0, so
        /// the last step lands exactly on it and the timer stops.
        /// </summary>
        private void FadeIn_Tick(object sender, EventArgs e)
        {
            if (!(Opacity.Equals(1.0)))
            {
                Opacity += .05F;
            }
            else
            {
                FadeIn.Enabled = false;
            }
        }

        /// <summary>
        /// Restores opacity in 0.01 steps after a format. If FadeOutToHalf is still dimming, this
        /// timer stops itself and sets FadeCrash, so the dimming timer restarts it when done.
        /// </summary>
        private void FadeInFromHalf_Tick(object sender, EventArgs e)
        {
            if (!FadeOutToHalf.Enabled)
            {
                if (!(Opacity.Equals(1.0)))
                {
                    Opacity += .01F;
                }
                else
                {
                    FadeInFromHalf.Enabled = false;
                }
            }
            else
            {
                FadeCrash = true;
                FadeInFromHalf.Enabled = false;
            }
        }

        /// <summary>
        /// Dims by 0.01 per tick until opacity is 0.90 or less, about ten ticks from full. When
        /// finished, it restarts a fade-in that was deferred through FadeCrash.
        /// </summary>
        private void FadeOutToHalf_Tick(object sender, EventArgs e)
        {
            if (Opacity > .90F)
            {
                Opacity -= .01F;
            }
            else
            {
                if (FadeCrash)
                {
                    FadeInFromHalf.Enabled = true;
                    FadeCrash = false;
                }
                FadeOutToHalf.Enabled = false;
            }
        }

        /// <summary>
        /// Fades the form out before exit. Once Opacity reaches 0, the FormClosing handler no
        /// longer cancels, so this Close completes.
        /// </summary>
        private void FadeOut_Tick(object sender, EventArgs e)
        {
            if (!Opacity.Equals(0.0))
            {
                Opacity -= .05F;
            }
            else
            {
                FadeOutExit.Enabled = false;
                Close();
            }
        }

        /// <summary>
        /// The first close request is cancelled and turned into a fade. The Close call from
        /// FadeOut_Tick comes back here with opacity at or below 0.05 and is allowed. Polling stops
        /// so no drive refresh runs while closing.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            timerRefresh.Enabled = false;
            if (Opacity > .05)
            {
                FadeOutExit.Enabled = true;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Starts a drive poll each second. RunWorkerAsync throws InvalidOperationException if the
        /// previous poll is still running, and the empty catch skips that tick.
        /// </summary>
        private void timerRefresh_Tick(object sender, EventArgs e)
        {
            try
            {
                backgroundWorkerRefresh.RunWorkerAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a worker thread. It compares the fresh list with dDriveArray element by element,
        /// using DiskDrive's default equality, and rebuilds only when they differ, so the user's
        /// selection survives while nothing changes. A rebuild resets the selection to the first
        /// drive.
        /// </summary>
        private void backgroundWorkerRefresh_DoWork(object sender, DoWorkEventArgs e)
        {
            DiskDrive[] drives = DiskDrives.DiskDrives.GetDiskDrives();

            if (!(drives.SequenceEqual(dDriveArray)))
            {
                ListAllDrives();
            }
        }

        /// <summary>
        /// Pauses polling while the modal window is open, so the drive list cannot change
        /// underneath it.
        /// </summary>
        private void buttonAboutHelp_Click(object sender, EventArgs e)
        {
            timerRefresh.Enabled = false;
            AboutHelp aboutHelp = new AboutHelp();
            aboutHelp.ShowDialog();
            timerRefresh.Enabled = true;
        }

        /// <summary>
        /// Full format on the worker thread. It zeroes the drive in BufferSize chunks, zeroes the
        /// remaining tail, then writes the FATX header at offset 0. Controls are read through
        /// Invoke. A failed chunk write clears FormatSuccess and returns early, and
        /// RunWorkerCompleted reports the failure.
        /// </summary>
        private void backgroundWorkerIO_DoWork(object sender, DoWorkEventArgs e)
        {
            int driveIndex = 0;
            comboBoxNames.Invoke((MethodInvoker) delegate { driveIndex = comboBoxNames.SelectedIndex; });
            if (IsSelectedItemDriveUSB(false))
            {
                //Retrieved from selected drive
                long bufferDivided = IO.DriveTotalBytes(dDriveArray[driveIndex].deviceID);

                // The whole byte count is kept for the progress label before being divided into
                // the number of full buffers.
                totalProgress = bufferDivided;
                // Example: a 1,000,000,000-byte drive with 16777216-byte buffers gives 59 full
                // buffers (989,855,744 bytes), leaving 10,144,256 bytes for the tail write.
                bufferDivided /= BufferSize;

                //Retrieved from selected drive
                SafeFileHandle driveHandle = IO.CreateFile(dDriveArray[driveIndex].deviceID, FileAccess.Write,
                    FileShare.ReadWrite, 0, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);

                BufferedStream safeStream = new BufferedStream(new FileStream(driveHandle, FileAccess.ReadWrite),
                    BufferSize);
                // A new byte array is all zeroes, so each write clears BufferSize bytes.
                byte[] buffer = new byte[BufferSize];

                // Number of 512-byte sectors covered by the full buffers. The progress formula
                // uses it as the 100% mark.
                long maxValue = (bufferDivided*BufferSize/512);
                int I = 0;
                while (I != bufferDivided)
                {
                    //Overwrites the drive with zeroes
                    int progressPercentage = (int) ((long) I*BufferSize/512*100/maxValue);
                    // The percentage is sectors already written times 100 over maxValue, computed
                    // in long. With 59 buffers, I = 58 gives 98, so 100 is never reported inside
                    // the loop.
                    backgroundWorkerIO.ReportProgress(progressPercentage);

                    try
                    {
                        safeStream.Write(buffer, 0, BufferSize);
                    }
                    catch
                    {
                        // CancelAsync only flags the worker. The return ends the work, and
                        // FormatSuccess tells the completion handler that it failed.
                        backgroundWorkerIO.CancelAsync();
                        FormatSuccess = false;
                        return;
                    }
                    I++;
                }

                //Retrieved from selected drive
                long clearHeader = IO.DriveTotalBytes(dDriveArray[driveIndex].deviceID) - (bufferDivided*BufferSize);

                // The tail, shorter than one buffer, is zeroed with a separately sized array after
                // seeking past the full buffers.
                if (clearHeader != 0)
                {
                    safeStream.Seek(((bufferDivided*BufferSize)), SeekOrigin.Begin);
                    safeStream.Write(new byte[clearHeader], 0, (int) clearHeader);
                }
                // Seeks back to the start so the header overwrites the first bytes of the zeroed
                // drive.
                safeStream.Seek(0, SeekOrigin.Begin);

                // Default header, used if neither branch below replaces it.
                byte[] newHeader = FATX.header;

                bool UseCustom = false;
                // The custom header is used only when the config holds one and its checkbox is
                // ticked. The checkbox is read on the UI thread.
                if (Config.Config.ConfigExists() && Config.Config.CustomHeaderExists())
                {
                    if (checkBoxUseCustomHeader.InvokeRequired)
                    {
                        checkBoxUseCustomHeader.Invoke((MethodInvoker) delegate
                        {
                            if (checkBoxUseCustomHeader.Checked)
                            {
                                UseCustom = true;
                            }
                            else
                            {
                                UseCustom = false;
                            }
                        });
                    }
                }

                if (UseCustom)
                {
                    newHeader = Config.Config.GetCustomHeader();
                }
                else
                {
                    // Index 0 selects 16KB and index 1 selects 32KB. Any other index uses
                    // ClusterOther.
                    if (comboBoxClusterSize.InvokeRequired)
                    {
                        comboBoxClusterSize.Invoke((MethodInvoker) delegate
                        {
                            if (comboBoxClusterSize.SelectedIndex.Equals(0))
                            {
                                newHeader = FATX.setByteArray(FATX.ClusterSize.Cluster16KB);
                            }
                            else if (comboBoxClusterSize.SelectedIndex.Equals(1))
                            {
                                newHeader = FATX.setByteArray(FATX.ClusterSize.Cluster32KB);
                            }
                            else
                            {
                                newHeader = FATX.setByteArray(FATX.ClusterSize.ClusterOther);
                            }
                        });
                    }
                }

                //Writes to the header of the drive!
                safeStream.Write(newHeader, 0, newHeader.Length);

                //Close the open file and return!
                safeStream.Close();
                driveHandle.Close();
            }
        }

        /// <summary>
        /// Runs on the UI thread and writes only the header at offset 0, leaving the rest of the
        /// drive as it was. Because it blocks the UI thread, the dimming timer started here only
        /// ticks once messages are processed again, such as during the final message box. That is
        /// why FadeInFromHalf may find FadeOutToHalf still running and defer through FadeCrash.
        /// </summary>
        public void PerformQuickFormat()
        {
            timerRefresh.Enabled = false;
            FadeOutToHalf.Enabled = true;
            int driveIndex = 0;
            comboBoxNames.Invoke((MethodInvoker) delegate { driveIndex = comboBoxNames.SelectedIndex; });

            if (IsSelectedItemDriveUSB(false))
            {
                long totalSectors = IO.DriveTotalBytes(dDriveArray[driveIndex].deviceID)/512;
                SafeFileHandle driveHandle = IO.CreateFile(dDriveArray[driveIndex].deviceID, FileAccess.Write,
                    FileShare.ReadWrite, 0, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);

                // The header stays in this buffer until the stream is disposed, which flushes it
                // to the drive.
                BufferedStream safeStream = new BufferedStream(new FileStream(driveHandle, FileAccess.ReadWrite), 4096);

                safeStream.Seek(0, SeekOrigin.Begin);

                byte[] newHeader;
                // Unlike in the full format, the checkbox is read directly, because this runs on
                // the UI thread.
                if (checkBoxUseCustomHeader.Checked)
                {
                    newHeader = Config.Config.GetCustomHeader();
                }
                else
                {
                    if (comboBoxClusterSize.SelectedIndex.Equals(0))
                    {
                        newHeader = FATX.setByteArray(FATX.ClusterSize.Cluster16KB);
                    }
                    else if (comboBoxClusterSize.SelectedIndex.Equals(1))
                    {
                        newHeader = FATX.setByteArray(FATX.ClusterSize.Cluster32KB);
                    }
                    else
                    {
                        newHeader = FATX.setByteArray(FATX.ClusterSize.ClusterOther);
                    }
                }

                //Writes to the header of the drive!
                safeStream.Write(newHeader, 0, newHeader.Length);
                safeStream.Dispose();
                safeStream.Close();
                driveHandle.Dispose();
                driveHandle.Close();
            }
            // Restores controls and polling, then starts the same 10-second status reset as the
            // full format.
            EnableAll();
            timerRefresh.Enabled = true;
            labelStatus.Text = "Status: Format Completed! Waiting for user!";
            new Thread(delegate()
            {
                LabelThreadCancel = false;
                Thread.Sleep(10000);
                if (!LabelThreadCancel)
                {
                    if (labelStatus.InvokeRequired)
                    {
                        labelStatus.Invoke((MethodInvoker) delegate { labelStatus.Text = "Status: Waiting for user!"; });
                    }
                    else
                    {
                        labelStatus.Text = "Status: Waiting for user!";
                    }
                }
            }).Start();
            MessageBox.Show(this, comboBoxNames.Text + " has been formatted as FATX!", "USB FATX Formatter by TalsaVik");
            // Starts after the message box closes and restores the opacity dimmed at the start.
            FadeInFromHalf.Enabled = true;
        }

        /// <summary>
        /// Same corruption check and confirmation as the full format, but the work runs
        /// synchronously. Any exception is routed into backgroundWorkerIO_RunWorkerCompleted with
        /// that error, so the failure message, control re-enabling and fade-in run as for a failed
        /// full format.
        /// </summary>
        private void buttonQuickFormat_Click(object sender, EventArgs e)
        {
            if (IsSelectedDriveCorrupted())
            {
                if (
                    MessageBox.Show(this,
                        "The partition header on this drive will be completely erased. A quick format does not mean that your files will be erased. Only the partition header will be rewrote. Are you sure you want to continue with this operation? By clicking yes, you also agree to take full responsibility to any damage or loss that may happen to any hardware or software of yours which might have been caused by this operation.",
                        "USB FATX Formatter", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    // Cancels a pending status reset before showing the formatting text.
                    LabelThreadCancel = true;
                    labelStatus.Text = "Status: Formatting, please wait!";
                    DisableAll();
                    try
                    {
                        PerformQuickFormat();
                    }
                    catch (Exception error)
                    {
                        backgroundWorkerIO_RunWorkerCompleted(this, new RunWorkerCompletedEventArgs(null, error, false));
                    }
                }
            }
            else
            {
                if (
                    MessageBox.Show(this,
                        "This drive has not been corrupted! You must corrupt the drive before continuing. Would you like to launch the tutorial on how to corrupt a drive?",
                        "USB FATX Formatter", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) ==
                    DialogResult.Yes)
                {
                    timerRefresh.Enabled = false;
                    AboutHelp aboutHelp = new AboutHelp();
                    aboutHelp.ShowDialog();
                    timerRefresh.Enabled = true;
                }
            }
        }
    }
}
