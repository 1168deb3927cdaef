// A small borderless top-most window showing a progress message; it shows itself when created.
using System.Drawing;
using System.Windows.Forms;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    public class StatusForm : Form
    {
        public StatusForm(string message)
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Fixed 320x60 pixel box; the label fills it, so the message is centred inside a
            // single-line border of that size.
            Size = new Size(320, 60);

            Label label = new Label();
            label.Dock = DockStyle.Fill;
            label.BorderStyle = BorderStyle.FixedSingle;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Text = message;
            Controls.Add(label);

            // Showing and refreshing in the constructor paints the window at once, without waiting
            // for the message loop, so creating the form is enough to display it.
            Show();
            Refresh();
        }
    }
}
