/*
 * Shows the vouchers of one router as a scrollable, filterable list of cards, read from a local
 * per-router cache and shown one page at a time. The constructor builds a header, a toolbar, the
 * card list and a hidden wait overlay. Search, filter, Load more, cache loads, sync and delete all
 * end in Render, which rebuilds the cards from Filtered and leaves their positions to PlaceCards.
 * Router sync and deletion run on thread-pool threads and hand their results back through Ui, so
 * the shared fields all, shown and busy are written only on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor
{
    // Ticket list for ONE router.
    //
    // Reading speed comes from two things:
    //   1. The LOCAL cache opens at once (no RouterOS call at open).
    //   2. Refresh from Router syncs the vouchers into the cache, either as a
    //      delta or as a full read; vouchers still unused but gone from the
    //      router are pruned from the cache.
    public class TicketListForm : Form
    {
        /// <summary>
        /// Render shows at least this many cards, and each Load more click adds this many more.
        /// </summary>
        const int PageSize = 40;
        /// <summary>
        /// These strings must match the literals compared in Filtered. Index 0, "All", matches none
        /// of them, so it lets every ticket through.
        /// </summary>
        static readonly string[] Filters = new string[] { "All", "Not Used", "Active", "Expired" };

        readonly RouterConfig router;
        readonly MikrotikClient client;

        Panel listPanel;
        Label emptyLabel;
        Label countLabel;
        StatusPill statusPill;
        SearchField search;
        DropdownField filter;
        PrimaryButton moreBtn;

        /// <summary>
        /// The full, unfiltered ticket list. LoadCache and a finished sync replace it whole, and a
        /// successful delete removes entries from it.
        /// </summary>
        List<Ticket> all = new List<Ticket>();
        /// <summary>
        /// The number of cards the last Render produced, already clamped to the filtered count.
        /// </summary>
        int shown;
        /// <summary>
        /// True from the start of a router sync until its result, success or failure, has been
        /// applied on the UI thread.
        /// </summary>
        bool busy;

        Panel waitOverlay;      // full‑panel wait view
        Spinner waitSpin;       // spinning ring  – default
        ProgressRing waitRing;  // circular % bar – when we know the count
        Label waitTitle;
        Label waitSub;

        // When Embedded==true the form is hosted inside another workspace:
        // we raise CreateRequested instead of opening the create modal.
        public bool Embedded;
        /// <summary>
        /// Raised only when Embedded is set and a handler is attached. Otherwise CreateTicket opens
        /// the modal.
        /// </summary>
        public event EventHandler CreateRequested;

        public TicketListForm(RouterConfig router)
        {
            this.router = router;
            // One client serves both the sync and the delete worker threads.
            client = new MikrotikClient(router);

            Text = "Tickets · " + router.Name;
            ClientSize = new Size(Theme.Sp(900), Theme.Sp(680));
            MinimumSize = new Size(Theme.Sp(560), Theme.Sp(520));
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            Font = Theme.F(9.75f);

            // Head
            var head = new Panel { Dock = DockStyle.Top, Height = Theme.Sp(52) };
            head.Paint += (s, e) =>
            {
                Theme.SetAA(e.Graphics);
                using (var f = Theme.FB(15))
                using (var b = new SolidBrush(Theme.Text))
                    e.Graphics.DrawString("Tickets", f, b, Theme.Sp(24), Theme.Sp(10));
                using (var f = Theme.F(9.5f))
                using (var b = new SolidBrush(Theme.Text2))
                    e.Graphics.DrawString(router.Name + "  ·  " + router.Host + ":" + router.Port,
                        f, b, Theme.Sp(25), Theme.Sp(32));
            };

            // Toolbar
            var tools = new Panel { Dock = DockStyle.Top, Height = Theme.Sp(100), BackColor = Theme.Bg };
            // WinForms docks the last-added control first, so adding head after tools puts the
            // header above the toolbar.
            Controls.Add(tools);
            Controls.Add(head);

            var btnGen = new PrimaryButton("+  Create Ticket");
            btnGen.Width = Theme.Sp(160);
            btnGen.Height = Theme.Sp(40);
            btnGen.Location = new Point(Theme.Sp(24), Theme.Sp(6));
            btnGen.Font = Theme.FB(10.5f);
            // Clicks go through CreateTicket, which checks the licence lock and the embedded mode
            // before anything is created.
            btnGen.Click += delegate { CreateTicket(); };
            tools.Controls.Add(btnGen);

            var btnRefresh = new PrimaryButton("Refresh from Router");
            btnRefresh.Width = Theme.Sp(200);
            btnRefresh.Height = Theme.Sp(40);
            btnRefresh.Location = new Point(Theme.Sp(194), Theme.Sp(6));
            btnRefresh.Font = Theme.FB(10.5f);
            btnRefresh.Click += delegate { RefreshFromRouter(); };
            tools.Controls.Add(btnRefresh);

            countLabel = new Label();
            countLabel.AutoSize = true;
            countLabel.Font = Theme.FB(9.5f);
            countLabel.ForeColor = Theme.Text2;
            countLabel.Location = new Point(Theme.Sp(410), Theme.Sp(15));
            tools.Controls.Add(countLabel);

            search = new SearchField();
            search.PlaceholderText = "Search voucher code";
            search.Height = Theme.Sp(50);
            // Each value change rebuilds every card from the current search and filter.
            search.ValueChanged += delegate { Render(); };
            tools.Controls.Add(search);

            filter = new DropdownField("Status");
            filter.SetItems(Filters);
            // Starts on "All", so the first Render shows every cached ticket.
            filter.Select(0);
            filter.SelectionChanged += delegate { Render(); };
            tools.Controls.Add(filter);

            statusPill = new StatusPill();
            tools.Controls.Add(statusPill);

            // The search width depends on the toolbar width, so the toolbar is laid out again on
            // every resize.
            tools.Resize += delegate { LayoutTools(tools); };

            // List
            listPanel = new BuffPanel();
            listPanel.Dock = DockStyle.Fill;
            listPanel.AutoScroll = true;
            listPanel.BackColor = Theme.Bg;
            // A resize only moves the existing cards. They are not rebuilt.
            listPanel.Resize += delegate { Reflow(); };

            // Full-form wait view – overlaps the card list
            // while a router read is in progress
            waitOverlay = new Panel();
            waitOverlay.Dock = DockStyle.Fill;
            waitOverlay.BackColor = Theme.Bg;
            waitOverlay.Visible = false;
            waitOverlay.Paint += delegate(object s, PaintEventArgs e)
            {
                Theme.SetAA(e.Graphics);
                // These card sizes must match the ones in LayoutWait so that the spinner, ring and
                // labels sit inside the painted card.
                int cw = Theme.Sp(340), ch = Theme.Sp(300);
                var card = new RectangleF(
                    (waitOverlay.Width - cw) / 2f,
                    (waitOverlay.Height - ch) / 2f,
                    cw, ch);
                // When the overlay is smaller than the card, the card is pinned to the top-left
                // corner instead of going off-screen.
                if (card.X < 0) card.X = 0;
                if (card.Y < 0) card.Y = 0;
                Theme.Shadow(e.Graphics, card, Theme.Spf(16), 2);
                using (var br = new SolidBrush(Theme.White))
                    Theme.FillRounded(e.Graphics, card, Theme.Spf(16), br);
                using (var pen = new Pen(Theme.Line, 1f))
                    Theme.DrawRounded(e.Graphics, card, Theme.Spf(16), pen);
            };
            // The spinner is the default wait view. ShowWaitPct swaps it for the ring once a count
            // is known.
            waitSpin = new Spinner();
            waitSpin.Size = new Size(Theme.Sp(70), Theme.Sp(70));
            waitOverlay.Controls.Add(waitSpin);
            waitRing = new ProgressRing();
            waitRing.Size = new Size(Theme.Sp(150), Theme.Sp(150));
            waitRing.Visible = false;
            waitOverlay.Controls.Add(waitRing);
            waitTitle = new Label();
            waitTitle.AutoSize = false;
            waitTitle.Font = Theme.FB(13.0f);
            waitTitle.ForeColor = Theme.Text;
            waitTitle.TextAlign = ContentAlignment.MiddleCenter;
            waitTitle.Text = "Syncing vouchers…";
            waitOverlay.Controls.Add(waitTitle);
            waitSub = new Label();
            waitSub.AutoSize = false;
            waitSub.Font = Theme.F(10f);
            waitSub.ForeColor = Theme.Text2;
            waitSub.TextAlign = ContentAlignment.MiddleCenter;
            waitSub.Text = "Please wait";
            waitOverlay.Controls.Add(waitSub);
            waitOverlay.Resize += delegate { LayoutWait(); };
            Controls.Add(waitOverlay);
            Controls.Add(listPanel);
            // Bringing the list to the front makes it the last control docked, so it fills the
            // space under the header and toolbar and hides the overlay behind it.
            listPanel.BringToFront();

            emptyLabel = new Label();
            // This label is never removed by Render. It is only shown or hidden, so it must stay a
            // child of listPanel.
            emptyLabel.Text = "No vouchers yet.\r\nTap “Create Ticket” or “Refresh from Router”.";
            emptyLabel.Font = Theme.F(10.5f);
            emptyLabel.ForeColor = Theme.Text3;
            emptyLabel.AutoSize = false;
            emptyLabel.TextAlign = ContentAlignment.MiddleCenter;
            // Tall enough for both lines; the default label height shows only part of the first.
            emptyLabel.Height = Theme.Sp(60);
            listPanel.Controls.Add(emptyLabel);

            // Embedded is checked when the form is first shown, not in the constructor, so a host
            // can set the field after building the form.
            Shown += delegate
            {
                // When embedded, the host calls LoadNow() itself.
                // Standalone: cache on open, click Refresh for fresh data.
                if (!Embedded) LoadCache();
            };
        }

        /// <summary>
        /// The router id keys both the ticket cache and the sync gate slot.
        /// </summary>
        string Id { get { return router.Id; } }

        void LayoutTools(Panel tools)
        {
            // Example in unscaled units: at width 900 the dropdown spans about 706 to 876, and
            // search starts at 24 and is 900-194-12-24 = 670 wide, leaving a 12 gap before the
            // dropdown.
            int w = tools.ClientSize.Width;
            int pad = Theme.Sp(24), gap = Theme.Sp(12);
            int y = Theme.Sp(48);
            int h = Theme.Sp(50);
            int dw = Theme.Sp(170);
            // place the pill‑style dropdown at the right edge of the toolbar
            filter.SetBounds(w - pad - dw, y, dw, h);
            int sw = (w - pad - dw) - gap - pad;
            // On narrow toolbars the search field keeps a floor width of 160.
            if (sw < Theme.Sp(160)) sw = Theme.Sp(160);
            search.SetBounds(pad, y, sw, h);
            // The pill's width can change with its text, so SetStatus recomputes this same
            // right-aligned position.
            statusPill.Location = new Point(w - pad - statusPill.Width, Theme.Sp(14));
        }

        // One place decides the pill's text AND its dot colour.
        void SetStatus(string s)
        {
            try
            {
                if (statusPill == null) return;
                string v = s ?? "";
                // Red is checked first, so any text containing "failed" is red even if it also
                // contains "…". "Deleting…" and "Reading…" are amber, "Not synced" is amber, and
                // every other status, such as "Cached", "Delta" or "Deleted", is green.
                if (v.StartsWith("Read failed") || v.Contains("failed"))
                    statusPill.SetTone(Theme.Red);
                else if (v.Contains("…"))
                    statusPill.SetTone(Theme.Amber);
                else if (v.StartsWith("Not synced"))
                    statusPill.SetTone(Theme.Amber);
                else
                    statusPill.SetTone(Theme.Green);
                statusPill.Set(v);
                // The position is recomputed from the width after the text is set, so the pill
                // stays 24 from the toolbar's right edge.
                if (statusPill.Parent != null)
                    statusPill.Location = new Point(
                        statusPill.Parent.ClientSize.Width - Theme.Sp(24) - statusPill.Width,
                        Theme.Sp(14));
            }
            catch
            {
                // Never let the status pill take the whole dialog down.
            }
        }

        // ---------------- data ----------------

        // Opens from the local cache immediately. The live read only happens
        // when “Refresh from Router” is clicked.
        public void LoadNow()
        {
            LoadCache();
        }

        public void CreateTicketNow()
        {
            CreateTicket();
        }

        IWin32Window DialogOwner()
        {
            // When the form is embedded as a child control it is not top level, so the walk climbs
            // the parents to find the window on screen to own the dialogs.
            for (Control c = this; c != null; c = c.Parent)
            {
                Form f = c as Form;
                if (f != null && f.TopLevel) return f;
            }
            return this;
        }

        void LoadCache()
        {
            // This is a synchronous read on the UI thread. The router is not contacted.
            var cached = TicketCache.Load(Id);
            all = cached;
            // Resetting shown makes Render start again from the first page.
            shown = 0;
            Render();
            if (cached.Count > 0)
                SetStatus("Cached · " + cached.Count + " · " + DateTime.Now.ToString("HH:mm:ss"));
            else
                SetStatus("Not synced · tap Refresh from Router");
        }

        // Centres the wait card and its contents in the overlay.
        void LayoutWait()
        {
            if (waitOverlay == null) return;
            int cw = Theme.Sp(340), ch = Theme.Sp(300);
            int cx = (waitOverlay.Width - cw) / 2;
            int cy = (waitOverlay.Height - ch) / 2;
            if (cx < 0) cx = 0;
            if (cy < 0) cy = 0;
            // centerY is the top of a 150-tall band. The ring fills that band, and the spinner is
            // centred inside it: a 70-tall spinner is offset by (150-70)/2 = 40.
            int centerY = cy + Theme.Sp(48);
            waitSpin.Location = new Point(cx + (cw - waitSpin.Width) / 2, centerY + (Theme.Sp(150) - waitSpin.Height) / 2);
            waitRing.Location = new Point(cx + (cw - waitRing.Width) / 2, centerY);
            int inner = cw - Theme.Sp(40);
            // The title and subtitle sit below the band, which ends at 48+150 = 198 within the
            // card.
            waitTitle.SetBounds(cx + Theme.Sp(20), cy + Theme.Sp(214), inner, Theme.Sp(24));
            waitSub.SetBounds(cx + Theme.Sp(20), cy + Theme.Sp(240), inner, Theme.Sp(20));
        }

        void ShowWaitSpin(string sub)
        {
            if (waitOverlay == null) return;
            // The spinner and the ring are exclusive views. Each Show method hides or stops the
            // other one.
            waitRing.Visible = false;
            waitSpin.Start();
            if (sub != null) waitSub.Text = sub;
            if (!waitOverlay.Visible)
            {
                waitOverlay.Visible = true;
                // The layout is done only when the overlay first appears. Later size changes are
                // handled by the overlay's Resize handler.
                LayoutWait();
            }
            // Raises the overlay above listPanel, which the constructor brought to the front.
            waitOverlay.BringToFront();
        }

        void ShowWaitPct(int pct, string sub)
        {
            if (waitOverlay == null) return;
            waitSpin.Stop();
            waitRing.Visible = true;
            waitRing.Percent = pct;
            if (sub != null) waitSub.Text = sub;
            if (!waitOverlay.Visible)
            {
                waitOverlay.Visible = true;
                LayoutWait();
            }
            waitOverlay.BringToFront();
        }

        void HideWait()
        {
            if (waitSpin != null) waitSpin.Stop();
            if (waitOverlay != null) waitOverlay.Visible = false;
        }

        void RefreshFromRouter()
        {
            // The busy flag stops a second click from this form. If the gate refuses the slot, the
            // method returns before busy is set, so nothing changes.
            if (busy) return;
            string slot = "tickets:" + Id;
            if (!RouterGate.TryBegin(slot, 1500)) return;   // already running – ignore
            busy = true;
            SetStatus("Reading vouchers from the router…");
            ShowWaitSpin("Reading from the router…");

            // The worker runs the sync, reloads the cache, replays a progress animation and then
            // publishes the list on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                VoucherMaintenance.SyncResult r = null;
                string err = null;
                // A thrown exception and a reported r.Error both end up in err. The exception's
                // message is used if both occur.
                try { r = VoucherMaintenance.Sync(client, Id); }
                catch (Exception x) { err = x.Message; }
                if (err == null && r != null && r.Error != null) err = r.Error;

                if (err != null)
                {
                    // Each exit path clears busy and ends the gate slot inside the UI delegate, so
                    // the next Refresh can start.
                    Ui(delegate
                    {
                        busy = false;
                        RouterGate.End(slot);
                        HideWait();
                        SetStatus("Read failed: " + err);
                    });
                    return;
                }

                // The list shown is whatever the cache holds once Sync returns, not anything taken
                // from r.
                var got = TicketCache.Load(Id);
                int total = got.Count;
                bool wasFull = (r != null && r.Full);
                int pruned = (r == null ? 0 : r.Pruned);

                // With nothing to show, the progress animation is skipped.
                if (total == 0)
                {
                    Ui(delegate
                    {
                        all = got; shown = 0; Render();
                        busy = false;
                        RouterGate.End(slot);
                        HideWait();
                        SetStatus("Synced · 0");
                    });
                    return;
                }

                const int TargetUpdates = 100;
                // Example: total 250 gives chunk (250+99)/100 = 3, about 84 ring updates. Total 80
                // gives chunk 1, 80 updates. The loop only replays a count that has already been
                // read and does no router work.
                int chunk = total <= TargetUpdates ? 1 : (total + TargetUpdates - 1) / TargetUpdates;
                for (int done = 0; done < total; done += chunk)
                {
                    // Because now and pct are declared inside the loop body, each queued delegate
                    // captures its own values.
                    int now = Math.Min(total, done + chunk);
                    // The long cast keeps now * 100 from overflowing int on very large counts.
                    // The last pass has now == total, so the ring always ends at 100%.
                    int pct = (int)((long)now * 100L / total);
                    Ui(delegate
                    {
                        ShowWaitPct(pct, now + " / " + total + " vouchers");
                    });
                    // The pause spaces the posted updates so the ring visibly advances, adding
                    // about 25 ms per step.
                    System.Threading.Thread.Sleep(25);
                }

                // BeginInvoke posts run in order, so the ring reaches 100% before this delegate
                // hides it.
                Ui(delegate
                {
                    all = got; shown = 0; Render();
                    busy = false;
                    RouterGate.End(slot);
                    HideWait();
                    string mode = wasFull ? "Full sync" : "Delta";
                    if (pruned > 0) mode += " · pruned " + pruned + " unused";
                    SetStatus(mode + " · " + total + " · " + DateTime.Now.ToString("HH:mm:ss"));
                });
            });
        }

        List<Ticket> Filtered()
        {
            // filter.Text is compared against the Filters strings below.
            string q = search.Text.Trim();
            string f = filter.Text;
            var list = new List<Ticket>();
            for (int i = 0; i < all.Count; i++)
            {
                Ticket t = all[i];
                // This is a case-insensitive substring match on the code. An empty or all-blank
                // search matches every ticket.
                if (q.Length > 0 && t.Code.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (f == "Not Used" && !t.NotUsed) continue;
                if (f == "Active" && !t.Active) continue;
                if (f == "Expired" && !t.Expired) continue;
                list.Add(t);
            }
            // Grouped by status rank, most recently CREATED first within each group.
            list.Sort(CompareTickets);
            return list;
        }

        static int CompareTickets(Ticket a, Ticket b)
        {
            // A lower StatusRank sorts first.
            int s = a.StatusRank.CompareTo(b.StatusRank);
            if (s != 0) return s;
            // Newer creation stamp first. A real timestamp always beats an
            // old cache entry that has no stamp (CreatedAt == 0).
            return b.CreatedAt.CompareTo(a.CreatedAt);
        }

        // ---------------- render ----------------

        void Render()
        {
            // Drop old cards.
            for (int i = listPanel.Controls.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards because RemoveAt shifts the later indices.
                Control c = listPanel.Controls[i];
                // Disposing each card runs its Disposed handler, which frees the card's fonts and
                // menu.
                if (!ReferenceEquals(c, emptyLabel)) { listPanel.Controls.RemoveAt(i); c.Dispose(); }
            }

            var view = Filtered();
            countLabel.Text = view.Count + (view.Count == 1 ? " voucher" : " vouchers");
            emptyLabel.Visible = view.Count == 0;

            // At least the first page, or the count already expanded through "Load more", capped
            // at what the current filter yields.
            int n = Math.Min(view.Count, Math.Max(shown, PageSize));
            for (int i = 0; i < n; i++)
            {
                var card = new TicketCard(view[i]);
                // The sender is the card itself, and its Tag is set on the next line, before any
                // click can happen.
                card.DeleteClicked += delegate(object s, EventArgs e) { ConfirmDelete((Ticket)((TicketCard)s).Tag); };
                card.Tag = view[i];
                listPanel.Controls.Add(card);
            }

            // The loop above has already removed and disposed the button along with the cards.
            // Here the field is cleared so that PlaceCards and the next Render don't use it.
            if (moreBtn != null)
            {
                listPanel.Controls.Remove(moreBtn);
                moreBtn.Dispose();
                moreBtn = null;
            }
            if (view.Count > n)
            {
                moreBtn = new PrimaryButton("Load more (" + (view.Count - n) + " left)");
                moreBtn.Height = Theme.Sp(44);
                // next is fixed when the button is built, so a click asks for one more page past
                // the current n.
                int next = n + PageSize;
                moreBtn.Click += delegate { shown = next; Render(); };
                listPanel.Controls.Add(moreBtn);
            }
            // shown is stored as the clamped count, so a later narrower search does not leave it
            // above the list size; a wider one shows at least the first page again.
            shown = n;
            PlaceCards();
        }

        void Reflow()
        {
            PlaceCards();
        }

        // Lays the cards out in one or two columns, with the "Load more"
        // button below them.
        void PlaceCards()
        {
            int pad = Theme.Sp(24), gap = Theme.Sp(16);
            int w = listPanel.ClientSize.Width - pad * 2;
            if (w < Theme.Sp(200)) w = Theme.Sp(200);
            // Two columns need each column to be at least 300 wide, which in unscaled units means
            // a list client width of at least 300*2+16+48 = 664.
            int colW = (w - gap) / 2;
            bool twoCol = colW >= Theme.Sp(300);
            if (!twoCol) colW = w;
            // Child bounds are client coordinates, which move with the scroll, so the offset of a
            // scrolled list is added to keep every card at its place in the whole list.
            int oy = listPanel.AutoScrollPosition.Y;

            if (emptyLabel != null)
            {
                emptyLabel.Location = new Point(pad, Theme.Sp(40) + oy);
                emptyLabel.Width = w;
            }

            // y moves down only after a full row: after every card in one-column mode, or after
            // each second card in two-column mode.
            int y = Theme.Sp(4) + oy, col = 0;
            int maxBottom = oy;
            for (int i = 0; i < listPanel.Controls.Count; i++)
            {
                Control c = listPanel.Controls[i];
                // Cards are visited in collection order, which is the order Render added them in,
                // so the sort order is kept.
                if (ReferenceEquals(c, emptyLabel) || ReferenceEquals(c, moreBtn)) continue;
                c.SetBounds(pad + col * (colW + gap), y, colW, c.Height);
                if (c.Bottom > maxBottom) maxBottom = c.Bottom;
                col++;
                // In two-column mode the row height comes from the second card of the row. Every
                // TicketCard is 88 tall, so the two match.
                if (!twoCol || col == 2) { col = 0; y += c.Height + Theme.Sp(10); }
            }
            if (moreBtn != null)
            {
                moreBtn.SetBounds(pad, y, w, moreBtn.Height);
                maxBottom = moreBtn.Bottom;
            }
            // oy is zero or negative, so subtracting it turns the scrolled bottom back into a
            // content height for the scroll range.
            listPanel.AutoScrollMinSize = new Size(0, maxBottom - oy + Theme.Sp(16));
        }

        void CreateTicket()
        {
            // While the licence is locked, only the licence form opens and nothing is created.
            if (AccountStore.LicenseLocked())
            {
                using (var lf = new LicenseForm(true)) lf.ShowDialog(DialogOwner());
                return;
            }
            // Embedded: raise the hook so the host shows its own
            // create screen. Standalone falls through to the modal below.
            if (Embedded && CreateRequested != null)
            {
                CreateRequested(this, EventArgs.Empty);
                return;
            }
            using (var dlg = new TicketCreateForm(router))
            {
                var r = dlg.ShowDialog(DialogOwner());
                // After a successful create, the list reloads from the cache without reading the
                // router.
                if (r == DialogResult.OK) LoadCache();
            }
        }

        void ConfirmDelete(Ticket t)
        {
            bool ok = ConfirmDialog.Ask(DialogOwner(), "Delete voucher",
                "Delete voucher “" + t.Code + "” from the router?", "Delete", "Cancel", true);
            if (!ok) return;

            SetStatus("Deleting…");
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err = null;
                try
                {
                    // The router delete runs before the cache removal. If it throws, the cache and
                    // the all list stay unchanged and the pill turns red.
                    TicketStore.Delete(client, t);
                    TicketCache.Remove(Id, t.Code);
                }
                catch (Exception x) { err = x.Message; }
                Ui(delegate
                {
                    if (err != null) { SetStatus("Delete failed: " + err); return; }
                    // Tickets are matched by code, not by reference, so every entry with that code
                    // is removed.
                    all.RemoveAll(delegate(Ticket x) { return x.Code == t.Code; });
                    Render();
                    SetStatus("Deleted · " + DateTime.Now.ToString("HH:mm:ss"));
                });
            });
        }

        // Runs the action on the UI thread while the form is alive.
        void Ui(Action a)
        {
            try
            {
                // BeginInvoke needs a live window handle. On a closed form the action is dropped
                // silently, and the catch covers disposal happening between the check and the
                // call.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new MethodInvoker(delegate { a(); }));
            }
            catch { }
        }

        class TicketCard : NstpCard
        {
            public event EventHandler DeleteClicked;

            public TicketCard(Ticket t)
            {
                Height = Theme.Sp(88);

                var number = new Label();
                number.Text = t.Code;
                number.Font = new Font("Consolas", 13f, FontStyle.Bold);
                number.ForeColor = Theme.Text;
                number.AutoSize = true;
                number.Location = new Point(Theme.Sp(20), Theme.Sp(14));
                Controls.Add(number);

                var plan = new Label();
                plan.Text = t.PlanName + "   ·   " + t.PriceText;
                plan.Font = Theme.F(9.5f);
                plan.ForeColor = Theme.Text2;
                plan.AutoSize = true;
                plan.Location = new Point(Theme.Sp(20), Theme.Sp(44));
                Controls.Add(plan);

                // Unused tickets show "Not started" whatever ExpireAt holds. A used ticket with no
                // expiry stamp, ExpireAt 0 or less, shows "No limit".
                string expiryStr = t.NotUsed ? "Not started"
                    : (t.ExpireAt > 0 ? ("Expires " + Mkt.FmtDate(t.ExpireAt)) : "No limit");
                var meta = new Label();
                meta.Text = expiryStr + "   ·   " + t.RemainingText;
                meta.Font = Theme.F(9f);
                meta.ForeColor = Theme.Text3;
                meta.AutoSize = true;
                meta.Location = new Point(Theme.Sp(20), Theme.Sp(64));
                Controls.Add(meta);

                var status = new Chip();
                status.Text = t.Status;
                // Expired is checked before NotUsed, so a ticket flagged as both gets the red
                // chip.
                status.Fill = t.Expired ? Theme.RedSoft : (t.NotUsed ? Theme.AmberSoft : Theme.GreenSoft);
                status.Fore = t.Expired ? Theme.Red : (t.NotUsed ? Theme.Amber : Theme.Green);
                status.Size = new Size(Theme.Sp(76), Theme.Sp(24));
                status.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                Controls.Add(status);
                // PlaceCards resizes each card through SetBounds, and this handler then pins the
                // chip 20 from the card's right edge.
                Layout += delegate
                {
                    status.Location = new Point(Width - Theme.Sp(20) - status.Width, Theme.Sp(16));
                };

                var menu = new ContextMenuStrip();
                menu.Font = Theme.F(9.75f);
                menu.Items.Add("Delete", null, delegate
                {
                    if (DeleteClicked != null) DeleteClicked(this, EventArgs.Empty);
                });
                ContextMenuStrip = menu;
                // A child label with no menu of its own would not open the card's menu, so each
                // label gets it to make right-click work anywhere on the text.
                number.ContextMenuStrip = menu;
                plan.ContextMenuStrip = menu;
                meta.ContextMenuStrip = menu;
                // The fonts made above and the menu are the card's own: disposing the card frees neither.
                Disposed += delegate { number.Font.Dispose(); plan.Font.Dispose(); meta.Font.Dispose(); menu.Font.Dispose(); menu.Dispose(); };
            }
        }
    }
}
