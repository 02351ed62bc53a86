// Stand-in for the SunnyUI controls the two forms use: each is a thin subclass of its Windows Forms
// match, and the properties set only for looks are plain properties.
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public class UIForm : Form
    {
        public string CloseAskString { get; set; }
        public Font TitleFont { get; set; }
        public int TitleHeight { get; set; }
        public Rectangle ZoomScaleRect { get; set; }
    }

    public class UIPanel : Panel
    {
        public ContentAlignment TextAlignment { get; set; }
    }

    public class UITitlePanel : UIPanel
    {
        public bool ShowText { get; set; }

        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The title is drawn in the band that the top padding leaves free.
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(0, 0, Width, Padding.Top), ForeColor);
        }
    }

    public class UISplitContainer : SplitContainer
    {
    }

    public class UIButton : Button
    {
        public Font TipsFont { get; set; }
    }

    public class UISymbolButton : UIButton
    {
        public int Symbol { get; set; }
    }

    public class UILabel : Label
    {
    }

    public class UIDataGridView : DataGridView
    {
        public int SelectedIndex { get; set; }
        public Color StripeOddColor { get; set; }
    }
}
