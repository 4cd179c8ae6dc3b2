/*
 * Shows the Wi-Fi plans stored on one router as a scrollable grid of cards, with buttons to
 * create, refresh, edit and delete them. LoadPlans fetches the list through PlanStore on a
 * thread-pool thread, and Ui marshals the result back to the UI thread. There it is deduplicated,
 * turned into PlanCard controls by Render, and laid out in one or two columns by PlaceCards. Card
 * clicks either open a modal PlanEditForm, reloading after OK, or, when Embedded and subscribed,
 * raise EditRequested. Deletion confirms first, runs PlanStore.Delete in the background, then
 * reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor
{
    public class PlanListForm : Form
    {
        /// <summary>
        /// The router whose plans are listed; its name and address are drawn in the title strip,
        /// and it is passed to every PlanEditForm.
        /// </summary>
        readonly RouterConfig router;
        /// <summary>
        /// A single client, created once in the constructor, that the background load and delete
        /// work items share.
        /// </summary>
        readonly MikrotikClient client;
        Panel listPanel;
        Label emptyLabel;
        Label countLabel;
        StatusPill statusPill;
        /// <summary>
        /// The deduplicated list behind the cards currently shown; it is replaced only after a load
        /// succeeds, so a failed load leaves the old cards in place.
        /// </summary>
        List<Plan> plans = new List<Plan>();
        // When true, the form is reused inside the Plans tab: it loads on demand (LoadNow) and
        // edits go to the host through EditRequested instead of opening modal dialogs.
        public bool Embedded = false;
        /// <summary>
        /// Raised instead of a modal dialog only when Embedded is true and a handler is attached;
        /// the argument carries null for a new plan or the plan to edit.
        /// </summary>
        public event EventHandler<PlanEditEventArgs> EditRequested;

        public PlanListForm(RouterConfig router)
        {
            this.router = router;
            this.client = new MikrotikClient(router);

            this.Text = "Plans · " + router.Name;
            this.ClientSize = new Size(Theme.Sp(900), Theme.Sp(660));
            this.MinimumSize = new Size(Theme.Sp(560), Theme.Sp(520));
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Theme.Bg;
            this.Font = Theme.F(9.75f);

            Panel title = new Panel();
            title.Dock = DockStyle.Top;
            title.Height = Theme.Sp(52);
            title.Paint += (s, e) =>
            {
                Theme.SetAA(e.Graphics);
                using (Font f = Theme.FB(15))
                using (SolidBrush b = new SolidBrush(Theme.Text))
                    e.Graphics.DrawString("Plans", f, b, Theme.Sp(24), Theme.Sp(10));
                using (Font f = Theme.F(9.5f))
                using (SolidBrush b = new SolidBrush(Theme.Text2))
                    e.Graphics.DrawString(router.Name + "  ·  " + router.Host + ":" + router.Port, f, b, Theme.Sp(25), Theme.Sp(32));
            };

            // WinForms docks the last-added control first, so the title strip, added after the
            // tools strip, takes the top edge and the tools sit below it.
            Panel tools = new Panel();
            tools.Dock = DockStyle.Top;
            tools.Height = Theme.Sp(52);
            tools.BackColor = Theme.Bg;
            this.Controls.Add(tools);
            this.Controls.Add(title);

            PrimaryButton newPlan = new PrimaryButton("+  New Plan");
            newPlan.Width = Theme.Sp(150);
            newPlan.Height = Theme.Sp(40);
            newPlan.Location = new Point(Theme.Sp(24), Theme.Sp(6));
            newPlan.Font = Theme.FB(10.5f);
            newPlan.Click += (s, e) => NewPlan();
            tools.Controls.Add(newPlan);

            PrimaryButton refreshBtn = new PrimaryButton("Refresh");
            refreshBtn.Width = Theme.Sp(110);
            refreshBtn.Height = Theme.Sp(40);
            refreshBtn.Location = new Point(Theme.Sp(184), Theme.Sp(6));
            refreshBtn.Font = Theme.FB(10.5f);
            refreshBtn.Click += (s, e) => LoadPlans();
            tools.Controls.Add(refreshBtn);

            countLabel = new Label();
            countLabel.AutoSize = true;
            countLabel.Font = Theme.FB(9.5f);
            countLabel.ForeColor = Theme.Text2;
            countLabel.Location = new Point(Theme.Sp(320), Theme.Sp(16));
            tools.Controls.Add(countLabel);

            statusPill = new StatusPill();
            tools.Controls.Add(statusPill);
            // Keeps the pill 24 units from the right edge of the tools strip whenever that strip
            // resizes.
            tools.Resize += (s, e) =>
            {
                statusPill.Location = new Point(tools.ClientSize.Width - Theme.Sp(24) - statusPill.Width, Theme.Sp(13));
            };

            listPanel = new BuffPanel();
            listPanel.Dock = DockStyle.Fill;
            listPanel.AutoScroll = true;
            listPanel.BackColor = Theme.Bg;
            listPanel.Resize += (s, e) => Reflow();
            this.Controls.Add(listPanel);
            // BringToFront moves the fill panel to the front of the z-order so it docks last and
            // fills only the space the two top strips leave.
            listPanel.BringToFront();

            emptyLabel = new Label();
            emptyLabel.Text = "No plans yet.\r\nTap “New Plan” to create the first Wi-Fi package.";
            emptyLabel.Font = Theme.F(10.5f);
            emptyLabel.ForeColor = Theme.Text3;
            emptyLabel.AutoSize = false;
            emptyLabel.TextAlign = ContentAlignment.MiddleCenter;
            // The width set here is provisional; PlaceCards repositions the label and gives it the
            // full available width on every resize.
            emptyLabel.Size = new Size(listPanel.Width - Theme.Sp(48), Theme.Sp(120));
            listPanel.Controls.Add(emptyLabel);

            // Load on first show.
            Shown += (s, e) => { if (!Embedded) LoadPlans(); };
        }

        /// <summary>
        /// Picks the pill colour from the wording of the message. Text starting with "Could not" or
        /// containing "failed" is red, for example "Delete failed: timeout". Text containing an
        /// ellipsis, such as "Loading plans…" or "Deleting…", is amber. Anything else is green.
        /// </summary>
        void SetStatus(string s)
        {
            try
            {
                if (statusPill == null) return;
                string n = s == null ? "" : s;
                if (n.StartsWith("Could not") || n.Contains("failed")) statusPill.SetTone(Theme.Red);
                else if (n.Contains("…")) statusPill.SetTone(Theme.Amber);
                else statusPill.SetTone(Theme.Green);
                statusPill.Set(n);
                // The pill's width can change with its text, so it is re-anchored to the right
                // edge of its parent after every message.
                if (statusPill != null && statusPill.Parent != null)
                {
                    Control p = statusPill.Parent;
                    statusPill.Location = new Point(p.ClientSize.Width - Theme.Sp(24) - statusPill.Width, Theme.Sp(13));
                }
            }
            catch { }
        }

        /// <summary>
        /// Entry points for a host that embeds this form, since in that mode the Shown handler does
        /// not load and the toolbar is not the only way to add a plan.
        /// </summary>
        public void LoadNow() { LoadPlans(); }
        public void NewPlanNow() { NewPlan(); }

        // Owner for any modal dialog — the form that contains this (e.g. inside the embedded tab).
        IWin32Window DialogOwner()
        {
            // Walks up the parent chain to the first top-level form. When embedded, this form is
            // not top level, so the host window becomes the owner; if no top-level form is found,
            // the form itself is used.
            Control c = this;
            while (c != null)
            {
                Form f = c as Form;
                if (f != null && f.TopLevel) return f;
                c = c.Parent;
            }
            return this;
        }

        void LoadPlans()
        {
            SetStatus("Loading plans…");
            countLabel.Text = "";
            // The store is read off the UI thread; errors are captured as a message rather than
            // thrown so the result can be reported on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<Plan> got = new List<Plan>();
                string err = null;
                try { got = PlanStore.Load(client); }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate
                {
                    if (err != null)
                    {
                        SetStatus("Could not load plans: " + err);
                        return;
                    }
                    // Only the success path replaces the list and rebuilds the cards; the error
                    // path returns before touching them.
                    plans = Dedupe(got);
                    Render();
                    SetStatus("Loaded · " + DateTime.Now.ToString("HH:mm:ss"));
                });
            });
        }

        void Render()
        {
            // Iterates backwards because RemoveAt shifts later indices; the empty-state label is
            // kept and reused across renders.
            for (int i = listPanel.Controls.Count - 1; i >= 0; i--)
            {
                Control c = listPanel.Controls[i];
                if (!ReferenceEquals(c, emptyLabel))
                {
                    listPanel.Controls.RemoveAt(i);
                    // Each card's context menu is disposed explicitly alongside the card.
                    c.ContextMenuStrip.Dispose();   // a card's own menu, which disposing the card leaves
                    c.Dispose();
                }
            }
            countLabel.Text = plans.Count + (plans.Count == 1 ? " plan" : " plans");
            emptyLabel.Visible = plans.Count == 0;
            for (int i = 0; i < plans.Count; i++)
            {
                PlanCard card = new PlanCard(plans[i]);
                // Handlers read the plan from the sender's Tag, which is set just below, rather
                // than capturing the loop index.
                card.EditClicked += (s, e) => EditPlan((Plan)((PlanCard)s).Tag);
                card.DeleteClicked += (s, e) => ConfirmDelete((Plan)((PlanCard)s).Tag);
                card.Tag = plans[i];
                listPanel.Controls.Add(card);
            }
            // Cards are added with default bounds, so PlaceCards must run to size and position
            // them.
            PlaceCards();
        }

        // Collapse plans whose fields are all identical.
        static List<Plan> Dedupe(List<Plan> src)
        {
            List<Plan> outList = new List<Plan>();
            Dictionary<string, bool> seen = new Dictionary<string, bool>();
            for (int i = 0; i < src.Count; i++)
            {
                Plan p = src[i];
                // Builds one string from every displayed field joined by a separator character.
                // The first plan with a given key is kept, in original order, and any later plan
                // with the same key is skipped.
                string key = p.Name + "\u0001" + p.Price + "\u0001" + p.DownloadMbps + "\u0001" + p.UploadMbps + "\u0001"
                             + p.UsersPerTicket + "\u0001" + p.DataLimitMb + "\u0001" + p.Days + "\u0001" + p.Hours + "\u0001"
                             + p.Minutes + "\u0001" + p.CodeLength + "\u0001" + p.CodeType.Short;
                if (seen.ContainsKey(key)) continue;
                seen[key] = true;
                outList.Add(p);
            }
            return outList;
        }

        void Reflow()
        {
            PlaceCards();
        }

        void PlaceCards()
        {
            int pad = Theme.Sp(24);
            int gap = Theme.Sp(16);
            // Column width comes from the panel's client width minus 24 units of padding on each
            // side, with a floor of 200. If Sp returned its argument unchanged, a 900-wide panel
            // gives avail 852 and w (852-16)/2 = 418, which is at least 320, so there are two
            // columns. A 600-wide panel gives w 268, so it falls back to one column 552 wide.
            int avail = listPanel.ClientSize.Width - pad * 2;
            if (avail < Theme.Sp(200)) avail = Theme.Sp(200);
            int w = (avail - gap) / 2;
            bool two = w >= Theme.Sp(320);
            if (!two) w = avail;
            if (emptyLabel != null)
            {
                emptyLabel.Location = new Point(pad, Theme.Sp(40));
                emptyLabel.Width = avail;
            }
            int y = Theme.Sp(4);
            int col = 0;
            int bottom = 0;
            // Locations are relative to the scrolled view: negative once the list is scrolled down.
            int sy = listPanel.AutoScrollPosition.Y;
            // Cards are placed left to right, and a row advances once two are placed, or after
            // every card in one-column mode. Each row steps down by the height of the card that
            // ended it plus 12.
            for (int i = 0; i < listPanel.Controls.Count; i++)
            {
                Control c = listPanel.Controls[i];
                if (ReferenceEquals(c, emptyLabel)) continue;
                c.SetBounds(pad + col * (w + gap), y + sy, w, c.Height);
                // bottom is tracked in unscrolled coordinates by removing sy, so the scroll extent
                // stays the same wherever the view is scrolled.
                if (c.Bottom - sy > bottom) bottom = c.Bottom - sy;
                col++;
                if (!two || col == 2)
                {
                    col = 0;
                    y += c.Height + Theme.Sp(12);
                }
            }
            // Setting the minimum scroll size makes the panel show a vertical scrollbar once the
            // last card plus a 16-unit margin exceeds the visible height.
            listPanel.AutoScrollMinSize = new Size(0, bottom + Theme.Sp(16));
        }

        void NewPlan()
        {
            // With Embedded true but no subscriber, this falls through to the modal dialog.
            if (Embedded && EditRequested != null)
            {
                EditRequested(this, new PlanEditEventArgs(null));
                return;
            }
            using (PlanEditForm dlg = new PlanEditForm(router, null))
            {
                dlg.ShowDialog(DialogOwner());
                // The list reloads only when the dialog closes with OK; a cancelled edit leaves
                // the cards as they are.
                if (dlg.DialogResult == DialogResult.OK) LoadPlans();
            }
        }

        void EditPlan(Plan p)
        {
            if (Embedded && EditRequested != null)
            {
                EditRequested(this, new PlanEditEventArgs(p));
                return;
            }
            using (PlanEditForm dlg = new PlanEditForm(router, p))
            {
                dlg.ShowDialog(DialogOwner());
                if (dlg.DialogResult == DialogResult.OK) LoadPlans();
            }
        }

        void ConfirmDelete(Plan p)
        {
            // Nothing runs until the user confirms; a cancel returns without changing the status.
            bool ok = ConfirmDialog.Ask(DialogOwner(), "Delete plan",
                "Delete plan “" + p.Name + "”?\r\n\r\nThe encoded hotspot user-profile is removed from the router. Vouchers already issued keep working on their own profile name.",
                "Delete", "Cancel", true);
            if (!ok) return;
            SetStatus("Deleting…");
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                try { PlanStore.Delete(client, p); }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate
                {
                    if (err != null)
                    {
                        SetStatus("Delete failed: " + err);
                        // Failure is reported both in the pill and in a message box owned by this
                        // form, and the current cards are left unchanged.
                        MessageBox.Show(this, err, "Delete plan");
                        return;
                    }
                    // A successful delete triggers a full reload rather than removing the card
                    // locally, so the grid reflects what the store returns.
                    LoadPlans();
                });
            });
        }

        /// <summary>
        /// Marshals a background result onto the UI thread with BeginInvoke. If the form has no
        /// handle yet or is disposed, the action is dropped, and exceptions from BeginInvoke are
        /// swallowed, so late results after closing do nothing.
        /// </summary>
        void Ui(Action a)
        {
            MethodInvoker mi = () => a();
            try
            {
                if (this.IsHandleCreated && !this.IsDisposed)
                    this.BeginInvoke(mi);
            }
            catch { }
        }

        /// <summary>
        /// One plan shown as a 148-unit-tall card with its name, price, summary lines and status
        /// chip, plus Edit and Delete buttons. Clicking the card body, name or either summary line,
        /// or choosing Edit from its context menu, also raises EditClicked.
        /// </summary>
        sealed class PlanCard : NstpCard
        {
            public event EventHandler EditClicked;
            public event EventHandler DeleteClicked;
            public PlanCard(Plan p)
            {
                this.Height = Theme.Sp(148);
                this.Cursor = Cursors.Hand;

                Label name = new Label();
                name.Text = p.Name;
                name.Font = Theme.FB(12f);
                name.ForeColor = Theme.Text;
                name.AutoSize = true;
                name.Location = new Point(Theme.Sp(20), Theme.Sp(14));
                this.Controls.Add(name);

                Label price = new Label();
                price.Text = p.PriceText;
                price.Font = Theme.FB(11.5f);
                price.ForeColor = Theme.Blue;
                price.AutoSize = true;
                price.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                this.Controls.Add(price);
                this.Tag = p;
                // The price is pinned to the right edge on every layout pass, because its
                // auto-sized width depends on the text.
                this.Layout += delegate { price.Location = new Point(this.Width - Theme.Sp(20) - price.Width, Theme.Sp(14)); };

                Label line1 = new Label();
                line1.Text = p.DurationText + "   ·   " + p.SpeedText + "   ·   " + p.DataText + "   ·   " + p.UsersPerTicket + " device(s)";
                line1.Font = Theme.F(9.5f);
                line1.ForeColor = Theme.Text2;
                line1.AutoSize = true;
                line1.Location = new Point(Theme.Sp(20), Theme.Sp(42));
                this.Controls.Add(line1);

                Label line2 = new Label();
                line2.Text = p.CodeText;
                line2.Font = Theme.F(9.5f);
                line2.ForeColor = Theme.Text3;
                line2.AutoSize = true;
                line2.Location = new Point(Theme.Sp(20), Theme.Sp(64));
                this.Controls.Add(line2);

                Chip st = new Chip();
                st.Text = p.StatusText;
                // Active plans get green chip colours; inactive plans get slate.
                st.Fill = p.Active ? Theme.GreenSoft : Theme.SlateSoft;
                st.Fore = p.Active ? Theme.Green : Theme.Slate;
                st.Size = new Size(Theme.Sp(70), Theme.Sp(24));
                st.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                this.Controls.Add(st);

                this.Layout += delegate
                {
                    st.Location = new Point(this.Width - Theme.Sp(20) - st.Width, Theme.Sp(56));
                };

                PlanMiniButton edit = new PlanMiniButton();
                edit.Text = "Edit";
                edit.Fill = Theme.BlueSoft;
                edit.Fore = Theme.Blue;
                edit.Click += delegate { if (EditClicked != null) EditClicked(this, EventArgs.Empty); };
                this.Controls.Add(edit);

                PlanMiniButton del = new PlanMiniButton();
                del.Text = "Delete";
                del.Fill = Theme.RedSoft;
                del.Fore = Theme.Red;
                del.Click += delegate { if (DeleteClicked != null) DeleteClicked(this, EventArgs.Empty); };
                this.Controls.Add(del);

                this.Layout += delegate
                {
                    int pad = Theme.Sp(16);
                    int gap = Theme.Sp(10);
                    int bh = Theme.Sp(36);
                    // The buttons split the width below a 16-unit margin with a 10-unit gap, with
                    // each button at least 80 wide. Delete takes whatever remains so its right
                    // edge sits exactly at Width - pad. For a 418-wide card, bw = (418-42)/2 =
                    // 188, and Delete starts at 214 with width 188.
                    int bw = (this.Width - pad * 2 - gap) / 2;
                    if (bw < Theme.Sp(80)) bw = Theme.Sp(80);
                    int yy = this.Height - pad - bh;
                    edit.SetBounds(pad, yy, bw, bh);
                    del.SetBounds(pad + bw + gap, yy, this.Width - pad - (pad + bw + gap), bh);
                };

                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Font = Theme.F(9.75f);
                menu.Items.Add("Edit", null, delegate { if (EditClicked != null) EditClicked(this, EventArgs.Empty); });
                menu.Items.Add("Delete", null, delegate { if (DeleteClicked != null) DeleteClicked(this, EventArgs.Empty); });
                this.ContextMenuStrip = menu;
                this.Click += delegate { if (EditClicked != null) EditClicked(this, EventArgs.Empty); };
                name.Click += delegate { if (EditClicked != null) EditClicked(this, EventArgs.Empty); };
                line1.Click += delegate { if (EditClicked != null) EditClicked(this, EventArgs.Empty); };
                line2.Click += delegate { if (EditClicked != null) EditClicked(this, EventArgs.Empty); };
            }
        }

        /// <summary>
        /// A rounded, owner-drawn button whose fill darkens on hover and while pressed; the mouse
        /// handlers only update the two flags and repaint.
        /// </summary>
        sealed class PlanMiniButton : Control
        {
            public Color Fill = Theme.BlueSoft;
            public Color Fore = Theme.Blue;
            bool _hover;
            bool _down;

            public PlanMiniButton()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                this.BackColor = Theme.White;
                this.Font = Theme.FB(10f);
                this.Cursor = Cursors.Hand;
                MouseEnter += delegate { _hover = true; Invalidate(); };
                // Leaving clears the pressed state as well, so dragging out while held does not
                // leave the button drawn as pressed.
                MouseLeave += delegate { _hover = false; _down = false; Invalidate(); };
                MouseDown += delegate { _down = true; Invalidate(); };
                MouseUp += delegate { _down = false; Invalidate(); };
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                using (SolidBrush back = new SolidBrush(Theme.White))
                    e.Graphics.FillRectangle(back, ClientRectangle);

                Color fill = Fill;
                // Pressed and hover states draw the text colour at alpha 64 and 34 out of 255
                // instead of the configured Fill, so the pressed tint is the stronger of the two.
                if (_down) fill = Color.FromArgb(64, Fore);
                else if (_hover) fill = Color.FromArgb(34, Fore);
                // The half-pixel inset and one-pixel reduction keep the anti-aliased rounded edge
                // inside the client area.
                RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
                using (SolidBrush fb = new SolidBrush(fill))
                    Theme.FillRounded(e.Graphics, r, Theme.Spf(10), fb);

                using (SolidBrush tb = new SolidBrush(Fore))
                using (StringFormat sf = Theme.SF(StringAlignment.Center, StringAlignment.Center))
                    e.Graphics.DrawString(Text, Font, tb, r, sf);
            }
        }
    }
}
