using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using TorsaTor;
using Xunit;

// The jobs of WifiForm, ActiveUsersForm, IncomeForm and SuccessDialog, through the calls those forms
// make, against the stand-ins in <repo>/stubs.
public class HomeFormsTests
{
    // <repo>/stubs/start brings the stand-ins up (it leaves any that already answer alone).
    static void Stubs(int port)
    {
        if (Answers(port)) return;
        // Walks up from the test binaries' folder to the first ancestor that holds a stubs
        // directory.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "stubs", "start"));
        psi.UseShellExecute = false;
        // Waits up to 30 seconds for the start script to exit before the test goes on.
        using (Process p = Process.Start(psi)) p.WaitForExit(30000);
    }

    static bool Answers(int port)
    {
        // The connect attempt is bounded to 300 ms, and a refused connection throws, which counts
        // as not answering.
        try { using (TcpClient c = new TcpClient()) return c.ConnectAsync("127.0.0.1", port).Wait(300) && c.Connected; }
        catch { return false; }
    }

    static MikrotikClient Router()
    {
        Stubs(8099);
        RouterConfig r = new RouterConfig();
        r.Id = "rt-test"; r.Name = "Lab"; r.Host = "127.0.0.1"; r.Port = 8099; r.User = "admin"; r.Password = "secret";
        return new MikrotikClient(r);
    }

    [Fact]
    public void WifiFormCallsRenameAnSsid()
    {
        MikrotikClient c = Router();
        WifiIface w = c.WifiInterfaces()[0];
        // A random six-hex suffix gives an SSID that cannot already be set, so the read-back
        // proves the rename.
        string name = "Lab-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        c.SetWifiSsid(w.Path, w.Id, name);
        Assert.Equal(name, c.WifiInterfaces().Find(x => x.Id == w.Id).Ssid);
        // Puts the interface's original SSID back.
        c.SetWifiSsid(w.Path, w.Id, w.Ssid);
    }

    [Fact]
    public void ActiveUsersFormKicksASession()
    {
        MikrotikClient c = Router();
        // A session of its own, so the stand-in's seeded ones stay for the screens.
        string user = "T" + Guid.NewGuid().ToString("N").Substring(0, 6);
        c.Request("PUT", "/ip/hotspot/active", "{\"user\":\"" + user + "\",\"address\":\"10.5.50.99\",\"mac-address\":\"02:00:00:00:00:99\"}", 5000, 5000);
        Assert.Contains(c.ActiveSessions(), a => a.User == user);
        // Exactly one session should be removed, the one this test added.
        Assert.Equal(1, c.RemoveActiveFor(user));
        Assert.DoesNotContain(c.ActiveSessions(), a => a.User == user);
    }

    [Fact]
    public void IncomeFormShowsTheDailyTotalsRecordExpireStoredForTheRouter()
    {
        Stubs(9100);
        CloudAuth.Result s = CloudAuth.SignUp("inc-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@lab.test", "pass1234");
        Assert.True(s.Ok, s.Error);
        string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string before = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Three rows are for rt-a and one for rt-b; the rt-b row must not appear in rt-a's totals.
        Assert.True(CloudDb.RecordExpire(s.IdToken, "rt-a", "C1", "1Hour", 500, 0, today + "T08:00:00Z", "op"));
        Assert.True(CloudDb.RecordExpire(s.IdToken, "rt-a", "C2", "1Day", 1000, 0, today + "T09:00:00Z", "op"));
        Assert.True(CloudDb.RecordExpire(s.IdToken, "rt-a", "C3", "1Hour", 500, 0, before + "T09:00:00Z", "op"));
        Assert.True(CloudDb.RecordExpire(s.IdToken, "rt-b", "C4", "1Day", 1000, 0, today + "T09:00:00Z", "op"));
        List<CloudDb.IncomeRow> rows = CloudDb.IncomeBetween(s.IdToken, s.LocalId, "rt-a", before, today);
        // Today gives 500 + 1000 = 1500 over 2 tickets, and three days ago gives 500. The range
        // includes both ends, and the newest day comes first.
        Assert.Equal(2, rows.Count);
        Assert.Equal(today, rows[0].Day); Assert.Equal(1500, rows[0].Total); Assert.Equal(2, rows[0].Tickets);
        Assert.Equal(500, rows[1].Total);
        // A one-day range picks up today's row alone.
        Assert.Single(CloudDb.IncomeBetween(s.IdToken, s.LocalId, "rt-a", today, today));
    }

    // IncomeForm's custom range: the date picker returns a day chosen with the arrow keys, not the
    // day it opened on.
    [Fact]
    public void IncomeDatePickerReturnsADayChosenWithTheArrowKeys()
    {
        // The dialog is found by its type name and built with a title and a starting date.
        Type dialog = typeof(IncomeForm).Assembly.GetType("TorsaTor.IncomeDateDialog");
        using (Form d = (Form)Activator.CreateInstance(dialog, "From", new DateTime(2026, 5, 14)))
        {
            d.Show();
            MonthCalendar cal = null;
            foreach (Control c in d.Controls) if (c is MonthCalendar) cal = (MonthCalendar)c;
            cal.Focus();
            // The protected OnKeyDown is called through reflection to press Left, which moves the
            // 14 May selection to 13 May; the dialog's public Value field must follow.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(cal, new object[] { new KeyEventArgs(Keys.Left) });
            Assert.Equal(new DateTime(2026, 5, 13), cal.SelectionStart);
            Assert.Equal(new DateTime(2026, 5, 13), (DateTime)dialog.GetField("Value").GetValue(d));
        }
    }

    [Fact]
    public void SuccessDialogKeepsTheBlankSpacerLine()
    {
        using (SuccessDialog d = new SuccessDialog("Admin login code created", new List<string> { "HX4N9Q", "", "Note it down." }))
        {
            bool shown = false;
            // The lines are joined with CRLF, so the empty middle entry becomes a blank line
            // between the code and the note.
            foreach (Control c in d.Controls) if (c is Label && c.Text == "HX4N9Q\r\n\r\nNote it down.") shown = true;
            Assert.True(shown);
        }
    }
}
