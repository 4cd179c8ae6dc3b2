using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// "Done" card: a green tick, the detail lines and one OK button. Built like ConfirmDialog
    /// (same header, widths and button row).
    /// </summary>
    public class SuccessDialog : Form
    {
        public SuccessDialog(string title, List<string> lines)
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ticket Pro";
            Icon = Theme.LoadIcon();
            BackColor = Theme.Bg;
            DoubleBuffered = true;

            int W = Theme.Sp(440f), pad = Theme.Sp(24f), hdrH = Theme.Sp(66f), actH = Theme.Sp(46f);
            int tick = Theme.Sp(36f);
            int msgX = pad + tick + Theme.Sp(14f), msgW = W - msgX - pad;
            // One label for all lines: an empty entry stays an empty line (RouterListForm puts one
            // between the code and its note as a spacer).
            string message = lines == null ? "" : string.Join("\r\n", lines.ToArray());
            Font msgFont = Theme.F(10.5f);
            int msgH = TextRenderer.MeasureText(message.Length == 0 ? " " : message, msgFont, new Size(msgW, 0), TextFormatFlags.WordBreak).Height + Theme.Sp(6f);
            if (msgH < tick) msgH = tick;
            int H = hdrH + Theme.Sp(22f) + msgH + Theme.Sp(24f) + actH + Theme.Sp(22f);
            ClientSize = new Size(W, H);

            Label msg = new Label();
            msg.Text = message;
            msg.Font = msgFont;
            msg.ForeColor = Theme.Text;
            msg.AutoSize = false;
            msg.SetBounds(msgX, hdrH + Theme.Sp(22f), msgW, msgH);
            Controls.Add(msg);

            // The tick is painted on the form itself, left of the lines.
            Rectangle tr = new Rectangle(pad, hdrH + Theme.Sp(22f), tick, tick);
            Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                using (SolidBrush b = new SolidBrush(Theme.GreenSoft)) e.Graphics.FillEllipse(b, tr);
                using (Pen p = new Pen(Theme.Green, Theme.Spf(2.6f)))
                {
                    p.StartCap = p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    e.Graphics.DrawLines(p, new PointF[] {
                        new PointF(tr.X + tick * 0.28f, tr.Y + tick * 0.52f),
                        new PointF(tr.X + tick * 0.44f, tr.Y + tick * 0.68f),
                        new PointF(tr.X + tick * 0.72f, tr.Y + tick * 0.36f) });
                }
            };

            Button ok = SUi.Btn("OK", true, W - pad - Theme.Sp(178f), H - actH - Theme.Sp(22f), Theme.Sp(178f), actH);
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;

            Controls.Add(NsTheme.Header(title, null, 66));
        }
    }
}
