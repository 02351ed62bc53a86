// Stand-in for SunnyUI's bar chart: paints one bar per value of the first series, scaled to the
// largest, with its x label and, with ShowValue, its value.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Sunny.UI
{
    public class UIBarChart : Control
    {
        public UIBarChart()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        public UIBarOption Option { get; } = new UIBarOption();
        public Font LegendFont { get; set; }
        public Font SubFont { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            UIBarSeries series = Option.Series.FirstOrDefault();
            if (series == null || series.Data.Count == 0)
            {
                return;
            }

            const int margin = 24;
            double max = Math.Max(series.Data.Max(point => Math.Abs(point.Value)), double.Epsilon);
            float slot = (float)(Width - 2 * margin) / series.Data.Count;
            float plotHeight = Height - 3 * margin;
            for (int i = 0; i < series.Data.Count; i++)
            {
                float height = (float)(Math.Abs(series.Data[i].Value) / max * plotHeight);
                var bar = new RectangleF(margin + i * slot + slot / 6, Height - 2 * margin - height, slot * 2 / 3, height);
                e.Graphics.FillRectangle(Brushes.SteelBlue, bar);
                DrawCentred(e.Graphics, series.Data[i].Key, bar.X + bar.Width / 2, Height - 2 * margin + 4);
                if (Option.ShowValue)
                {
                    DrawCentred(e.Graphics, series.Data[i].Value.ToString("F" + series.DecimalPlaces), bar.X + bar.Width / 2, bar.Y - 16);
                }
            }
        }

        private void DrawCentred(Graphics graphics, string text, float centreX, float top)
        {
            SizeF size = graphics.MeasureString(text, Font);
            graphics.DrawString(text, Font, Brushes.Black, centreX - size.Width / 2, top);
        }
    }

    public class UIBarOption
    {
        public List<UIBarSeries> Series { get; } = new List<UIBarSeries>();
        public int FixedSeriesCount { get; set; }
        public bool ShowValue { get; set; }
        public UITitle Title { get; set; } = new UITitle();
        public UILegend Legend { get; set; }
        public UIAxis XAxis { get; } = new UIAxis();
        public List<object> XAxisScaleLines { get; } = new List<object>();
        public List<object> YAxisScaleLines { get; } = new List<object>();

        public void AddSeries(UIBarSeries series)
        {
            Series.Add(series);
        }
    }

    public class UIBarSeries
    {
        public UIBarSeries(int index)
        {
        }

        public string Name { get; set; }
        public int DecimalPlaces { get; set; }
        public List<KeyValuePair<string, double>> Data { get; } = new List<KeyValuePair<string, double>>();

        public void AddData(string name, double value)
        {
            Data.Add(new KeyValuePair<string, double>(name, value));
        }

        public void Clear()
        {
            Data.Clear();
        }
    }

    public class UITitle
    {
        public string Text { get; set; }
    }

    public class UILegend
    {
    }

    public class UIAxis
    {
        public List<string> Data { get; } = new List<string>();
    }
}
