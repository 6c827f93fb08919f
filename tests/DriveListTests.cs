/*
 * Tests the drive list: its order and first selection at start, how each drive's size and
 * interface set the compatibility label and the format buttons, drives joining or leaving while
 * the program runs, and the fade-out on close.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace USBFATXFormatter.Tests
{
    public class DriveListTests
    {
        /// <summary>
        /// Reads the combo box's names on the UI thread, which owns its items.
        /// </summary>
        private static string[] Listed(RunningProgram program)
        {
            return program.Ui(() => program.Find<ComboBox>("comboBoxNames").Items.Cast<string>().ToArray());
        }

        [Fact]
        public void StartFadesInListsTheDrivesAndShowsTheFirst()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                program.AddDrive("System Disk.ide", 1 << 20);
                string flash = program.AddDrive("Generic Flash Disk USB Device.usb", 3 << 20);
                program.Start();
                // Both drives are listed whatever their interface, in ordinal file-name order, so
                // the USB drive comes first and is the one shown.
                Assert.Equal(new[] {"Generic Flash Disk USB Device", "System Disk"}, Listed(program));
                Assert.Equal("Generic Flash Disk USB Device", program.Text("comboBoxNames"));
                Assert.Equal("Device ID: " + flash, program.Text("labelDeviceID"));
                // 3 << 20 is 3145728 bytes, and 3145728 / 512 gives 6144 sectors.
                Assert.Equal("Size: 3 MB (6144 Sectors)", program.Text("labelTotalSectors"));
            }
        }

        [Fact]
        public void ChoosingADriveSetsItsCompatibilityAndTheFormatButtons()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                program.AddDrive("A Card Reader.usb", 0);
                program.AddDrive("B Flash.usb", 1 << 20);
                program.AddDrive("C System.ide", 1 << 20);
                program.Start();
                // A zero-length file has zero sectors and reads as no device, and an .ide file is
                // refused as not USB; only the sized USB drive enables both formats.
                foreach (var choice in new[] {new {Index = 0, Label = "No Device Found", Enabled = false},
                    new {Index = 1, Label = "Unknown", Enabled = true}, new {Index = 2, Label = "USB Devices Only", Enabled = false}})
                {
                    program.Choose(choice.Index);
                    Assert.Equal("Compatability: " + choice.Label, program.Text("labelCompatability"));
                    Assert.Equal(choice.Enabled, program.Ui(() => program.Find<Button>("buttonFormat").Enabled));
                    Assert.Equal(choice.Enabled, program.Ui(() => program.Find<Button>("buttonQuickFormat").Enabled));
                }
            }
        }

        [Fact]
        public void ADriveAddedOrRemovedWhileItRunsJoinsOrLeavesTheList()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                program.AddDrive("A Flash.usb", 1 << 20);
                program.Start();
                string added = program.AddDrive("B Flash.usb", 1 << 20);
                // The test does not notify the program of the change, so it polls until the new
                // file appears, and again after deleting it.
                RunningProgram.WaitFor(() => Listed(program).Length == 2);
                File.Delete(added);
                RunningProgram.WaitFor(() => Listed(program).SequenceEqual(new[] {"A Flash"}));
            }
        }

        [Fact]
        public void ClosingTheWindowFadesItOutAndEndsTheProgram()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                program.AddDrive("Flash.usb", 1 << 20);
                program.Start();
                program.Ui(program.Form.Close);
                // Close does not hide the window at once: it stays visible while fading, and Ended
                // then waits up to ten seconds for Main to return.
                Assert.True(program.Ui(() => program.Form.Visible));
                Assert.True(program.Ended());
            }
        }
    }
}
