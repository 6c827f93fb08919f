/*
 * Checks how the Config.xml written before each program starts affects what the window shows and
 * what the formats write, and calls the static lookup and parsing helpers directly; a drive's file
 * name without its extension is the name matched against the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using USBFATXFormatter.Config;
using Xunit;

namespace USBFATXFormatter.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Shared compatibility list with one device marked Yes and one marked No, each with notes
        /// the window should show as written.
        /// </summary>
        private const string Devices = "<UsbDevices>" +
                                       "<UsbDevice Name=\"Good Flash\" Compatible=\"Yes\" Notes=\"Works at 32KB.\" />" +
                                       "<UsbDevice Name=\"Bad Flash\" Compatible=\"No\" Notes=\"Too slow.\" />" +
                                       "</UsbDevices>";

        [Fact]
        public void WithoutConfigXmlNothingIsKnownOfTheDrive()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                program.AddDrive("Flash.usb", 1 << 20);
                program.Start();
                // With no Config.xml the header checkbox is disabled, and the notes say that no
                // configuration exists, not only that the drive is unlisted.
                Assert.Equal("No Configuration Found (Config.xml)", program.Text("labelCustom"));
                Assert.False(program.Ui(() => program.Find<CheckBox>("checkBoxUseCustomHeader").Enabled));
                Assert.Equal("Compatability: Unknown", program.Text("labelCompatability"));
                Assert.Equal("There is no information on this USB drive. No configuration has been found.",
                    program.Text("textBoxDeviceNotes"));
            }
        }

        [Fact]
        public void TheCompatibilityListNamesTheDrive()
        {
            using (RunningProgram program = new RunningProgram("<Config>" + Devices + "</Config>"))
            {
                program.AddDrive("Bad Flash.usb", 1 << 20);
                program.AddDrive("Good Flash.usb", 1 << 20);
                program.AddDrive("Other Flash.usb", 1 << 20);
                program.Start();
                // Drives are listed in ordinal name order, so indexes 0, 1 and 2 are Bad, Good and
                // Other Flash; the unlisted drive gets the no-information note without the
                // no-configuration sentence.
                string[][] shown = {new[] {"Confirmed Not Working", "Too slow."}, new[] {"Confirmed Working", "Works at 32KB."},
                    new[] {"Unknown", "There is no information on this USB drive."}};
                for (int index = 0; index < shown.Length; index++)
                {
                    program.Choose(index);
                    Assert.Equal("Compatability: " + shown[index][0], program.Text("labelCompatability"));
                    Assert.Equal(shown[index][1], program.Text("textBoxDeviceNotes"));
                }
            }
        }

        [Fact]
        public void BothFormatsWriteTheCustomHeaderWhenItIsTicked()
        {
            using (RunningProgram program = new RunningProgram("<Config><CustomHeader>46 41 54 58 0A 0B</CustomHeader></Config>"))
            {
                // A 1 MiB drive whose first 8192 bytes are 0x55 and the rest zero, so the test can
                // tell which bytes each format touches.
                string flash = program.AddDrive("Flash.usb", 1 << 20, Enumerable.Repeat((byte) 0x55, 8192).ToArray());
                program.Start();
                Assert.Equal("Custom Header Detected: Yes", program.Text("labelCustom"));
                program.Ui(() => program.Find<CheckBox>("checkBoxUseCustomHeader").Checked = true);
                program.Format("buttonQuickFormat");
                byte[] drive = File.ReadAllBytes(flash);
                // After the quick format the six header bytes are in place and byte 6 still holds
                // 0x55, so the quick format did not clear the byte after the header.
                Assert.Equal(new byte[] {0x46, 0x41, 0x54, 0x58, 0x0A, 0x0B, 0x55}, drive.Take(7));
                program.Format("buttonFormat");
                drive = File.ReadAllBytes(flash);
                Assert.Equal(new byte[] {0x46, 0x41, 0x54, 0x58, 0x0A, 0x0B}, drive.Take(6));
                // The full format keeps the header and zeroes every byte after it, the 0x55 run
                // included.
                Assert.True(drive.Skip(6).All(b => b == 0));
            }
        }

        [Fact]
        public void TheFullFormatWritesInPiecesOfTheBufferSize()
        {
            using (RunningProgram program = new RunningProgram("<Config><BufferSize>1048576</BufferSize></Config>"))
            {
                program.AddDrive("Flash.usb", 4 << 20);
                program.Start();
                Assert.Equal("Buffer Size: 1048576 Bytes", program.Text("labelBufferSize"));
                List<string> progress = program.Texts("labelAmount");
                program.Format("buttonFormat");
                // A 4194304-byte drive in 1048576-byte pieces gives steps of 25%, with amounts of
                // 0 Bytes, 1024 KB, 2 MB and 3 MB; no 100% text is shown, and the label ends on
                // Unknown.
                Assert.Equal(new[] {"Progress: 0% - 4 MB/0 Bytes", "Progress: 25% - 4 MB/1024 KB", "Progress: 50% - 4 MB/2 MB",
                    "Progress: 75% - 4 MB/3 MB", "Progress: Unknown"}, progress);
            }
        }

        [Fact]
        public void CompatibilityRulesAndTheHexHeader()
        {
            // These lookups take the list as a parameter and need no Config.xml.
            UsbItem[] items = {new UsbItem {Name = "Good Flash", Compatible = Config.Config.IsCompatible.Yes, Notes = "Works."},
                new UsbItem {Name = "Bad Flash", Compatible = Config.Config.IsCompatible.No}};
            Assert.Equal(Config.Config.IsCompatible.Yes, Config.Config.IsDeviceCompatible("Good Flash", items));
            Assert.Equal(Config.Config.IsCompatible.No, Config.Config.IsDeviceCompatible("Bad Flash", items));
            // Name matching is case-sensitive, so the lower-case name yields Unknown.
            Assert.Equal(Config.Config.IsCompatible.Unknown, Config.Config.IsDeviceCompatible("good flash", items));
            Assert.Equal("Works.", Config.Config.GetUsbDeviceByName("Good Flash", items).Value.Notes);
            // An unknown name gives null, while a found name gives a value whose Notes can be
            // read.
            Assert.Null(Config.Config.GetUsbDeviceByName("Other Flash", new UsbItem[0]));

            // No program is started here; only Config.xml is written, with the header split by
            // spaces, tabs, CR and LF and ending in a lower-case byte, which must still parse.
            using (new RunningProgram("<Config><CustomHeader>\n  46 41\r\n\t54 58 ff\n</CustomHeader>" + Devices + "</Config>"))
            {
                Assert.Equal(new byte[] {0x46, 0x41, 0x54, 0x58, 0xFF}, Config.Config.GetCustomHeader());
                // Without a BufferSize element, no custom buffer size is reported.
                Assert.False(Config.Config.CustomBufferSizeExists());
                // The list keeps the order of the UsbDevice elements in the document.
                Assert.Equal(new[] {"Good Flash", "Bad Flash"}, Config.Config.GetCompatibilityList().Select(item => item.Name));
            }
        }
    }
}
