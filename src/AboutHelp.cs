/*
 * Shows a fixed-size window that can't be maximised, with one read-only scrolling text box holding
 * the about, help and drive-preparation text; no event handlers are wired.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace USBFATXFormatter
{
    public class AboutHelp : Form
    {
        private IContainer components = null;
        private TextBox textBoxAboutHelp;

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.textBoxAboutHelp = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBoxAboutHelp
            // 
            this.textBoxAboutHelp.Location = new System.Drawing.Point(12, 12);
            this.textBoxAboutHelp.Multiline = true;
            this.textBoxAboutHelp.Name = "textBoxAboutHelp";
            this.textBoxAboutHelp.ReadOnly = true;
            this.textBoxAboutHelp.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxAboutHelp.Size = new System.Drawing.Size(510, 400);
            this.textBoxAboutHelp.TabIndex = 0;
            this.textBoxAboutHelp.TabStop = false;
            this.textBoxAboutHelp.Text = string.Join("\r\n", new string[]
            {
                "ABOUT",
                "USB FATX Formatter writes the Xbox 1 FATX file system header onto a USB drive, so that an Xbox 1 can use the drive as a memory unit.",
                "Created by TalsaVik (www.formatter-home.example)",
                "",
                "HELP",
                "Choose the USB drive under USB Device; its Device ID and size show below it. Only USB drives can be formatted.",
                "Format USB erases the whole drive with zeros, then writes the FATX header. Quick Format USB writes only the FATX header; the rest of the drive is left as it is.",
                "Advanced and Extra Options Enabled shows the cluster size (16KB or 32KB) that the header carries, and Use Custom Header, which writes the header from Config.xml instead.",
                "Config.xml, beside the program, is optional. It holds a list of USB devices that are known to work or not to work, with notes (UsbDevices), a custom header in hex bytes (CustomHeader) and the buffer size of the full format in bytes (BufferSize).",
                "",
                "TUTORIAL: HOW TO CORRUPT A DRIVE",
                "The drive must be corrupted first: the program refuses a drive whose first sector names a file system that Windows made (NTFS, MSDOS5 or EXFAT), since Windows holds such a drive.",
                "1. Open a command prompt as administrator.",
                "2. Type diskpart and press Enter.",
                "3. Type list disk and press Enter. Find the USB drive by its size.",
                "4. Type select disk N, where N is the number of the USB drive, and press Enter. Be sure that it is the USB drive!",
                "5. Type clean and press Enter.",
                "6. Type exit and press Enter.",
                "7. Come back to USB FATX Formatter and format the drive."
            });
            // 
            // AboutHelp
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(534, 424);
            this.Controls.Add(this.textBoxAboutHelp);
            this.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,
                ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "AboutHelp";
            this.Text = "About and Help";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public AboutHelp()
        {
            this.InitializeComponent();
        }
    }
}
