/*
 * Runs each job against the device process in a connected main window. Its profile holds 23
 * records, and the grid and chart show 10 of them per page, so there are 3 pages. The controls are
 * reached through their private fields.
 */
using System.Linq;
using System.Windows.Forms;
using MELRELIX.Communication;
using Sunny.UI;
using Xunit;

namespace MELRELIX.Tests
{
    /// <summary>
    /// The main window's jobs, through ConnectForm, the session and MainSunnyForm against the device
    /// stand-in.
    /// </summary>
    public class MainWindowTests
    {
        private static string[] Column(DataGridView grid, int column)
        {
            // Value?.ToString() gives null for an empty cell, so the blank rows padding the last
            // page come out as null.
            return grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[column].Value?.ToString()).ToArray();
        }

        private static string[] Bars(MainSunnyForm form)
        {
            // Each bar is written as "key=value", where the key is the record number and the value
            // is the chart column's value.
            return Ui.Get<UIBarChart>(form, "barChartData").Option.Series[0].Data.Select(bar => bar.Key + "=" + bar.Value).ToArray();
        }

        [Fact]
        public void ReadAllFillsColumnsGridPagerAndChartAndTurnsExportOn()
        {
            Ui.Connected((device, session, form, boxes) =>
            {
                Assert.False(Ui.Get<Button>(form, "btnExport").Enabled);
                Ui.ReadAll(form, boxes);

                DataGridView grid = Ui.Get<DataGridView>(form, "dgvRecords");
                Assert.Equal(new[] { "序号", "时间", "电压(V)", "内阻(mΩ)" }, grid.Columns.Cast<DataGridViewColumn>().Select(column => column.HeaderText));
                Assert.Equal(Enumerable.Range(1, 10).Select(n => n.ToString()), Column(grid, 0));
                // 23 records at 10 per page give 3 pages.
                Assert.Equal(3, Ui.Get<UIPagination>(form, "pagerRecords").PageCount);
                // The first bar is record 1's value in the chart column, 13.02. That is the same
                // value the export writes under the resistance header.
                Assert.Equal("1=13.02", Bars(form)[0]);
                Assert.Equal(10, Bars(form).Length);
                Assert.True(Ui.Get<Button>(form, "btnExport").Enabled);
                Assert.Equal(23, session.RecordStore.Count);
            });
        }

        [Fact]
        public void NextAndPrevShowTheOtherPagesInGridAndChart()
        {
            Ui.Connected((device, session, form, boxes) =>
            {
                Ui.ReadAll(form, boxes);
                UIPagination pager = Ui.Get<UIPagination>(form, "pagerRecords");
                DataGridView grid = Ui.Get<DataGridView>(form, "dgvRecords");
                ((Button)pager.Controls["b16"]).PerformClick();
                // The asserts show that clicking b16 moves one page forward, so the page starts at
                // record 11.
                Assert.Equal("11=10.93", Bars(form)[0]);
                Assert.Equal("11", Column(grid, 0)[0]);
                ((Button)pager.Controls["b16"]).PerformClick();
                // The last page has records 21 to 23. The grid keeps its ten rows with the rest
                // left empty, while the chart shows only three bars.
                Assert.Equal(new[] { "21", "22", "23", null, null, null, null, null, null, null }, Column(grid, 0));
                Assert.Equal(3, Bars(form).Length);
                ((Button)pager.Controls["b0"]).PerformClick();
                ((Button)pager.Controls["b0"]).PerformClick();
                // The asserts show that b0 moves one page back, so two clicks return to page 1.
                Assert.Equal("1", Column(grid, 0)[0]);
                Assert.Equal("1=13.02", Bars(form)[0]);
            });
        }

