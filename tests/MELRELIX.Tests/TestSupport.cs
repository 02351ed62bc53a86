/*
 * Holds the helpers shared by the tests. Device runs the device script as a child process on a
 * fixed port path and collects its output lines. Ui pumps the WinForms message loop by hand, reads
 * private fields by reflection and connects through ConnectForm. MessageBoxes closes message boxes
 * from a timer and keeps their texts. Tests share Settings.Default, the port path and the
 * application's open forms, so parallel runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MELRELIX.Communication;
using MELRELIX.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELRELIX.Tests
{
    /// <summary>
    /// The device stand-in on its own virtual link, started with the same script a user runs.
    /// </summary>
    internal sealed class Device : IDisposable
    {
        /// <summary>
        /// The path is fixed, so only one Device can run at a time.
        /// </summary>
        public const string Port = "/dev/ttyUSB8";
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public Device()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                // Trimming the trailing slash first makes GetDirectoryName drop the last folder.
                // "/a/b/bin/" becomes "/a/b/bin" and then "/a/b".
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            // Standard input is redirected so that baud lines can be sent, and standard output so
            // that the received frames can be read.
            process = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "stubs/device/start.sh") + " " + Port)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // The handler runs off the UI thread, so the list is locked here and in Received. At
            // the end of output Data is null, and that line is skipped.
            process.OutputDataReceived += (sender, args) =>
            {
                lock (lines)
                {
                    if (args.Data != null)
                    {
                        lines.Add(args.Data);
                    }
                }
            };
            process.BeginOutputReadLine();
            // This waits up to 60 s for "ready" and pumps messages meanwhile, so the UI keeps
            // running during startup.
            Ui.PumpUntil(() => Received.Any(line => line.StartsWith("ready")), 60000);
        }

        /// <summary>
        /// The stand-in's output lines: "ready", then one line for each frame it receives.
        /// </summary>
        public string[] Received
        {
            get { lock (lines) { return lines.ToArray(); } }
        }

        public void AnnounceBaudRate(int baudRate)
        {
            process.StandardInput.WriteLine("baud " + baudRate);
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Closing standard input ends the device's read loop, so it can exit. Dispose waits up
            // to 10 s for that.
            process.StandardInput.Close();
            process.WaitForExit(10000);
        }
    }

    internal static class Ui
    {
        /// <summary>
        /// done is checked before each pump, so a condition that already holds returns at once.
        /// DoEvents runs pending UI messages, timers and marshalled calls on this thread. Past the
        /// limit, a TimeoutException fails the test.
        /// </summary>
        public static void PumpUntil(Func<bool> done, int timeoutMilliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    throw new TimeoutException("Not reached in " + timeoutMilliseconds + " ms");
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Get<T>(object target, string fieldName)
        {
            // Only instance fields declared on the object's own type are found. Designer-made
            // control fields live there, but private fields of a base class would not be found.
            return (T)target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void Click(object form, string buttonName)
        {
            Get<Button>(form, buttonName).PerformClick();
        }

        /// <summary>
        /// Connects through ConnectForm as the program does and opens the main window.
        /// </summary>
        public static MainSunnyForm Connect(DeviceSession session, string language = "zh-CN")
        {
            Settings.Default.Language = language;
            using (ConnectForm connectForm = new ConnectForm(session))
            {
                connectForm.Show();
                // The port is selected in upper case, and the main window's port label later shows
                // it that way.
                Get<ComboBox>(connectForm, "cbPort").SelectedValue = Device.Port.ToUpperInvariant();
                Click(connectForm, "btnConnect");
                // Leaving the using block disposes the dialog once it reports OK, before the main
                // window is built on the same session.
                PumpUntil(() => connectForm.DialogResult == DialogResult.OK);
            }

            MainSunnyForm mainForm = new MainSunnyForm(session);
            mainForm.Show();
            // The method returns only after the window handle exists.
            PumpUntil(() => mainForm.IsHandleCreated);
            return mainForm;
        }

        /// <summary>
        /// Runs a job against the stand-in in a main window opened through ConnectForm.
        /// </summary>
        public static void Connected(Action<Device, DeviceSession, MainSunnyForm, MessageBoxes> job)
        {
            // The objects are disposed in reverse order: boxes, form, session, then the device
            // process. MessageBoxes is created after connecting, so it does not catch boxes shown
            // during the connect.
            using (Device device = new Device())
            using (DeviceSession session = new DeviceSession())
            using (MainSunnyForm form = Ui.Connect(session))
            using (MessageBoxes boxes = new MessageBoxes())
            {
                job(device, session, form, boxes);
            }
        }

        public static void ReadAll(MainSunnyForm form, MessageBoxes boxes)
        {
            Ui.Click(form, "btnReadAll");
            Ui.PumpUntil(() => boxes.Shown("数据接收完成"));
        }
    }

    /// <summary>
    /// Closes each message box as it opens and keeps its text.
    /// </summary>
    internal sealed class MessageBoxes : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread. A modal message box runs its own message loop,
        /// so the timer still fires while the box blocks the code that showed it.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        private readonly List<string> texts = new List<string>();

        public MessageBoxes()
        {
            timer.Tick += (sender, args) =>
            {
                // Boxes are matched by type name. ToList copies the list first, so closing a box
                // does not change OpenForms during the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToList())
                {
                    // Each box is recorded as its title followed by each private string field,
                    // joined with "|". Shown matches substrings, so one pattern can check the
                    // title and the message together.
                    texts.Add(box.Text + "|" + string.Join("|", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(field => field.FieldType == typeof(string)).Select(field => field.GetValue(box))));
                    box.Close();
                }
            };
            timer.Start();
        }

        public int Count => texts.Count;

        public bool Shown(string text)
        {
            return texts.Any(shown => shown.Contains(text));
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
