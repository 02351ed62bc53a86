using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;

namespace MELRELIX.Services
{
    internal static class ExcelExportService
    {
        /// <summary>
        /// Writes one worksheet, a header row of the head's names and a row per record, with a
        /// clustered column chart of the chart parameter's column. An existing file is replaced.
        /// </summary>
        public static void ExportWithChart(string path, JObject[] tableHead, List<JObject> records, string chartParam)
        {
            FileInfo file = new FileInfo(path);
            if (file.Exists)
            {
                file.Delete();
            }

            using (ExcelPackage package = new ExcelPackage(file))
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Records");
                int chartColumn = 0;
                for (int column = 1; column <= tableHead.Length; column++)
                {
                    string item = (string)tableHead[column - 1]["item"];
                    string name = (string)tableHead[column - 1]["name"];
                    sheet.Cells[1, column].Value = string.IsNullOrWhiteSpace(name) ? item : name;
                    if (chartColumn == 0 && (string.Equals(item, chartParam, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, chartParam, StringComparison.OrdinalIgnoreCase)))
                    {
                        chartColumn = column;
                    }

                    for (int row = 0; row < records.Count; row++)
                    {
                        sheet.Cells[row + 2, column].Value = ToCellValue(records[row][item]);
                    }
                }

                if (chartColumn > 0 && records.Count > 0)
                {
                    ExcelChart chart = sheet.Drawings.AddChart("Chart", eChartType.ColumnClustered);
                    ExcelChartSerie serie = chart.Series.Add(
                        sheet.Cells[2, chartColumn, records.Count + 1, chartColumn].Address,
                        sheet.Cells[2, 1, records.Count + 1, 1].Address);
                    serie.Header = (string)sheet.Cells[1, chartColumn].Value;
                    chart.Title.Text = serie.Header;
                    chart.SetPosition(1, 0, tableHead.Length + 1, 0);
                    chart.SetSize(640, 400);
                }

                package.Save();
            }
        }

        private static object ToCellValue(JToken token)
        {
            switch (token?.Type)
            {
                case JTokenType.Integer:
                    return (long)token;
                case JTokenType.Float:
                    return (double)token;
                case null:
                case JTokenType.Null:
                    return null;
                default:
                    return token.ToString();
            }
        }
    }
}