        [Fact]
        public void RefreshEmptiesTheViewAndShowsTheDeviceInfoAgain()
        {
            Ui.Connected((device, session, form, boxes) =>
            {
                Ui.ReadAll(form, boxes);
                // The label is blanked first, so the wait below passes only once the device info
                // has been shown again after the refresh.
                Ui.Get<Control>(form, "LabelUsedValue").Text = string.Empty;
                Ui.Click(form, "btnRefresh");
                Assert.Equal(0, session.RecordStore.Count);
                Assert.Equal(0, Ui.Get<DataGridView>(form, "dgvRecords").Rows.Count);
                // An empty chart shows one "--" bar with value 0, not zero bars.
                Assert.Equal(new[] { "--=0" }, Bars(form));
                Assert.False(Ui.Get<Button>(form, "btnExport").Enabled);
                Ui.PumpUntil(() => Ui.Get<Control>(form, "LabelUsedValue").Text == "23");
            });
        }

        [Fact]
        public void ClearEmptiesGridAndChartSaysSoAndShowsTheEmptiedDevice()
        {
            Ui.Connected((device, session, form, boxes) =>
            {
                Ui.ReadAll(form, boxes);
                Ui.Click(form, "btnClear");
                Ui.PumpUntil(() => boxes.Shown("记录已清除"));
                Assert.Equal(0, Ui.Get<DataGridView>(form, "dgvRecords").Rows.Count);
                Assert.Equal(new[] { "--=0" }, Bars(form));
                Assert.False(Ui.Get<Button>(form, "btnExport").Enabled);
                // The device has emptied its records, so its info now reports 0 used and the full
                // 500 remaining.
                Ui.PumpUntil(() => Ui.Get<Control>(form, "LabelUsedValue").Text == "0");
                Assert.Equal("500", Ui.Get<Control>(form, "LabelRemainValue").Text);
            });
        }

        [Fact]
        public void SwitchingTheLanguageRenamesButtonsAndThenTheColumnHeaders()
        {
            Ui.Connected((device, session, form, boxes) =>
            {
                Ui.ReadAll(form, boxes);
                Ui.Click(form, "btnLangSwitch");
                // The buttons take the new language at once, while the column headers change only
                // after a later update. That is why the test waits for the header instead of
                // asserting it.
                Assert.Equal("Read All", Ui.Get<Button>(form, "btnReadAll").Text);
                Assert.Equal("en-US", Properties.Settings.Default.Language);
                DataGridView grid = Ui.Get<DataGridView>(form, "dgvRecords");
                Ui.PumpUntil(() => grid.Columns[3].HeaderText == "Resistance (mΩ)");
                Assert.Contains(device.Received, line => line.Contains("{\"PkgID\":6,\"Lang\":\"EN\"}"));
                // Switching language keeps the records that were read.
                Assert.Equal(23, session.RecordStore.Count);
            });
        }

        [Fact]
        public void ABaudRateChangeSaysSoAndEndsTheSession()
        {
            Ui.Connected((device, session, form, boxes) =>
            {
                // The device sends a PkgID 5 frame. The main window disposes itself, and the wait
                // below depends on that.
                device.AnnounceBaudRate(9600);
                Ui.PumpUntil(() => form.IsDisposed);
                Assert.True(boxes.Shown("波特率"));
                // The program then brings the connect dialog back.
                Assert.False(session.Transport.IsOpen);
            });
        }

        [Fact]
        public void LosingTheLinkWhileConnectedShowsTheCommunicationErrorOnce()
        {
            using (DeviceSession session = new DeviceSession())
            using (MessageBoxes boxes = new MessageBoxes())
            {
                MainSunnyForm form;
                using (Device device = new Device())
                {
                    // Leaving this block disposes the Device, which closes its input and waits for
                    // it to exit. That takes away the link's other end while the main window stays
                    // open.
                    form = Ui.Connect(session);
                }

                using (form)
                {
                    Ui.PumpUntil(() => boxes.Shown("错误|Input/output error"));
                    // Past the next heartbeat, no second error comes.
                    System.DateTime later = System.DateTime.Now.AddSeconds(6);
                    Ui.PumpUntil(() => System.DateTime.Now > later, 7000);
                    // MessageBoxes counts every box it closed, so a count of 1 means no other box,
                    // of any kind, was shown in this time.
                    Assert.Equal(1, boxes.Count);
                }
            }
        }
    }
}
