/*
 * Models hotspot vouchers and plans and moves them to and from the router through MikrotikClient.
 * A Ticket works out its status from its Disabled flag, activation time and expiry, and
 * TicketCodes makes random voucher codes from a cryptographic generator. A Plan holds one router
 * user profile's limits, display texts and the RouterOS command that creates it. PlanStore and
 * TicketStore read and write through the client, and each write that goes through calls
 * DataRefresh.MarkTicketsDirty. Callers poll that flag with ConsumeTicketsDirty to know when
 * cached voucher lists must be reloaded.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace TorsaTor {

// ---------------- Ticket ----------------
public class Ticket {
    public string Id = "";
    public string Code = "";
    public string PlanId = "";
    public string PlanName = "";
    public int Price = 0;
    public string Server = "all";
    public int Length = 8;
    public TicketCodeType CodeType = TicketCodeType.NUMERIC;
    public PrintOutput PrintOutput = TorsaTor.PrintOutput.A4_PDF;
    public string PlanProfile = "";
    public int ValidityMinutes = 0;
    public int DataLimitMb = 0;
    /// <summary>
    /// Set to the current time when the object is built; FromJson overwrites it with the stored
    /// value, or 0 if none is stored.
    /// </summary>
    public long CreatedAt = Mkt.NowMs();
    // activation / expiry (unix ms) — 0 = not yet started
    public long Activation = 0;
    /// <summary>
    /// Explicit expiry in unix ms; when above 0 it wins over Activation plus validity in ExpireAt.
    /// </summary>
    public long ExpiresAt = 0;
    public bool Disabled = false;     // router-disabled hotspot user
    public bool Synced = true;

    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// "N0" with the invariant culture groups thousands with commas whatever the system locale is,
    /// e.g. Price 15000 gives "15,000 Ks".
    /// </summary>
    public string PriceText { get { return Price.ToString("N0", Invariant) + " Ks"; } }
    public int ValiditySeconds { get { return ValidityMinutes * 60; } }

    // real expiry: explicit, else activation + validity
    public long ExpireAt {
        // Example: Activation 1,000,000 and ValidityMinutes 30 give 1800 seconds, so 1,000,000 +
        // 1,800,000 = 2,800,000. A result of 0 means no expiry is known.
        get {
            if (ExpiresAt > 0) return ExpiresAt;
            if (Activation > 0 && ValiditySeconds > 0) return Activation + (long)ValiditySeconds * 1000;
            return 0;
        }
    }
    /// <summary>
    /// A disabled ticket counts as expired even with time left; with ExpireAt 0 only Disabled can
    /// make this true.
    /// </summary>
    public bool Expired { get { return Disabled || (ExpireAt > 0 && NowMs() > ExpireAt); } }
    /// <summary>
    /// Disabled tickets are never "not used", so they fall through to the expired state.
    /// </summary>
    public bool NotUsed { get { return !Disabled && Activation <= 0; } }
    public bool Active { get { return !Disabled && !NotUsed && !Expired; } }

    public string Status {
        // Expired is tested first, so a disabled ticket reads "Expired" here and ranks 2 in
        // StatusRank.
        get { if (Expired) return "Expired"; if (NotUsed) return "Not Used"; return "Active"; }
    }
    // order: Not Used first, then Active, then Expired
    public int StatusRank {
        get { if (NotUsed) return 0; if (Expired) return 2; return 1; }
    }
    public long RemainingSeconds {
        get {
            if (ExpireAt <= 0) return 0;
            // Integer division drops the part-second, and a past expiry clamps to 0 rather than
            // going negative.
            long r = (ExpireAt - NowMs()) / 1000;
            return r >= 0 ? r : 0;
        }
    }
    public string RemainingText {
        get {
            if (Expired) return "Expired";
            if (NotUsed) return "Not started";
            long r = RemainingSeconds;
            if (r <= 0) return "Expired";
            // Example: r = 93,780 gives d = 1, h = (7380)/3600 = 2, m = (93780 % 3600)/60 = 3, so
            // "1d 2h 3m". Hours are kept when days exist, so 1 day and 5 minutes reads "1d 0h 5m".
            // A remaining time of 0, which is also what a ticket with no known expiry yields,
            // reads "Expired".
            long d = r / 86400, h = (r % 86400) / 3600, m = (r % 3600) / 60;
            string o = "";
            if (d > 0) o += d + "d ";
            if (h > 0 || d > 0) o += h + "h ";
            o += m + "m";
            return o.Trim();
        }
    }
    // the RouterOS hotspot user profile this voucher maps to
    public string Profile {
        get {
            if (PlanProfile.Length > 0) return PlanProfile;
            // Without a stored profile name, the name is derived from the ticket's own plan fields
            // through Mkt.ProfileName.
            return Mkt.ProfileName(PlanName, Price, ValidityMinutes, DataLimitMb, Length, CodeType, true);
        }
    }
    /// <summary>
    /// The cast to long comes before multiplying, since 2048 MB already gives 2^31 bytes, past the
    /// int range.
    /// </summary>
    public long LimitBytesTotal { get { return (long)DataLimitMb * 1024 * 1024; } }     // 0 = unlimited
    public string LimitUptime {                                                          // "" = none
        // A ValidityMinutes of 0 or less gives "", meaning no uptime limit.
        get { return ValidityMinutes > 0 ? Mkt.RosUptime(ValidityMinutes) : ""; }
    }
    // RouterOS tag stored on the user (comment=)
    public string Comment { get { return Mkt.Comment(this); } }

    /// <summary>
    /// TicketStore.Load skips any null this returns.
    /// </summary>
    public static Ticket FromHotspot(HotspotUser u) { return Mkt.TicketFrom(u); }

    private static long NowMs() { return Mkt.NowMs(); }
}

// ---------------- Ticket code generation / encoding ----------------
public static class TicketCodes {
    /// <summary>
    /// Generate does not check against this list; it clamps any length to 4..16.
    /// </summary>
    public static readonly int[] LENGTHS = new[] { 6, 7, 8, 9, 10 };
    private const string DIGITS = "0123456789";
    private const string LETTERS = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string ALNUM = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// One shared cryptographic generator used for every code character.
    /// </summary>
    private static readonly RandomNumberGenerator Rnd = RandomNumberGenerator.Create();

    private static int NextIndex(int max) {
        byte[] b = new byte[4];
        // Rejection sampling keeps every index equally likely. For max = 10, uint.MaxValue % 10 =
        // 5, so limit = 4,294,967,290; draws at or above it are retried, and each digit then
        // covers exactly 429,496,729 values. max must be above 0.
        uint limit = uint.MaxValue - (uint.MaxValue % (uint)max);
        uint v;
        do { Rnd.GetBytes(b); v = BitConverter.ToUInt32(b, 0); } while (v >= limit);
        return (int)(v % (uint)max);
    }

    private static string Alphabet(TicketCodeType type) {
        if (type == TicketCodeType.ALPHABETIC) return LETTERS;
        if (type == TicketCodeType.ALPHANUMERIC) return ALNUM;
        return DIGITS;
    }
    // position-dependent shuffle
    public static string Encode(string code, TicketCodeType type) {
        // Each symbol is rotated by 7*i + 3 places inside its own alphabet; symbols not in the
        // alphabet pass through unchanged. Example with digits: "00" becomes "30", since position
        // 0 moves by 3 and position 1 moves by 10, which wraps back to '0'.
        string a = Alphabet(type);
        int m = a.Length;
        char[] outp = new char[code.Length];
        for (int i = 0; i < code.Length; i++) {
            char ch = code[i];
            int idx = a.IndexOf(ch);
            outp[i] = idx < 0 ? ch : a[(idx + i * 7 + 3) % m];
        }
        return new string(outp);
    }
    // generate one random code
    public static string Generate(TicketCodeType type, int length) {
        string a = Alphabet(type);
        // Example: 3 becomes 4 and 20 becomes 16.
        int len = length < 4 ? 4 : (length > 16 ? 16 : length);
        char[] c = new char[len];
        for (int i = 0; i < len; i++) c[i] = a[NextIndex(a.Length)];
        // The rotation is fixed for each position, so the encoded code is as uniformly random as
        // the raw one.
        return Encode(new string(c), type);
    }
    // generate distinct codes not already in `existing`
    public static List<string> GenerateMany(ICollection<string> existing, TicketCodeType type, int length, int qty) {
        var outp = new List<string>();
        var seen = new HashSet<string>();
        // Caps all attempts, duplicates included; for qty 100 that is 6000. If the code space is
        // too small, for example 4 digits, the list can come back shorter than qty.
        int guard = qty * 40 + 2000, tries = 0;
        while (outp.Count < qty && tries++ < guard) {
            string c = Generate(type, length);
            if (seen.Contains(c)) continue;
            // Checks the encoded code, so existing must hold codes in the same encoded form.
            if (existing != null && existing.Contains(c)) continue;
            seen.Add(c); outp.Add(c);
        }
        return outp;
    }
}

// ---------------- Plan (hotspot user profile on the router) ----------------
public class Plan {
    /// <summary>
    /// A fresh GUID until PlanStore.Upsert replaces it with the router profile name.
    /// </summary>
    public string Id = Guid.NewGuid().ToString();
    public string Name = "";                 // friendly plan name (shown)
    public string ProfileName = "";          // the router profile
    public int Price = 0;
    public int DownloadMbps = 0;
    public int UploadMbps = 0;
    public int DataLimitMb = 0;              // 0 = unlimited
    public int Days = 0, Hours = 0, Minutes = 0;   // validity
    public int UsersPerTicket = 1;           // shared-users (Users Per Ticket)
    public int CodeLength = 8;
    public TicketCodeType CodeType = TicketCodeType.NUMERIC;
    public bool MacBinding = true;
    public bool Active = true;

    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
    // total minutes from the Days/Hours/Minutes formula (the profile's uptime)
    public int TotalMinutes { get { return Days * 24 * 60 + Hours * 60 + Minutes; } }
    public string DurationText {
        get {
            if (TotalMinutes <= 0) return "No limit";
            var parts = new System.Collections.Generic.List<string>();
            if (Days > 0) parts.Add(Days == 1 ? "1 Day" : Days + " Days");
            if (Hours > 0) parts.Add(Hours == 1 ? "1 Hour" : Hours + " Hours");
            if (Minutes > 0) parts.Add(Minutes == 1 ? "1 Min" : Minutes + " Min");
            // Example: Days 1, Hours 2, Minutes 30 gives "1 Day 2 Hours 30 Min"; zero parts are
            // left out.
            return string.Join(" ", parts.ToArray());
        }
    }
    public string SpeedText { get { return DownloadMbps + " / " + UploadMbps + " Mbps"; } }
    public string DataText {
        get {
            if (DataLimitMb <= 0) return "Unlimited";
            // Whole gigabytes only: 2048 gives "2 GB", but 1500 stays "1500 MB".
            if (DataLimitMb % 1024 == 0) return (DataLimitMb / 1024) + " GB";
            return DataLimitMb + " MB";
        }
    }
    public string PriceText { get { return Price.ToString("N0", Invariant) + " Ks"; } }
    // RouterOS profile name
    public string Profile { get { return Mkt.ProfileName(this); } }
    /// <summary>
    /// Upload comes first: UploadMbps 5 and DownloadMbps 10 give "5M/10M". It is empty only when
    /// both are 0 or below.
    /// </summary>
    public string RateLimit { get { return ((UploadMbps > 0 || DownloadMbps > 0) ? (UploadMbps + "M/" + DownloadMbps + "M") : ""); } }
    public string CodeText { get { return CodeLength + " chars · " + CodeType.Label; } }
    public string StatusText { get { return Active ? "Active" : "Inactive"; } }
    public string ProfileCommand {
        get {
            // Example: Profile "P1", 2 users, speeds 5/10 give /ip hotspot user profile add
            // name="P1" shared-users=2 rate-limit="5M/10M"; rate-limit is left out when RateLimit
            // is empty.
            string cmd = "/ip hotspot user profile add name=\"" + Profile + "\" shared-users=" + UsersPerTicket;
            if (RateLimit.Length > 0) cmd += " rate-limit=\"" + RateLimit + "\"";
            return cmd;
        }
    }
}

// ---------------- PlanStore ----------------
public static class PlanStore {
    /// <summary>
    /// One Plan per router profile; profiles that Mkt.PlanFrom turns into null are skipped.
    /// </summary>
    public static List<Plan> Load(MikrotikClient client) {
        var outp = new List<Plan>();
        foreach (var p in client.HotspotProfiles()) {
            var pl = Mkt.PlanFrom(p);
            if (pl != null) outp.Add(pl);
        }
        return outp;
    }
    // ---- Save = modify in place (plan == user profile): RENAME the existing
    // profile on the router, then set its limits. ----
    public static Plan Upsert(MikrotikClient client, Plan plan) { return Upsert(client, plan, false); }
    public static Plan Upsert(MikrotikClient client, Plan plan, bool isNew) {
        // Read before Id is overwritten below, since it is the only record of the profile's
        // current name on the router.
        string old = plan.Id;                    // original profile name
        // NEW plans: just create the profile.
        if (isNew) {
            // The same object as plan, so the caller's Plan is changed in place and also returned.
            Plan fresh = plan;
            fresh.Id = plan.Profile;
            fresh.ProfileName = plan.Profile;
            client.UpsertHotspotProfile(fresh);
            DataRefresh.MarkTicketsDirty();
            return fresh;
        }
        Plan p = plan;
        p.Id = plan.Profile;
        p.ProfileName = plan.Profile;

        bool moved = false;
        // name changed: rename the old profile in place, then upsert the limits
        if (!string.IsNullOrEmpty(old) && old != p.Profile) {
            // A thrown rename is treated the same as an unconfirmed one and leads to the fallback
            // below.
            try { moved = client.RenameHotspotProfile(old, p.Profile); } catch { moved = false; }
        }
        // Not wrapped in try, so a failure here propagates and skips the tickets-dirty mark.
        client.UpsertHotspotProfile(p);
        // Fallback only when the rename was not confirmed: move the users to the
        // new name and remove the old profile.
        if (!moved && !string.IsNullOrEmpty(old) && old != p.Profile) {
            try { client.ReassignHotspotUsers(old, p.Profile); } catch { }
            // Up to 4 delete attempts, sleeping 350 ms when the old profile still exists, so at
            // most about 1.4 s of waiting.
            for (int attempt = 0; attempt < 4 && client.HotspotProfileExists(old); attempt++) {
                try { client.DeleteHotspotProfilesNamed(old); } catch { }
                if (client.HotspotProfileExists(old))
                    System.Threading.Thread.Sleep(350);
            }
        }
        try { client.CollapseHotspotProfile(p.Profile); } catch { }
        // align the unused vouchers' counters to THIS plan's data+uptime
        try { client.RefreshUnusedVoucherCounters(p.Profile, plan.DataLimitMb, plan.TotalMinutes); } catch {}
        DataRefresh.MarkTicketsDirty();
        return p;
    }
    public static void Delete(MikrotikClient client, Plan plan) { client.DeleteHotspotProfile(plan.Profile); DataRefresh.MarkTicketsDirty(); }
    public static Plan ById(MikrotikClient client, string id) {
        if (string.IsNullOrEmpty(id)) return null;
        // Reloads every profile from the router on each call and matches either the stored Id or
        // the computed profile name.
        foreach (var p in Load(client)) if (p.Id == id || p.Profile == id) return p;
        return null;
    }
}

// Signals that users / vouchers changed via this app and cached data must be
// reloaded.
public static class DataRefresh {
    /// <summary>
    /// A single flag, so several marks before one consume collapse into one refresh.
    /// </summary>
    private static bool ticketsDirty;
    public static void MarkTicketsDirty() { ticketsDirty = true; }
    /// <summary>
    /// Returns true once per run of marks and clears the flag, so a second call returns false until
    /// the next mark.
    /// </summary>
    public static bool ConsumeTicketsDirty() {
        if (!ticketsDirty) return false;
        ticketsDirty = false;
        return true;
    }
}

// ---------------- TicketStore ----------------
public static class TicketStore {
    public static List<Ticket> Load(MikrotikClient client) {
        // pass the router clock offset
        Mkt.RouterOffsetSeconds = client.ClockGmtOffsetSeconds();
        var outp = new List<Ticket>();
        foreach (var u in client.HotspotUsers()) {
            var t = Ticket.FromHotspot(u);
            if (t != null) outp.Add(t);
        }
        return outp;
    }
    /// <summary>
    /// Progress is reported only twice, 0 before and the created count after the batch; null or
    /// empty input returns 0 without calling onProgress.
    /// </summary>
    public static int Create(MikrotikClient client, List<Ticket> tickets, Action<int> onProgress) {
        if (tickets == null || tickets.Count == 0) return 0;
        if (onProgress != null) onProgress(0);
        int done = client.CreateHotspotUsersBatch(tickets);
        if (onProgress != null) onProgress(done);
        // Nothing is marked dirty when the batch created no users.
        if (done > 0) DataRefresh.MarkTicketsDirty();
        return done;
    }
    public static bool Delete(MikrotikClient client, Ticket ticket) {
        // Deletes by voucher code, not by Id.
        bool removed = client.DeleteHotspotUserByCode(ticket.Code);
        if (removed) DataRefresh.MarkTicketsDirty();
        return removed;
    }
}
}
