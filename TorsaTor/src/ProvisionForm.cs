/*
 * Shows a router install while it runs and reports how it ended. When the dialog is first shown,
 * Run is queued on the thread pool and calls OneClickRunner.RunJob. The job's progress and log
 * callbacks go through SetStep and Append, which hand the control updates to the UI thread via the
 * base Ui helper. When the job returns, its results are copied into the public fields and the
 * dialog is coloured for success or failure. OnFormClosing refuses to close until EnableClose sets
 * _done, and that happens only after the job has returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor
{
    // One Click Install progress dialog. Runs the provisioner on a background thread and drives
    // the shared ProgressRing plus a live activity log.
    public class ProvisionForm : SDialog
    {
        /// <summary>
        /// Run writes these result fields on the pool thread before it queues EnableClose, so they
        /// are filled by the time the dialog is allowed to close.
        /// </summary>
        public bool Success;
        public string Summary = "";
        public RouterConfig UpdatedRemote;
        public string UpdatedHost = "";
        public int UpdatedPort;
        public string AdminCode = "";

        private readonly RouterConfig router;
        private readonly bool vlan;
        /// <summary>
        /// Holds every log line so far; Append rebuilds the whole TextBox text from this list on
        /// each new line.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        private Label status;
        private Label note;
        private ProgressRing ring;
        private TextBox log;
        private Button close;
        private bool _done;

        public ProvisionForm(RouterConfig router, bool vlan)
            : base("One Click Install", router.Name + "   ·   " + router.Endpoint, 520, 680)
        {
            this.router = router;
            this.vlan = vlan;
            int pad = Theme.Sp(24);
            int w = ClientSize.Width - pad * 2;

            var card = Card(pad, Theme.Sp(24), w, Theme.Sp(296));
            int rs = Theme.Sp(150);
            ring = new ProgressRing();
            // Centres the ring horizontally in the card: x is (card width minus the scaled 150)
            // halved, with a fixed scaled top offset of 28.
            ring.SetBounds((card.Width - rs) / 2, Theme.Sp(28), rs, rs);
            card.Controls.Add(ring);

            status = new Label();
            status.Text = "Preparing…";
            status.Font = Theme.FB(15f);
            status.ForeColor = Theme.Text;
            status.TextAlign = ContentAlignment.MiddleCenter;
            status.SetBounds(Theme.Sp(22), Theme.Sp(222), card.Width - Theme.Sp(44), Theme.Sp(48));
            card.Controls.Add(status);

            note = new Label();
            note.Text = "Keep this window open — the router finishes even if the link drops.";
            note.Font = Theme.F(10.5f);
            note.ForeColor = Theme.Text3;
            note.TextAlign = ContentAlignment.MiddleCenter;
            note.SetBounds(Theme.Sp(22), Theme.Sp(274), card.Width - Theme.Sp(44), Theme.Sp(22));
            card.Controls.Add(note);
            SBody.Controls.Add(card);

            var logCard = Card(pad, Theme.Sp(336), w, Theme.Sp(184));
            var lbl = new Label();
            lbl.Text = "Activity";
            lbl.Font = Theme.FB(12f);
            lbl.ForeColor = Theme.Text;
            lbl.SetBounds(Theme.Sp(16), Theme.Sp(12), Theme.Sp(200), Theme.Sp(22));
            logCard.Controls.Add(lbl);
            log = new TextBox();
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.BackColor = Theme.BlueSoft;
            log.ForeColor = Theme.Text;
            log.BorderStyle = BorderStyle.FixedSingle;
            log.Font = Theme.F(9f);
            log.TabStop = false;
            log.SetBounds(Theme.Sp(14), Theme.Sp(40), logCard.Width - Theme.Sp(28), logCard.Height - Theme.Sp(54));
            logCard.Controls.Add(log);
            SBody.Controls.Add(logCard);

            close = SUi.Btn("Close", true, pad, Theme.Sp(536), w, Theme.Sp(46));
            // Stays disabled until EnableClose runs, so the button cannot dismiss a job that is
            // still running.
            close.Enabled = false;
            close.Click += delegate { Close(); };
            SBody.Controls.Add(close);
        }

        /// <summary>
        /// Builds a white panel that paints its own rounded card, with a radius of a scaled 16, and
        /// adds a shadow only when CardInset reports a positive spread.
        /// </summary>
        private Panel Card(int x, int y, int w, int h)
        {
            var p = new Panel();
            p.SetBounds(x, y, w, h);
            p.BackColor = Theme.White;
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                int sp;
                RectangleF rc = Theme.CardInset(p.Width, p.Height, out sp);
                if (sp > 0) Theme.Shadow(e.Graphics, rc, Theme.Spf(16), 2);
                using (var br = new SolidBrush(Theme.White)) Theme.FillRounded(e.Graphics, rc, Theme.Spf(16), br);
                using (var pen = new Pen(Theme.Line, 1f)) Theme.DrawRounded(e.Graphics, rc, Theme.Spf(16), pen);
            };
            return p;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The job starts here rather than in the constructor because Ui drops work until the
            // window handle exists; starting earlier could lose the first steps and log lines.
            ThreadPool.QueueUserWorkItem(delegate { Run(); });
        }

        private void Append(string line)
        {
            lines.Add(line);
            Ui(delegate
            {
                log.Text = string.Join("\r\n", lines.ToArray());
                // Moves the caret to the end and scrolls to it, so the newest line stays in view
                // after the full text is replaced.
                log.SelectionStart = log.TextLength;
                log.ScrollToCaret();
            });
        }

        private void SetStep(int percent, string text)
        {
            Ui(delegate
            {
                ring.Percent = percent;
                status.Text = text;
            });
        }

        private void Run()
        {
            // RunJob blocks this pool thread until it finishes; both callbacks pass through
            // methods that marshal their control updates to the UI thread.
            var r = OneClickRunner.RunJob(router, vlan,
                (pct, txt) => SetStep(pct, txt), l => Append(l));
            AdminCode = r.AdminCode;
            UpdatedRemote = r.UpdatedRemote;
            UpdatedHost = r.UpdatedHost;
            UpdatedPort = r.UpdatedPort;
            Success = r.Success;
            // On failure Summary stays empty, and the error appears only in the status label.
            Summary = r.Success ? "One Click Install complete" : "";
            Ui(delegate
            {
                if (r.Success)
                {
                    status.ForeColor = Theme.Success;
                    ring.SetTone(Theme.Green);
                    note.Text = "Install complete.";
                }
                else
                {
                    status.ForeColor = Theme.Danger;
                    // Only the failure path rewrites the status text; on success the label keeps
                    // the last text set by SetStep.
                    status.Text = "Failed · " + r.Error;
                    ring.SetTone(Theme.Red);
                    note.Text = "The install stopped. See the log below.";
                }
                // Runs inside the same UI delegate, so the close button is enabled only after the
                // final colours and notes are in place.
                EnableClose();
            });
        }

        private void EnableClose()
        {
            _done = true;
            if (close != null) close.Enabled = true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_done) e.Cancel = true;   // never abandon a provision in flight
            // The base handler runs even when closing is cancelled here, so in embedded mode
            // SDialog still raises BackRequested while the install is running.
            base.OnFormClosing(e);
        }
    }
}
