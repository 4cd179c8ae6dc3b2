using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace TorsaTor
{
    // Shared cloud routers state: pull the account's routers into the local store and mirror
    // edits/deletes back. A failure just leaves the local store working.
    public static class RouterSync
    {
        // Returns -1 when the cloud is unreachable (caller keeps the existing local store as-is),
        // otherwise the count of routers now in the local store.
        // Cloud wins. A pull that succeeds means the cloud answered, so local-only routers that
        // were already synced are dropped rather than re-uploaded.
        public static int Pull()
        {
            string uid = AccountStore.Uid();
            string token = AccountStore.FreshToken();
            // A missing uid or token counts as unreachable, so the local store is left untouched.
            if (String.IsNullOrEmpty(uid) || String.IsNullOrEmpty(token)) return -1;

            CloudDb.RoutersResult listed;
            try { listed = CloudDb.ListRouters(token, uid); }
            catch { return -1; }
            // A failed or thrown listing also returns -1 with nothing saved, so an outage never
            // wipes local routers.
            if (!listed.Ok) return -1;
            var cloud = listed.Routers;
            var local = RouterStore.Load(true);
            // A local store that cannot be read is left untouched too, rather than saved as the cloud alone.
            if (local == null) return -1;
            // No remote rows: upload anything not yet synced, then clear the tombstones.
            if (cloud.Count == 0)
            {
                var synced = new List<RouterConfig>();
                // Only rows with a host and no agent token survive here, so rows that already hold
                // a token, and so were synced before, are dropped now that the cloud holds none.
                for (int i = 0; i < local.Count; i++)
                {
                    RouterConfig c = local[i];
                    if (String.IsNullOrEmpty(c.AgentToken) && !String.IsNullOrEmpty(c.Host))
                    {
                        RouterConfig fixed_ = c;
                        try
                        {
                            CloudDb.CreateRouterResult cr = CloudDb.CreateRouter(token, c, false);
                            if (cr.Ok)
                            {
                                fixed_ = c.Clone();
                                if (cr.Id.Length > 0) fixed_.Id = cr.Id;
                                if (cr.AgentToken.Length > 0) fixed_.AgentToken = cr.AgentToken;
                            }
                        }
                        catch { }
                        synced.Add(fixed_);
                    }
                }
                RouterStore.Save(synced);
                // With nothing in the cloud there is nothing left to delete, so all tombstones are
                // cleared.
                RouterStore.SetDeleted(new List<string>());
                return synced.Count;
            }
            List<string> dels = RouterStore.DeletedIds();
            var stillDeleted = new List<string>();
            for (int d = 0; d < dels.Count; d++)
                for (int i = 0; i < cloud.Count; i++)
                    if (cloud[i].Id == dels[d]) { stillDeleted.Add(dels[d]); break; }
            RouterStore.SetDeleted(stillDeleted);
            // Deletes are re-sent for ids still in the cloud; DeleteRemote marks them deleted
            // again and retries in the background.
            for (int d = 0; d < stillDeleted.Count; d++) DeleteRemote(stillDeleted[d]);
            var byId = new Dictionary<string, RouterConfig>();
            for (int i = 0; i < local.Count; i++) byId[local[i].Id] = local[i];
            var merged = new List<RouterConfig>();
            for (int i = 0; i < cloud.Count; i++)
            {
                RouterConfig c = cloud[i];
                if (StillDeleted(stillDeleted, c.Id)) continue;
                // Cloud rows without a host are left out of the local list but are not deleted
                // upstream.
                if (String.IsNullOrEmpty(c.Host)) continue;   // no device endpoint yet
                RouterConfig prev;
                // A router new to this device is taken as the cloud sent it.
                if (!byId.TryGetValue(c.Id, out prev)) { merged.Add(c); continue; }

                // Cloud remote reach wins over the local one unless it was revoked.
                bool rev = c.RemoteRevoked;
                // Revocation zeroes every remote port and the host; otherwise a cloud value of
                // zero or empty falls back to the local one.
                int rPort = rev ? 0 : (c.RemoteRestPort > 0 ? c.RemoteRestPort : prev.RemoteRestPort);
                int rFtp = rev ? 0 : (c.RemoteFtpPort > 0 ? c.RemoteFtpPort : prev.RemoteFtpPort);
                int rWin = rev ? 0 : (c.RemoteWinboxPort > 0 ? c.RemoteWinboxPort : prev.RemoteWinboxPort);
                string rHost = rev ? "" : (c.RemoteHost.Length > 0 ? c.RemoteHost : prev.RemoteHost);

                RouterConfig m = c.Clone();
                // Keep a queued local password over the cloud value while it is still pending.
                m.Password = prev.PwPending ? prev.Password : c.Password;
                m.PwPending = prev.PwPending;
                m.AgentToken = c.AgentToken.Length > 0 ? c.AgentToken : prev.AgentToken;
                m.Ddns = c.Ddns.Length > 0 ? c.Ddns : prev.Ddns;
                m.Alts = c.Alts.Count > 0 ? c.Alts : prev.Alts;
                // A non-default cloud FTP port beats the local one; 21 is the default.
                m.FtpPort = (c.FtpPort > 0 && c.FtpPort != 21) ? c.FtpPort : prev.FtpPort;
                // When no remote REST port is left, the host is taken from the cloud row alone,
                // without the local fallback.
                m.RemoteHost = rPort > 0 ? rHost : (rev ? "" : c.RemoteHost);
                m.RemoteRestPort = rPort;
                m.RemoteFtpPort = rFtp;
                m.RemoteWinboxPort = rWin;
                // Remote use is on when either side asked for it, but only with a host and a REST
                // port and while not revoked.
                m.UseRemote = !rev && (c.UseRemote || prev.UseRemote) && rHost.Length > 0 && rPort > 0;
                m.RemoteRevoked = rev;
                if (String.IsNullOrEmpty(m.SetupMethod)) m.SetupMethod = prev.SetupMethod;
                merged.Add(m);
            }
            // A router saved here while the cloud was unreachable has no cloud row and no agent
            // token yet: it is uploaded as a new router and kept, as when the cloud holds none. A
            // router with a token missing from the cloud was deleted elsewhere and stays dropped.
            for (int i = 0; i < local.Count; i++)
            {
                RouterConfig c = local[i];
                if (!String.IsNullOrEmpty(c.AgentToken) || String.IsNullOrEmpty(c.Host) || cloud.Exists(x => x.Id == c.Id)) continue;
                RouterConfig up = MirrorNewSync(c);
                // When it matched a cloud row already merged above, that row stands for it.
                if (!merged.Exists(x => x.Id == up.Id)) merged.Add(up);
            }
            // Dedupe runs after the merge and may queue cloud deletes for the losing rows.
            merged = Dedupe(merged);
            merged.Sort(delegate(RouterConfig a, RouterConfig b)
            { return String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
            RouterStore.Save(merged);
            return merged.Count;
        }

        private static bool StillDeleted(List<string> ids, string id)
        {
            for (int i = 0; i < ids.Count; i++) if (ids[i] == id) return true;
            return false;
        }

        // Identity of a router: its SN when known, otherwise host, name, port and user, so
        // duplicates collapse into one row.
        private static string IdentityKey(RouterConfig c)
        {
            // Serial numbers compare trimmed and case-insensitive; a null or blank SN falls back
            // to the composite key.
            string sn = (c.Sn ?? "").Trim().ToLowerInvariant();
            if (sn.Length > 0) return "sn:" + sn;
            return "h:" + (c.Host ?? "").Trim().ToLowerInvariant() + "|n:" +
                   (c.Name ?? "").Trim().ToLowerInvariant() + "|p:" + c.Port + "|u:" +
                   (c.User ?? "").Trim().ToLowerInvariant();
        }
        // Richer row wins - a stub never beats a provisioned router.
        private static int KeepScore(RouterConfig c)
        {
            int score = 0;
            // The setup method is worth 4 and the token 1, so a set-up row beats one that only
            // holds a token.
            if (!String.IsNullOrEmpty(c.SetupMethod)) score += 4;
            if (!String.IsNullOrEmpty(c.AgentToken)) score += 1;
            return score;
        }
        private static List<RouterConfig> Dedupe(List<RouterConfig> list)
        {
            var byKey = new Dictionary<string, RouterConfig>();
            var outList = new List<RouterConfig>();
            for (int i = 0; i < list.Count; i++)
            {
                RouterConfig c = list[i];
                string k = IdentityKey(c);
                RouterConfig prev;
                if (!byKey.TryGetValue(k, out prev)) { byKey[k] = c; outList.Add(c); continue; }
                // Only a strictly higher score replaces the first row seen; on a tie the earlier
                // row stays and the newcomer is deleted.
                if (KeepScore(c) > KeepScore(prev))
                {
                    outList.Remove(prev);
                    // The losing duplicate is also tombstoned and deleted in the cloud, not just
                    // left out locally.
                    DeleteRemote(prev.Id);
                    byKey[k] = c;
                    outList.Add(c);
                }
                else DeleteRemote(c.Id);
            }
            return outList;
        }

        public static RouterConfig MirrorNewSync(RouterConfig r)
        {
            bool cloudOk;
            return MirrorNewSync(r, out cloudOk);
        }
        // Creates the router in the cloud (or adopts the existing cloud row for it) and stores it
        // locally under the cloud id. cloudOk tells whether the cloud now holds the row.
        public static RouterConfig MirrorNewSync(RouterConfig r, out bool cloudOk)
        {
            cloudOk = false;
            try
            {
                string token = AccountStore.FreshToken();
                // With no token the router is returned unchanged and cloudOk stays false.
                if (String.IsNullOrEmpty(token)) return r;
                string uid = AccountStore.Uid();
                RouterConfig found = null;
                try { found = CloudDb.FindRouter(token, uid, r); }
                catch { return r; }

                if (found != null)
                {
                    RouterStore.UnmarkDeleted(found.Id);
                    // The local row moves under the cloud id, so the old local id is removed
                    // before the upsert.
                    if (found.Id != r.Id) RouterStore.Delete(r.Id);
                    RouterConfig c0 = r.Clone();
                    c0.Id = found.Id;
                    c0.AgentToken = found.AgentToken.Length > 0 ? found.AgentToken : r.AgentToken;
                    RouterStore.Upsert(c0);
                    cloudOk = true;
                    return c0;
                }

                CloudDb.CreateRouterResult cr = CloudDb.CreateRouter(token, r, true);
                if (!cr.Ok)
                {   // race with the app / another device - claim it instead
                    RouterConfig again = null;
                    try { again = CloudDb.FindRouter(token, uid, r); }
                    catch { return r; }
                    if (again == null) return r;
                    RouterStore.UnmarkDeleted(again.Id);
                    if (again.Id != r.Id) RouterStore.Delete(r.Id);
                    RouterConfig c0 = r.Clone();
                    c0.Id = again.Id;
                    c0.AgentToken = again.AgentToken.Length > 0 ? again.AgentToken : r.AgentToken;
                    RouterStore.Upsert(c0);
                    cloudOk = true;
                    return c0;
                }
                string newId = cr.Id.Length > 0 ? cr.Id : r.Id;
                string newAgent = cr.AgentToken;
                RouterStore.UnmarkDeleted(newId);
                cloudOk = true;
                // When the id is unchanged and no agent token came back, the stored row already
                // matches, so nothing is rewritten.
                if (newId == r.Id && newAgent.Length == 0) return r;
                RouterStore.Delete(r.Id);
                RouterConfig c = r.Clone();
                c.Id = newId;
                c.AgentToken = newAgent.Length > 0 ? newAgent : r.AgentToken;
                RouterStore.Upsert(c);
                return c;
            }
            catch { return r; }
        }

        // Background mirror of an edit (or a new router) to the cloud. onDone receives the row as
        // stored locally afterwards, carrying the cloud id and agent token when they changed.
        public static void Mirror(RouterConfig r, bool isNew, Action<RouterConfig> onDone = null)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                RouterConfig result = r;
                try
                {
                    string token = AccountStore.FreshToken();
                    if (!String.IsNullOrEmpty(token))
                    {
                        // Edits are sent as a plain update; any outcome or exception leaves result
                        // as the unchanged input.
                        if (!isNew) CloudDb.UpdateRouter(token, r);
                        else
                        {
                            RouterConfig found = null;
                            try { found = CloudDb.FindRouter(token, AccountStore.Uid(), r); }
                            catch { }
                            if (found != null)
                            {
                                RouterStore.UnmarkDeleted(found.Id);
                                if (found.Id != r.Id) RouterStore.Delete(r.Id);
                                RouterConfig c0 = r.Clone();
                                c0.Id = found.Id;
                                c0.AgentToken = found.AgentToken.Length > 0 ? found.AgentToken : r.AgentToken;
                                RouterStore.Upsert(c0);
                                result = c0;
                            }
                            else
                            {
                                CloudDb.CreateRouterResult cr = CloudDb.CreateRouter(token, r, true);
                                if (cr.Ok)
                                {
                                    string newId = cr.Id.Length > 0 ? cr.Id : r.Id;
                                    string newAgent = cr.AgentToken;
                                    RouterStore.UnmarkDeleted(newId);
                                    if (newId != r.Id || newAgent.Length != 0)
                                    {
                                        RouterStore.Delete(r.Id);
                                        RouterConfig c = r.Clone();
                                        c.Id = newId;
                                        c.AgentToken = newAgent.Length > 0 ? newAgent : r.AgentToken;
                                        RouterStore.Upsert(c);
                                        result = c;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
                // onDone runs on a pool thread whether or not the cloud call worked; UI callers
                // must marshal it themselves.
                if (onDone != null)
                {
                    try { onDone(result); } catch { }
                }
            });
        }

        // Fire-and-forget delete: the local store is already updated by the caller; this only
        // mirrors the delete upstream, with up to 6 attempts and a growing pause between them.
        public static void DeleteRemote(string id)
        {
            if (String.IsNullOrEmpty(id)) return;
            // The tombstone is written before any network attempt, so a later Pull keeps retrying
            // even if every attempt here fails.
            RouterStore.MarkDeleted(id);
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                string delId = (string)state;
                // The pauses grow 1.5 s, 3 s, up to 9 s, about 31.5 s in total, before the thread
                // gives up quietly.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    bool deleted = false;
                    try
                    {
                        string token = AccountStore.FreshToken();
                        if (!String.IsNullOrEmpty(token)) deleted = CloudDb.DeleteRouter(token, delId);
                    }
                    catch { }
                    if (deleted) return;
                    try { Thread.Sleep(1500 * (attempt + 1)); } catch { }
                }
            }, id);
        }
    }

    // One responding device from the LAN scan.
    public class DiscoveredRouter
    {
        public long UptimeSec;
        public string Host { get { return Ip; } }      // same shape as RouterConfig.Host
        public string UptimeText
        {
            get
            {
                if (UptimeSec <= 0) return "—";
                // Example: 90061 seconds gives 1 day and 1 hour, shown as "1d 1h"; only the two
                // largest units are ever shown.
                long d = UptimeSec / 86400, h = UptimeSec % 86400 / 3600, m = UptimeSec % 3600 / 60, s = UptimeSec % 60;
                if (d > 0) return d + "d " + h + "h";
                if (h > 0) return h + "h " + m + "m";
                if (m > 0) return m + "m " + s + "s";
                return s + "s";
            }
        }
        public string Mac = "";
        public string Identity = "";
        public string Version = "";
        public string Platform = "";
        public string Board = "";
        public string Ip = "";
        public int Port = 80;
    }
}
