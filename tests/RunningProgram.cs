using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

//One program at a time: they share Config.xml and the drives folder's variable
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBFATXFormatter.Tests
{
    //The program, started as its Main starts it, on a drives folder and a Config.xml that the test makes
    public sealed class RunningProgram : IDisposable
    {
        //Mono's WinForms posts a BackgroundWorker's events to its first UI thread: every program runs on that one
        private static readonly BlockingCollection<ManualResetEvent> Starts = new BlockingCollection<ManualResetEvent>();

        /// <summary>
        /// Each program gets a new folder, so no drive of an earlier test is listed.
        /// </summary>
        public readonly string Drives = Path.Combine(Path.GetTempPath(), "usbfatx-" + Guid.NewGuid().ToString("N"));
        public MainForm Form;
        private readonly ManualResetEvent ended = new ManualResetEvent(false);

        static RunningProgram()
        {
            // One STA thread runs each queued Main in turn and sets that program's event when it
            // returns.
            Thread ui = new Thread(() =>
            {
                foreach (ManualResetEvent ended in Starts.GetConsumingEnumerable())
                {
                    typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
                    ended.Set();
                }
            });
            // A background thread does not keep the test host alive while it waits on the queue.
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public RunningProgram(string configXml)
        {
            // Config.xml sits beside the test assembly. A null configuration removes any file an
            // earlier test left.
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.xml");
            if (configXml == null)
            {
                File.Delete(configPath);
            }
            else
            {
                File.WriteAllText(configPath, configXml);
            }
            Directory.CreateDirectory(Drives);
            // The stub reads this variable each time it lists drives.
            Environment.SetEnvironmentVariable("USBFATX_DRIVES", Drives);
        }

        public string AddDrive(string name, long length, byte[] start = null)
        {
            string path = Path.Combine(Drives, name);
            using (FileStream drive = new FileStream(path, FileMode.Create))
            {
                // SetLength zero-fills the full size first. The start bytes then overwrite only
                // the beginning, e.g. 8192 bytes of a 1 MiB drive.
                drive.SetLength(length);
                drive.Write(start ?? new byte[0], 0, start == null ? 0 : start.Length);
            }
            return path;
        }

        public void Start()
        {
            Starts.Add(ended);
            // The program is ready only once the MainForm is open and its fade-in has fully
            // finished.
            Form = WaitFor(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault());
            WaitFor(() => Ui(() => Form.Opacity == 1.0) && Faded());
        }

        //A fade's timer stops itself a tick after its end: a close before then would fight it
        private bool Faded()
        {
            return Ui(() => new[] {"FadeIn", "FadeOutToHalf", "FadeInFromHalf"}.All(timer => !((System.Windows.Forms.Timer) typeof(MainForm)
                .GetField(timer, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)).Enabled));
        }

        public bool Ended()
        {
            // This returns false if Main has not returned within ten seconds.
            return ended.WaitOne(10000);
        }

        public T Ui<T>(Func<T> func)
        {
            // Invoke runs the function on the UI thread and blocks until it returns.
            return (T) Form.Invoke(func);
        }

        public void Ui(Action action)
        {
            Form.Invoke(action);
        }

        public T Find<T>(string name) where T : Control
        {
            // Single throws unless exactly one control has the name.
            return (T) Form.Controls.Find(name, true).Single();
        }

        public string Text(string name)
        {
            return Ui(() => Find<Control>(name).Text);
        }

        public void Choose(int drive)
        {
            Ui(() => Find<ComboBox>("comboBoxNames").SelectedIndex = drive);
        }

        //Every text that the control shows from now on
        public List<string> Texts(string name)
        {
            List<string> texts = new List<string>();
            Control control = Find<Control>(name);
            // The handler runs on the UI thread. The test reads the list only after the format's
            // last dialog closes.
            Ui(() => control.TextChanged += (sender, e) => texts.Add(control.Text));
            return texts;
        }

        public void Click(string button)
        {
            // BeginInvoke is used because a click that opens a modal box would block Invoke until
            // the box closes.
            Form.BeginInvoke((MethodInvoker) Find<Button>(button).PerformClick);
        }

        //Yes to the format, OK to its end
        public void Format(string button)
        {
            Click(button);
            Answer("Yes");
            Answer("OK");
        }

        //The form that the program shows over the main window: a message box or AboutHelp
        public Form Dialog()
        {
            return WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form));
        }

        public void Answer(string button)
        {
            Form box = Dialog();
            // Mnemonic ampersands are dropped, so "&Yes" matches "Yes".
            box.Invoke((MethodInvoker) box.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == button).PerformClick);
            // Waiting for the box to close keeps the next Dialog from finding it again.
            WaitFor(() => !Application.OpenForms.Cast<Form>().Contains(box));
        }

        public static T WaitFor<T>(Func<T> func)
        {
            for (int tries = 0; tries < 500; tries++)
            {
                try
                {
                    T value = func();
                    // The default value means not ready yet: null, false or zero keep it polling,
                    // for 500 tries of 20 ms.
                    if (!Equals(value, default(T)))
                    {
                        return value;
                    }
                }
                catch (InvalidOperationException)
                {
                    //The window has no handle yet, or the list of forms changed while it was read
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException();
        }

        public void Dispose()
        {
            // Only a program still running is closed, after its fades finish. The folder is
            // deleted once it has ended.
            if (Form != null && !ended.WaitOne(0))
            {
                WaitFor(Faded);
                Form.BeginInvoke((MethodInvoker) Form.Close);
                Ended();
            }
            Directory.Delete(Drives, true);
        }
    }
}
