using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>Small borderless toast popup with rounded corners, sized to its message.</summary>
    public class ToastPopup : Form
    {
        public ToastPopup(string message)
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            // Manual start position leaves placement to the caller, which has to set Location
            // before showing.
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.BlueDeep;
            DoubleBuffered = true;
            Font = Theme.F(11f);
            var label = new Label
            {
                Text = message,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.F(11f),
                ForeColor = Theme.White,
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
            };
            Controls.Add(label);
            // The width follows the measured text plus 40 px of padding, held between 160 and 460
            // scaled px; a 100 px message gives 140, raised to 160.
            using (var g = CreateGraphics())
            {
                var sz = g.MeasureString(message, Theme.F(11f));
                int w = (int)sz.Width + Theme.Sp(40);
                if (w < Theme.Sp(160)) w = Theme.Sp(160);
                if (w > Theme.Sp(460)) w = Theme.Sp(460);
                // The height is fixed at 40, so text too long for 460 px is cut off instead of
                // wrapping into more height.
                ClientSize = new Size(w, Theme.Sp(40));
            }
            // The 20 px radius is half the 40 px height, so the short ends are fully rounded.
            try { using (var path = Theme.Rounded(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), Theme.Spf(20))) Region = new Region(path); } catch { }
        }
    }
}
