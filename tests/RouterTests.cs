using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TorsaTor;
using Xunit;

// The router jobs (list, add, edit, delete, open, remote, one-click, script install, troubleshoot)
// through the classes RouterListForm, RouterAddForm, RouterEditForm, ProvisionForm, ScriptInstallForm
// and TroubleshootForm join, against the stand-ins (stubs/start has run). Each test signs up an
// account of its own, so cloud rows never mix; the account and router stores are files in the one
// HOME of the run, so these tests run one at a time.
[Collection("stubs")]
public class RouterTests
{
    // Nothing listens on this port of the stand-in's address.
    const int Closed = 8097;

    // The sign-in as LoginForm runs it (session, profile seed, profile read into the local
    // account), then an empty router store.
    static CloudAuth.Result SignIn()
    {
        string email = "rt-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@lab.test";
        CloudAuth.Result s = CloudAuth.SignUp(email, "pass1234");
        Assert.True(s.Ok, s.Error);
        AccountStore.SaveSession(s, email);
        Assert.True(CloudDb.SeedUser(s.IdToken, s.LocalId, email));
        CloudDb.ProfileResult pr = CloudDb.ReadProfile(s.IdToken, s.LocalId);
        AccountStore.SaveLicense(pr.LicenseKey, pr.LicenseExpiresAt, pr.MaxRouters, pr.Role, pr.BoundSN);
        RouterStore.Save(new List<RouterConfig>());
        RouterStore.SetDeleted(new List<string>());
        return s;
    }

    // The stand-in as the add wizard saves it, mirrored to the account. No serial: a serial moves the
    // device to this account and takes the remote link from every other account holding it.
    static RouterConfig Added(string name)
    {
        RouterConfig r = new RouterConfig();
        r.Name = name; r.Host = "127.0.0.1"; r.Port = 8099; r.User = "admin"; r.Password = "secret"; r.SetupMethod = "manual";
        bool ok;
        r = RouterSync.MirrorNewSync(r, out ok);
        Assert.True(ok);
        return r;
    }

    static RouterConfig Cloud(CloudAuth.Result s, string id)
    {
        return CloudDb.ListRouters(s.IdToken, s.LocalId).Routers.Find(x => x.Id == id);
    }

    static bool Probe(RouterConfig r)
    {
        return (bool)typeof(RouterListForm).GetMethod("Probe", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { r });
    }

    static void WaitGone(CloudAuth.Result s, string id)
    {
        for (int i = 0; i < 50 && Cloud(s, id) != null; i++) Thread.Sleep(200);
        Assert.Null(Cloud(s, id));
    }

    static void Each(Control c, Action<Control> a)
    {
        foreach (Control k in c.Controls) { a(k); Each(k, a); }
    }

    [Fact]
    public void RouterListPullsTheAccountsRoutersAndProbesThem()
    {
        CloudAuth.Result s = SignIn();
        RouterConfig r = Added("List");
        RouterStore.Save(new List<RouterConfig>());   // another PC of the same account
        Assert.Equal(1, RouterSync.Pull());
        RouterConfig pulled = RouterStore.Load()[0];
        Assert.Equal(r.Id, pulled.Id);
        Assert.Equal(r.AgentToken, pulled.AgentToken);
        Assert.True(Probe(pulled));
        pulled.Port = Closed;
        Assert.False(Probe(pulled));
    }

    [Fact]
    public void PullKeepsARouterSavedHereWhileTheCloudWasUnreachable()
    {
        SignIn();
        Added("Cloud");
        // Saved while the cloud was unreachable: no cloud row, no agent token. The account's limit
        // of one router refuses the upload, so it stays local.
        RouterConfig offline = new RouterConfig();
        offline.Name = "Offline"; offline.Host = "127.0.0.1"; offline.Port = 80; offline.Password = "secret";
        RouterStore.Upsert(offline);
        // A synced router (it holds a token) missing from the cloud was deleted on another PC.
        RouterConfig gone = offline.Clone(); gone.Id = Guid.NewGuid().ToString(); gone.Name = "Gone"; gone.AgentToken = "t";
        RouterStore.Upsert(gone);
        Assert.Equal(2, RouterSync.Pull());
        Assert.Contains(RouterStore.Load(), x => x.Id == offline.Id);
        Assert.DoesNotContain(RouterStore.Load(), x => x.Id == gone.Id);
    }

    [Fact]
    public void RebuildingTheRouterListDisposesTheOldCardsAndTheirMenus()
    {
        SignIn();
        Added("Cards");
        using (RouterListForm list = new RouterListForm())
        {
            list.Show();
            Control card = null;
            for (int i = 0; i < 250 && card == null; i++) { Application.DoEvents(); Thread.Sleep(20); Each(list, delegate(Control c) { if (c is NstpCard) card = c; }); }
            ContextMenuStrip menu = card.ContextMenuStrip;
            typeof(RouterListForm).GetMethod("RefreshList", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, null);
            Assert.True(card.IsDisposed);
            Assert.True(menu.IsDisposed);
        }
    }

