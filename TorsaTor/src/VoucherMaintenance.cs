using System;
using System.Collections.Generic;

namespace TorsaTor
{
    // Whole-router voucher upkeep: a FULL sync from the router and the shelf-life bulk prune.
    // Call these from a background thread; they talk to the router for the whole walk.
    public static class VoucherMaintenance
    {
        const string KEY_FULL = "full_sync_at";
        const string KEY_DELTA = "delta_sync_at";

        public class SyncResult
        {
            public bool Full;
            public int Total;
            public int Pruned;
            public string Error;
            public bool Ok { get { return Error == null; } }
        }

        // Full rebuild: download every voucher, rewrite the cache, then run the optional shelf-life prune.
        public static SyncResult Sync(MikrotikClient client, string routerId)
        {
            SyncResult r = new SyncResult();
            if (client == null || String.IsNullOrEmpty(routerId)) { r.Error = "no router"; return r; }
            // Getting the router clock offset is best-effort; a failure leaves the previous offset
            // in place.
            try { Mkt.RouterOffsetSeconds = client.ClockGmtOffsetSeconds(); } catch { }

            List<Ticket> tickets;
            try { tickets = TicketStore.Load(client); }
            catch (Exception ex) { r.Error = ex.Message; return r; } // cache untouched on a failed full fetch

            r.Full = true;
            r.Total = tickets.Count;
            // A successful fetch always replaces the cache, even with zero tickets.
            TicketCache.Save(routerId, tickets);

            try { r.Pruned = PruneOldUnused(client, routerId); }
            catch { r.Pruned = 0; } // pruning is extra — a failed prune never fails the sync
            return r;
        }

        // Shelf-life bulk prune: enabled, never-activated vouchers older than the shelf life get deleted
        // router-side and archived (or dropped from the cache). No-op while the toggle is off.
        public static int PruneOldUnused(MikrotikClient client, string routerId)
        {
            if (!Prefs.PruneEnabled()) return 0;
            if (client == null || String.IsNullOrEmpty(routerId)) return 0;

            int days = Prefs.ShelfLifeDays();
            // The long literal makes the product 64-bit; for example, 90 days is 7,776,000,000 ms.
            long cutoff = Mkt.NowMs() - days * 86400000L;

            List<string> codes = new List<string>();
            List<LocalDb.OldVoucher> candidates = null;
            if (LocalDb.Available)
            {
                candidates = LocalDb.OldUnused(routerId, cutoff);
                for (int i = 0; i < candidates.Count; i++) codes.Add(candidates[i].Code);
            }
            else
            {
                List<Ticket> cached = TicketCache.Load(routerId);
                for (int i = 0; i < cached.Count; i++)
                {
                    Ticket t = cached[i];
                    if (t.NotUsed && t.CreatedAt > 0 && t.CreatedAt < cutoff) codes.Add(t.Code);
                }
            }
            if (codes.Count == 0) return 0;

            int removed = 0;
            // A failed batch delete counts as 0 removed, and then neither the archive nor the
            // cache is changed.
            try { removed = client.DeleteHotspotUsersBatch(codes); }
            catch { removed = 0; }

            if (removed > 0)
            {
                // The archive gets the whole candidate list whenever removed > 0, even if the
                // router deleted only some of the codes.
                if (LocalDb.Available && candidates != null)
                    LocalDb.Archive(routerId, candidates, "shelf-life " + days + "d");
                else for (int i = 0; i < codes.Count; i++) TicketCache.Remove(routerId, codes[i]);
                DataRefresh.MarkTicketsDirty();
            }
            return removed;
        }

        // ---- Pruner settings display (on/off + days) ----
        public static string ShelfLifeSummary()
        {
            return Prefs.PruneEnabled() ? "" + Prefs.ShelfLifeDays() + " days" : "Off";
        }
    }
}
