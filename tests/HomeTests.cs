using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using TorsaTor;
using Xunit;

// Home's jobs and the Setting pages it opens (SManage.cs, CheckTicketForm), through the calls those
// screens make, against the stand-ins. What a test changes on the router carries a name of its own.
public class HomeTests
{
    static RouterConfig Lab()
    {
        RouterConfig r = new RouterConfig();
        r.Name = "Lab"; r.Host = "127.0.0.1"; r.Port = 8099; r.User = "admin"; r.Password = "secret";
        return r;
    }

    static string Uniq(string p) { return p + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant(); }

    static object Menus()
    {
        using (WebClient w = new WebClient()) return Json.Get(Json.Parse(w.DownloadString("http://127.0.0.1:8099/__state")), "menus");
    }

    static CloudAuth.Result SignUp()
    {
        CloudAuth.Result a = CloudAuth.SignUp(Uniq("home-").ToLowerInvariant() + "@lab.test", "pass1234");
        Assert.True(a.Ok, a.Error);
        return a;
    }

    // What tp-expire leaves on the router when its own push fails.
    static void PutExpire(MikrotikClient c, string code, string record)
    {
        c.Request("PUT", "/file", "{\"name\":\"expire/" + code + "\",\"contents\":\"" + Json.Escape(record) + "\"}", 5000, 5000);
    }

    static bool OnRouter(MikrotikClient c, string code)
    {
        return c.FilesIn(ExpiryDrainer.DIR).Exists(f => f.Name == "expire/" + code);
    }

    static List<Control> All(Control root)
    {
        List<Control> all = new List<Control>();
        foreach (Control c in root.Controls) { all.Add(c); all.AddRange(All(c)); }
        return all;
    }

    // A count Home reads equals the stand-in's own list; read both again if a test running beside
    // this one changed the list in between.
    static void SameCount(Func<object, int> inState, Func<int> read)
    {
        int want = -1, got = -2;
        for (int i = 0; i < 3 && want != got; i++) { want = inState(Menus()); got = read(); }
        Assert.Equal(want, got);
    }

    // HomeForm.RefreshData: the router's resource figures, its active sessions and plans, and the
    // voucher count from the cache the Ticket tab fills.
    [Fact]
    public void HomeShowsTheRoutersFiguresSessionsPlansAndVouchers()
    {
        RouterConfig r = Lab();
        MikrotikClient c = new MikrotikClient(r);
        object res = Json.Get(Menus(), "/system/resource");
        SystemResource s = c.Resource();
        Assert.Equal(Json.S(res, "board-name"), s.BoardName);
        Assert.Equal(Json.S(res, "version"), s.Version);
        Assert.Equal(int.Parse(Json.S(res, "cpu-load")), s.CpuLoad);
        Assert.Equal(long.Parse(Json.S(res, "total-memory")) - long.Parse(Json.S(res, "free-memory")), s.UsedMemory);
        SameCount(m => Json.AsArr(Json.Get(m, "/ip/hotspot/active")).Count, () => c.HotspotActiveCount());
        SameCount(m => Json.AsArr(Json.Get(m, "/ip/hotspot/user/profile")).FindAll(p => Json.S(p, "name").StartsWith(Mkt.PROFILE_PREFIX)).Count,
                  () => PlanStore.Load(c).Count);
        List<Ticket> tickets = TicketStore.Load(c);
        Assert.NotEmpty(tickets);
        TicketCache.Save(r.Id, tickets);
        Assert.Equal(tickets.Count, TicketCache.Count(r.Id));
    }