    [Fact]
    public void AClosedLoopbackPortFallsBackOnlyTo127001()
    {
        RouterConfig r = new RouterConfig();
        r.Host = "127.0.0.1"; r.Port = Closed; r.Password = "secret";
        Assert.Equal(new List<string> { "127.0.0.1" }, r.Candidates());
        Assert.False(new MikrotikClient(r).Reachable(1000));
        // Another host falls back to the settings' 127.0.0.1, where the stand-in answers.
        r.Host = "127.0.0.9"; r.Port = 8099;
        Assert.Equal(new List<string> { "127.0.0.9", "127.0.0.1" }, r.Candidates());
        new MikrotikClient(r).TestConnection();
    }

    [Fact]
    public void TheProfilesRouterLimitStopsASecondAdd()
    {
        CloudAuth.Result s = SignIn();
        Added("First");
        // RouterListForm.AddRouter refuses once the store holds MaxRouters routers; the backend too.
        Assert.Equal(1, AccountStore.MaxRouters());
        Assert.Single(RouterStore.Load());
        RouterConfig second = new RouterConfig();
        second.Name = "Second"; second.Host = "127.0.0.1"; second.Port = 80; second.Password = "secret";
        bool ok;
        RouterSync.MirrorNewSync(second, out ok);
        Assert.False(ok);
        Assert.Single(CloudDb.ListRouters(s.IdToken, s.LocalId).Routers);
    }

    [Fact]
    public void AddRouterFindsTheStandInRefusesAWrongPasswordAndSaves()
    {
        CloudAuth.Result s = SignIn();
        DiscoveredRouter d = RouterScanner.Scan(3000).Find(x => x.Ip == "127.0.0.1");
        Assert.NotNull(d);
        Assert.False(ManualIpDialog.IsValidIpv4(""));
        Assert.True(ManualIpDialog.IsValidIpv4("127.0.0.1"));
        // RouterAddForm.DoLogin, then CloudSave of the Manual Setup.
        RouterConfig cfg = new RouterConfig();
        cfg.Name = d.Identity; cfg.Host = d.Ip; cfg.Port = 8099; cfg.Password = "wrong"; cfg.SetupMethod = "manual";
        MikrotikException e = Assert.Throws<MikrotikException>(() => new MikrotikClient(cfg).TestConnection());
        Assert.Contains("login failed", e.Message);
        cfg.Password = "secret";
        Assert.Equal(d.Identity, new MikrotikClient(cfg).TestConnection());
        bool ok;
        RouterConfig saved = RouterSync.MirrorNewSync(cfg, out ok);
        Assert.True(ok);
        Assert.Equal(saved.Id, RouterStore.Load()[0].Id);
        Assert.NotEmpty(saved.AgentToken);
        Assert.Equal(Cloud(s, saved.Id).AgentToken, saved.AgentToken);
    }

