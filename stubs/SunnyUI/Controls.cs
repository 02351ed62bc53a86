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

        protected override void OnPaint(PaintEventArgs e)
        {
            // Drawn here, as SunnyUI draws its own buttons: Mono leaves out a text taller than the
            // space its button border leaves.
            e.Graphics.Clear(Enabled ? SystemColors.ControlLight : SystemColors.Control);
            e.Graphics.DrawRectangle(SystemPens.ControlDark, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : SystemColors.GrayText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoClipping | TextFormatFlags.HidePrefix);
        }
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
        public UIDataGridView()
        {
            // A grid for showing records: no new-row line, so Rows holds the shown rows alone.
            AllowUserToAddRows = false;
        }

        public int SelectedIndex { get; set; }
        public Color StripeOddColor { get; set; }
    }
}
