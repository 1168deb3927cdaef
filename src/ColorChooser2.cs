// Colour chooser for RGB nodes: R/G/B and H/S/V values kept in step through ColorHandler, with a swatch.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    /// <summary>
    /// A fixed-size dialog with six spin boxes and OK/Cancel buttons that only set DialogResult.
    /// Edits reach the caller as ColorChanged events and through the Color property.
    /// </summary>
    public class ColorChooser2 : Form
    {
        /// <summary>
        /// Raised after each edit the user makes in either column, carrying both forms of the new
        /// colour; setting Color from code doesn't raise it.
        /// </summary>
        public event EventHandler<ColorChangedEventArgs> ColorChanged;

        private NumericUpDown[] m_RgbUpDowns = new NumericUpDown[3];
        private NumericUpDown[] m_HsvUpDowns = new NumericUpDown[3];
        private Panel m_Swatch;
        /// <summary>
        /// True while ShowColor writes the boxes, so the ValueChanged events those writes fire
        /// return at once instead of converting again and looping.
        /// </summary>
        private bool m_Updating = false;

        public ColorChooser2(Node owner)
        {
            // The owner node is read only for its pin name in the title.
            Text = "Colour - " + owner.m_PinName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 150);

            string[] rgbTitles = { "R:", "G:", "B:" };
            string[] hsvTitles = { "H:", "S:", "V:" };
            for (int i = 0; i < 3; i++)
            {
                // Rows are 28 px apart, with RGB at x = 10 and HSV at x = 110; for example, row 2
                // (B and V) sits at y = 66.
                m_RgbUpDowns[i] = AddUpDown(rgbTitles[i], 10, 10 + i * 28);
                m_RgbUpDowns[i].ValueChanged += new EventHandler(RgbUpDown_ValueChanged);
                m_HsvUpDowns[i] = AddUpDown(hsvTitles[i], 110, 10 + i * 28);
                m_HsvUpDowns[i].ValueChanged += new EventHandler(HsvUpDown_ValueChanged);
            }

            m_Swatch = new Panel();
            m_Swatch.BorderStyle = BorderStyle.FixedSingle;
            m_Swatch.Location = new Point(210, 10);
            m_Swatch.Size = new Size(80, 76);
            Controls.Add(m_Swatch);

            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.Location = new Point(134, 116);
            okButton.Size = new Size(75, 24);
            okButton.DialogResult = DialogResult.OK;
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(215, 116);
            cancelButton.Size = new Size(75, 24);
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Every box, H, S and V included, is limited to 0..255; the label sits 3 px lower to line
        /// up with the box's text.
        /// </summary>
        private NumericUpDown AddUpDown(string title, int x, int y)
        {
            Label label = new Label();
            label.Text = title;
            label.AutoSize = true;
            label.Location = new Point(x, y + 3);
            NumericUpDown upDown = new NumericUpDown();
            upDown.Minimum = 0;
            upDown.Maximum = 255;
            upDown.Location = new Point(x + 24, y);
            upDown.Size = new Size(60, 20);
            Controls.Add(label);
            Controls.Add(upDown);
            return upDown;
        }

        public Color Color
        {
            get
            {
                // The value is read from the RGB boxes only; the HSV boxes are derived from them.
                return Color.FromArgb((int)m_RgbUpDowns[0].Value, (int)m_RgbUpDowns[1].Value, (int)m_RgbUpDowns[2].Value);
            }
            set
            {
                // The setter converts to HSV and shows both through ShowColor under m_Updating, so
                // no ColorChanged follows.
                ColorHandler.RGB rgb = new ColorHandler.RGB(value.R, value.G, value.B);
                ShowColor(rgb, ColorHandler.RGBtoHSV(rgb));
            }
        }

        private void ShowColor(ColorHandler.RGB rgb, ColorHandler.HSV hsv)
        {
            m_Updating = true;
            m_RgbUpDowns[0].Value = Clamp(rgb.Red);
            m_RgbUpDowns[1].Value = Clamp(rgb.Green);
            m_RgbUpDowns[2].Value = Clamp(rgb.Blue);
            m_HsvUpDowns[0].Value = Clamp(hsv.Hue);
            m_HsvUpDowns[1].Value = Clamp(hsv.Saturation);
            m_HsvUpDowns[2].Value = Clamp(hsv.Value);
            // The swatch is set after all six boxes, through the Color getter, so it shows the
            // clamped RGB values.
            m_Swatch.BackColor = Color;
            m_Updating = false;
        }

        /// <summary>
        /// NumericUpDown.Value throws for values outside Minimum..Maximum, so each value is forced
        /// into 0..255 first; for example, 300 becomes 255 and -5 becomes 0.
        /// </summary>
        private static int Clamp(int value)
        {
            return Math.Max(0, Math.Min(255, value));
        }

        private void RgbUpDown_ValueChanged(object sender, EventArgs e)
        {
            if (m_Updating)
            {
                return;
            }
            // All three RGB boxes are read, not just the sender, and the HSV column is recomputed
            // from them before ShowColor rewrites everything.
            ColorHandler.RGB rgb = new ColorHandler.RGB((int)m_RgbUpDowns[0].Value, (int)m_RgbUpDowns[1].Value, (int)m_RgbUpDowns[2].Value);
            ColorHandler.HSV hsv = ColorHandler.RGBtoHSV(rgb);
            ShowColor(rgb, hsv);
            OnColorChanged(rgb, hsv);
        }

        private void HsvUpDown_ValueChanged(object sender, EventArgs e)
        {
            if (m_Updating)
            {
                return;
            }
            ColorHandler.HSV hsv = new ColorHandler.HSV((int)m_HsvUpDowns[0].Value, (int)m_HsvUpDowns[1].Value, (int)m_HsvUpDowns[2].Value);
            // The HSV edit is converted to RGB, and ShowColor then writes the same HSV values
            // back, which changes nothing under the guard.
            ColorHandler.RGB rgb = ColorHandler.HSVtoRGB(hsv);
            ShowColor(rgb, hsv);
            OnColorChanged(rgb, hsv);
        }

        private void OnColorChanged(ColorHandler.RGB rgb, ColorHandler.HSV hsv)
        {
            if (ColorChanged != null)
            {
                ColorChanged(this, new ColorChangedEventArgs(rgb, hsv));
            }
        }
    }
}
