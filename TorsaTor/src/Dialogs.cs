/*
 * Shows a power-cycle prompt and a voucher shelf-life settings dialog. PowerCyclePanel paints
 * everything itself: a WinForms timer advances a shared elapsedMs counter, and each repaint
 * derives the countdown, plug position and spinner angle from that one value. PowerCycleForm hosts
 * the panel and closes when its Continue button fires ContinueClicked. VoucherLifeForm reads and
 * writes pruning preferences through Prefs and shows the local archive count. Its manual prune
 * runs VoucherMaintenance through Bg, then hands the result to Ui to restore the button, refresh
 * the status and report.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorsaTor
{
    /// <summary>
    /// "Power the router off, wait 10 seconds, plug it back in" panel. The animation
    /// is driven by a 40 ms timer over a 2.6 s cycle: 0-0.9 s the adapter plug slides
    /// out of the socket, 0.9-1.3 s it hangs unplugged, 1.3-2.2 s the plug slides
    /// back in, 2.2-2.6 s idle. The on-screen countdown runs from 10 to 0 while the
    /// panel is visible.
    /// </summary>
    public class PowerCyclePanel : Panel
    {
        /// <summary>
        /// Each tick adds exactly this much to elapsedMs whatever the real delay was, so animation
        /// time is counted in ticks; late ticks make the countdown run slower than the wall clock.
        /// </summary>
        private const int TickMs = 40;
        /// <summary>Length of one full animation cycle.</summary>
        private const int CycleMs = 2600;
        /// <summary>Length of the plug pull / push segments within a cycle.</summary>
        private const int SpanMs = 900;
        /// <summary>Length of the countdown in seconds.</summary>
        private const int TotalSeconds = 10;

        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so the handler can change elapsedMs
        /// and call Invalidate directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer;
        private readonly Button btnContinue;

        /// <summary>
        /// Raised only from the button; the panel never closes or hides anything itself, so the
        /// host decides what Continue means.
        /// </summary>
        public event EventHandler ContinueClicked;
        /// <summary>
        /// The single clock for the countdown, plug animation and spinner. Hiding the panel stops
        /// the timer but keeps this value, so showing it again resumes where it left off unless
        /// Reset is called.
        /// </summary>
        private int elapsedMs;

        public PowerCyclePanel()
        {
            DoubleBuffered = true;
            BackColor = Theme.Bg;
            // UserPaint with the double-buffer flags lets OnPaint draw every frame without flicker
            // at about 25 repaints a second, and ResizeRedraw repaints everything on resize
            // because all positions come from Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            timer = new System.Windows.Forms.Timer();
            timer.Interval = TickMs;
            timer.Tick += delegate
            {
                elapsedMs += TickMs;
                Invalidate();
            };

            // Created at position 0,0; its real bounds come from LayoutContinue whenever the panel
            // resizes.
            btnContinue = SUi.Btn("Continue", true, 0, 0, Theme.Sp(200), Theme.Sp(48));
            btnContinue.Click += delegate
            {
                if (ContinueClicked != null) ContinueClicked(this, EventArgs.Empty);
            };
            Controls.Add(btnContinue);
        }

        /// <summary>Restart the animation from the top.</summary>
        public void Reset()
        {
            elapsedMs = 0;
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The timer runs only while the panel is visible, so the countdown does not advance
            // when it is hidden.
            if (Visible)
            {
                timer.Start();
                Invalidate();
            }
            else
            {
                timer.Stop();
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutContinue();
        }

        // ---- Geometry ----

        private RectangleF CardRect()
        {
            // The card is inset 16 on the left and right and 14 at the top and bottom, so height
            // loses 28 in total.
            int pad = Theme.Sp(16);
            return new RectangleF(pad, Theme.Sp(14), Width - pad * 2, Height - Theme.Sp(28));
        }

        private void LayoutContinue()
        {
            // OnResize can run before the constructor has assigned the button; the check skips
            // layout until it exists.
            if (btnContinue == null) return;
            RectangleF card = CardRect();
            int h = Theme.Sp(48);
            int pad = Theme.Sp(20);
            // The button spans the card width minus 20 on each side, with a floor of 120, and its
            // bottom edge sits 20 above the card's bottom.
            int bw = (int)card.Width - pad * 2;
            if (bw < Theme.Sp(120)) bw = Theme.Sp(120);
            btnContinue.SetBounds((int)card.X + pad, (int)(card.Bottom - pad - h), bw, h);
        }

        private int SecondsLeft()
        {
            // Integer division floors the seconds, so 10 shows for the whole first second:
            // elapsedMs 3999 gives 10 - 3 = 7. After ten seconds the result is clamped, so 12000
            // gives -2, which becomes 0.
            int left = TotalSeconds - elapsedMs / 1000;
            return left < 0 ? 0 : left;
        }

        // ---- Painting ----

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.SetAA(e.Graphics);
            Graphics g = e.Graphics;
            using (SolidBrush b = new SolidBrush(Theme.Bg)) g.FillRectangle(b, ClientRectangle);

            RectangleF card = CardRect();
            Theme.Shadow(g, card, Theme.Spf(16), 2);
            using (SolidBrush cb = new SolidBrush(Theme.White)) Theme.FillRounded(g, card, Theme.Spf(16), cb);
            using (Pen p = new Pen(Theme.Line, 1f)) Theme.DrawRounded(g, card, Theme.Spf(16), p);

            float innerPad = Theme.Spf(20);
            float left = card.X + innerPad;
            float right = card.Right - innerPad;
            float contentW = right - left;
            // y is a running cursor; each block below adds a fixed height rather than a measured
            // one.
            float y = card.Y + Theme.Spf(22);

            using (Font f = NsMyanmar.FB(13.5f))
            using (SolidBrush b = new SolidBrush(Theme.Text))
                g.DrawString("Power cable ကို ဖြုတ်ပါ", f, b, left, y);
            y += Theme.Spf(28);

            using (Font f = NsMyanmar.F(10.5f))
            using (SolidBrush b = new SolidBrush(Theme.Text2))
            using (StringFormat fmt = Theme.SF(StringAlignment.Near, StringAlignment.Near))
            {
                // LineLimit shows only lines that fit wholly inside the 46-high box, so any text
                // past two or so lines is dropped rather than clipped halfway.
                fmt.FormatFlags = StringFormatFlags.LineLimit;
                string msg = "Router ရဲ့ Power ကြိုးကို ဆွဲဖြုတ် လိုက်ပါ — ပြီးရင် ၁၀ စက်ကန့် စောင့်ပြီး ပြန်တပ်ပေးပါ။";
                g.DrawString(msg, f, b, new RectangleF(left, y, contentW, Theme.Spf(46)), fmt);
            }
            y += Theme.Spf(56);

            float artH = Theme.Spf(150);
            float countdownW = Theme.Spf(104);
            // Despite its name, countdownLeft is the ring's centre x: the right edge minus half
            // the 104 ring width minus 2. DrawRing treats it as a centre.
            float countdownLeft = right - countdownW / 2 - Theme.Spf(2);
            float countdownCy = y + artH / 2;

            // The illustration takes the width left after the ring and a 14 gap, but never less
            // than 110.
            RectangleF artRect = new RectangleF(left, y, contentW - countdownW - Theme.Spf(14), artH);
            if (artRect.Width < Theme.Spf(110)) artRect.Width = Theme.Spf(110);
            DrawIllustration(g, artRect, PlugOutAmount());
            DrawRing(g, countdownLeft, countdownCy, countdownW);
            y += artH + Theme.Spf(6);

            DrawStep(g, left, y, contentW, 1, "Power ကြိုးကို ဖြုတ်ပါ", "Adapter ကို socket မှ ဆွဲထုတ်ပါ", null); y += Theme.Spf(52);
            // Only the waiting step gets a chip, and it shows the live countdown.
            DrawStep(g, left, y, contentW, 2, "၁၀ စက်ကန့် စောင့်ပါ", "LED အားလုံး မှိန်းသွားသည်", CountLabel()); y += Theme.Spf(52);
            DrawStep(g, left, y, contentW, 3, "ပြန်တပ်ပါ", "Router ပြန်တက်လာသည်အထိ စောင့်ပါ", null); y += Theme.Spf(52);

            DrawRunning(g, left, y + Theme.Spf(6), contentW);
        }

        private string CountLabel()
        {
            int left = SecondsLeft();
            // Pads to two digits: 10 gives "00:10", 7 gives "00:07", 0 gives "00:00". Any value
            // below TotalSeconds has a single digit.
            return "00:" + (left < TotalSeconds ? "0" + left : left.ToString());
        }

        /// <summary>
        /// 0..1 fraction of the adapter plug currently hanging out of the socket.
        /// One 2600 ms cycle: 0-900 ms plugs out, 900-1300 ms holds unplugged,
        /// 1300-2200 ms plugs back in, 2200-2600 ms holds plugged in.
        /// </summary>
        private float PlugOutAmount()
        {
            // Worked through with the literal 400 as the hold length: t=450 gives 0.5, t=1100
            // gives 1, t=1750 gives 1 - (1750-1300)/900 = 0.5, and t=2400 gives 0. The final
            // plugged-in hold is 2600 - 1800 - 400 = 400 ms.
            int t = elapsedMs % CycleMs;
            if (t < SpanMs) return t / (float)SpanMs;
            if (t < SpanMs + 400) return 1f;
            if (t < SpanMs * 2 + 400) return 1f - (t - SpanMs - 400) / (float)SpanMs;
            return 0f;
        }

        private float SpinnerAngle()
        {
            // One full turn a second; for example, 250 ms into a second gives 90 degrees.
            return (elapsedMs % 1000) / 1000f * 360f;
        }

        private static void FillRR(Graphics g, Brush b, float x, float y, float w, float h, float r)
        {
            using (GraphicsPath gp = Theme.Rounded(new RectangleF(x, y, w, h), r)) g.FillPath(b, gp);
        }

        private static void StrokeRR(Graphics g, Pen pen, float x, float y, float w, float h, float r)
        {
            using (GraphicsPath gp = Theme.Rounded(new RectangleF(x, y, w, h), r)) g.DrawPath(pen, gp);
        }

        private void DrawRing(Graphics g, float cx, float cy, float d)
        {
            // The radius is 6 inside half the diameter. An 8-wide pen extends 4 outward from the
            // path, so the stroke stays inside the space given to the ring.
            float r = d / 2f - Theme.Spf(6);
            RectangleF rect = new RectangleF(cx - r, cy - r, r * 2, r * 2);
            using (Pen track = new Pen(Theme.BlueLight, Theme.Spf(8))) g.DrawEllipse(track, rect);
            // The remaining fraction sets the arc's sweep from the top (-90 degrees). The negative
            // sweep draws counter-clockwise, so the amber arc shrinks as seconds pass: 7 left
            // sweeps -252 degrees. At 0 no arc is drawn.
            float frac = SecondsLeft() / (float)TotalSeconds;
            if (frac > 0)
            {
                using (Pen arc = new Pen(Theme.Amber, Theme.Spf(8)))
                {
                    arc.StartCap = LineCap.Round;
                    arc.EndCap = LineCap.Round;
                    g.DrawArc(arc, rect, -90, -360 * frac);
                }
            }
            string n = SecondsLeft().ToString();
            using (Font f = Theme.FB(28))
            using (SolidBrush b = new SolidBrush(Theme.Text))
            using (StringFormat fmt = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                g.DrawString(n, f, b, new RectangleF(cx - r, cy - r - Theme.Spf(6), r * 2, r * 2 + Theme.Spf(6)), fmt);
            using (Font f = Theme.FB(7))
            using (SolidBrush b = new SolidBrush(Theme.Text3))
            using (StringFormat fmt = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                g.DrawString("SECONDS", f, b, new RectangleF(cx - r, cy + Theme.Spf(14), r * 2, Theme.Spf(14)), fmt);
        }

        private void DrawStep(Graphics g, float x, float y, float w, int n, string title, string sub, string chip)
        {
            // Draws a numbered bubble, then the title; the chip and subtitle are each skipped when
            // null or empty.
            float bubble = Theme.Spf(26);
            using (SolidBrush bb = new SolidBrush(Theme.BlueLight)) g.FillEllipse(bb, x, y, bubble, bubble);
            using (Font f = Theme.FB(12))
            using (SolidBrush b = new SolidBrush(Theme.Blue))
            using (StringFormat fmt = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                g.DrawString(n.ToString(), f, b, new RectangleF(x, y - Theme.Spf(1), bubble, bubble), fmt);

            float textX = x + bubble + Theme.Spf(12);
            float titleW;
            using (Font f = NsMyanmar.FB(11.5f))
            {
                // The title is measured so that the chip can start 8 past the title's actual end.
                titleW = g.MeasureString(title, f).Width;
                using (SolidBrush b = new SolidBrush(Theme.Text)) g.DrawString(title, f, b, textX, y - Theme.Spf(1));
            }
            if (!string.IsNullOrEmpty(chip))
            {
                float cw = Theme.Spf(46), ch = Theme.Spf(20);
                float cx = textX + titleW + Theme.Spf(8);
                // A corner radius of half the chip height turns the rounded rectangle into a pill.
                using (SolidBrush cb = new SolidBrush(Theme.AmberSoft)) FillRR(g, cb, cx, y - Theme.Spf(1), cw, ch, ch / 2);
                using (Font f = Theme.FB(9.5f))
                using (SolidBrush b = new SolidBrush(Theme.Amber))
                using (StringFormat fmt = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                    g.DrawString(chip, f, b, new RectangleF(cx, y - Theme.Spf(1), cw, ch), fmt);
            }
            if (!string.IsNullOrEmpty(sub))
            {
                using (Font f = NsMyanmar.F(9f))
                using (SolidBrush b = new SolidBrush(Theme.Text3))
                    g.DrawString(sub, f, b, textX, y + Theme.Spf(18));
            }
        }

        private void DrawRunning(Graphics g, float x, float y, float w)
        {
            float s = Theme.Spf(18);
            float cx = x, cy = y + Theme.Spf(1);
            // The 18-square spinner is inset 2 on every side so the 2.4 pen stays inside it. A
            // 100-degree arc is drawn at the current spinner angle.
            RectangleF r = new RectangleF(cx + Theme.Spf(2), cy + Theme.Spf(2), s - Theme.Spf(4), s - Theme.Spf(4));
            using (Pen track = new Pen(Theme.BlueLight, Theme.Spf(2.4f))) g.DrawEllipse(track, r);
            using (Pen arc = new Pen(Theme.Blue, Theme.Spf(2.4f)))
            {
                arc.StartCap = LineCap.Round;
                arc.EndCap = LineCap.Round;
                g.DrawArc(arc, r, SpinnerAngle(), 100);
            }
            string text = "Router ပြန်တက်နေသည်… စောင့်ပေးပါ";
            using (Font f = NsMyanmar.F(10.5f))
            using (SolidBrush b = new SolidBrush(Theme.Text2))
                g.DrawString(text, f, b, cx + s + Theme.Spf(10), y);
        }

        private void DrawIllustration(Graphics g, RectangleF a, float outT)
        {
            // The artwork is laid out in a 230 by 128 unit space scaled by k to the rect height
            // and centred in the rect. For example, a height of 150 gives k of about 1.17 and a
            // width of about 270.
            float k = a.Height / 128f;
            float aw = 230 * k, ah = 128 * k;
            float ax = a.X + (a.Width - aw) / 2;
            float ay = a.Y + (a.Height - ah) / 2;
            // At outT = 1 the plug, pins and cord end move 42 units right; everything else in the
            // drawing stays fixed.
            float off = outT * 42 * k;

            using (SolidBrush white = new SolidBrush(Theme.White)) FillRR(g, white, ax + 34*k, ay + 46*k, 120*k, 52*k, 10*k);
            using (Pen border = new Pen(Theme.Hex("#C9DBE8"), 1.2f*k)) StrokeRR(g, border, ax + 34*k, ay + 46*k, 120*k, 52*k, 10*k);
            using (SolidBrush dark = new SolidBrush(Theme.BlueDeep)) FillRR(g, dark, ax + 34*k, ay + 46*k, 120*k, 14*k, 7*k);
            float[] lights = { 51, 63, 75 };
            Color[] lc = { Theme.Green, Theme.Amber, Theme.Red };
            for (int i = 0; i < 3; i++)
            {
                using (SolidBrush b = new SolidBrush(lc[i])) g.FillEllipse(b, ax + lights[i]*k, ay + 50*k, 6*k, 6*k);
            }
            using (SolidBrush line = new SolidBrush(Theme.Line))
            {
                FillRR(g, line, ax + 48*k, ay + 70*k, 26*k, 4*k, 2*k);
                FillRR(g, line, ax + 82*k, ay + 70*k, 26*k, 4*k, 2*k);
            }
            using (SolidBrush soft = new SolidBrush(Theme.BlueSoft)) FillRR(g, soft, ax + 48*k, ay + 80*k, 60*k, 4*k, 2*k);
            using (SolidBrush blue = new SolidBrush(Theme.Blue)) FillRR(g, blue, ax + 96*k, ay + 18*k, 4*k, 30*k, 2*k);
            using (SolidBrush blue = new SolidBrush(Theme.Blue)) g.FillEllipse(blue, ax + 93*k, ay + 11*k, 10*k, 10*k);

            // This ring on the router's right side is the socket, where the cord's fixed end
            // starts.
            using (SolidBrush amberSoft = new SolidBrush(Theme.AmberSoft)) g.FillEllipse(amberSoft, ax + 145*k, ay + 63*k, 18*k, 18*k);
            using (Pen amber = new Pen(Theme.Amber, 2f*k)) g.DrawEllipse(amber, ax + 145*k, ay + 63*k, 18*k, 18*k);
            using (Pen cord = new Pen(Theme.Amber, 3.4f*k))
            {
                cord.StartCap = LineCap.Round;
                cord.EndCap = LineCap.Round;
                // Only the last two control points take off, so the curve stretches as the plug
                // moves away while staying attached at the socket.
                g.DrawBezier(cord,
                    new PointF(ax + 163*k, ay + 72*k), new PointF(ax + 176*k, ay + 72*k),
                    new PointF(ax + 176*k + off, ay + 58*k), new PointF(ax + 190*k + off, ay + 58*k));
            }
            using (SolidBrush prong = new SolidBrush(Theme.BlueDeep)) FillRR(g, prong, ax + 188*k + off, ay + 49*k, 14*k, 18*k, 4*k);
            using (SolidBrush pin = new SolidBrush(Theme.Text3))
            {
                FillRR(g, pin, ax + 202*k + off, ay + 54*k, 10*k, 3*k, 1.5f*k);
                FillRR(g, pin, ax + 202*k + off, ay + 60*k, 10*k, 3*k, 1.5f*k);
            }
            // The arrow is drawn without off, so it stays in place while the plug slides over it.
            using (Pen arrow = new Pen(Theme.Red, 3f*k))
            {
                arrow.StartCap = LineCap.Round;
                arrow.EndCap = LineCap.Round;
                g.DrawLine(arrow, ax + 212*k, ay + 58*k, ax + 226*k, ay + 58*k);
                g.DrawLines(arrow, new PointF[]{ new PointF(ax + 222*k, ay + 52*k), new PointF(ax + 229*k, ay + 58*k), new PointF(ax + 222*k, ay + 64*k) });
            }

            // Sparks appear only in the last 30% of the pull. sp maps outT from 0.7..1 to 0..1,
            // raising the amber alpha from 120 to 255 and the red from 90 to 210. For example,
            // outT 0.85 gives sp 0.5, with alphas 187 and 150.
            if (outT > 0.7f)
            {
                float sp = (outT - 0.7f) / 0.3f;
                using (Pen spark = new Pen(Theme.Alpha(Theme.Amber, (int)(120 + 135 * sp)), 2.4f*k))
                using (Pen sparkR = new Pen(Theme.Alpha(Theme.Red, (int)(90 + 120 * sp)), 1.8f*k))
                {
                    spark.StartCap = LineCap.Round; spark.EndCap = LineCap.Round;
                    sparkR.StartCap = LineCap.Round; sparkR.EndCap = LineCap.Round;
                    float baseX = ax + 154*k, baseY = ay + 72*k;
                    g.DrawLines(spark, new PointF[]{ new PointF(baseX + 2*k, baseY - 12*k), new PointF(baseX + 8*k, baseY - 20*k), new PointF(baseX + 3*k, baseY - 22*k), new PointF(baseX + 11*k, baseY - 30*k) });
                    g.DrawLines(sparkR, new PointF[]{ new PointF(baseX - 6*k, baseY - 16*k), new PointF(baseX - 12*k, baseY - 24*k), new PointF(baseX - 7*k, baseY - 26*k), new PointF(baseX - 14*k, baseY - 33*k) });
                    g.DrawLines(sparkR, new PointF[]{ new PointF(baseX + 4*k, baseY + 12*k), new PointF(baseX + 10*k, baseY + 18*k) });
                }
            }
        }
    }

    /// <summary>
    /// Wraps the power-cycle panel in a dialog body. Pressing Continue closes the dialog.
    /// </summary>
    public class PowerCycleForm : SDialog
    {
        public PowerCycleForm() : base("Power cycle required", "Device mode update ပြီးပါပြီး", 560, 660)
        {
            PowerCyclePanel panel = new PowerCyclePanel();
            panel.Dock = DockStyle.Fill;
            panel.ContinueClicked += delegate { Close(); };
            // Scrolling is turned off; the panel is docked to fill the body and lays out from its
            // own size.
            SBody.AutoScroll = false;
            SBody.Controls.Add(panel);
        }
    }

    /// <summary>
    /// Voucher shelf-life settings: toggles automatic pruning of unused vouchers,
    /// sets how many days they are kept, and offers a manual prune.
    /// </summary>
    public class VoucherLifeForm : SDialog
    {
        /// <summary>
        /// When router is null, client is also null, and PruneNow refuses to run.
        /// </summary>
        private readonly RouterConfig router;
        private readonly MikrotikClient client;
        private CheckBox chkAuto;
        private ComboBox cmbDays;
        private Label lblState;
        private Button btnPrune;
        /// <summary>
        /// Holds "30" to "90", which is 61 entries, so an entry's index equals its day count minus
        /// 30.
        /// </summary>
        private static readonly string[] DayChoices = BuildDays();

        private static string[] BuildDays()
        {
            System.Collections.Generic.List<string> l = new System.Collections.Generic.List<string>();
            for (int d = 30; d <= 90; d++) l.Add(d.ToString());
            return l.ToArray();
        }

        public VoucherLifeForm(RouterConfig router) : base("Voucher Shelf-life", "Auto-archive & prune unused codes",
            520, 460)
        {
            this.router = router;
            client = router == null ? null : new MikrotikClient(router);
            int m = Theme.Sp(20), w = ClientSize.Width - m * 2;
            int y = Theme.Sp(18);

            SUi.Card(SBody, new Rectangle(m, y, w, Theme.Sp(150)));
            SBody.Controls.Add(SUi.Label("Unused voucher shelf-life", Theme.FB(11.5f), Theme.Text,
                m + Theme.Sp(18), y + Theme.Sp(16), w - Theme.Sp(36), Theme.Sp(22)));
            SBody.Controls.Add(SUi.Label("Codes that were never used are archived and removed once they pass this age.",
                Theme.F(9.5f), Theme.Text2,
                m + Theme.Sp(18), y + Theme.Sp(40), w - Theme.Sp(36), Theme.Sp(34)));
            chkAuto = SUi.Check("Prune unused vouchers automatically", Prefs.PruneEnabled(),
                m + Theme.Sp(18), y + Theme.Sp(78), w - Theme.Sp(36));
            SBody.Controls.Add(chkAuto);
            SBody.Controls.Add(SUi.Label("Keep for", Theme.F(10.5f), Theme.Text,
                m + Theme.Sp(18), y + Theme.Sp(112), Theme.Sp(70), Theme.Sp(24)));
            // The saved day count maps to an index by subtracting 30; for example, 45 days selects
            // index 15.
            cmbDays = SUi.Combo(DayChoices, Prefs.ShelfLifeDays() - 30,
                m + Theme.Sp(86), y + Theme.Sp(108), Theme.Sp(70));
            SBody.Controls.Add(cmbDays);
            SBody.Controls.Add(SUi.Label("days  (30 - 90)", Theme.F(10.5f), Theme.Text2,
                m + Theme.Sp(164), y + Theme.Sp(112), Theme.Sp(140), Theme.Sp(24)));
            y += Theme.Sp(170);

            SUi.Card(SBody, new Rectangle(m, y, w, Theme.Sp(96)));
            SBody.Controls.Add(SUi.Label("Maintenance", Theme.FB(11.5f), Theme.Text,
                m + Theme.Sp(18), y + Theme.Sp(14), w - Theme.Sp(36), Theme.Sp(22)));
            lblState = SUi.Label(StateText(), Theme.F(9.5f), Theme.Text2,
                m + Theme.Sp(18), y + Theme.Sp(38), w - Theme.Sp(150), Theme.Sp(40));
            SBody.Controls.Add(lblState);
            btnPrune = SUi.Btn("Prune now", false, m + w - Theme.Sp(132), y + Theme.Sp(30), Theme.Sp(114), Theme.Sp(38));
            btnPrune.Click += delegate { PruneNow(); };
            SBody.Controls.Add(btnPrune);
            y += Theme.Sp(120);

            Button save = SUi.Btn("Save", true, m, y, w, Theme.Sp(46));
            save.Click += delegate { SaveAndClose(); };
            SBody.Controls.Add(save);
        }

        private string StateText()
        {
            // -1 marks an unavailable local store and selects the "unavailable" text. Without a
            // router, the count is asked for under an empty id.
            int n = LocalDb.Available ? LocalDb.ArchiveCount(router == null ? "" : router.Id) : -1;
            string archive = n >= 0 ? n + " archived locally" : "archive store unavailable";
            return "Status: " + VoucherMaintenance.ShelfLifeSummary() + "  ·  " + archive;
        }

        private void SaveAndClose()
        {
            // Saving needs no router; it writes both preferences before closing.
            Prefs.SetPruneEnabled(chkAuto.Checked);
            // Fall back to 90 if the combo text does not parse. TryParse overwrites its out value
            // with 0 on failure, so the fallback is set after it.
            int days;
            if (!int.TryParse(cmbDays.Text, out days)) days = 90;
            Prefs.SetShelfLifeDays(days);
            Close();
        }

        private void PruneNow()
        {
            if (client == null || router == null) { ConfirmDialog.Info(DialogOwner(), "Voucher Shelf-life", "No router selected."); return; }
            // Pressing Prune now also turns automatic pruning on in Prefs even if the checkbox is
            // unchecked. The day count is saved only when the combo text parses.
            Prefs.SetPruneEnabled(true);
            int days;
            if (int.TryParse(cmbDays.Text, out days)) Prefs.SetShelfLifeDays(days);
            // The button stays disabled until the Ui delegate re-enables it, so repeated clicks
            // cannot start overlapping prunes.
            btnPrune.Enabled = false;
            btnPrune.Text = "Pruning…";
            Bg(delegate
            {
                int count = 0;
                string err = null;
                try
                {
                    // Any exception is reduced to its message here rather than rethrown, so the Ui
                    // step always runs and reports either the count or the failure.
                    count = VoucherMaintenance.PruneOldUnused(client, router.Id);
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                Ui(delegate
                {
                    btnPrune.Enabled = true;
                    btnPrune.Text = "Prune now";
                    // The status is rebuilt after the prune so the archive count includes anything
                    // just archived.
                    lblState.Text = StateText();
                    if (err != null) ConfirmDialog.Info(DialogOwner(), "Voucher Shelf-life", "Prune failed: " + err);
                    else ConfirmDialog.Info(DialogOwner(), "Voucher Shelf-life", count == 0 ? "Nothing to prune - no unused code is past its shelf-life." : count + " unused voucher(s) archived and removed from the router.");
                });
            });
        }
    }

}