    [Fact]
    public void AnEditKeepsWhatTheFormDoesNotShowThroughTheMirrorAndPull()
    {
        CloudAuth.Result s = SignIn();
        RouterConfig r = Added("Before");
        r.FtpPort = 2121; r.Ddns = "lab.example.net";
        RouterStore.Upsert(r);
        using (RouterListForm list = new RouterListForm())
        {
            list.Show();
            Dictionary<string, byte> chip = (Dictionary<string, byte>)typeof(RouterListForm).GetField("probeState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
            byte st = 0;
            for (int i = 0; i < 500 && !(chip.TryGetValue(r.Id, out st) && st == 1); i++) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.Equal(1, st);   // Online at its first address
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 200;
            t.Tick += delegate
            {
                RouterEditForm f = null;
                foreach (Form o in Application.OpenForms) if (o is RouterEditForm) f = (RouterEditForm)o;
                if (f == null) return;
                t.Stop();
                List<TextBox> boxes = new List<TextBox>();
                Button save = null;
                Each(f, delegate(Control c) { if (c is TextBox) boxes.Add((TextBox)c); if (c is Button && c.Text == "Save") save = (Button)c; });
                boxes[0].Text = "After"; boxes[2].Text = Closed.ToString();   // where nothing answers
                save.PerformClick();
            };
            t.Start();
            // RouterListForm.Editor: store, mirror, and the chip rechecked at the new address.
            typeof(RouterListForm).GetMethod("OpenEditor", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { r });
            for (int i = 0; i < 250 && !(chip.TryGetValue(r.Id, out st) && st == 2); i++) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.Equal(2, st);
        }
        // Test Connection names the router from the router itself, not from the typed name.
        RouterConfig edited = RouterStore.Load()[0].Clone(); edited.Port = 8099;
        Assert.NotEqual("After", new MikrotikClient(edited).TestConnection());
        for (int i = 0; i < 100 && Cloud(s, r.Id).Port != Closed; i++) Thread.Sleep(200);
        Assert.Equal(Closed, Cloud(s, r.Id).Port);
        Assert.Equal(1, RouterSync.Pull());
        RouterConfig back = RouterStore.Load()[0];
        Assert.Equal("After", back.Name);
        Assert.Equal(Closed, back.Port);
        Assert.Equal(2121, back.FtpPort);
        Assert.Equal("lab.example.net", back.Ddns);
        Assert.Equal(r.AgentToken, back.AgentToken);
    }

    [Fact]
    public void DeleteLeavesTheStoreAndTheCloud()
    {
        CloudAuth.Result s = SignIn();
        RouterConfig r = Added("Gone");
        // RouterListForm.ConfirmDelete.
        List<RouterConfig> all = RouterStore.Load();
        all.RemoveAll(x => x.Id == r.Id);
        RouterStore.Save(all);
        RouterSync.DeleteRemote(r.Id);
        Assert.Contains(r.Id, RouterStore.DeletedIds());
        WaitGone(s, r.Id);
        Assert.Equal(0, RouterSync.Pull());
        Assert.Empty(RouterStore.Load());
        Assert.Empty(RouterStore.DeletedIds());
    }

    [Fact]
    public void PullKeepsARouterDeletedHereDeletedWhileTheCloudStillHoldsIt()
    {
        CloudAuth.Result s = SignIn();
        RouterConfig r = Added("Tombstone");
        RouterStore.Save(new List<RouterConfig>());
        RouterStore.MarkDeleted(r.Id);   // deleted here, the delete never reached the cloud
        Assert.NotNull(Cloud(s, r.Id));
        Assert.Equal(0, RouterSync.Pull());
        Assert.Empty(RouterStore.Load());
        WaitGone(s, r.Id);                // the pull sent the delete again
    }

    // A store another program holds open for a moment reads as empty; the writes made meanwhile
    // leave it as it is rather than save it without its routers and deleted ids.
    [Fact]
    public void WritesLeaveARouterStoreThatCannotBeReadAsItIs()
    {
        RouterStore.Save(new List<RouterConfig>());
        RouterStore.SetDeleted(new List<string> { "gone" });
        RouterConfig kept = new RouterConfig(); kept.Name = "Kept"; kept.Host = "127.0.0.1";
        RouterConfig added = new RouterConfig(); added.Name = "Added"; added.Host = "127.0.0.2";
        RouterStore.Upsert(kept);
        using (new System.IO.FileStream(RouterStore.FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Write))
        {
            Assert.Empty(RouterStore.Load());
            RouterStore.Upsert(added);
            RouterStore.Delete(kept.Id);
            RouterStore.MarkDeleted(added.Id);
            RouterStore.UnmarkDeleted("gone");
        }
        Assert.Equal(new[] { kept.Id }, RouterStore.Load().ConvertAll(x => x.Id));
        Assert.Equal(new[] { "gone" }, RouterStore.DeletedIds());
    }

    [Fact]
    public void OpenReachesTheRouterLocallyAndKeepsRemoteBehindTheLicence()
    {
        CloudAuth.Result s = SignIn();
        RouterConfig r = Added("Open");
        // RouterListForm.ConnectAndOpen(local) hands Home this clone once it answers.
        RouterConfig lt = r.Clone(); lt.UseRemote = false;
        Assert.True(new MikrotikClient(lt).Reachable(3000));
        // ShowAccessDialog licenses the Remote card for an admin or a valid licence only, and the
        // licence server refuses every key.
        Assert.False(CloudDb.Activate(s.IdToken, "ABCD-1234-EFGH").Ok);
        Assert.False(AccountStore.IsAdmin() || AccountStore.LicenseValid());
    }

    [Fact]
    public void RemoteAccessOnAndOffSetsAndClearsTheRowsRemoteFields()
    {
        CloudAuth.Result s = SignIn();
        RouterConfig r = Added("Remote");
        // RouterListForm.ToggleRemote and the headless `remote` switch.
        RouterConfig nr = RemoteProvision.Enable(r, r, true);
        Assert.True(nr.UseRemote && nr.RemoteReady);
        Assert.Equal("127.0.0.1", nr.RemoteHost);
        RouterConfig row = Cloud(s, r.Id);
        Assert.True(row.UseRemote);
        Assert.Equal(nr.RemoteRestPort, row.RemoteRestPort);
        Assert.True(RemoteProvision.Configured(r));
        RemoteProvision.Disable(r);
        row = Cloud(s, r.Id);
        Assert.False(row.UseRemote);
        Assert.Equal(0, row.RemoteRestPort);
        Assert.False(RemoteProvision.Configured(r));
    }

    [Fact]
    public void OneClickInstallProvisionsAndMovesTheRouterToTheSettingsGateway()
    {
        SignIn();
        RouterConfig r = Added("OneClick");
        MikrotikClient c = new MikrotikClient(r);
        c.RemoveExpiryAutomation();
        List<string> log = new List<string>();
        OneClickRunner.JobResult res = OneClickRunner.RunJob(r, true, null, log.Add);   // ProvisionForm.Run
        Assert.True(res.Success, res.Error);
        Assert.Contains("• Finished ✓", log);
        Assert.True(c.AutomationInstalled());
        Assert.True(c.HotspotUserByNameFast(res.AdminCode));
        Assert.NotNull(res.UpdatedRemote);
        // The VlanMgmtGw setting, as RouterConfig.Candidates reads it, not the fixed gateway.
        Assert.Equal("127.0.0.1", res.UpdatedHost);
        Assert.Equal(RouterProvision.WWW_PORT, res.UpdatedPort);
        // The flat script: from the WAN only the program's own services, and the hotspot's accept of
        // the moved web port goes ahead of the factory drop rule as the port 80 one does.
        string flat = RouterProvision.BuildSource(new List<string>(), new List<string>(), null);
        Assert.DoesNotContain("in-interface-list=WAN comment", flat);
        Assert.Contains("dst-port=" + RouterProvision.WWW_PORT + " comment=\"NSTP: hotspot mgmt 87\" place-before=$hd", flat);
    }

    [Fact]
    public void ScriptInstallPutsTheCloudsAgentTokenIntoTheSchedulers()
    {
        CloudAuth.Result s = SignIn();
        RouterConfig r = Added("Scripts");
        MikrotikClient c = new MikrotikClient(r);
        c.RemoveExpiryAutomation();
        Assert.False(c.AutomationInstalled());
        string token = Cloud(s, r.Id).AgentToken;
        Assert.Equal(token, CloudDb.RouterAgentToken(s.IdToken, s.LocalId, r.Id));
        r.AgentToken = "stale";   // the cloud's token wins over the stored one
        OneClickRunner.InstallResult res = OneClickRunner.InstallScripts(c, r, null);   // ScriptInstallForm.Run
        Assert.True(c.AutomationInstalled());
        Assert.Contains(token, c.ScriptSource(MikrotikClient.EXPIRE_SCRIPT));
        Assert.Contains(CloudDb.BackendUrl(), c.ScriptSource(MikrotikClient.EXPIRE_SCRIPT));
        Assert.Equal("00:00:30", Json.S(Json.AsArr(Json.Parse(c.Get("/system/scheduler?name=tp-expire")))[0], "interval"));
        Assert.True(c.HotspotUserByNameFast(res.AdminCode));
        Assert.Matches("^ticketpro[0-9]{8}$", res.AdminCode);   // too many codes to guess at the login page
    }

    // The detail lines TroubleshootForm shows once its checks have run.
    static List<string> Checks(RouterConfig r)
    {
        List<string> lines = new List<string>();
        using (TroubleshootForm f = new TroubleshootForm(r))
        {
            Thread.Sleep(2000);   // the router answers before the window is up
            f.Show();
            bool done = false;
            for (int i = 0; i < 1000 && !done; i++)
            {
                Application.DoEvents(); Thread.Sleep(20);
                Each(f, delegate(Control c) { if (c is Label && (c.Text.EndsWith("issue(s) found") || c.Text == "All checks passed")) done = true; });
            }
            Each(f, delegate(Control c) { if (c is Label) lines.Add(c.Text); });
        }
        return lines;
    }

    [Fact]
    public void TroubleshootShowsWhatIsMissingAndFixAllTurnsItGreen()
    {
        SignIn();
        RouterConfig r = Added("Trouble");
        MikrotikClient c = new MikrotikClient(r);
        c.RemoveExpiryAutomation();
        RemoteProvision.Disable(r);
        List<string> before = Checks(r);
        Assert.Contains("Missing or incomplete", before);
        Assert.Contains("Not set up - enable Remote Access for this router", before);
        // TroubleshootForm.DoFix step by step (its report opens a modal dialog); the portal step is
        // the portal classes' own job.
        c.EnsurePortalLoginBy();
        OneClickRunner.InstallScripts(c, r, null);
        RouterStore.Upsert(RemoteProvision.Enable(r, r, true));
        List<string> after = Checks(r);
        Assert.Contains("127.0.0.1:8099 reachable", after);
        Assert.Contains(after, x => x.StartsWith("cookie + pap + mac-cookie on "));
        Assert.Contains("Installed and bound to the plan profiles", after);
        Assert.Contains("Tunnel up", after);
    }
}
