/*
 * Tests the connect dialog as a user would use it. Its texts follow the saved language setting, or
 * the Chinese texts when no language is saved. A successful connect sends the language and
 * device-info frames and fills the main window. Two failing ports, a silent pty and a missing
 * device file, each end in a message box, and the Connect button is enabled again afterwards. The
 * forms are driven through the Ui helpers, which read private fields by reflection and pump the
 * message loop by hand. Settings.Default is shared between tests, so each test sets Language
 * itself.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MELRELIX.Communication;
using MELRELIX.Properties;
using Xunit;

namespace MELRELIX.Tests
{
    public class ConnectFormTests
    {
        [Theory]
        [InlineData("en-US", "Connect Device", "Port:", "Cancel")]
        [InlineData("zh-CN", "连接设备", "串口:", "取消")]
        public void TextsFollowTheSavedLanguage(string language, string title, string portLabel, string cancel)
        {
            // The language is saved before the dialog is built, and the asserts run right after
            // the constructor, so the texts are in place by the time the constructor returns.
            Settings.Default.Language = language;
            using (DeviceSession session = new DeviceSession())
            using (ConnectForm form = new ConnectForm(session))
            {
                Assert.Equal(title, form.Text);
                Assert.Equal(portLabel, Ui.Get<Label>(form, "lblPort").Text);
                Assert.Equal(cancel, Ui.Get<Button>(form, "btnCancel").Text);
            }
        }

        [Fact]
        public void WithNoSavedLanguageBothWindowsFollowTheUiCulture()
        {
            // A first run under a C locale: the connect dialog saves the culture's empty name, so
            // the main window finds no language saved either.
            CultureInfo uiCulture = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            try
            {
                Settings.Default.Language = string.Empty;
                using (DeviceSession session = new DeviceSession())
                using (ConnectForm connectForm = new ConnectForm(session))
                using (MainSunnyForm mainForm = new MainSunnyForm(session))
                {
                    Assert.Equal("连接设备", connectForm.Text);
                    // The main window is built on the same session and also shows Chinese, so both
                    // windows fall back to the same language.
                    Assert.Equal("读取全部", Ui.Get<Button>(mainForm, "btnReadAll").Text);
                }
            }
            finally
            {
                // CurrentUICulture is set per thread, and xunit may run later tests on this
                // thread, so the culture is put back even when an assert fails.
                CultureInfo.CurrentUICulture = uiCulture;
            }
        }

        [Fact]
        public void ConnectSendsTheLanguageThenAsksForDeviceInfoAndOpensTheMainWindow()
        {
            using (Device device = new Device())
            using (DeviceSession session = new DeviceSession())
            using (MainSunnyForm mainForm = Ui.Connect(session))
            {
                // The device process prints "ready" first, so Skip(1) leaves only the frames the
                // program sent, in the order they arrived: the language frame (PkgID 6), then the
                // info request (PkgID 1). Each printed line carries a timestamp and the word
                // "received", so the asserts use Contains rather than Equal.
                string[] frames = device.Received.Skip(1).ToArray();
                Assert.Contains("{\"PkgID\":6,\"Lang\":\"CH\"}", frames[0]);
                Assert.Contains("{\"PkgID\":1,\"Ver\":\"1.0.0\"}", frames[1]);
                Assert.Equal("Resistance", session.ChartParam);
                Assert.True(session.Transport.IsOpen);
                Assert.Equal("Battery Tester", Ui.Get<Control>(mainForm, "LabelDeviceNameValue").Text);
                Assert.Equal("23", Ui.Get<Control>(mainForm, "LabelUsedValue").Text);
                // The remaining count is the profile's total less its used count: 500 − 23 = 477.
                // After a clear, Used becomes 0 and Remain 500.
                Assert.Equal("477", Ui.Get<Control>(mainForm, "LabelRemainValue").Text);
                // Ui.Connect selects the port in upper case, and the port label shows it in that
                // form.
                Assert.Contains("/DEV/TTYUSB8", Ui.Get<Control>(mainForm, "lblPortInfo").Text);
            }
        }

        [Fact]
        public void APortWithNoDeviceBehindItTimesOutAndGivesTheControlsBack()
        {
            // A pty pair with nothing on its other end.
            using (Process link = Process.Start("socat", "pty,raw,echo=0,link=/tmp/melrelix-silent pty,raw,echo=0"))
            using (DeviceSession session = new DeviceSession())
            using (ConnectForm form = new ConnectForm(session))
            using (MessageBoxes boxes = new MessageBoxes())
            {
                try
                {
                    // socat creates the link path on its own schedule, so the test waits until the
                    // path exists before connecting.
                    Ui.PumpUntil(() => File.Exists("/tmp/melrelix-silent"));
                    Connect(form, "/tmp/melrelix-silent");
                    // The button is already disabled when PerformClick returns, so the connection
                    // attempt goes on after the click handler has returned.
                    Assert.False(Ui.Get<Button>(form, "btnConnect").Enabled);
                    // This waits 7000 ms instead of the default 5000 ms, so the timeout message
                    // has time to appear.
                    Ui.PumpUntil(() => boxes.Shown("连接超时"), 7000);
                    Assert.True(Ui.Get<Button>(form, "btnConnect").Enabled);
                    Assert.False(session.Transport.IsOpen);
                    // A failed attempt leaves DialogResult at None, so the dialog stays open. On
                    // success, Ui.Connect waits for OK instead.
                    Assert.Equal(DialogResult.None, form.DialogResult);
                }
                finally
                {
                    // The socat process is killed in finally, so a failing assert does not leave
                    // it running.
                    link.Kill();
                }
            }
        }

        [Fact]
        public void APortThatCannotBeOpenedShowsItsError()
        {
            using (DeviceSession session = new DeviceSession())
            using (ConnectForm form = new ConnectForm(session))
            using (MessageBoxes boxes = new MessageBoxes())
            {
                Connect(form, "/dev/melrelix-missing");
                // MessageBoxes records each box as its title followed by its string fields, joined
                // with "|". The pattern needs the failure text and the operating system's error
                // text in neighbouring parts of that record.
                Ui.PumpUntil(() => boxes.Shown("连接失败|No such file or directory"));
                Assert.True(Ui.Get<Button>(form, "btnConnect").Enabled);
                Assert.Equal("连接失败", Ui.Get<Label>(form, "lblStatus").Text);
            }
        }

        /// <summary>
        /// The port list's data source is replaced with a single entry, so the selected port is
        /// exactly the given path whatever ports the machine has.
        /// </summary>
        private static void Connect(ConnectForm form, string portName)
        {
            Settings.Default.Language = "zh-CN";
            // Button.PerformClick raises Click only when the button can be selected, so the form
            // is shown first.
            form.Show();
            ComboBox ports = Ui.Get<ComboBox>(form, "cbPort");
            ports.DataSource = new[] { new { PortName = portName, DisplayName = portName } };
            ports.SelectedIndex = 0;
            Ui.Click(form, "btnConnect");
        }
    }
}