    // The router's status dashboard: a first read that comes back before the window is up still
    // fills the page.
    [Fact]
    public void DashboardShowsTheRoutersFiguresWhenItsWindowComesUpLate()
    {
        using (DashboardForm f = new DashboardForm(Lab()))
        {
            System.Threading.Thread.Sleep(1000);   // the router answers before the window is up
            f.Show();
            System.Reflection.FieldInfo res = typeof(DashboardForm).GetField("res", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            for (int i = 0; i < 250 && res.GetValue(f) == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            SystemResource shown = (SystemResource)res.GetValue(f);
            Assert.NotNull(shown);
            Assert.Equal(new MikrotikClient(Lab()).Resource().BoardName, shown.BoardName);
        }
    }

    // Home's drain: a record under expire/ is recorded through recordExpire, then deleted from the router.
    [Fact]
    public void DrainRecordsAnExpiredVoucherInTheCloudAndDeletesItFromTheRouter()
    {
        CloudAuth.Result a = SignUp();
        RouterConfig r = Lab();
        MikrotikClient c = new MikrotikClient(r);
        string code = Uniq("E");
        PutExpire(c, code, code + "|1Hour|500|0|1048576|2026-05-01T10:00:00+07:00");
        Assert.True(ExpiryDrainer.Drain(c, a.IdToken, r.Id).Pushed >= 1);
        Assert.False(OnRouter(c, code));
        CloudDb.ExpiredRow row = CloudDb.FindExpired(a.IdToken, a.LocalId, r.Id, code);
        Assert.True(row.Found);
        Assert.Equal("1Hour", row.Plan);
        Assert.Equal(500, row.Price);
        Assert.Equal(1048576L, row.UsedBytes);
        Assert.Equal("2026-05-01T10:00:00+07:00", row.ExpiredAt);
    }

    // The record rules: a record the cloud refuses, or one that does not read, stays on the router
    // for the next drain; numbers that do not parse are sent as 0.
    [Fact]
    public void DrainKeepsWhatItCannotRecordAndSendsBadNumbersAsZero()
    {
        CloudAuth.Result a = SignUp();
        RouterConfig r = Lab();
        MikrotikClient c = new MikrotikClient(r);
        string bad = Uniq("B"), odd = Uniq("O");
        PutExpire(c, bad, bad + "|1Hour|500");
        PutExpire(c, odd, odd + "|1Day|abc|0|many|2026-05-02T09:00:00+07:00");
        try
        {
            Assert.Equal(0, ExpiryDrainer.Drain(c, "not-a-token", r.Id).Pushed);
            Assert.True(OnRouter(c, odd));
            ExpiryDrainer.Drain(c, a.IdToken, r.Id);
            Assert.True(OnRouter(c, bad));
            Assert.False(OnRouter(c, odd));
            CloudDb.ExpiredRow row = CloudDb.FindExpired(a.IdToken, a.LocalId, r.Id, odd);
            Assert.Equal(0, row.Price);
            Assert.Equal(0L, row.UsedBytes);
        }
        finally { c.FilesIn(ExpiryDrainer.DIR).FindAll(f => f.Name == "expire/" + bad).ForEach(f => c.DeleteFile(f.Id)); }
    }

    [Fact]
    public void DnsPageSetsTheDnsNameOnEveryHotspotProfile()
    {
        MikrotikClient c = new MikrotikClient(Lab());
        string was = c.DnsConfig().HotspotDnsName, name = Uniq("portal").ToLowerInvariant() + ".lab";
        try
        {
            Assert.True(c.SetHotspotDnsName(name) >= 1);
            Assert.Equal(name, c.DnsConfig().HotspotDnsName);
            Assert.True(Json.AsArr(Json.Get(Menus(), "/ip/hotspot/profile")).TrueForAll(p => Json.S(p, "dns-name") == name));
            // The page opens on the router's current name, without a Refresh.
            using (DnsForm f = new DnsForm(Lab()))
            {
                System.Threading.Thread.Sleep(1000);   // the router answers before the window is up
                f.Show();
                Control field = All(f).Find(k => k is OutlinedField);
                for (int i = 0; i < 250 && field.Text != name; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                Assert.Equal(name, field.Text);
            }
            // Profiles that already carry the name, and a blank name, change nothing.
            Assert.Equal(0, c.SetHotspotDnsName(name));
            Assert.Equal(0, c.SetHotspotDnsName("  "));
        }
        finally { if (was.Length > 0) c.SetHotspotDnsName(was); }
    }

    [Fact]
    public void IpBindingPageAddsTypedAndScannedDevicesAndDeletesThem()
    {
        MikrotikClient c = new MikrotikClient(Lab());
        byte[] g = Guid.NewGuid().ToByteArray();
        string typed = string.Format("02:00:{0:X2}:{1:X2}:{2:X2}:{3:X2}", g[0], g[1], g[2], g[3]);
        string device = string.Format("02:01:{0:X2}:{1:X2}:{2:X2}:{3:X2}", g[4], g[5], g[6], g[7]);
        // A device of its own for the hotspot to see, so the scan offers one no binding holds yet.
        c.Request("PUT", "/ip/hotspot/host", "{\"mac-address\":\"" + device + "\",\"address\":\"10.5.50.66\"}", 5000, 5000);
        try
        {
            HotspotHost seen = c.HotspotHosts().Find(h => h.MacAddress == device);
            c.UpsertIpBinding(typed, "bypassed", "Lobby AP", "");
            c.UpsertIpBinding(seen.MacAddress, "blocked", "", "");
            // The same MAC again (any case) updates its binding, keeping the label, instead of adding one.
            c.UpsertIpBinding(typed.ToLowerInvariant(), "regular", "", "");
            List<IpBinding> now = c.IpBindings();
            List<IpBinding> mine = now.FindAll(b => b.MacAddress == typed);
            Assert.Single(mine);
            Assert.Equal("Regular", mine[0].TypeLabel);
            Assert.Equal("Lobby AP", mine[0].Comment);
            Assert.Equal("Blocked", now.Find(b => b.MacAddress == device).TypeLabel);
            // The page opens on the router's bindings, without an add.
            using (IpBindingForm f = new IpBindingForm(Lab()))
            {
                System.Threading.Thread.Sleep(1000);
                f.Show();
                for (int i = 0; i < 250 && !All(f).Exists(k => k.Text.EndsWith(" binding(s)")); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                Assert.Contains(All(f), k => k.Text.EndsWith(" binding(s)"));
            }
            now.FindAll(b => b.MacAddress == typed || b.MacAddress == device).ForEach(b => c.DeleteIpBinding(b.Id));
            Assert.False(c.IpBindings().Exists(b => b.MacAddress == typed || b.MacAddress == device));
        }
        finally
        {
            c.IpBindings().FindAll(b => b.MacAddress == typed || b.MacAddress == device).ForEach(b => c.DeleteIpBinding(b.Id));
            c.Request("DELETE", "/ip/hotspot/host/" + c.IdByProp("/ip/hotspot/host", "mac-address", device), null, 5000, 5000);
        }
    }

    // The pages' deletes (a binding, a voucher in a full reset, a drained record) go out without a
    // body; before it stated an empty one, about one in two hundred failed under Mono with "Error
    // writing headers".
    [Fact]
    public void BodilessDeletesDoNotFailNowAndThen()
    {
        MikrotikClient c = new MikrotikClient(Lab());
        string dir = Uniq("del-");
        for (int i = 0; i < 200; i++)
        {
            object f = Json.Parse(c.Request("PUT", "/file", "{\"name\":\"" + dir + "/" + i + "\",\"contents\":\"x\"}", 5000, 5000));
            Assert.True(c.DeleteFile(Json.S(f, ".id")));
        }
        c.DeleteFile(c.IdByProp("/file", "name", dir));
    }

    // ChangePasswordForm's sequence: the new password is saved here, changed over the old login,
    // then the new login works and the old one does not. A router user of its own keeps admin/secret.
    [Fact]
    public void ChangePasswordChangesItOnTheRouterAndInTheSavedRouter()
    {
        MikrotikClient admin = new MikrotikClient(Lab());
        string user = Uniq("op").ToLowerInvariant();
        admin.Request("PUT", "/user", "{\"name\":\"" + user + "\",\"group\":\"full\",\"password\":\"old-pw1\"}", 5000, 5000);
        RouterConfig r = Lab(); r.User = user; r.Password = "old-pw1";
        try
        {
            RouterConfig old = r.Clone();
            r.Password = "new-pw2";
            RouterStore.Upsert(r);
            new MikrotikClient(old).SetAdminPassword("new-pw2");
            Assert.True(new MikrotikClient(r).VerifyCredentials(5000));
            Assert.False(new MikrotikClient(old).VerifyCredentials(5000));
            Assert.Equal("new-pw2", RouterStore.Load().Find(x => x.Id == r.Id).Password);
        }
        finally { admin.Request("DELETE", "/user/" + admin.IdByProp("/user", "name", user), null, 5000, 5000); }
    }

    // The page refuses an empty or mismatched password before anything reaches the router.
    [Fact]
    public void ChangePasswordPageRefusesEmptyAndMismatchedPasswords()
    {
        RouterConfig r = Lab(); r.Password = "keep-me";
        using (ChangePasswordForm f = new ChangePasswordForm(r))
        {
            f.Show();
            List<Control> all = All(f);
            List<Control> fields = all.FindAll(x => x is OutlinedField);
            Button go = (Button)all.Find(x => x is PrimaryButton);
            go.PerformClick();
            Assert.Contains(All(f), x => x is Label && x.Text == "Password must be at least 4 characters.");
            fields[0].Text = "abcd1"; fields[1].Text = "abcd2";
            go.PerformClick();
            Assert.Contains(All(f), x => x is Label && x.Text == "The two passwords do not match.");
            Assert.Equal("keep-me", r.Password);
        }
    }

    // What the Winbox page shows and copies (Home opens it only past the licence check).
    [Fact]
    public void WinboxPageShowsTheAddressesAndCopiesThem()
    {
        RouterConfig r = Lab(); r.RemoteHost = "127.0.0.1"; r.RemoteRestPort = 8099; r.RemoteWinboxPort = 18291;
        using (WinboxForm f = new WinboxForm(r))
        {
            f.Show();
            List<Control> all = All(f);
            Assert.Contains(all, x => x.Text == "Address (IP:Port):  127.0.0.1:18291");
            Assert.Contains(all, x => x.Text == "Address (IP:Port):  127.0.0.1:8291");
            List<Control> copy = all.FindAll(x => x is Button && x.Text == "Copy");
            ((Button)copy[0]).PerformClick();
            Assert.Equal("127.0.0.1:18291", Clipboard.GetText());
            ((Button)copy[3]).PerformClick();
            Assert.Equal("127.0.0.1:8291", Clipboard.GetText());
        }
        // Without remote access the remote row says so, and its Copy leaves the clipboard alone.
        using (WinboxForm f = new WinboxForm(Lab()))
        {
            f.Show();
            List<Control> all = All(f);
            Assert.Contains(all, x => x.Text == "Address (IP:Port):  Not enabled — turn on Remote Access first");
            ((Button)all.Find(x => x is Button && x.Text == "Copy")).PerformClick();
            Assert.Equal("127.0.0.1:8291", Clipboard.GetText());
        }
    }

    // Check ticket: a code's status and sessions, MAC reset, full reset; an unknown code is on
    // neither the router nor the cloud history.
    [Fact]
    public void CheckTicketShowsAVoucherAndResetsIt()
    {
        MikrotikClient c = new MikrotikClient(Lab());
        string code = Uniq("C"), mac = "02:00:00:00:10:01";
        string prof = PlanStore.Load(c)[0].ProfileName;
        string comment = "TicketPro-pn:Lab-dc:2020-01-01 00:00:00-ot:1-em:0-po:P-da:2020-01-01 01:00:00-ex:2099-01-01 00:00:00-mc:" + mac;
        c.Request("PUT", "/ip/hotspot/user", "{\"name\":\"" + code + "\",\"password\":\"" + code + "\",\"profile\":\"" + Json.Escape(prof)
            + "\",\"comment\":\"" + comment + "\",\"mac-address\":\"" + mac + "\"}", 5000, 5000);
        c.Request("PUT", "/ip/hotspot/active", "{\"user\":\"" + code + "\",\"address\":\"10.5.50.97\",\"mac-address\":\"" + mac + "\"}", 5000, 5000);
        try
        {
            Assert.Equal("Active", Ticket.FromHotspot(c.FindHotspotUser(code)).Status);
            Assert.Equal(mac, c.ActiveSessionsFor(code)[0].MacAddress);
            Assert.True(c.ResetVoucherMac(code));
            HotspotUser u = c.FindHotspotUser(code);
            Assert.DoesNotContain("-mc:", u.Comment);
            Assert.Empty(c.ActiveSessionsFor(code));
            Assert.Equal("Active", Ticket.FromHotspot(u).Status);
            Ticket gone = Ticket.FromHotspot(u);
            gone.PlanProfile = Uniq("gone");   // a plan profile the router no longer has
            Assert.ThrowsAny<Exception>(() => c.FullResetVoucher(gone));
            Assert.NotNull(c.FindHotspotUser(code));
            Assert.True(c.FullResetVoucher(Ticket.FromHotspot(u)));
            Assert.Equal("Not Used", Ticket.FromHotspot(c.FindHotspotUser(code)).Status);
            CloudAuth.Result a = SignUp();
            string none = Uniq("N");
            Assert.Null(c.FindHotspotUser(none));
            Assert.False(CloudDb.FindExpired(a.IdToken, a.LocalId, "rt-lab", none).Found);
        }
        finally { c.RemoveActiveFor(code); c.DeleteHotspotUserByCode(code); }
    }

    // The comment tokens Check ticket shows, as Mkt.TicketFrom and HotspotUser read them.
    [Fact]
    public void TicketFromReadsTheCommentTokens()
    {
        HotspotUser u = new HotspotUser();
        u.Id = "*1"; u.Name = "ABC123";
        u.Profile = Mkt.ProfileName("1 Day", 1000, 1440, 2048, 6, TicketCodeType.NUMERIC);
        // act= stands in for a missing -da:, -dl:0 overrides the plan's 2048 MB, -xd: disables.
        u.Comment = "TicketPro-pn:1 Day-dc:2026-01-01 00:00:00-ot:1-em:0-po:B-act=2026-01-02 03:04:05-ex:2026-01-03 07:00:00-dl:0-xd:1-ub:123";
        int off = Mkt.RouterOffsetSeconds;
        Ticket t = Mkt.TicketFrom(u);
        Assert.Equal("1 Day", t.PlanName);
        Assert.Equal(1000, t.Price);
        Assert.Equal(PrintOutput.BLUETOOTH, t.PrintOutput);
        Assert.Equal(Mkt.ToEpochMs(new DateTime(2026, 1, 2, 3, 4, 5)), t.Activation);
        // -ex: is the router's wall clock: read as UTC, less the router's offset.
        Assert.Equal((Mkt.ToEpochMs(new DateTime(2026, 1, 3, 7, 0, 0, DateTimeKind.Utc)) / 1000 - off) * 1000, t.ExpiresAt);
        Assert.Equal(0, t.DataLimitMb);
        Assert.Equal("Expired", t.Status);
        Assert.Equal(123L, u.UsedBytes);
        // A legacy -ex: in seconds, and an "NSTP|plan|price" row with dur= on a non-plan profile.
        u.Profile = "default";
        u.Comment = "NSTP|Weekend|700|dur=5400-ex:1700000000";
        off = Mkt.RouterOffsetSeconds;
        t = Mkt.TicketFrom(u);
        Assert.Equal("Weekend", t.PlanName);
        Assert.Equal(700, t.Price);
        Assert.Equal(90, t.ValidityMinutes);
        Assert.Equal((1700000000L - off) * 1000, t.ExpiresAt);
        Assert.Equal(-1L, u.UsedBytes);
        // A hotspot user that is none of ours is no ticket.
        u.Comment = "guest";
        Assert.Null(Mkt.TicketFrom(u));
    }
}
