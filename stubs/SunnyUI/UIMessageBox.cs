// Stand-in for SunnyUI's message box: ShowSuccess shows the text in a small dialog that closes
// itself after the delay.
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public static class UIMessageBox
    {
        public static void ShowSuccess(string text, bool showMask, int delay)
        {
            using (var dialog = new Form { Text = text, Size = new Size(320, 120), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog })
            using (var timer = new Timer { Interval = delay })
            {
                dialog.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                timer.Tick += (sender, args) => dialog.Close();
                timer.Start();
                dialog.ShowDialog();
            }
        }
    }
}
