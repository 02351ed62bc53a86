/*
 * Shows a dialog that lists serial ports, opens the chosen one through a DeviceSession, and waits
 * for the device's info packet before closing with OK. The port list merges names from
 * SerialPort.GetPortNames with ports found by two WMI queries. It keeps the first non-empty
 * description seen for each port and sorts the ports by COM number. Connecting opens the session,
 * sends a language code, then starts two WinForms timers: one requests device info once after 200
 * ms, the other closes the session after 5 s if no reply arrives. Session events are marshalled
 * onto the UI thread through PostToUi, and Dispose detaches them again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using MELRELIX.Communication;
using MELRELIX.Protocol;
using MELRELIX.Properties;

namespace MELRELIX
{
    internal sealed class ConnectForm : Form
    {
        /// <summary>
        /// Supplied by the caller and never disposed here. The form subscribes to its events
        /// between construction and Dispose, and closes it only on a failed connect or a timeout.
        /// </summary>
        private readonly DeviceSession session;

        private ComboBox cbPort;
        private Button btnRefresh;
        private Button btnConnect;
        private Button btnCancel;
        private Label lblPort;
        private Label lblBaudRate;
        private Label lblStatus;
        private ComboBox cbBaudRate;
        private Timer requestInfoTimer;
        private Timer connectTimeoutTimer;
        private string currentLanguage;

        /// <summary>
        /// InitializeComponent must run first because the later steps touch the controls.
        /// RefreshPortList runs last, so its status text replaces the designer default. A null
        /// session throws before anything is built.
        /// </summary>
        public ConnectForm(DeviceSession session)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            InitializeComponent();
            InitializeLanguage();
            WireEvents();
            RefreshPortList();
        }

        /// <summary>
        /// Reset to 0 on each connect attempt, then taken from the info packet's Mode field, or 1
        /// when that field is absent. Callers read it after the dialog returns OK.
        /// </summary>
        public int SelectedMode { get; private set; }

        /// <summary>
        /// Unwiring matters because the session still holds delegates pointing at this form. The
        /// timers are nulled so a late tick lambda cannot reach a disposed instance through the
        /// field.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                UnwireEvents();
                requestInfoTimer?.Dispose();
                requestInfoTimer = null;
                connectTimeoutTimer?.Dispose();
                connectTimeoutTimer = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls start with fixed Chinese captions. The baud list defaults to 115200, which is
        /// also the fallback in GetSelectedBaudRate. btnCancel's DialogResult closes a modal dialog
        /// without any handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbPort = new ComboBox();
            this.btnRefresh = new Button();
            this.btnConnect = new Button();
            this.btnCancel = new Button();
            this.lblPort = new Label();
            this.lblStatus = new Label();
            this.lblBaudRate = new Label();
            this.cbBaudRate = new ComboBox();
            this.SuspendLayout();
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new Point(24, 27);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(41, 12);
            this.lblPort.Text = "串口:";
            // 
            // cbPort
            // 
            this.cbPort.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbPort.FormattingEnabled = true;
            this.cbPort.Location = new Point(80, 23);
            this.cbPort.Name = "cbPort";
            this.cbPort.Size = new System.Drawing.Size(168, 20);
            //
            // btnRefresh
            //
            this.btnRefresh.Location = new Point(260, 21);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(75, 24);
            this.btnRefresh.Text = "刷新";
            this.btnRefresh.UseVisualStyleBackColor = true;
            //
            // lblBaudRate
            //
            this.lblBaudRate.AutoSize = true;
            this.lblBaudRate.Location = new Point(24, 62);
            this.lblBaudRate.Name = "lblBaudRate";
            this.lblBaudRate.Size = new System.Drawing.Size(53, 12);
            this.lblBaudRate.Text = "波特率:";
            //
            // cbBaudRate
            //
            this.cbBaudRate.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbBaudRate.FormattingEnabled = true;
            this.cbBaudRate.Location = new Point(80, 58);
            this.cbBaudRate.Name = "cbBaudRate";
            this.cbBaudRate.Size = new System.Drawing.Size(168, 20);
            this.cbBaudRate.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            this.cbBaudRate.SelectedItem = "115200";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new Point(24, 96);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(89, 12);
            this.lblStatus.Text = LanguageManager.GetString("Error_NoSelectPort");
            //
            // btnConnect
            //
            this.btnConnect.Location = new Point(94, 134);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(86, 28);
            this.btnConnect.Text = "连接";
            this.btnConnect.UseVisualStyleBackColor = true;
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(201, 134);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(86, 28);
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            //
            // ConnectForm
            //
            this.AcceptButton = btnConnect;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = btnCancel;
            this.ClientSize = new System.Drawing.Size(360, 184);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.cbBaudRate);
            this.Controls.Add(this.lblBaudRate);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.cbPort);
            this.Controls.Add(this.lblPort);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConnectForm";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "连接设备";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Only the exact name "zh-CN" later maps to the device code "CH". For example, "zh-TW",
        /// "en-US" or an empty culture name all send "EN".
        /// </summary>
        private void InitializeLanguage()
        {
            // 优先使用保存的语言设置
            if (!string.IsNullOrEmpty(Settings.Default.Language))
            {
                currentLanguage = Settings.Default.Language;
            }
            else
            {
                // Used only when no language has been saved; the same name decides the language
                // code sent to the device on connect. With no default set, the thread's own is used.
                currentLanguage = (System.Globalization.CultureInfo.DefaultThreadCurrentUICulture ?? System.Globalization.CultureInfo.CurrentUICulture).Name;
            }
            // Runs after InitializeComponent, since applying the language to the form needs its
            // controls to exist.
            LanguageManager.SetLanguage(currentLanguage);
            LanguageManager.ApplyLanguageToForm(this);
        }

        /// <summary>
        /// Each subscription here has a matching removal in UnwireEvents. Adding one without the
        /// other leaves the session calling into a disposed form.
        /// </summary>
        private void WireEvents()
        {
            this.btnRefresh.Click += BtnRefresh_Click;
            this.btnConnect.Click += BtnConnect_Click;
            this.session.PacketReceived += Session_PacketReceived;
            this.session.CommunicationError += Session_CommunicationError;
        }

        private void UnwireEvents()
        {
            this.btnRefresh.Click -= BtnRefresh_Click;
            this.btnConnect.Click -= BtnConnect_Click;
            this.session.PacketReceived -= Session_PacketReceived;
            this.session.CommunicationError -= Session_CommunicationError;
        }

        /// <summary>
        /// Clearing DataSource first drops the old binding, so DisplayMember and ValueMember are
        /// applied to the new list. An enumeration error is only shown when no port was found at
        /// all. If ports exist, the error message is dropped.
        /// </summary>
        private void RefreshPortList()
        {
            List<PortInfo> ports = GetPortInfos(out string errorMessage);
            cbPort.DataSource = null;
            cbPort.DisplayMember = nameof(PortInfo.DisplayName);
            cbPort.ValueMember = nameof(PortInfo.PortName);
            cbPort.DataSource = ports;
            UpdatePortDropDownWidth(ports);

            if (ports.Count > 0)
            {
                cbPort.SelectedIndex = 0;
                SetStatus(LanguageManager.GetString("Error_NoSelectPort"));
            }
            else if (!string.IsNullOrEmpty(errorMessage))
            {
                SetStatus(LanguageManager.GetString("Message_GetPortErr"));
                MessageBox.Show(errorMessage, LanguageManager.GetString("Message_GetPortErr"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                SetStatus(LanguageManager.GetString("Error_NoPort"));
            }
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            RefreshPortList();
        }

        /// <summary>
        /// SelectedValue is the PortName, through ValueMember, and it is null when the list is
        /// empty. The controls stay disabled until a reply arrives, the timeout fires, or an error
        /// is reported.
        /// </summary>
        private void BtnConnect_Click(object sender, EventArgs e)
        {
            string selectedPort = cbPort.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(selectedPort))
            {
                MessageBox.Show(LanguageManager.GetString("Error_NoSelectPort"), LanguageManager.GetString("Message_Notice"), MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }

            try
            {
                SetBusy(true, LanguageManager.GetString("Message_connecting"));
                // Cleared so a mode from an earlier attempt is not reported if this attempt fails.
                SelectedMode = 0;
                this.session.Open(selectedPort, GetSelectedBaudRate());
                this.session.SendLanguage(currentLanguage == "zh-CN" ? "CH" : "EN");
                // Both timers count from the same moment. The request goes out at 200 ms and the
                // timeout fires at 5000 ms, so the device has about 4.8 s to answer.
                StartRequestInfoTimer();
                StartConnectTimeoutTimer();
            }
            catch (Exception ex)
            {
                // Any failure in Open, SendLanguage or timer setup closes the session, so the port
                // is let go, and re-enables the controls.
                this.session.Close();
                SetBusy(false, LanguageManager.GetString("Message_connectErr"));
                MessageBox.Show(ex.Message, LanguageManager.GetString("Message_connectErr"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposing the previous timer keeps repeated connect clicks from leaving older timers
        /// ticking. Stop inside the tick makes it fire once. The lambda reads the field, so it
        /// stops whichever timer the field holds at tick time.
        /// </summary>
        private void StartRequestInfoTimer()
        {
            requestInfoTimer?.Dispose();
            requestInfoTimer = new Timer { Interval = 200 };
            requestInfoTimer.Tick += (s, e) =>
            {
                requestInfoTimer.Stop();
                session.RequestDeviceInfo();
                SetStatus(LanguageManager.GetString("Message_waitToResponse"));
            };
            requestInfoTimer.Start();
        }

        /// <summary>
        /// Fires once; closes the session and re-enables the controls. The dialog stays open so the
        /// user can retry.
        /// </summary>
        private void StartConnectTimeoutTimer()
        {
            connectTimeoutTimer?.Dispose();
            connectTimeoutTimer = new Timer { Interval = 5000 }; // 设置5秒超时
            connectTimeoutTimer.Tick += (s, e) =>
            {
                connectTimeoutTimer.Stop();
                session.Close();
                SetBusy(false, LanguageManager.GetString("Message_DeviceInfotimeOut"));
                MessageBox.Show(LanguageManager.GetString("Message_conAndTimeout"), LanguageManager.GetString("Message_ConnectTimeOut"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            connectTimeoutTimer.Start();
        }

        /// <summary>
        /// Only stops the timers. They are disposed by the next Start call or by Dispose.
        /// </summary>
        private void StopConnectTimers()
        {
            requestInfoTimer?.Stop();
            connectTimeoutTimer?.Stop();
        }

        /// <summary>
        /// Packets whose PkgID is missing or not 1 are ignored. The timers are stopped before Close
        /// so the pending timeout cannot close the session the handshake just configured. Stopping
        /// also cancels the info request if the reply arrives within the first 200 ms.
        /// ApplyHandshake runs before StartHeartbeat.
        /// </summary>
        private void Session_PacketReceived(object sender, DevicePacketEventArgs e)
        {
            PostToUi(() =>
            {
                // 处理设备信息反馈 (PkgID == 1)
                JObject packet = e.Packet;
                JToken pkgId = packet["PkgID"];

                if (pkgId == null || (int)pkgId != 1)
                {
                    return;
                }

                // 解析设备信息包
                JToken modeToken = packet["Mode"];
                // For example, {"PkgID":1} gives mode 1, while {"PkgID":1,"Mode":2} gives 2.
                SelectedMode = modeToken != null ? (int)modeToken : 1;

                DeviceInfoPacket info = packet.ToObject<DeviceInfoPacket>();
                this.session.ApplyHandshake(SelectedMode, info?.ChartParam);
                StopConnectTimers();
                this.session.StartHeartbeat();

                // Setting OK before Close makes ShowDialog return OK.
                this.DialogResult = DialogResult.OK;
                this.Close();
            });
        }

        /// <summary>
        /// Re-enables the controls so another connect can be tried, and shows the exception text.
        /// </summary>
        private void Session_CommunicationError(object sender, DeviceSessionErrorEventArgs e)
        {
            PostToUi(() =>
            {
                SetBusy(false, LanguageManager.GetString("Message_CommErr"));
                MessageBox.Show(e.Exception.Message, LanguageManager.GetString("Message_CommErr"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            });
        }

        /// <summary>
        /// btnCancel is never disabled, so the dialog can always be dismissed, even while a connect
        /// is in progress.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            cbPort.Enabled = !busy;
            cbBaudRate.Enabled = !busy;
            btnRefresh.Enabled = !busy;
            btnConnect.Enabled = !busy;

            SetStatus(status);
        }

        /// <summary>
        /// The items are all numeric, so the fallback only applies when nothing is selected.
        /// </summary>
        private int GetSelectedBaudRate()
        {
            if (cbBaudRate.SelectedItem != null && int.TryParse(cbBaudRate.SelectedItem.ToString(), out int baudRate))
            {
                return baudRate;
            }

            return 115200;
        }

        /// <summary>
        /// Uses the widest text plus 24 px of padding, clamped to 320–640. For example, with a 168
        /// px combo, a 400 px text gives 424, and a 100 px text gives 320.
        /// </summary>
        private void UpdatePortDropDownWidth(IEnumerable<PortInfo> ports)
        {
            int width = cbPort.Width;
            foreach (PortInfo port in ports)
            {
                width = Math.Max(width, TextRenderer.MeasureText(port.DisplayName, cbPort.Font).Width + 24);
            }

            cbPort.DropDownWidth = Math.Min(Math.Max(width, 320), 640);
        }

        /// <summary>
        /// The case-insensitive set plus normalization merge duplicates such as "com3" and "COM3".
        /// The PnP query runs before Win32_SerialPort, so its description wins. The reported error
        /// is, in order of priority, the GetPortNames error, then the PnP error, then the
        /// serial-port error.
        /// </summary>
        private static List<PortInfo> GetPortInfos(out string errorMessage)
        {
            errorMessage = null;
            HashSet<string> portNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (string port in SerialPort.GetPortNames())
                {
                    AddPortName(portNames, port);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                errorMessage = ex.Message;
            }

            string pnpErrorMessage = null;
            PopulatePortDescriptionsFromPnp(portNames, descriptions, ref pnpErrorMessage);
            PopulatePortDescriptionsFromSerialPort(portNames, descriptions, ref pnpErrorMessage);

            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = pnpErrorMessage;
            }

            List<PortInfo> ports = new List<PortInfo>();
            foreach (string portName in portNames)
            {
                descriptions.TryGetValue(portName, out string description);
                ports.Add(new PortInfo
                {
                    PortName = portName,
                    DisplayName = BuildDisplayName(portName, description),
                });
            }

            // Sorts numerically, so COM2 comes before COM10, unlike a string sort. Names that are
            // not COM numbers get int.MaxValue and go last.
            ports.Sort((left, right) => GetPortNumber(left.PortName).CompareTo(GetPortNumber(right.PortName)));
            return ports;
        }

        private static void PopulatePortDescriptionsFromPnp(HashSet<string> portNames, Dictionary<string, string> descriptions, ref string errorMessage)
        {
            try
            {
                // A caption such as "USB Serial Device (COM5)" yields the port "COM5" and the
                // description "USB Serial Device".
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        string caption = Convert.ToString(item["Caption"]);
                        Match match = ComPortRegex.Match(caption ?? string.Empty);
                        if (!match.Success)
                        {
                            continue;
                        }

                        string portName = NormalizePortName(match.Groups[1].Value);
                        AddPortName(portNames, portName);
                        AddDescription(descriptions, portName, ComPortRegex.Replace(caption, string.Empty).Trim());
                    }
                }
            }
            catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException)
            {
                errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Name, Caption and Description are tried in that order. The first non-empty one is kept,
        /// and only when no earlier source already gave that port a description.
        /// </summary>
        private static void PopulatePortDescriptionsFromSerialPort(HashSet<string> portNames, Dictionary<string, string> descriptions, ref string errorMessage)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID, Name, Caption, Description FROM Win32_SerialPort"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        string portName = NormalizePortName(Convert.ToString(item["DeviceID"]));
                        if (string.IsNullOrWhiteSpace(portName))
                        {
                            continue;
                        }

                        AddPortName(portNames, portName);
                        AddDescription(descriptions, portName, Convert.ToString(item["Name"]));
                        AddDescription(descriptions, portName, Convert.ToString(item["Caption"]));
                        AddDescription(descriptions, portName, Convert.ToString(item["Description"]));
                    }
                }
            }
            catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException)
            {
                // Keeps an earlier PnP error rather than overwriting it.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = ex.Message;
                }
            }
        }

        private static void AddPortName(HashSet<string> portNames, string portName)
        {
            portName = NormalizePortName(portName);
            if (!string.IsNullOrWhiteSpace(portName))
            {
                portNames.Add(portName);
            }
        }

        /// <summary>
        /// First value wins. A cleaned description that is empty, such as a caption of only
        /// "(COM4)", is skipped.
        /// </summary>
        private static void AddDescription(Dictionary<string, string> descriptions, string portName, string description)
        {
            portName = NormalizePortName(portName);
            description = CleanPortDescription(description);
            if (!string.IsNullOrWhiteSpace(portName)
                && !string.IsNullOrWhiteSpace(description)
                && !descriptions.ContainsKey(portName))
            {
                descriptions[portName] = description;
            }
        }

        /// <summary>
        /// For example, "COM3" with "USB Serial Device" gives "COM3 - USB Serial Device". With no
        /// description, a localized placeholder is used.
        /// </summary>
        private static string BuildDisplayName(string portName, string description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                description = LanguageManager.GetString("Message_PortDescripte");
            }

            return portName + " - " + description;
        }

        /// <summary>
        /// Removes every "(COMn)" in any letter case, then trims. An empty result becomes null so
        /// AddDescription ignores it.
        /// </summary>
        private static string CleanPortDescription(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return null;
            }

            string cleanedDescription = ComPortRegex.Replace(description, string.Empty).Trim();
            return string.IsNullOrWhiteSpace(cleanedDescription) ? null : cleanedDescription;
        }

        /// <summary>
        /// For example, " com3 " becomes "COM3", and blank input becomes null.
        /// </summary>
        private static string NormalizePortName(string portName)
        {
            return string.IsNullOrWhiteSpace(portName) ? null : portName.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Replace is case-sensitive, but names reaching here are already upper-cased. "COM12"
        /// gives 12, while "COMX" or null give int.MaxValue.
        /// </summary>
        private static int GetPortNumber(string portName)
        {
            return int.TryParse((portName ?? string.Empty).Replace("COM", string.Empty), out int number) ? number : int.MaxValue;
        }

        /// <summary>
        /// Group 1 is the port name without parentheses. The instance is static and shared by both
        /// the matching and the removal code.
        /// </summary>
        private static readonly Regex ComPortRegex = new Regex(@"\((COM\d+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private void SetStatus(string text)
        {
            lblStatus.Text = text;
        }

        /// <summary>
        /// BeginInvoke needs a window handle, so events that arrive before the handle exists or
        /// after disposal are dropped. IsDisposed is checked again because the form can be disposed
        /// between posting and running.
        /// </summary>
        private void PostToUi(Action action)
        {
            if (this.IsDisposed || !this.IsHandleCreated)
            {
                return;
            }

            this.BeginInvoke(new MethodInvoker(() =>
            {
                if (!this.IsDisposed)
                {
                    action();
                }
            }));
        }

        /// <summary>
        /// Bound to cbPort through nameof on these properties, so renaming one keeps the
        /// DisplayMember and ValueMember bindings consistent.
        /// </summary>
        private sealed class PortInfo
        {
            public string PortName { get; set; }
            public string DisplayName { get; set; }
        }

    }
}
