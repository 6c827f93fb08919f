using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace USBFATXFormatter.Tests
{
    public class FormatTests
    {
        /// <summary>
        /// Bytes run from 1 to 251 and are never 0, so any zero was written by the format. Index
        /// 251 wraps back to 1.
        /// </summary>
        private static byte[] Filled(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte) (i%251 + 1)).ToArray();
        }

        [Fact]
        public void FullFormatZeroesTheDriveAndWritesTheChosenClusterSize()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                //A whole multiple of the default buffer (16 MiB)
                string flash = program.AddDrive("Flash.usb", 64 << 20, Filled(8192));
                program.Start();
                // Index 0 is the 16 KB cluster size, as the header check below shows.
                program.Ui(() => program.Find<ComboBox>("comboBoxClusterSize").SelectedIndex = 0);
                List<string> progress = program.Texts("labelAmount");
                program.Format("buttonFormat");
                Assert.Equal("Status: Format Completed! Waiting for user!", program.Text("labelStatus"));
                // 64 MiB in 16 MiB pieces reports 50% after two of them.
                Assert.Contains("Progress: 50% - 64 MB/32 MB", progress);
                byte[] drive = File.ReadAllBytes(flash);
                Assert.Equal(64 << 20, drive.Length);
                Assert.Equal(FATX.setByteArray(FATX.ClusterSize.Cluster16KB), drive.Take(4096));
                // Byte 8 carries the cluster size: 0x40 for 16 KB, 0x80 for 32 KB.
                Assert.Equal(0x40, drive[8]);
                // All of the fill past the 4096-byte header is zeroed.
                Assert.True(drive.Skip(4096).All(b => b == 0));
            }
        }

        [Theory]
        [InlineData("buttonFormat")]
        [InlineData("buttonQuickFormat")]
        public void AFormatOfADriveUnpluggedAtTheQuestionSaysItFailed(string button)
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                string flash = program.AddDrive("Flash.usb", 1 << 20);
                program.Start();
                program.Click(button);
                program.Dialog();
                // The drive vanishes after the question shows but before it is answered.
                File.Delete(flash);
                program.Answer("Yes");
                // The failure shows its own message box, which is closed with OK.
                program.Dialog();
                Assert.Equal("Status: Format Failed! Waiting for user!", program.Text("labelStatus"));
                program.Answer("OK");
            }
        }

        [Fact]
        public void QuickFormatWritesOnlyTheHeader()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                string flash = program.AddDrive("Flash.usb", 1 << 20, Filled(8192));
                program.Start();
                program.Format("buttonQuickFormat");
                byte[] drive = File.ReadAllBytes(flash);
                // With no cluster size chosen, the header carries the 32 KB cluster size.
                Assert.Equal(FATX.setByteArray(FATX.ClusterSize.Cluster32KB), drive.Take(4096));
                // The quick format leaves the second 4096 bytes as they were.
                Assert.Equal(Filled(8192).Skip(4096), drive.Skip(4096).Take(4096));
            }
        }

        [Fact]
        public void ADriveThatWindowsFormattedIsRefusedWithTheTutorial()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                // Each sector starts with a boot sector's jump and an 8-byte OEM name at byte 3,
                // as found on NTFS, FAT and exFAT drives.
                byte[][] firstSectors = new[] {"NTFS    ", "MSDOS5.0", "EXFAT   "}
                    .Select(name => new byte[] {0xEB, 0x52, 0x90}.Concat(Encoding.ASCII.GetBytes(name)).ToArray()).ToArray();
                // The names 0, 1 and 2 keep the list in index order.
                string[] drives = firstSectors.Select((sector, index) => program.AddDrive(index + ".usb", 1 << 20, sector)).ToArray();
                program.Start();
                for (int index = 0; index < drives.Length; index++)
                {
                    program.Choose(index);
                    program.Click(index == 0 ? "buttonFormat" : "buttonQuickFormat");
                    //Yes to the tutorial; Yes to a format would write the drive
                    program.Answer("Yes");
                    Form aboutHelp = program.Dialog();
                    Assert.IsType<AboutHelp>(aboutHelp);
                    program.Ui(aboutHelp.Close);
                    // The first 11 bytes are unchanged, so nothing was written.
                    Assert.Equal(firstSectors[index], File.ReadAllBytes(drives[index]).Take(11));
                }
            }
        }

        [Fact]
        public void TheAdvancedOptionsSlideOpenAndShut()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                program.AddDrive("Flash.usb", 1 << 20);
                program.Start();
                // The form is 384 wide when shut and 658 when open. The width is animated, hence
                // the waits.
                Assert.Equal(384, program.Ui(() => program.Form.Width));
                program.Ui(() => program.Find<CheckBox>("checkBoxAdvanced").Checked = true);
                RunningProgram.WaitFor(() => program.Ui(() => program.Form.Width == 658));
                program.Ui(() => program.Find<CheckBox>("checkBoxAdvanced").Checked = false);
                RunningProgram.WaitFor(() => program.Ui(() => program.Form.Width == 384));
            }
        }

        [Fact]
        public void TheHeaderOfEachClusterSize()
        {
            byte[] superblock = {0x46, 0x41, 0x54, 0x58, 0x78, 0x56, 0x34, 0x12, 0x80, 0, 0, 0, 1, 0, 0, 0, 0, 0};
            // The header is one 4096-byte block: 18 set bytes, then zeros.
            Assert.Equal(4096, FATX.header.Length);
            Assert.Equal(superblock, FATX.header.Take(18));
            Assert.True(FATX.header.Skip(18).All(b => b == 0));
            Assert.Equal(new byte[] {0x80, 0, 0, 0}, FATX.setByteArray(FATX.ClusterSize.Cluster32KB).Skip(8).Take(4));
            Assert.Equal(new byte[] {0x40, 0, 0, 0}, FATX.setByteArray(FATX.ClusterSize.Cluster16KB).Skip(8).Take(4));
            //Each is a copy: the built-in header keeps its own cluster size
            Assert.Equal(superblock, FATX.setByteArray(FATX.ClusterSize.ClusterOther).Take(18));
            // setByteArray never changed the shared header.
            Assert.Equal(0x80, FATX.header[8]);
        }
    }
}
