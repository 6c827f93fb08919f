/*
 * Opens the about and help dialog on a running program, checks its credit and tutorial text, and
 * checks that a drive added after the dialog closes joins the list.
 */
using System.Windows.Forms;
using Xunit;

namespace USBFATXFormatter.Tests
{
    public class AboutHelpTests
    {
        [Fact]
        public void AboutAndHelpShowsTheTutorialAndTheListRefreshesAfter()
        {
            using (RunningProgram program = new RunningProgram(null))
            {
                program.AddDrive("A Flash.usb", 1 << 20);
                program.Start();
                program.Click("buttonAboutHelp");
                Form aboutHelp = program.Dialog();
                // The help text is read from the first control of the dialog, on the UI thread.
                string text = program.Ui(() => aboutHelp.Controls[0].Text);
                Assert.Contains("Created by TalsaVik (www.formatter-home.example)", text);
                Assert.Contains("select disk N", text);
                program.Ui(aboutHelp.Close);
                program.AddDrive("B Flash.usb", 1 << 20);
                // WaitFor polls up to 500 times at 20 ms, about ten seconds, until the list holds
                // both drives.
                RunningProgram.WaitFor(() => program.Ui(() => program.Find<ComboBox>("comboBoxNames").Items.Count == 2));
            }
        }
    }
}
