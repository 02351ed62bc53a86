/*
 * Checks the Excel export. After a read-all from the device process, the workbook holds one sheet
 * with the header row, one row per record and a clustered column chart. The chart's series covers
 * the column named by ChartParam. The second test builds its head and records by hand and finds
 * the chart column by its display name, with different letter case. Both tests reopen the written
 * file with EPPlus to check it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELRELIX.Communication;
using MELRELIX.Services;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using Xunit;

namespace MELRELIX.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ExportAfterReadAllWritesHeaderRecordsAndAColumnChart()
        {
            string path = Path.Combine(Path.GetTempPath(), "melrelix-export.xlsx");
            // The plain text is not a workbook, so opening the path with ExcelPackage below only
            // works if the export replaced the existing file.
            File.WriteAllText(path, "an older file");
            Ui.Connected((device, session, form, boxes) =>
            {
                Ui.ReadAll(form, boxes);
                // What the form's Export hands on once the user has chosen the file.
                ExcelExportService.ExportWithChart(path, session.RecordStore.TableHead, new List<JObject>(session.RecordStore.Records), session.ChartParam);
            });

            using (ExcelPackage package = new ExcelPackage(new FileInfo(path)))
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Single();
                Assert.Equal(new object[] { "序号", "时间", "电压(V)", "内阻(mΩ)" }, Enumerable.Range(1, 4).Select(c => sheet.Cells[1, c].Value));
                // Row 2 holds the first record. Numeric cells come back from EPPlus as double, so
                // the record number reads as 1.0.
                Assert.Equal(new object[] { 1.0, "2026-12-01 09:07", 3.794, 13.02 }, Enumerable.Range(1, 4).Select(c => sheet.Cells[2, c].Value));
                // The 23 records fill rows 2 to 24 below the header, so row 24 holds record 23 and
                // row 25 is empty.
                Assert.Equal(23.0, sheet.Cells[24, 1].Value);
                Assert.Null(sheet.Cells[25, 1].Value);
                ExcelChart chart = sheet.Drawings.OfType<ExcelChart>().Single();
                Assert.Equal(eChartType.ColumnClustered, chart.ChartType);
                // The sheet name and the $ signs are stripped from the series address. The chart
                // column is the fourth header column, D, and its range covers one cell per record,
                // D2:D24.
                Assert.Equal("D2:D24", chart.Series[0].Series.Split('!').Last().Replace("$", ""));
            }
        }

        [Fact]
        public void TheChartColumnIsFoundByItsNameToo()
        {
            string path = Path.Combine(Path.GetTempPath(), "melrelix-export-name.xlsx");
            JObject[] head = { new JObject { ["item"] = "v", ["name"] = "Voltage" }, new JObject { ["item"] = "r", ["name"] = "Resistance" } };
            List<JObject> records = new List<JObject> { new JObject { ["v"] = 3.7, ["r"] = 12 }, new JObject { ["v"] = 3.8, ["r"] = 14 } };
            // "resistance" matches neither item key ("v", "r") as given, but it matches the name
            // "Resistance" when case is ignored. That is the second head column, B, so the series
            // covers B2:B3 for the two records.
            ExcelExportService.ExportWithChart(path, head, records, "resistance");

            using (ExcelPackage package = new ExcelPackage(new FileInfo(path)))
            {
                ExcelChart chart = package.Workbook.Worksheets.Single().Drawings.OfType<ExcelChart>().Single();
                Assert.Equal("B2:B3", chart.Series[0].Series.Split('!').Last().Replace("$", ""));
            }
        }
    }
}
