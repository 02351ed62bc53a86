// Stand-in for SunnyUI's pager: Prev (b0) and Next (b16) buttons and a page label.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public delegate void OnPageChangeEventHandler(object sender, object pagingSource, int pageIndex, int count);

    public class UIPagination : UIPanel
    {
        private readonly UIButton b0 = new UIButton { Name = "b0", Text = "<", Location = new Point(4, 4), Size = new Size(90, 26) };
        private readonly UIButton b16 = new UIButton { Name = "b16", Text = ">", Location = new Point(200, 4), Size = new Size(90, 26) };
        private readonly Label pageLabel = new Label { Name = "pageLabel", Location = new Point(100, 8), Size = new Size(96, 20), TextAlign = ContentAlignment.MiddleCenter };
        private int pageSize = 20;
        private int totalCount;
        private int activePage = 1;

        public UIPagination()
        {
            Controls.Add(b0);
            Controls.Add(pageLabel);
            Controls.Add(b16);
            b0.Click += (sender, args) => ActivePage--;
            b16.Click += (sender, args) => ActivePage++;
            UpdatePageLabel();
        }

        public event OnPageChangeEventHandler PageChanged;

        public Color ButtonFillSelectedColor { get; set; }
        public bool ButtonStyleInherited { get; set; }
        public ToolStripStatusLabelBorderSides RectSides { get; set; }
        public bool ShowText { get; set; }

        public int PageSize
        {
            get { return pageSize; }
            set { pageSize = Math.Max(1, value); UpdatePageLabel(); }
        }

        public int TotalCount
        {
            get { return totalCount; }
            set { totalCount = Math.Max(0, value); UpdatePageLabel(); }
        }

        public int PageCount => Math.Max(1, (totalCount + pageSize - 1) / pageSize);

        public int ActivePage
        {
            get { return activePage; }
            set
            {
                int page = Math.Min(Math.Max(1, value), PageCount);
                if (page == activePage)
                {
                    return;
                }

                activePage = page;
                UpdatePageLabel();
                PageChanged?.Invoke(this, null, activePage, pageSize);
            }
        }

        private void UpdatePageLabel()
        {
            activePage = Math.Min(activePage, PageCount);
            pageLabel.Text = activePage + " / " + PageCount;
        }
    }
}
