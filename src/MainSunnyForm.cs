/*
 * Hosts the device data window: device counters, a paged record grid and a bar chart, plus
 * read-all, clear, export and language switching over a serial link. The constructor picks one of
 * two modes. In standalone mode the form owns a SerialPort, feeds received bytes through
 * jsonExtractor and sends its own heartbeats. In shared mode a DeviceSession supplies the
 * transport, the record store and already parsed packets. In both modes each JObject reaches
 * SafeHandlePacket on the UI thread and goes to a MainPresenter that holds this form as its
 * IMainView; grid, pager and chart are all rebuilt from recordStore, ten records per page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Windows.Forms;
using MELRELIX.Communication;
using MELRELIX.Presentation;
using MELRELIX.Properties;
using MELRELIX.Protocol;
using MELRELIX.Services;
using Newtonsoft.Json.Linq;
using Sunny.UI;

namespace MELRELIX
{
    public class MainSunnyForm : UIForm, IMainView
    {
        /// <summary>
        /// Not readonly: ClosePortForBaudRateChange copies the presenter's rate back here.
        /// UpdatePortInfoLabel shows this value only in standalone mode.
        /// </summary>
        private int BaudRate = 115200;
        /// <summary>
        /// Standalone mode creates its own store; shared mode uses the session's store, so records
        /// read in that mode live in the session.
        /// </summary>
        private readonly RecordStore recordStore;
        private readonly JsonStreamExtractor jsonExtractor = new JsonStreamExtractor(4096, 200);
        /// <summary>
        /// Created only in standalone mode and left null when a session is shared.
        /// </summary>
        private SerialPort serialPort1;
        private System.Windows.Forms.Timer heartTimer;
        private SerialPortTransport serialTransport;
        /// <summary>
        /// Built in InitializeAfterComponent, after the controls exist, because it receives this
        /// form as its view.
        /// </summary>
        private MainPresenter presenter;
        /// <summary>
        /// Null means standalone mode. Nearly every send and close path branches on this field.
        /// </summary>
        private readonly DeviceSession sharedSession;
        private UIBarSeries chartSeries;
        private string currentPortName;
        /// <summary>
        /// Set while a read-all waits for a fresh table head. It is cleared by a PkgID 7 packet, by
        /// the timeout timer, or by RefreshDeviceInfo.
        /// </summary>
        private bool pendingReadAllAfterTableHead;
        private System.Windows.Forms.Timer pendingReadAllTimer;
        /// <summary>
        /// Rows per grid page and bars per chart page. Pagination, row padding and chart numbering
        /// all use this value.
        /// </summary>
        private const int PageSize = 10;
        /// <summary>
        /// Owns the serial port and timers created with it, so disposing it in Dispose releases
        /// them as well.
        /// </summary>
        private readonly IContainer components = new Container();
        /// <summary>
        /// Stays empty until InitializeLanguage runs. Only the exact value "en-US" selects English
        /// anywhere in this form.
        /// </summary>
        private string currentLanguage = string.Empty;
        private UIPanel uiPanel1;
        private UIPanel uiPanel2;
        private UISplitContainer uiSplitContainer1;
        private UISymbolButton btnRefresh;
        private UILabel lblUsed;
        private UILabel LabelTotalValue;
        private UILabel lblTotal;
        private UILabel LabelRemainValue;
        private UILabel lblRemain;
        private UILabel LabelUsedValue;
        private UITitlePanel uiTitlePanelChart;
        private UITitlePanel uiTitlePanelRecords;
        private UIDataGridView dgvRecords;
        private UIButton btnClear;
        private UIButton btnReadAll;
        private UIPagination pagerRecords;
        private UISymbolButton btnExport;
        private UILabel lblDeviceName;
        private UILabel LabelDeviceVersionValue;
        private UILabel lblDeviceVersion;
        private UILabel LabelDeviceNameValue;
        private UISymbolButton btnLangSwitch;
        private UIButton btnDisconnect;
        private UILabel lblPortInfo;
        private UIBarChart barChartData;
        /// <summary>
        /// Standalone constructor: the form creates its own record store and serial port.
        /// </summary>
        public MainSunnyForm()
        {
            recordStore = new RecordStore();
            // Runs before InitializeComponent so the serial port and timers exist first;
            // InitializeAfterComponent then needs both these and the controls.
            InitializeRuntime();
            InitializeComponent();
            InitializeAfterComponent();
            InitializeLanguage();
        }

        /// <summary>
        /// Shared-session constructor: transport, record store, baud rate and chart parameter all
        /// come from the session, and packets arrive through its events.
        /// </summary>
        internal MainSunnyForm(DeviceSession session)
        {
            // The session is checked before anything else because InitializeRuntime and the rest
            // of construction branch on whether it is null.
            sharedSession = session ?? throw new ArgumentNullException(nameof(session));
            recordStore = sharedSession.RecordStore;
            InitializeRuntime();
            InitializeComponent();
            InitializeAfterComponent();
            InitializeLanguage();
        }

        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            uiPanel1 = new UIPanel();
            this.lblPortInfo = new Sunny.UI.UILabel();
            btnExport = new Sunny.UI.UISymbolButton();
            btnClear = new Sunny.UI.UIButton();
            btnReadAll = new Sunny.UI.UIButton();
            LabelTotalValue = new Sunny.UI.UILabel();
            lblTotal = new Sunny.UI.UILabel();
            LabelRemainValue = new Sunny.UI.UILabel();
            lblRemain = new Sunny.UI.UILabel();
            LabelUsedValue = new Sunny.UI.UILabel();
            lblUsed = new Sunny.UI.UILabel();
            btnRefresh = new Sunny.UI.UISymbolButton();
            btnDisconnect = new Sunny.UI.UIButton();
            uiPanel2 = new UIPanel();
            btnLangSwitch = new Sunny.UI.UISymbolButton();
            LabelDeviceVersionValue = new Sunny.UI.UILabel();
            lblDeviceVersion = new Sunny.UI.UILabel();
            LabelDeviceNameValue = new Sunny.UI.UILabel();
            lblDeviceName = new Sunny.UI.UILabel();
            pagerRecords = new UIPagination();
            uiSplitContainer1 = new UISplitContainer();
            uiTitlePanelChart = new UITitlePanel();
            barChartData = new UIBarChart();
            uiTitlePanelRecords = new UITitlePanel();
            dgvRecords = new UIDataGridView();
            uiPanel1.SuspendLayout();
            uiPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.uiSplitContainer1).BeginInit();
            this.uiSplitContainer1.Panel1.SuspendLayout();
            this.uiSplitContainer1.Panel2.SuspendLayout();
            this.uiSplitContainer1.SuspendLayout();
            this.uiTitlePanelChart.SuspendLayout();
            this.uiTitlePanelRecords.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgvRecords).BeginInit();
            SuspendLayout();
            // 
            // uiPanel1
            // 
            this.uiPanel1.Controls.Add(this.lblPortInfo);
            this.uiPanel1.Controls.Add(btnExport);
            this.uiPanel1.Controls.Add(btnClear);
            this.uiPanel1.Controls.Add(btnReadAll);
            this.uiPanel1.Controls.Add(LabelTotalValue);
            this.uiPanel1.Controls.Add(lblTotal);
            this.uiPanel1.Controls.Add(LabelRemainValue);
            this.uiPanel1.Controls.Add(lblRemain);
            this.uiPanel1.Controls.Add(LabelUsedValue);
            this.uiPanel1.Controls.Add(lblUsed);
            this.uiPanel1.Controls.Add(btnRefresh);
            this.uiPanel1.Controls.Add(btnDisconnect);
            this.uiPanel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.uiPanel1.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiPanel1.Location = new System.Drawing.Point(0, 35);
            this.uiPanel1.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            this.uiPanel1.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiPanel1.Name = "uiPanel1";
            this.uiPanel1.Size = new System.Drawing.Size(1230, 72);
            this.uiPanel1.TabIndex = 0;
            this.uiPanel1.Text = null;
            this.uiPanel1.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblPortInfo
            // 
            this.lblPortInfo.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblPortInfo.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            this.lblPortInfo.Location = new System.Drawing.Point(18, 8);
            this.lblPortInfo.Name = "lblPortInfo";
            this.lblPortInfo.Size = new System.Drawing.Size(296, 23);
            this.lblPortInfo.TabIndex = 14;
            this.lblPortInfo.Text = "串口信息";
            this.lblPortInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnExport
            // 
            btnExport.Cursor = System.Windows.Forms.Cursors.Hand;
            btnExport.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            btnExport.Location = new System.Drawing.Point(972, 41);
            btnExport.MinimumSize = new System.Drawing.Size(1, 1);
            btnExport.Name = "btnExport";
            btnExport.Size = new System.Drawing.Size(241, 23);
            btnExport.Symbol = 561584;
            btnExport.TabIndex = 13;
            btnExport.Text = "导出 Excel";
            btnExport.TipsFont = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            // 
            // btnClear
            // 
            btnClear.Cursor = System.Windows.Forms.Cursors.Hand;
            btnClear.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            btnClear.Location = new System.Drawing.Point(972, 10);
            btnClear.MinimumSize = new System.Drawing.Size(1, 1);
            btnClear.Name = "btnClear";
            btnClear.Size = new System.Drawing.Size(241, 23);
            btnClear.TabIndex = 12;
            btnClear.Text = "清除数据";
            btnClear.TipsFont = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            // 
            // btnReadAll
            // 
            btnReadAll.Cursor = System.Windows.Forms.Cursors.Hand;
            btnReadAll.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            btnReadAll.Location = new System.Drawing.Point(698, 10);
            btnReadAll.MinimumSize = new System.Drawing.Size(1, 1);
            btnReadAll.Name = "btnReadAll";
            btnReadAll.Size = new System.Drawing.Size(230, 23);
            btnReadAll.TabIndex = 11;
            btnReadAll.Text = "读取全部";
            btnReadAll.TipsFont = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            // 
            // LabelTotalValue
            // 
            this.LabelTotalValue.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.LabelTotalValue.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            this.LabelTotalValue.Location = new System.Drawing.Point(305, 43);
            this.LabelTotalValue.Name = "LabelTotalValue";
            this.LabelTotalValue.Size = new System.Drawing.Size(96, 23);
            this.LabelTotalValue.TabIndex = 10;
            this.LabelTotalValue.Text = "0";
            this.LabelTotalValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblTotal
            // 
            this.lblTotal.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblTotal.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            this.lblTotal.Location = new System.Drawing.Point(255, 43);
            this.lblTotal.Name = "lblTotal";
            this.lblTotal.Size = new System.Drawing.Size(50, 23);
            this.lblTotal.TabIndex = 9;
            this.lblTotal.Text = "总共:";
            this.lblTotal.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LabelRemainValue
            // 
            this.LabelRemainValue.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.LabelRemainValue.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            this.LabelRemainValue.Location = new System.Drawing.Point(180, 43);
            this.LabelRemainValue.Name = "LabelRemainValue";
            this.LabelRemainValue.Size = new System.Drawing.Size(69, 23);
            this.LabelRemainValue.TabIndex = 8;
            this.LabelRemainValue.Text = "0";
            this.LabelRemainValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblRemain
            // 
            this.lblRemain.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblRemain.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            this.lblRemain.Location = new System.Drawing.Point(128, 43);
            this.lblRemain.Name = "lblRemain";
            this.lblRemain.Size = new System.Drawing.Size(50, 23);
            this.lblRemain.TabIndex = 7;
            this.lblRemain.Text = "剩余:";
            this.lblRemain.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LabelUsedValue
            // 
            this.LabelUsedValue.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.LabelUsedValue.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            this.LabelUsedValue.Location = new System.Drawing.Point(63, 43);
            this.LabelUsedValue.Name = "LabelUsedValue";
            this.LabelUsedValue.Size = new System.Drawing.Size(74, 23);
            this.LabelUsedValue.TabIndex = 6;
            this.LabelUsedValue.Text = "0";
            this.LabelUsedValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblUsed
            // 
            this.lblUsed.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblUsed.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            this.lblUsed.Location = new System.Drawing.Point(13, 43);
            this.lblUsed.Name = "lblUsed";
            this.lblUsed.Size = new System.Drawing.Size(50, 23);
            this.lblUsed.TabIndex = 5;
            this.lblUsed.Text = "已用:";
            this.lblUsed.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnRefresh
            // 
            btnRefresh.Cursor = System.Windows.Forms.Cursors.Hand;
            btnRefresh.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            btnRefresh.Location = new System.Drawing.Point(420, 41);
            btnRefresh.MinimumSize = new System.Drawing.Size(1, 1);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new System.Drawing.Size(219, 23);
            btnRefresh.Symbol = 61473;
            btnRefresh.TabIndex = 4;
            btnRefresh.Text = "刷新";
            btnRefresh.TipsFont = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            // 
            // btnDisconnect
            // 
            btnDisconnect.Cursor = System.Windows.Forms.Cursors.Hand;
            btnDisconnect.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            btnDisconnect.Location = new System.Drawing.Point(420, 10);
            btnDisconnect.MinimumSize = new System.Drawing.Size(1, 1);
            btnDisconnect.Name = "btnDisconnect";
            btnDisconnect.Size = new System.Drawing.Size(219, 23);
            btnDisconnect.TabIndex = 3;
            btnDisconnect.Text = "断开";
            btnDisconnect.TipsFont = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            // 
            // uiPanel2
            // 
            uiPanel2.Controls.Add(btnLangSwitch);
            uiPanel2.Controls.Add(LabelDeviceVersionValue);
            uiPanel2.Controls.Add(lblDeviceVersion);
            uiPanel2.Controls.Add(LabelDeviceNameValue);
            uiPanel2.Controls.Add(lblDeviceName);
            uiPanel2.Controls.Add(pagerRecords);
            uiPanel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            uiPanel2.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            uiPanel2.Location = new System.Drawing.Point(0, 573);
            uiPanel2.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            uiPanel2.MinimumSize = new System.Drawing.Size(1, 1);
            uiPanel2.Name = "uiPanel2";
            uiPanel2.Size = new System.Drawing.Size(1230, 69);
            uiPanel2.TabIndex = 1;
            uiPanel2.Text = null;
            uiPanel2.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnLangSwitch
            // 
            btnLangSwitch.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            btnLangSwitch.Cursor = System.Windows.Forms.Cursors.Hand;
            btnLangSwitch.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            btnLangSwitch.Location = new System.Drawing.Point(1028, 40);
            btnLangSwitch.MinimumSize = new System.Drawing.Size(1, 1);
            btnLangSwitch.Name = "btnLangSwitch";
            btnLangSwitch.Size = new System.Drawing.Size(199, 23);
            btnLangSwitch.Symbol = 361867;
            btnLangSwitch.TabIndex = 14;
            btnLangSwitch.Text = "中 / En";
            btnLangSwitch.TipsFont = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            // 
            // LabelDeviceVersionValue
            // 
            LabelDeviceVersionValue.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            LabelDeviceVersionValue.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            LabelDeviceVersionValue.Location = new System.Drawing.Point(399, 40);
            LabelDeviceVersionValue.Name = "LabelDeviceVersionValue";
            LabelDeviceVersionValue.Size = new System.Drawing.Size(201, 23);
            LabelDeviceVersionValue.TabIndex = 15;
            LabelDeviceVersionValue.Text = "无";
            LabelDeviceVersionValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblDeviceVersion
            // 
            lblDeviceVersion.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            lblDeviceVersion.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            lblDeviceVersion.Location = new System.Drawing.Point(316, 40);
            lblDeviceVersion.Name = "lblDeviceVersion";
            lblDeviceVersion.Size = new System.Drawing.Size(100, 23);
            lblDeviceVersion.TabIndex = 16;
            lblDeviceVersion.Text = "设备版本:";
            lblDeviceVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LabelDeviceNameValue
            // 
            LabelDeviceNameValue.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            LabelDeviceNameValue.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            LabelDeviceNameValue.Location = new System.Drawing.Point(98, 40);
            LabelDeviceNameValue.Name = "LabelDeviceNameValue";
            LabelDeviceNameValue.Size = new System.Drawing.Size(201, 23);
            LabelDeviceNameValue.TabIndex = 14;
            LabelDeviceNameValue.Text = "无";
            LabelDeviceNameValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblDeviceName
            // 
            lblDeviceName.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            lblDeviceName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            lblDeviceName.Location = new System.Drawing.Point(15, 40);
            lblDeviceName.Name = "lblDeviceName";
            lblDeviceName.Size = new System.Drawing.Size(100, 23);
            lblDeviceName.TabIndex = 14;
            lblDeviceName.Text = "设备名称:";
            lblDeviceName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pagerRecords
            // 
            pagerRecords.ButtonFillSelectedColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(128)))), ((int)(((byte)(204)))));
            pagerRecords.ButtonStyleInherited = false;
            pagerRecords.Dock = System.Windows.Forms.DockStyle.Top;
            pagerRecords.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            pagerRecords.Location = new System.Drawing.Point(0, 0);
            pagerRecords.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            pagerRecords.MinimumSize = new System.Drawing.Size(1, 1);
            pagerRecords.Name = "pagerRecords";
            pagerRecords.RectSides = ToolStripStatusLabelBorderSides.None;
            pagerRecords.ShowText = false;
            pagerRecords.Size = new System.Drawing.Size(1230, 35);
            pagerRecords.TabIndex = 0;
            pagerRecords.Text = null;
            pagerRecords.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // uiSplitContainer1
            // 
            uiSplitContainer1.Cursor = System.Windows.Forms.Cursors.Default;
            uiSplitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            uiSplitContainer1.Location = new System.Drawing.Point(0, 107);
            uiSplitContainer1.MinimumSize = new System.Drawing.Size(20, 20);
            uiSplitContainer1.Name = "uiSplitContainer1";
            // 
            // uiSplitContainer1.Panel1
            // 
            this.uiSplitContainer1.Panel1.Controls.Add(this.uiTitlePanelChart);
            // 
            // uiSplitContainer1.Panel2
            // 
            this.uiSplitContainer1.Panel2.Controls.Add(this.uiTitlePanelRecords);
            this.uiSplitContainer1.Size = new System.Drawing.Size(1230, 466);
            this.uiSplitContainer1.SplitterDistance = 597;
            this.uiSplitContainer1.SplitterWidth = 11;
            this.uiSplitContainer1.TabIndex = 2;
            // 
            // uiTitlePanelChart
            // 
            this.uiTitlePanelChart.Controls.Add(barChartData);
            this.uiTitlePanelChart.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uiTitlePanelChart.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiTitlePanelChart.Location = new System.Drawing.Point(0, 0);
            this.uiTitlePanelChart.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            this.uiTitlePanelChart.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiTitlePanelChart.Name = "uiTitlePanelChart";
            this.uiTitlePanelChart.Padding = new System.Windows.Forms.Padding(1, 35, 1, 1);
            this.uiTitlePanelChart.ShowText = false;
            this.uiTitlePanelChart.Size = new System.Drawing.Size(597, 466);
            this.uiTitlePanelChart.TabIndex = 0;
            this.uiTitlePanelChart.Text = "历史数据趋势图";
            this.uiTitlePanelChart.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // barChartData
            // 
            barChartData.Dock = System.Windows.Forms.DockStyle.Fill;
            barChartData.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            barChartData.LegendFont = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            barChartData.Location = new System.Drawing.Point(1, 35);
            barChartData.MinimumSize = new System.Drawing.Size(1, 1);
            barChartData.Name = "barChartData";
            barChartData.Option.Legend = null;
            barChartData.Size = new System.Drawing.Size(595, 430);
            barChartData.SubFont = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            barChartData.TabIndex = 0;
            barChartData.Text = "";
            // 
            // uiTitlePanelRecords
            // 
            this.uiTitlePanelRecords.Controls.Add(dgvRecords);
            this.uiTitlePanelRecords.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uiTitlePanelRecords.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiTitlePanelRecords.Location = new System.Drawing.Point(0, 0);
            this.uiTitlePanelRecords.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            this.uiTitlePanelRecords.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiTitlePanelRecords.Name = "uiTitlePanelRecords";
            this.uiTitlePanelRecords.Padding = new System.Windows.Forms.Padding(1, 35, 1, 1);
            this.uiTitlePanelRecords.ShowText = false;
            this.uiTitlePanelRecords.Size = new System.Drawing.Size(622, 466);
            this.uiTitlePanelRecords.TabIndex = 0;
            this.uiTitlePanelRecords.Text = "设备记录明细";
            this.uiTitlePanelRecords.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // dgvRecords
            // 
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(235)))), ((int)(((byte)(243)))), ((int)(((byte)(255)))));
            dgvRecords.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            dgvRecords.BackgroundColor = System.Drawing.Color.White;
            dgvRecords.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(80)))), ((int)(((byte)(160)))), ((int)(((byte)(255)))));
            dataGridViewCellStyle2.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.Color.White;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            dgvRecords.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            dgvRecords.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            dgvRecords.DefaultCellStyle = dataGridViewCellStyle3;
            dgvRecords.Dock = System.Windows.Forms.DockStyle.Fill;
            dgvRecords.EnableHeadersVisualStyles = false;
            dgvRecords.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            dgvRecords.GridColor = System.Drawing.Color.FromArgb(((int)(((byte)(80)))), ((int)(((byte)(160)))), ((int)(((byte)(255)))));
            dgvRecords.Location = new System.Drawing.Point(1, 35);
            dgvRecords.Name = "dgvRecords";
            dgvRecords.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(235)))), ((int)(((byte)(243)))), ((int)(((byte)(255)))));
            dataGridViewCellStyle4.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            dataGridViewCellStyle4.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(48)))), ((int)(((byte)(48)))));
            dataGridViewCellStyle4.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(80)))), ((int)(((byte)(160)))), ((int)(((byte)(255)))));
            dataGridViewCellStyle4.SelectionForeColor = System.Drawing.Color.White;
            dataGridViewCellStyle4.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            dgvRecords.RowHeadersDefaultCellStyle = dataGridViewCellStyle4;
            dataGridViewCellStyle5.BackColor = System.Drawing.Color.White;
            dataGridViewCellStyle5.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            dgvRecords.RowsDefaultCellStyle = dataGridViewCellStyle5;
            dgvRecords.RowTemplate.Height = 23;
            dgvRecords.SelectedIndex = -1;
            dgvRecords.Size = new System.Drawing.Size(620, 430);
            dgvRecords.StripeOddColor = System.Drawing.Color.FromArgb(((int)(((byte)(235)))), ((int)(((byte)(243)))), ((int)(((byte)(255)))));
            dgvRecords.TabIndex = 0;
            // 
            // MainSunnyForm
            // 
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(1230, 642);
            CloseAskString = "";
            Controls.Add(uiSplitContainer1);
            Controls.Add(uiPanel2);
            Controls.Add(uiPanel1);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MainSunnyForm";
            Padding = new System.Windows.Forms.Padding(0, 35, 0, 0);
            ShowIcon = false;
            TitleFont = new System.Drawing.Font("宋体", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            TitleHeight = 35;
            ZoomScaleRect = new System.Drawing.Rectangle(15, 15, 800, 480);
            uiPanel1.ResumeLayout(false);
            uiPanel2.ResumeLayout(false);
            this.uiSplitContainer1.Panel1.ResumeLayout(false);
            this.uiSplitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)this.uiSplitContainer1).EndInit();
            this.uiSplitContainer1.ResumeLayout(false);
            this.uiTitlePanelChart.ResumeLayout(false);
            this.uiTitlePanelRecords.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dgvRecords).EndInit();
            ResumeLayout(false);

        }

        /// <summary>
        /// Creates the serial port only in standalone mode. Both timers are created in every mode.
        /// </summary>
        private void InitializeRuntime()
        {
            if (sharedSession == null)
            {
                serialPort1 = new SerialPort(components);
                serialPort1.BaudRate = BaudRate;
                serialPort1.PortName = "-1";
                serialPort1.DataReceived += serialPort1_DataReceived;
            }

            // Heartbeat every 5000 ms while connected. Its Tick handler is attached only in
            // standalone mode, so in shared mode enabling it does nothing.
            heartTimer = new System.Windows.Forms.Timer(components)
            {
                Interval = 5000
            };
            // Upper bound on how long a read-all waits for the table head: if no PkgID 7 packet
            // arrives within 1500 ms, the tick starts the read anyway.
            pendingReadAllTimer = new System.Windows.Forms.Timer(components)
            {
                Interval = 1500
            };
            pendingReadAllTimer.Tick += PendingReadAllTimer_Tick;
            if (sharedSession == null)
            {
                heartTimer.Tick += HeartTimer_Tick;
            }
        }

        /// <summary>
        /// Second setup stage, which needs both the controls and the runtime objects. It picks the
        /// transport, builds the presenter, wires buttons, prepares the chart, and starts in the
        /// disconnected state.
        /// </summary>
        private void InitializeAfterComponent()
        {
            // In shared mode this is the session's transport, so EnsureConnected and
            // UpdatePortInfoLabel read that link's open state.
            serialTransport = sharedSession != null ? sharedSession.Transport : new SerialPortTransport(serialPort1);
            presenter = new MainPresenter(this, recordStore, PageSize)
            {
                BaudRate = sharedSession != null ? sharedSession.BaudRate : BaudRate
            };
            WireEvents();
            InitializePortList();
            UpdatePortInfoLabel();
            InitializeChart();
            ApplyDynamicMetadataFromDevice();
            // Every button starts disabled; shared mode re-enables them a few lines below through
            // SetConnectedState.
            ResetDisconnectedState();

            if (sharedSession != null)
            {
                sharedSession.PacketReceived += SharedSession_PacketReceived;
                sharedSession.CommunicationError += SharedSession_CommunicationError;
                // Unsubscribes from the session when the form closes, because the session can
                // outlive this form.
                FormClosed += MainSunnyForm_FormClosed;
                currentPortName = sharedSession.PortName;
                SetConnectedState();

                // The session may already hold device info from before this form existed, so it is
                // replayed once here to fill the labels and table head right away.
                if (sharedSession.DeviceInfo != null)
                {
                    SafeHandlePacket(sharedSession.DeviceInfo);
                }
            }
        }

        private void WireEvents()
        {
            btnDisconnect.Click += (sender, args) => DisconnectAndReturn();
            btnRefresh.Click += (sender, args) => RefreshDeviceInfo();
            btnReadAll.Click += (sender, args) => ReadAllRecords();
            btnClear.Click += (sender, args) => ClearRecords();
            btnExport.Click += (sender, args) => ExportRecords();
            btnLangSwitch.Click += (sender, args) => SwitchLanguage();
            pagerRecords.PageChanged += PagerRecords_PageChanged;
        }

        private void MainSunnyForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (sharedSession != null)
            {
                sharedSession.PacketReceived -= SharedSession_PacketReceived;
                sharedSession.CommunicationError -= SharedSession_CommunicationError;
            }
        }

        /// <summary>
        /// Session events may be raised off the UI thread, so the packet is marshalled before it
        /// reaches any control.
        /// </summary>
        private void SharedSession_PacketReceived(object sender, DevicePacketEventArgs e)
        {
            PostToUi(() => SafeHandlePacket(e.Packet));
        }

        private void SharedSession_CommunicationError(object sender, DeviceSessionErrorEventArgs e)
        {
            PostToUi(() => MessageBox.Show(e.Exception.Message, LanguageManager.GetString("Message_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error));
        }

        private void InitializePortList()
        {
        }

        /// <summary>
        /// Export is left as it is; it becomes enabled only when a receive finishes.
        /// </summary>
        private void SetConnectedState()
        {
            btnDisconnect.Enabled = true;
            btnReadAll.Enabled = true;
            btnRefresh.Enabled = true;
            btnClear.Enabled = true;
            heartTimer.Enabled = true;
            this.UpdatePortInfoLabel();
        }

        private void ResetDisconnectedState()
        {
            btnDisconnect.Enabled = false;
            btnReadAll.Enabled = false;
            btnRefresh.Enabled = false;
            btnClear.Enabled = false;
            btnExport.Enabled = false;
            heartTimer.Enabled = false;
            this.UpdatePortInfoLabel();
        }

        /// <summary>
        /// Shared mode gives the session back and closes the form. Standalone mode closes the port,
        /// drops any half-received bytes in the extractor, and clears the store, grid, chart and
        /// labels.
        /// </summary>
        private void ClosePortFromUi()
        {
            currentPortName = null;
            heartTimer.Enabled = false;

            if (sharedSession != null)
            {
                sharedSession.Dispose();
                Close();
                return;
            }

            if (serialTransport != null && serialTransport.IsOpen)
            {
                serialTransport.Close();
            }
            if (sharedSession == null)
            {
                jsonExtractor.Reset();
            }
            // Clearing the store together with the extractor stops data from the old connection
            // showing up in the next one.
            recordStore.ResetAll();
            ResetRecordView();
            ResetChart();
            ResetDisconnectedState();
            LabelUsedValue.Text = string.Empty;
            LabelRemainValue.Text = string.Empty;
            LabelTotalValue.Text = string.Empty;
            lblDeviceName.Text = LanguageManager.GetString("panel1_DeviceName_Text");
            LabelDeviceNameValue.Text = string.Empty;
            LabelDeviceVersionValue.Text = string.Empty;
        }

        /// <summary>
        /// In shared mode this tears down the session directly and returns without clearing
        /// anything, since the form is closing.
        /// </summary>
        private void DisconnectAndReturn()
        {
            if (sharedSession != null)
            {
                currentPortName = null;
                heartTimer.Enabled = false;
                sharedSession.Dispose();
                Close();
                return;
            }

            ClosePortFromUi();
        }

        /// <summary>
        /// SerialPort raises DataReceived on a worker thread, so only byte reading and framing
        /// happen here. Each complete packet is posted to the UI thread.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (sharedSession != null)
            {
                return;
            }

            try
            {
                // Reads whatever bytes are buffered. The extractor may hold partial data between
                // calls, so one event can yield zero, one or several packets.
                var bytes = serialTransport.ReadAvailable();
                var packets = jsonExtractor.Append(bytes);
                foreach (var packet in packets)
                {
                    // Each loop pass captures its own packet, so every posted action handles a
                    // different buffer.
                    PostToUi(() => HandlePacket(packet));
                }
            }
            catch (Exception E)
            {
                Console.WriteLine("SunnyUI接收异常" + E.Message);
            }
        }

        /// <summary>
        /// Decodes one framed packet as UTF-8 JSON. Packets that do not begin with '{' are ignored,
        /// and parse errors are only logged.
        /// </summary>
        private void HandlePacket(byte[] bytes)
        {
            var jsonStr = Encoding.UTF8.GetString(bytes);
            Console.WriteLine("SunnyUI数据：" + jsonStr);
            try
            {
                if (!jsonStr[0].Equals('{'))
                {
                    return;
                }

                SafeHandlePacket(JObject.Parse(jsonStr));
            }
            catch (Exception E)
            {
                Console.WriteLine("SunnyUI解析异常" + E.Message);
            }
        }

        /// <summary>
        /// Posts asynchronously with BeginInvoke. Actions are dropped if the form has no window
        /// handle yet or is disposed, and they are checked again when they run in case the form
        /// closed in between.
        /// </summary>
        private void PostToUi(Action action)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            BeginInvoke(new MethodInvoker(() =>
            {
                if (!IsDisposed)
                {
                    action();
                }
            }));
        }

        /// <summary>
        /// Common entry for packets from both modes. The presenter sees the packet first; the
        /// header and chart refresh below then read recordStore, which the presenter was given at
        /// construction.
        /// </summary>
        private void SafeHandlePacket(JObject packet)
        {
            try
            {
                presenter.HandlePacket(packet);
                var pkgID = packet["PkgID"];
                // PkgID 1 and 7 both trigger a refresh of grid headers and the chart title. A
                // PkgID that cannot be cast to int throws and ends up in the catch below.
                if (pkgID != null && ((int)pkgID == 1 || (int)pkgID == 7))
                {
                    ApplyDynamicMetadataFromDevice();
                }

                // A PkgID 7 packet is what ends a pending read-all early, before
                // pendingReadAllTimer fires.
                if (pkgID != null && (int)pkgID == 7)
                {
                    ContinuePendingReadAll();
                }
            }
            catch (Exception E)
            {
                Console.WriteLine("SunnyUI处理报文异常" + E.ToString());
                MessageBox.Show(E.Message, LanguageManager.GetString("Message_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void HeartTimer_Tick(object sender, EventArgs e)
        {
            if (sharedSession != null)
            {
                return;
            }

            // The heartbeat stops itself once the port is found closed, so it must be enabled
            // again after reconnecting.
            if (serialTransport == null || !serialTransport.IsOpen)
            {
                heartTimer.Enabled = false;
                return;
            }

            try
            {
                serialTransport.Write(DeviceProtocolService.BuildHeartBeat());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, LanguageManager.GetString("Message_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows a message when not connected. Otherwise it clears the store, grid and chart and
        /// asks the device for its info again.
        /// </summary>
        private void RefreshDeviceInfo()
        {
            if (!EnsureConnected())
            {
                return;
            }

            recordStore.ResetAll();
            ResetRecordView();
            ResetChart();
            SetExportEnabled(false);
            // Cancelled here so that the next PkgID 7, answering this refresh, does not also start
            // a read-all that an earlier click left pending.
            CancelPendingReadAll();
            RequestDeviceInfo();
        }

        /// <summary>
        /// Checks silently because the Read All button is disabled whenever the link is down.
        /// </summary>
        private void ReadAllRecords()
        {
            if (!EnsureConnected(false))
            {
                return;
            }

            // Defers the read when the table head is missing, only inferred, or has no grid
            // columns. The device info is requested first, and the read starts on the next PkgID 7
            // or after 1500 ms, whichever comes first.
            if (NeedDeviceTableHeadBeforeReadAll())
            {
                pendingReadAllAfterTableHead = true;
                recordStore.ResetRecords();
                dgvRecords.Rows.Clear();
                ResetChart();
                SetExportEnabled(false);
                // Buttons are disabled during the wait so a second click cannot queue another
                // request.
                btnReadAll.Enabled = false;
                btnClear.Enabled = false;
                btnRefresh.Enabled = false;
                RequestDeviceInfo();
                // Stop then Start restarts the full 1500 ms countdown even when the timer was
                // already running.
                pendingReadAllTimer.Stop();
                pendingReadAllTimer.Start();
                return;
            }

            BeginReadAllRecords();
        }

        /// <summary>
        /// Clears the previous records and view, then sends the get-all request through whichever
        /// transport is active. The buttons come back when SetReceiveFinishedState runs.
        /// </summary>
        private void BeginReadAllRecords()
        {
            recordStore.ResetRecords();
            dgvRecords.Rows.Clear();
            ResetChart();
            SetExportEnabled(false);
            if (sharedSession != null)
            {
                sharedSession.RequestAllRecords();
            }
            else
            {
                serialTransport.Write(DeviceProtocolService.BuildGetAllRecords());
            }
            btnReadAll.Enabled = false;
            btnClear.Enabled = false;
            btnRefresh.Enabled = false;
        }

        private bool NeedDeviceTableHeadBeforeReadAll()
        {
            // Asks for a fresh head in three cases: no head at all, a head only inferred from
            // data, or a head whose columns were never added to the grid (for example after
            // ResetRecordView cleared them).
            return !recordStore.HasTableHead || recordStore.IsTableHeadInferred || dgvRecords.Columns.Count == 0;
        }

        private void ContinuePendingReadAll()
        {
            // Most PkgID 7 packets arrive with no read-all pending, and those return here.
            if (!pendingReadAllAfterTableHead)
            {
                return;
            }

            // The flag is cleared and the timer stopped before the read starts, so the timeout
            // tick cannot start a second read.
            pendingReadAllAfterTableHead = false;
            pendingReadAllTimer.Stop();
            BeginReadAllRecords();
        }

        private void CancelPendingReadAll()
        {
            pendingReadAllAfterTableHead = false;
            if (pendingReadAllTimer != null)
            {
                pendingReadAllTimer.Stop();
            }
        }

        /// <summary>
        /// Fallback path: the table head did not arrive within 1500 ms, so the read starts with
        /// whatever head the store has.
        /// </summary>
        private void PendingReadAllTimer_Tick(object sender, EventArgs e)
        {
            pendingReadAllTimer.Stop();
            if (!pendingReadAllAfterTableHead)
            {
                return;
            }

            pendingReadAllAfterTableHead = false;
            BeginReadAllRecords();
        }

        /// <summary>
        /// Sends only the clear command. It does not touch the local store or the grid.
        /// </summary>
        private void ClearRecords()
        {
            if (!EnsureConnected(false))
            {
                return;
            }
            if (sharedSession != null)
            {
                sharedSession.ClearAllRecords();
            }
            else
            {
                serialTransport.Write(DeviceProtocolService.BuildClearAllRecords());
            }
        }

        /// <summary>
        /// async void because it runs as a click handler. The file is written on a worker thread
        /// while the UI stays responsive.
        /// </summary>
        private async void ExportRecords()
        {
            if (!EnsureConnected(true))
            {
                return;
            }

            // Both records and a table head are required because the export uses the head to
            // choose and label its columns.
            if (!recordStore.HasRecords || !recordStore.HasTableHead)
            {
                MessageBox.Show(LanguageManager.GetString("Message_NoData"));
                return;
            }

            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Title = LanguageManager.GetString("Label_Export");
                saveFileDialog.Filter = "Microsoft Office Excel 工作簿(*.xlsx)|*.xlsx";
                saveFileDialog.FilterIndex = 1;
                saveFileDialog.DefaultExt = "xlsx";
                saveFileDialog.AddExtension = true;
                saveFileDialog.RestoreDirectory = true;
                saveFileDialog.FileName = "export_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                string localFilePath = saveFileDialog.FileName;

                // Forces the .xlsx extension, so a typed name such as "report.xls" becomes
                // "report.xlsx".
                if (!string.Equals(System.IO.Path.GetExtension(localFilePath), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    localFilePath = System.IO.Path.ChangeExtension(localFilePath, ".xlsx");
                }

                // Values are captured before Task.Run; the records go into a new list so the
                // worker iterates its own list while the UI thread keeps running.
                JObject[] exportTableHead = recordStore.TableHead;
                List<JObject> exportRecords = new List<JObject>(recordStore.Records);
                // Standalone mode has no session, so "Resistance" is the fixed chart parameter, as
                // in TryGetChartValue.
                string exportChartParam = sharedSession != null ? sharedSession.ChartParam : "Resistance";

                try
                {
                    this.btnExport.Enabled = false;
                    this.UseWaitCursor = true;

                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        ExcelExportService.ExportWithChart(localFilePath, exportTableHead, exportRecords, exportChartParam);
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, LanguageManager.GetString("Message_ExportError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The finally block still runs after this return, so the cursor and button are
                    // restored even when the export fails.
                    return;
                }
                finally
                {
                    this.UseWaitCursor = false;
                    this.btnExport.Enabled = true;
                }

                // This text is picked from currentLanguage directly, not through LanguageManager.
                UIMessageBox.ShowSuccess(currentLanguage == "en-US" ? "Export completed." : "导出成功。", false, 2000);

                if (MessageBox.Show(LanguageManager.GetString("Message_OpenNow"), LanguageManager.GetString("Message_Notice"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(localFilePath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, LanguageManager.GetString("Message_Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Toggles between the two cultures; an empty or any non-English value switches to "en-US".
        /// The UI changes even when disconnected, but the device is told only when a link is open.
        /// </summary>
        private void SwitchLanguage()
        {
            currentLanguage = currentLanguage == "en-US" ? "zh-CN" : "en-US";
            ApplyLanguage(currentLanguage == "en-US");

            if (EnsureConnected(false))
            {
                // The device takes "CH" or "EN", not culture names.
                SendLanguage(currentLanguage == "zh-CN" ? "CH" : "EN");
                RequestDeviceInfoAfterLanguageSwitch();
            }
        }

        /// <summary>
        /// Requests the device info again 200 ms after the language command, presumably so names
        /// and headers come back in the new language. The timer is one-shot: it stops and disposes
        /// itself on its first tick.
        /// </summary>
        private void RequestDeviceInfoAfterLanguageSwitch()
        {
            // Resolves to the WinForms timer, so the tick runs on the UI thread and can touch
            // controls.
            Timer timerGet = new Timer();
            timerGet.Interval = 200;
            timerGet.Tick += (sender, args) =>
            {
                timerGet.Stop();
                timerGet.Dispose();
                if (EnsureConnected(false))
                {
                    RequestDeviceInfo();
                }
            };
            timerGet.Start();
        }

        private void SendLanguage(string language)
        {
            if (sharedSession != null)
            {
                sharedSession.SendLanguage(language);
                return;
            }

            serialTransport.Write(DeviceProtocolService.BuildSetLanguage(language));
        }

        /// <summary>
        /// In shared mode serialTransport is the session's transport, so this reports the shared
        /// link's state. Pass false to check without showing a message.
        /// </summary>
        private bool EnsureConnected(bool showMessage = true)
        {
            if (serialTransport != null && serialTransport.IsOpen)
            {
                return true;
            }

            if (showMessage)
            {
                MessageBox.Show(LanguageManager.GetString("Message_NoCon"));
            }

            return false;
        }

        private void PagerRecords_PageChanged(object sender, object pagingSource, int pageIndex, int count)
        {
            RenderRecordPage(pageIndex);
        }

        /// <summary>
        /// Fills the fixed ten-row grid from the store for one page and then redraws the chart for
        /// that page. Without a table head, records or columns, it shows the chart placeholder
        /// instead.
        /// </summary>
        private void RenderRecordPage(int pageNo)
        {
            if (!recordStore.HasTableHead || !recordStore.HasRecords || dgvRecords.Columns.Count == 0)
            {
                UpdateChartForCurrentPage(new List<JObject>());
                return;
            }

            var page = PaginationService.GetPage(recordStore.Records, pageNo, PageSize);
            // The grid is padded to exactly PageSize rows and never shrinks, so the same ten rows
            // are reused on every page.
            while (dgvRecords.Rows.Count < PageSize)
            {
                dgvRecords.Rows.Add();
            }

            for (int i = 0; i < PageSize; i++)
            {
                if (i >= page.Count)
                {
                    // Rows past the end of a short last page are blanked; with 23 records, page 3
                    // fills rows 0 to 2 and clears rows 3 to 9.
                    dgvRecords.Rows[i].SetValues(new object[dgvRecords.Columns.Count]);
                    continue;
                }

                // Cell j is filled from TableHead[j], so grid columns must be added in table-head
                // order.
                for (int j = 0; j < recordStore.TableHead.Length; j++)
                {
                    string item = (string)recordStore.TableHead[j]["item"];
                    dgvRecords.Rows[i].Cells[j].Value = page[i][item];
                }
            }

            UpdateChartForCurrentPage(page);
        }

        /// <summary>
        /// The remaining count is computed here rather than read: TotalRec "500" and Used "120"
        /// show Remain 380. Missing or non-numeric values throw from the int casts.
        /// </summary>
        public void ShowDeviceInfo(JObject deviceInfo)
        {
            LabelTotalValue.Text = (string)deviceInfo["TotalRec"];
            LabelUsedValue.Text = (string)deviceInfo["Used"];
            LabelRemainValue.Text = ((int)deviceInfo["TotalRec"] - (int)deviceInfo["Used"]).ToString();
            LabelDeviceNameValue.Text = (string)deviceInfo["DevName"];
            LabelDeviceVersionValue.Text = (string)deviceInfo["DevVer"];
        }

        /// <summary>
        /// Removes both rows and columns. TotalCount equal to PageSize leaves the pager with a
        /// single page.
        /// </summary>
        public void ResetRecordView()
        {
            dgvRecords.Rows.Clear();
            dgvRecords.Columns.Clear();
            pagerRecords.PageSize = PageSize;
            pagerRecords.TotalCount = PageSize;
            pagerRecords.ActivePage = 1;
            ApplyPaginationLanguage(currentLanguage == "en-US");
        }

        public void SetExportEnabled(bool enabled)
        {
            btnExport.Enabled = enabled;
        }

        /// <summary>
        /// The column's name is the record field key (item) and its header is the display name.
        /// ApplyDeviceGridHeaders later finds columns by that key.
        /// </summary>
        public void AddTableColumn(string item, string name, int index)
        {
            dgvRecords.Columns.Add(item, name);
            dgvRecords.Columns[index].SortMode = DataGridViewColumnSortMode.NotSortable;
            dgvRecords.ColumnHeadersHeight = 35;
        }

        public bool HasRecordColumns => dgvRecords.Columns.Count > 0;

        /// <summary>
        /// Adds rows only as far as rowIndex, and never beyond PageSize. With rowIndex 12 the grid
        /// grows to 10 rows and the record is not shown.
        /// </summary>
        public void AddRecordToFirstPage(JObject record, JObject[] tableHead, int rowIndex)
        {
            while (dgvRecords.Rows.Count <= rowIndex && dgvRecords.Rows.Count < PageSize)
            {
                dgvRecords.Rows.Add();
            }

            if (rowIndex < 0 || rowIndex >= dgvRecords.Rows.Count)
            {
                return;
            }

            // Uses the smaller of the two counts so a head longer than the grid's columns cannot
            // index past the last cell.
            int fieldCount = Math.Min(tableHead.Length, dgvRecords.Columns.Count);
            for (int i = 0; i < fieldCount; i++)
            {
                string item = (string)tableHead[i]["item"];
                dgvRecords.Rows[rowIndex].Cells[i].Value = record[item];
            }
        }

        /// <summary>
        /// The totalPages argument is not used; the pager works out pages from TotalCount.
        /// TotalCount is at least PageSize, so 3 records still show one page and 23 show three.
        /// </summary>
        public void SetPageValue(int currentPage, int totalPages)
        {
            pagerRecords.PageSize = PageSize;
            pagerRecords.TotalCount = Math.Max(recordStore.Count, PageSize);
            pagerRecords.ActivePage = currentPage;
            ApplyPaginationLanguage(currentLanguage == "en-US");
            if (currentPage == 1)
            {
                // Only page 1 is charted here, because incoming records are written into the first
                // page.
                UpdateChartForCurrentPage(PaginationService.GetPage(recordStore.Records, 1, PageSize));
            }
        }

        /// <summary>
        /// Re-enables every action, Export included, and redraws whichever page the pager shows
        /// from the finished store.
        /// </summary>
        public void SetReceiveFinishedState()
        {
            btnReadAll.Enabled = true;
            btnClear.Enabled = true;
            btnRefresh.Enabled = true;
            btnExport.Enabled = true;
            pagerRecords.Enabled = true;
            RenderRecordPage(pagerRecords.ActivePage);
        }

        public void NotifyReceiveFinished()
        {
            MessageBox.Show(LanguageManager.GetString("Message_ReceiveOver"));
        }

        public void NotifyClearFinished()
        {
            MessageBox.Show(LanguageManager.GetString("Message_ClearOk"));
        }

        public void NotifyBaudRateChanged()
        {
            MessageBox.Show(LanguageManager.GetString("Message_BaudRateChange"));
        }

        public void ClosePortForBaudRateChange()
        {
            // Keeps this form's rate in step with the presenter before closing;
            // UpdatePortInfoLabel shows this field in standalone mode.
            BaudRate = presenter.BaudRate;
            ClosePortFromUi();
        }

        public void RequestDeviceInfo()
        {
            if (sharedSession != null)
            {
                sharedSession.RequestDeviceInfo();
            }
            else
            {
                // Standalone requests carry the version string "1.0.0" to the protocol builder.
                serialTransport.Write(DeviceProtocolService.BuildGetDeviceInfo("1.0.0"));
            }
        }

        public bool SwitchToSunnyMode()
        {
            return false;
        }

        #region Chart helpers (SunnyUI)

        /// <summary>
        /// Rebuilds the x-axis labels and the one bar series from scratch for the rows on screen.
        /// An empty or null page leaves just the "--" placeholder bar.
        /// </summary>
        private void UpdateChartForCurrentPage(IList<JObject> pageData)
        {
            barChartData.SuspendLayout();
            try
            {
                ClearChartData();

                if (pageData == null || pageData.Count == 0)
                {
                    EnsureChartPlaceholder();
                    RefreshChartSafely();
                    return;
                }

                // Bars are numbered by their overall position: on active page 3 the first bar is
                // labelled (3-1)*10+1 = 21. The Math.Max guards against an active page of 0.
                int prevCount = Math.Max(0, (pagerRecords.ActivePage - 1) * PageSize);
                for (int i = 0; i < pageData.Count; i++)
                {
                    JObject rec = pageData[i];
                    string x = GetChartXAxisLabel(prevCount + i + 1);
                    double val = TryGetChartValue(rec);
                    barChartData.Option.XAxis.Data.Add(x);
                    chartSeries.AddData(x, val);
                }

                RefreshChartSafely();
            }
            finally
            {
                barChartData.ResumeLayout(false);
            }
        }

        /// <summary>
        /// X axis label: running sequence number of the record.
        /// </summary>
        private string GetChartXAxisLabel(int sequence)
        {
            return sequence.ToString();
        }

        /// <summary>
        /// Chart value: the session's chart parameter, then Resistance, then the first numeric property in the record.
        /// </summary>
        private double TryGetChartValue(JObject record)
        {
            // A null record charts as 0. The lookups below fall through in turn, and 0 is also the
            // result when nothing numeric is found.
            if (record == null) return 0;
            string chartParam = sharedSession != null ? sharedSession.ChartParam : "Resistance";
            if (string.IsNullOrWhiteSpace(chartParam))
            {
                chartParam = "Resistance";
            }

            double value;
            if (TryGetChartValue(record, chartParam, out value))
            {
                return value;
            }

            // Skipped when the parameter is already Resistance, since that lookup would repeat the
            // first one.
            if (!string.Equals(chartParam, "Resistance", StringComparison.OrdinalIgnoreCase))
            {
                if (TryGetChartValue(record, "Resistance", out value))
                {
                    return value;
                }
            }

            if (TryGetFirstNumericValue(record, out value))
            {
                return value;
            }
            return 0;
        }

        /// <summary>
        /// First tries the parameter as a case-insensitive field key. It then tries each table-head
        /// entry whose item or display name matches the parameter, reading the record by that
        /// entry's item key.
        /// </summary>
        private bool TryGetChartValue(JObject record, string chartParam, out double value)
        {
            value = 0;

            if (TryParseNumericToken(record.GetValue(chartParam, StringComparison.OrdinalIgnoreCase), out value))
            {
                return true;
            }

            // With no table head, only the direct key lookup is possible.
            if (recordStore.TableHead == null)
            {
                return false;
            }

            for (int i = 0; i < recordStore.TableHead.Length; i++)
            {
                string item = (string)recordStore.TableHead[i]["item"];
                string name = (string)recordStore.TableHead[i]["name"];
                if (IsChartParamMatch(item, chartParam) || IsChartParamMatch(name, chartParam))
                {
                    if (TryParseNumericToken(record[item], out value))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Walks fields in the record's own order. PkgID is skipped so the packet id is never
        /// charted as a measurement.
        /// </summary>
        private bool TryGetFirstNumericValue(JObject record, out double value)
        {
            foreach (var prop in record.Properties())
            {
                if (string.Equals(prop.Name, "PkgID", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (TryParseNumericToken(prop.Value, out value))
                {
                    return true;
                }
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Accepts JSON numbers as they are. Text is parsed with invariant culture first and then
        /// the current culture. Failing both, the first signed decimal in the text is used, so
        /// "12.5 mOhm" gives 12.5.
        /// </summary>
        private static bool TryParseNumericToken(JToken token, out double value)
        {
            value = 0;
            if (token == null)
            {
                return false;
            }

            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
            {
                value = (double)token;
                return true;
            }

            // Strings, booleans and other token types all go through their text form from here on.
            var text = token.ToString();
            if (double.TryParse(text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            if (double.TryParse(text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            var match = System.Text.RegularExpressions.Regex.Match(text, @"[-+]?\d+(\.\d+)?");
            return match.Success && double.TryParse(match.Value, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Matches after normalisation when either name contains the other, then through fixed
        /// synonym groups for resistance, voltage, current, temperature and power. For example "内阻"
        /// matches "Resistance" through the resistance group.
        /// </summary>
        private static bool IsChartParamMatch(string fieldName, string chartParam)
        {
            if (string.IsNullOrWhiteSpace(fieldName) || string.IsNullOrWhiteSpace(chartParam))
            {
                return false;
            }

            var normalizedFieldName = NormalizeChartName(fieldName);
            var normalizedChartParam = NormalizeChartName(chartParam);
            // Containment works both ways, so a field normalised to "r" matches "resistance" here,
            // before the synonym checks.
            if (normalizedFieldName == normalizedChartParam ||
                normalizedFieldName.Contains(normalizedChartParam) ||
                normalizedChartParam.Contains(normalizedFieldName))
            {
                return true;
            }

            // The Chinese checks run against the raw strings, because normalisation only strips
            // spaces, underscores and hyphens and lowercases.
            if (normalizedChartParam == "resistance" || normalizedChartParam == "innerresistance" ||
                normalizedChartParam == "r" || chartParam.Contains("内阻") || chartParam.Contains("电阻"))
            {
                return normalizedFieldName.Contains("resistance") || normalizedFieldName == "r" ||
                    fieldName.Contains("内阻") || fieldName.Contains("电阻");
            }

            if (normalizedChartParam == "voltage" || normalizedChartParam == "volt" ||
                normalizedChartParam == "v" || chartParam.Contains("电压"))
            {
                return normalizedFieldName.Contains("voltage") || normalizedFieldName.Contains("volt") ||
                    normalizedFieldName == "v" || fieldName.Contains("电压");
            }

            if (normalizedChartParam == "current" || normalizedChartParam == "curr" ||
                normalizedChartParam == "i" || chartParam.Contains("电流"))
            {
                return normalizedFieldName.Contains("current") || normalizedFieldName.Contains("curr") ||
                    normalizedFieldName == "i" || fieldName.Contains("电流");
            }

            if (normalizedChartParam == "temperature" || normalizedChartParam == "temp" ||
                chartParam.Contains("温度"))
            {
                return normalizedFieldName.Contains("temperature") || normalizedFieldName.Contains("temp") ||
                    fieldName.Contains("温度");
            }

            if (normalizedChartParam == "power" || chartParam.Contains("功率"))
            {
                return normalizedFieldName.Contains("power") || fieldName.Contains("功率");
            }

            return false;
        }

        /// <summary>
        /// " Inner_Resist-ance " becomes "innerresistance". The caller has already rejected null or
        /// blank input.
        /// </summary>
        private static string NormalizeChartName(string value)
        {
            return value.Trim().Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Does nothing before InitializeChart has created the series. After that it leaves only
        /// the placeholder bar.
        /// </summary>
        private void ResetChart()
        {
            if (chartSeries != null)
            {
                ClearChartData();
                EnsureChartPlaceholder();
                RefreshChartSafely();
            }
        }

        private void InitializeChart()
        {
            barChartData.Option.Series.Clear();
            barChartData.Option.XAxis.Data.Clear();
            // One fixed series, index 0. chartSeries is the handle every other chart helper adds
            // data to or clears.
            barChartData.Option.FixedSeriesCount = 1;
            chartSeries = new UIBarSeries(0);
            chartSeries.Name = LanguageManager.GetString("Form1_TableTitle_Text");
            chartSeries.DecimalPlaces = 1;
            barChartData.Option.ShowValue = true;
            barChartData.Option.AddSeries(chartSeries);
            barChartData.Option.Title.Text = string.Empty;
            EnsureChartPlaceholder();
            RefreshChartSafely();
        }

        private void ClearChartData()
        {
            barChartData.Option.XAxis.Data.Clear();
            // Scale lines are cleared along with the data so none are left over from earlier
            // pages.
            barChartData.Option.XAxisScaleLines.Clear();
            barChartData.Option.YAxisScaleLines.Clear();
            if (chartSeries != null)
            {
                chartSeries.Clear();
            }
        }

        /// <summary>
        /// Adds a "--" bar with value 0 so the chart always has at least one category to draw.
        /// </summary>
        private void EnsureChartPlaceholder()
        {
            if (chartSeries != null)
            {
                barChartData.Option.XAxis.Data.Add("--");
                chartSeries.AddData("--", 0);
            }
        }

        private void RefreshChartSafely()
        {
            if (barChartData == null || barChartData.IsDisposed)
            {
                return;
            }

            barChartData.Refresh();
        }

        #endregion

        #region Language helpers (SunnyUI)

        /// <summary>
        /// May run before InitializeLanguage sets currentLanguage, and then shows Chinese. Example
        /// connected text: "Connected:COM3 - 115200".
        /// </summary>
        private void UpdatePortInfoLabel()
        {
            // Guards against calls made before InitializeComponent has created the label.
            if (lblPortInfo == null)
            {
                return;
            }

            bool isEnglish = currentLanguage == "en-US";
            if (serialTransport != null && serialTransport.IsOpen)
            {
                int baudRate = sharedSession != null ? sharedSession.BaudRate : this.BaudRate;
                lblPortInfo.Text = (isEnglish ? "Connected:" : "已连接:") + serialTransport.PortName + " - " + baudRate.ToString();
            }
            else
            {
                lblPortInfo.Text = isEnglish ? "Disconnected" : "未连接";
            }
        }

        /// <summary>
        /// Sets the shared LanguageManager culture first, then puts fixed texts on the buttons and
        /// labels. Any text LanguageManager also sets on these controls is replaced by the values
        /// here.
        /// </summary>
        private void ApplyLanguage(bool isEnglish)
        {
            LanguageManager.SetLanguage(isEnglish ? "en-US" : "zh-CN");
            LanguageManager.ApplyLanguageToForm(this);

            btnReadAll.Text = isEnglish ? "Read All" : "读取全部";
            btnClear.Text = isEnglish ? "Clear" : "清空";
            btnRefresh.Text = isEnglish ? "Refresh" : "刷新";
            btnExport.Text = isEnglish ? "Export" : "导出";
            btnDisconnect.Text = isEnglish ? "Disconnect & Return" : "断开并返回";
            uiTitlePanelRecords.Text = isEnglish ? "Records" : "历史记录";
            lblUsed.Text = isEnglish ? "Used:" : "已用:";
            lblRemain.Text = isEnglish ? "Remain:" : "剩余:";
            lblTotal.Text = isEnglish ? "Total:" : "总共:";
            lblDeviceName.Text = isEnglish ? "Device Name:" : "设备名称:";
            lblDeviceVersion.Text = isEnglish ? "Device Version:" : "设备版本:";
            ApplyLanguageLayout(isEnglish);
            ApplyPaginationLanguage(isEnglish);
            UpdatePortInfoLabel();
            // Device-supplied header and chart names are applied last so they win over the fixed
            // texts.
            ApplyDynamicMetadataFromDevice();
        }

        /// <summary>
        /// Moves the value labels to fit the wider English captions. The Chinese values (for
        /// example 59 instead of the designer's 63) differ slightly from the designer layout, so
        /// the first switch shifts them.
        /// </summary>
        private void ApplyLanguageLayout(bool isEnglish)
        {
            lblUsed.Size = new Size(isEnglish ? 58 : 50, lblUsed.Height);
            LabelUsedValue.Location = new Point(isEnglish ? 74 : 59, LabelUsedValue.Top);
            lblRemain.Size = new Size(isEnglish ? 72 : 50, lblRemain.Height);
            lblRemain.Location = new Point(isEnglish ? 126 : 124, lblRemain.Top);
            LabelRemainValue.Location = new Point(isEnglish ? 198 : 168, LabelRemainValue.Top);
            lblTotal.Size = new Size(isEnglish ? 58 : 50, lblTotal.Height);
            lblTotal.Location = new Point(isEnglish ? 256 : 249, lblTotal.Top);
            LabelTotalValue.Location = new Point(isEnglish ? 314 : 293, LabelTotalValue.Top);

            lblDeviceName.Size = new Size(isEnglish ? 118 : 100, lblDeviceName.Height);
            LabelDeviceNameValue.Location = new Point(isEnglish ? 132 : 98, LabelDeviceNameValue.Top);
            lblDeviceVersion.Size = new Size(isEnglish ? 132 : 100, lblDeviceVersion.Height);
            lblDeviceVersion.Location = new Point(isEnglish ? 344 : 316, lblDeviceVersion.Top);
            LabelDeviceVersionValue.Location = new Point(isEnglish ? 476 : 399, LabelDeviceVersionValue.Top);
        }

        /// <summary>
        /// Relabels the pager's inner controls by their child names. A name that is not found is
        /// skipped, so a pager without those children keeps its own texts.
        /// </summary>
        private void ApplyPaginationLanguage(bool isEnglish)
        {
            pagerRecords.ShowText = true;
            pagerRecords.AccessibleName = isEnglish ? "Record pagination" : "记录分页";

            SetControlText(pagerRecords, "uiLabel1", isEnglish ? "Page" : "第");
            SetControlText(pagerRecords, "uiLabel2", isEnglish ? string.Empty : "页");
            SetControlText(pagerRecords, "b0", isEnglish ? "Prev" : "上一页");
            SetControlText(pagerRecords, "b16", isEnglish ? "Next" : "下一页");
            SetControlText(pagerRecords, "btnSelect", isEnglish ? "Go" : "选择");
            pagerRecords.Invalidate();
        }

        private static void SetControlText(Control parent, string controlName, string text)
        {
            // Searches all nested children and changes only the first match.
            Control[] matches = parent.Controls.Find(controlName, true);
            if (matches.Length > 0)
            {
                matches[0].Text = text;
            }
        }

        private void ApplyDynamicMetadataFromDevice()
        {
            ApplyDeviceGridHeaders();
            UpdateChartMetadataFromDevice();
        }

        /// <summary>
        /// Renames grid headers from the device's table head, matching columns by item key. An
        /// entry whose display name is blank keeps its key as the header.
        /// </summary>
        private void ApplyDeviceGridHeaders()
        {
            if (!recordStore.HasTableHead || dgvRecords.Columns.Count == 0)
            {
                return;
            }

            // Uses the smaller of head length and column count so a head with more entries than
            // the grid has columns is cut short.
            int fieldCount = Math.Min(recordStore.TableHead.Length, dgvRecords.Columns.Count);
            for (int i = 0; i < fieldCount; i++)
            {
                string item = (string)recordStore.TableHead[i]["item"];
                string name = (string)recordStore.TableHead[i]["name"];
                if (dgvRecords.Columns.Contains(item))
                {
                    dgvRecords.Columns[item].HeaderText = string.IsNullOrWhiteSpace(name) ? item : name;
                }
            }
        }

        private void UpdateChartMetadataFromDevice()
        {
            string chartName = GetDeviceChartParamName();
            uiTitlePanelChart.Text = chartName;
            if (chartSeries != null)
            {
                chartSeries.Name = chartName;
            }
            if (barChartData != null)
            {
                barChartData.Invalidate();
            }
        }

        /// <summary>
        /// Returns the display name of the first table-head entry whose item or name matches the
        /// chart parameter. With {item:"R1", name:"内阻"} and parameter "Resistance", "内阻" is
        /// returned; with no match the raw parameter is returned.
        /// </summary>
        private string GetDeviceChartParamName()
        {
            string chartParam = sharedSession != null ? sharedSession.ChartParam : "Resistance";
            if (string.IsNullOrWhiteSpace(chartParam))
            {
                chartParam = "Resistance";
            }

            if (recordStore.HasTableHead)
            {
                for (int i = 0; i < recordStore.TableHead.Length; i++)
                {
                    string item = (string)recordStore.TableHead[i]["item"];
                    string name = (string)recordStore.TableHead[i]["name"];
                    if (IsChartParamMatch(item, chartParam) || IsChartParamMatch(name, chartParam))
                    {
                        // A matching entry with a blank display name falls back to the parameter
                        // itself, not to its item key.
                        return string.IsNullOrWhiteSpace(name) ? chartParam : name;
                    }
                }
            }

            return chartParam;
        }

        #endregion

        /// <summary>
        /// Stops the heartbeat first so no tick can fire mid-dispose. The extractor is disposed
        /// only in standalone mode, where this form created and fed it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                heartTimer?.Stop();
                if (sharedSession == null)
                {
                    jsonExtractor.Dispose();
                }
                // Disposing the container also disposes the serial port and timers registered with
                // it in InitializeRuntime.
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeLanguage()
        {
            // Skipped in the designer, where settings and culture lookups would run against the
            // design host.
            if (DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            // A saved language setting wins. Otherwise the default thread UI culture is used (the
            // thread's own when no default is set), and anything other than "en-US" shows Chinese.
            if (Settings.Default.Language != null && Settings.Default.Language != "")
            {
                currentLanguage = Settings.Default.Language;
            }
            else
            {
                currentLanguage = (System.Globalization.CultureInfo.DefaultThreadCurrentUICulture ?? System.Globalization.CultureInfo.CurrentUICulture).Name;
            }

            ApplyLanguage(currentLanguage == "en-US");
        }
    }
}
