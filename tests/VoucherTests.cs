using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using TorsaTor;
using Xunit;

// Plans, vouchers and printing against the router stand-in and the Bluetooth printer stand-in. The
// tests of one class run in turn, so the saved printer and voucher design are not shared meanwhile.
public class VoucherTests
{
    static RouterConfig Router()
    {
        RouterConfig r = new RouterConfig();
        r.Id = "vt-" + Tag(); r.Name = "HotspotLab"; r.Host = "127.0.0.1"; r.Port = 8099; r.Password = "secret";
        return r;
    }

    static string Tag() { return Guid.NewGuid().ToString("N").Substring(0, 6); }

    static object Call(object o, string name, params object[] args)
    {
        Type t = o as Type ?? o.GetType();
        MethodInfo m = t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        return m.Invoke(o is Type ? null : o, args);
    }

    static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    // Runs a step that opens modal windows (message boxes, the licence prompt, the success dialog,
    // the virtual voucher popup) and closes each one, pressing the button named `press` when it has
    // one. Returns "Type|Title|message and text-box text" for every window it closed.
    static List<string> Dismiss(Action step, string press = null)
    {
        List<string> seen = new List<string>();
        Timer t = new Timer();
        t.Interval = 200;
        t.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
            {
                // Windows of tests running on other threads are left to them.
                if (!f.Modal || f.InvokeRequired) continue;
                FieldInfo msg = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                StringBuilder text = new StringBuilder(msg == null ? "" : (string)msg.GetValue(f));
                Button button = null;
                Stack<Control> todo = new Stack<Control>(); todo.Push(f);
                while (todo.Count > 0)
                {
                    Control c = todo.Pop();
                    if (c is TextBox) text.Append(c.Text);
                    if (c is Button && c.Text == press) button = (Button)c;
                    foreach (Control k in c.Controls) todo.Push(k);
                }
                seen.Add(f.GetType().Name + "|" + f.Text + "|" + text);
                if (button != null) button.PerformClick(); else f.Close();
                break;
            }
        };
        t.Start();
        try { step(); } finally { t.Stop(); t.Dispose(); }
        return seen;
    }

    static string BtFile
    {
        get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor"), "bt-printer.bin"); }
    }

    static long BtLength() { return File.Exists(BtFile) ? new FileInfo(BtFile).Length : 0; }

    static byte[] BtSince(long offset)
    {
        byte[] all = File.Exists(BtFile) ? File.ReadAllBytes(BtFile) : new byte[0];
        byte[] tail = new byte[all.Length - offset];
        Array.Copy(all, offset, tail, 0, tail.Length);
        return tail;
    }

    static Plan NewPlan(string name)
    {
        Plan p = new Plan();
        p.Name = name; p.Price = 1500; p.DownloadMbps = 8; p.UploadMbps = 4; p.UsersPerTicket = 2;
        p.DataLimitMb = 3072; p.Days = 2; p.Hours = 3; p.MacBinding = false;
        return p;
    }

    static HotspotProfile Profile(MikrotikClient c, string name)
    {
        return c.HotspotProfiles().Find(delegate(HotspotProfile p) { return p.Name == name; });
    }

    // Plans: create, list, edit and delete as PlanEditForm and PlanListForm call PlanStore; the
    // router keeps the plan as the profile name the code encodes.
    [Fact]
    public void PlanIsCreatedEditedAndDeletedAsItsEncodedProfile()
    {
        MikrotikClient c = new MikrotikClient(Router());
        string tag = Tag();
        PlanStore.Upsert(c, NewPlan("T-" + tag), true);
        string name = "profile_T_" + tag + "-se:-co:1500-pr:-lu:7-lp:7-ut:2d 03:00:00-bt:3072-kt:false-nu:true-np:true-tp:2-cl:8-ct:N-mb:0";
        HotspotProfile made = Profile(c, name);
        Assert.NotNull(made);
        Assert.Equal("2", made.SharedUsers);
        Assert.Equal("4M/8M", made.RateLimit);

        Plan listed = PlanStore.Load(c).Find(delegate(Plan p) { return p.Profile == name; });
        Assert.Equal("T_" + tag, listed.Name);
        Assert.Equal(8, listed.DownloadMbps);
        listed.Price = 2500; listed.MacBinding = true;
        PlanStore.Upsert(c, listed, false);
        Assert.Null(Profile(c, name));
        // The edit renames the same profile rather than adding another.
        Assert.Equal(name.Replace("co:1500", "co:2500").Replace("mb:0", "mb:1"), listed.Profile);
        Assert.Equal(made.Id, Profile(c, listed.Profile).Id);

        PlanStore.Delete(c, listed);
        Assert.Null(Profile(c, listed.Profile));
    }

    // A scrolled plan list that lays its cards out again (resize, refresh) keeps them where they are.
    [Fact]
    public void PlanListLaysItsCardsOutFromTheScrolledView()
    {
        using (PlanListForm f = new PlanListForm(Router()))
        {
            f.Embedded = true;   // no load from the router: the cards below are the list
            f.Show();
            List<Plan> plans = Field<List<Plan>>(f, "plans");
            for (int i = 0; i < 16; i++) plans.Add(NewPlan("S" + i));
            Call(f, "Render");
            Panel list = Field<Panel>(f, "listPanel");
            list.AutoScrollPosition = new System.Drawing.Point(0, Theme.Sp(300));
            Control first = list.Controls[1];
            int top = first.Top;
            Assert.True(top < 0);
            Call(f, "PlaceCards");
            Assert.Equal(top, first.Top);
        }
    }

    // The plan editor refuses an empty name, then an empty price, before anything reaches the router.
    [Fact]
    public void PlanEditorRefusesAnEmptyNameOrPrice()
    {
        RouterConfig r = Router();
        string tag = Tag();
        using (PlanEditForm f = new PlanEditForm(r, null))
        {
            Field<OutlinedField>(f, "fDays").Text = "1";
            List<string> seen = Dismiss(delegate { Call(f, "Save"); });
            Field<OutlinedField>(f, "fName").Text = "NoPrice" + tag;
            seen.AddRange(Dismiss(delegate { Call(f, "Save"); }));
            Assert.Equal(2, seen.Count);
            Assert.Contains("plan name", seen[0]);
            Assert.Contains("price", seen[1]);
            Assert.Equal("Save", Field<Button>(f, "save").Text);
        }
        Assert.DoesNotContain(new MikrotikClient(r).HotspotProfileNames(), delegate(string n) { return n.Contains("NoPrice" + tag); });
    }

    // Generate is behind the licence check, which nothing passes here: the form shows the licence
    // prompt and creates nothing.
    [Fact]
    public void TicketCreateFormShowsTheLicencePromptWhenUnlicensed()
    {
        Assert.True(AccountStore.LicenseLocked());
        RouterConfig r = Router();
        using (TicketCreateForm f = new TicketCreateForm(r))
        {
            List<string> seen = Dismiss(delegate { Call(f, "OnGenerate"); });
            Assert.Single(seen);
            Assert.StartsWith("LicenseForm|", seen[0]);
        }
        Assert.Empty(TicketCache.Load(r.Id));
    }

    // A picker (here the plan picker's DropdownField) with more items than its popup is tall: the
    // popup scrolls to the last item and a click there picks it.
    [Fact]
    public void PickerPopupScrollsToAndPicksTheLastOfManyItems()
    {
        using (Form f = new Form())
        {
            DropdownField plan = new DropdownField("Choose Plan");
            plan.Width = 300;
            string[] names = new string[12];
            for (int i = 0; i < names.Length; i++) names[i] = "Plan " + i;
            plan.SetItems(names);
            f.Controls.Add(plan);
            f.Show();
            Call(plan, "Open");
            DropdownPopup p = null;
            foreach (Form o in Application.OpenForms) if (o is DropdownPopup) p = (DropdownPopup)o;
            for (int i = 0; i < 15; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            // What dragging its scroll bar to the end does; then a press on the bottom row.
            p.AutoScrollPosition = new System.Drawing.Point(0, 10000);
            Call(p, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20, p.ClientSize.Height - 12, 0));
            Assert.Equal(11, plan.SelectedIndex);
        }
    }

    // Chooses the stand-in printer as PrinterForm's row click does.
    static BluetoothPrinter.Device ChoosePrinter(PrinterForm f)
    {
        BluetoothPrinter.Device d = BluetoothPrinter.Paired()[0];
        Dismiss(delegate { Call(f, "Choose", d); });
        return d;
    }

    // Create vouchers from behind the licence check: the steps TicketCreateForm.OnGenerate takes
    // after it, once per print output.
    [Fact]
    public void GeneratedVouchersReachTheRouterTheCacheAndEachOutput()
    {
        RouterConfig r = Router();
        MikrotikClient c = new MikrotikClient(r);
        using (PrinterForm pf = new PrinterForm()) ChoosePrinter(pf);
        Plan plan = PlanStore.Upsert(c, NewPlan("V-" + Tag()), true);
        foreach (PrintOutput po in PrintOutput.Values)
        {
            HashSet<string> taken = new HashSet<string>();
            foreach (Ticket t in TicketCache.Load(r.Id)) taken.Add(t.Code);
            List<string> codes = TicketCodes.GenerateMany(taken, TicketCodeType.ALPHANUMERIC, 9, 5);
            List<Ticket> batch = new List<Ticket>();
            foreach (string code in codes)
            {
                Ticket t = new Ticket();
                t.Code = code; t.PlanId = plan.Profile; t.PlanName = plan.Name; t.Price = plan.Price; t.Length = 9;
                t.CodeType = TicketCodeType.ALPHANUMERIC; t.PrintOutput = po; t.ValidityMinutes = plan.TotalMinutes;
                t.PlanProfile = plan.Profile; t.DataLimitMb = plan.DataLimitMb;
                batch.Add(t);
            }
            Assert.Equal(5, TicketStore.Create(c, batch, null));
            TicketCache.Add(r.Id, batch);
            long bt = BtLength();
            PrintResult pr = PrintHelper.Send(batch, po, plan.Name, r.Name);

            List<string> cached = TicketCache.Load(r.Id).ConvertAll(delegate(Ticket t) { return t.Code; });
            foreach (string code in codes)
            {
                HotspotUser u = c.FindHotspotUser(code);
                Assert.Equal(plan.Profile, u.Profile);
                Assert.Contains("-po:" + po.Short, u.Comment);
                Assert.Equal(3072L * 1024 * 1024, u.LimitBytesTotal);
                Assert.Contains(code, cached);
            }
            if (po == PrintOutput.A4_PDF)
            {
                Assert.Equal(VoucherPdf.Dir(), Path.GetDirectoryName(pr.File));
                string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(pr.File));
                Assert.StartsWith("%PDF", pdf);
                Assert.Contains("/MediaBox [0 0 595 842]", pdf);
            }
            else if (po == PrintOutput.BLUETOOTH)
            {
                Assert.Equal(VoucherPrint.EscPos(batch, VoucherDesign.Load(), r.Name), BtSince(bt));
                string sent = Encoding.ASCII.GetString(BtSince(bt));
                foreach (string code in codes) Assert.Contains(code + "\n", sent);
            }
            else
            {
                // The virtual list is the popup OnGenerate opens with the codes.
                using (TicketCreateForm f = new TicketCreateForm(r))
                {
                    List<string> seen = Dismiss(delegate { Call(f, "ShowVirtual", plan.Name, batch, pr.Message); });
                    foreach (string code in codes) Assert.Contains(code, seen[0]);
                }
            }
        }
        PlanStore.Delete(c, plan);
    }

    // Voucher list: Refresh from Router syncs the cache both ways, and delete removes a voucher from
    // the router and the cache (TicketListForm.RefreshFromRouter and ConfirmDelete).
    [Fact]
    public void RefreshSyncsRouterAdditionsAndRemovalsAndDeleteRemovesBoth()
    {
        RouterConfig r = Router();
        MikrotikClient c = new MikrotikClient(r);
        string tag = Tag().ToUpperInvariant();
        List<Ticket> batch = new List<Ticket>();
        foreach (string code in new[] { "A" + tag, "B" + tag })
        {
            Ticket t = new Ticket(); t.Code = code; t.PlanName = "1Hour"; t.PlanProfile = "default";
            batch.Add(t);
        }
        TicketStore.Create(c, batch, null);
        Assert.True(VoucherMaintenance.Sync(c, r.Id).Ok);
        Assert.NotNull(TicketCache.Load(r.Id).Find(delegate(Ticket t) { return t.Code == "B" + tag; }));

        // Changes made on the router itself show after the next refresh.
        c.Request("PUT", "/ip/hotspot/user", "{\"name\":\"C" + tag + "\",\"profile\":\"default\",\"comment\":\"TicketPro-pn:1Hour-ot:1\"}", 5000, 5000);
        Assert.True(c.DeleteHotspotUserByCode("B" + tag));
        Assert.True(VoucherMaintenance.Sync(c, r.Id).Ok);
        List<string> codes = TicketCache.Load(r.Id).ConvertAll(delegate(Ticket t) { return t.Code; });
        Assert.Contains("A" + tag, codes);
        Assert.Contains("C" + tag, codes);
        Assert.DoesNotContain("B" + tag, codes);

        Assert.True(TicketStore.Delete(c, batch[0]));
        TicketCache.Remove(r.Id, batch[0].Code);
        Assert.Null(c.FindHotspotUser("A" + tag));
        Assert.Null(TicketCache.Load(r.Id).Find(delegate(Ticket t) { return t.Code == "A" + tag; }));
        c.DeleteHotspotUserByCode("C" + tag);
    }

    // Without the database the cache is a JSON file. One that cannot be read (here partly written)
    // reads as empty, and Add and Remove leave it as it is rather than save it without its vouchers.
    [Fact]
    public void CacheFileThatCannotBeReadIsLeftAsItIs()
    {
        RouterConfig r = Router();
        FieldInfo ok = typeof(LocalDb).GetField("ok", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.True(LocalDb.Available);
        ok.SetValue(null, false);
        try
        {
            List<Ticket> tickets = new List<Ticket>();
            foreach (string code in new[] { "A", "B", "C" }) { Ticket t = new Ticket(); t.Code = code + Tag(); tickets.Add(t); }
            TicketCache.Save(r.Id, tickets.GetRange(0, 2));
            string path = (string)Call(typeof(TicketCache), "FileFor", r.Id);
            string partly = File.ReadAllText(path).Substring(0, 100);
            File.WriteAllText(path, partly);
            Assert.Empty(TicketCache.Load(r.Id));
            TicketCache.Add(r.Id, tickets.GetRange(2, 1));
            TicketCache.Remove(r.Id, tickets[0].Code);
            Assert.Equal(partly, File.ReadAllText(path));
        }
        finally { ok.SetValue(null, true); }
    }

    // The list's paging and filter: Load more adds the next page below the first, and a filter set
    // while scrolled down lists its matches from the top of the list.
    [Fact]
    public void VoucherListPagesAndFiltersFromTheTopOfTheList()
    {
        RouterConfig r = Router();
        List<Ticket> cached = new List<Ticket>();
        for (int i = 0; i < 45; i++) { Ticket t = new Ticket(); t.Code = "P" + i.ToString("D3"); t.PlanName = "1Hour"; cached.Add(t); }
        cached[7].Activation = Mkt.NowMs(); cached[7].ValidityMinutes = 600;
        TicketCache.Save(r.Id, cached);
        using (TicketListForm f = new TicketListForm(r))
        {
            f.Show();
            f.LoadNow();
            Panel list = Field<Panel>(f, "listPanel");
            Button more = Field<Button>(f, "moreBtn");
            Assert.Equal("Load more (5 left)", more.Text);
            list.AutoScrollPosition = new System.Drawing.Point(0, more.Top - list.AutoScrollPosition.Y);
            more.PerformClick();
            Assert.Null(Field<Button>(f, "moreBtn"));
            Assert.Equal("45 vouchers", Field<Label>(f, "countLabel").Text);

            Field<DropdownField>(f, "filter").Select(2);
            List<Control> cards = new List<Control>();
            foreach (Control c in list.Controls) if (c.Visible && c.GetType().Name == "TicketCard") cards.Add(c);
            Assert.Single(cards);
            Assert.Equal("P007", ((Ticket)cards[0].Tag).Code);
            Assert.Equal(Theme.Sp(4), cards[0].Top - list.AutoScrollPosition.Y);
            // Widened again, the list shows at least its first page.
            Field<DropdownField>(f, "filter").Select(0);
            Assert.Equal("Load more (5 left)", Field<Button>(f, "moreBtn").Text);
        }
    }

    // Voucher design: edits reach the live preview, Preview PDF writes a file, Save persists both
    // tabs; a size typed past its range is clamped.
    [Fact]
    public void VoucherDesignEditsFollowToPreviewPdfAndSave()
    {
        string tag = Tag();
        using (VoucherDesignForm f = new VoucherDesignForm())
        {
            Field<VSlider>(f, "slCols").Value = 3;
            Field<TextBox>(f, "edCodeSize").Text = "50";
            Field<TextBox>(f, "edNote1").Text = "Note " + tag;
            Call(f, "RenderPreview");
            VoucherSheetView sheet = Field<VoucherSheetView>(f, "sheet");
            Assert.Equal(3, sheet.Design.A4Cols);
            Assert.Equal("Note " + tag, sheet.Design.A4Note1);
            Assert.Equal(Math.Min(24, sheet.Design.PerSheet), sheet.Tickets.Count);
            int before = Directory.GetFiles(VoucherPdf.Dir(), "NS-Preview-*.pdf").Length;
            Dismiss(delegate { Call(f, "DoPreview"); });
            Assert.True(Directory.GetFiles(VoucherPdf.Dir(), "NS-Preview-*.pdf").Length > before);
            Dismiss(delegate { Call(f, "DoSave"); });
        }
        using (VoucherDesignForm f = new VoucherDesignForm(1))
        {
            Field<VSlider>(f, "slBtCode").Value = 3;
            Field<TextBox>(f, "edBtNotice1").Text = "Bt " + tag;
            Field<TextBox>(f, "edBtNotice2").Text = "";   // hides the second notice line
            Dismiss(delegate { Call(f, "DoSave"); });
        }
        VoucherDesign d = VoucherDesign.Load();
        Assert.Equal(3, d.A4Cols);
        Assert.Equal(30f, d.A4CodeSize);
        Assert.Equal("Note " + tag, d.A4Note1);
        Assert.Equal(3, d.BtCodeScale);
        Assert.Equal("Bt " + tag, d.BtNotice1);
        Assert.Equal(new List<string> { "Bt " + tag }, d.BtNoticeLines);
    }

    // Shelf-life settings held open by another program at the first read show as their defaults;
    // Save then leaves the file as it is, so the settings stored in it are back on the next start.
    [Fact]
    public void ShelfLifeSavedWhileThePrefsFileCannotBeReadKeepsTheStoredSettings()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorsaTor", "prefs.json");
        FieldInfo loaded = typeof(Prefs).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "{\"voucherPruneEnabled\":\"1\",\"voucherShelfLifeDays\":\"45\"}");
        try
        {
            loaded.SetValue(null, false);   // a new start of the program
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Write))
            using (VoucherLifeForm f = new VoucherLifeForm(Router()))
            {
                Assert.False(Field<CheckBox>(f, "chkAuto").Checked);
                Call(f, "SaveAndClose");
            }
            loaded.SetValue(null, false);
            Assert.True(Prefs.PruneEnabled());
            Assert.Equal(45, Prefs.ShelfLifeDays());
        }
        finally { File.Delete(path); loaded.SetValue(null, false); }
    }

    // vdpdf: the program's switch writes the 24-voucher verification PDF to %TEMP%.
    [Fact]
    public void VdpdfWritesTheVerificationSheet()
    {
        Type program = typeof(VoucherPdf).Assembly.GetType("TorsaTor.Program");
        Call(program, "Main", (object)new[] { "vdpdf" });
        string copy = Path.Combine(Path.GetTempPath(), "vd-verify.pdf");
        string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(copy));
        int pages = (24 + VoucherDesign.Load().PerSheet - 1) / VoucherDesign.Load().PerSheet;
        Assert.Contains("/Type /Pages /Kids [", pdf);
        Assert.Contains("/Count " + pages + " >>", pdf);
        Assert.True(DateTime.Now - File.GetLastWriteTime(copy) < TimeSpan.FromMinutes(1));
    }

    // Files: the form lists the voucher PDFs and its Delete (after the confirmation) removes one.
    [Fact]
    public void FilesFormListsThePdfsAndDeletesOne()
    {
        Ticket t = new Ticket(); t.Code = "12345678"; t.PlanName = "Files";
        string file = VoucherPdf.Write(new List<Ticket> { t }, "Files" + Tag(), "Shop", new VoucherDesign());
        using (FilesForm f = new FilesForm())
        {
            f.Show();
            Panel list = Field<Panel>(f, "list");
            int at = -1;
            for (int i = 0; i < list.Controls.Count; i++) if (list.Controls[i].Text == Path.GetFileName(file)) at = i;
            Assert.True(at >= 0);
            Button del = (Button)list.Controls[at + 3];
            Assert.Equal("Delete", del.Text);
            Dismiss(delegate { del.PerformClick(); }, "OK");
        }
        Assert.False(File.Exists(file));
    }

    // Printer: with none saved Test print says so; choosing the stand-in printer saves it, and
    // Test print then sends the test page to it.
    [Fact]
    public void PrinterIsSavedAndTestPrintReachesIt()
    {
        using (PrinterForm f = new PrinterForm())
        {
            Call(typeof(PrinterForm), "ClearSaved");
            long before = BtLength();
            List<string> seen = Dismiss(delegate { Call(f, "DoTest"); });
            Assert.Contains("No Bluetooth printer saved", seen[0]);
            Assert.Equal(before, BtLength());

            BluetoothPrinter.Device d = ChoosePrinter(f);
            Assert.Equal(d.Name, PrinterForm.Saved());
            Assert.Equal(d.Mac, PrinterForm.SavedMac());
            Call(f, "DoTest");
            byte[] page = VoucherPrint.TestPage("");
            for (int i = 0; i < 50 && BtLength() < before + page.Length; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(page, BtSince(before));
        }
    }

    // Code rules: distinct codes of the asked length from the type's alphabet, none already taken,
    // with the length clamped to 4..16.
    [Fact]
    public void GeneratedCodesFollowTypeLengthAndUniquenessRules()
    {
        HashSet<string> taken = new HashSet<string>(TicketCodes.GenerateMany(null, TicketCodeType.NUMERIC, 6, 300));
        List<string> numeric = TicketCodes.GenerateMany(taken, TicketCodeType.NUMERIC, 6, 300);
        Assert.Equal(300, new HashSet<string>(numeric).Count);
        foreach (string s in numeric) { Assert.Matches("^[0-9]{6}$", s); Assert.DoesNotContain(s, taken); }
        foreach (string s in TicketCodes.GenerateMany(null, TicketCodeType.ALPHABETIC, 8, 50)) Assert.Matches("^[A-HJ-NP-Z]{8}$", s);
        foreach (string s in TicketCodes.GenerateMany(null, TicketCodeType.ALPHANUMERIC, 10, 50)) Assert.Matches("^[A-HJ-NP-Z2-9]{10}$", s);
        Assert.Equal(4, TicketCodes.Generate(TicketCodeType.NUMERIC, 2).Length);
        Assert.Equal(16, TicketCodes.Generate(TicketCodeType.NUMERIC, 20).Length);
    }

    // Encoding rules: dashes in the name become underscores, a free plan is "0.0", no data limit is
    // "-", and a profile name without the MAC token reads as binding on.
    [Fact]
    public void ProfileNameEncodingRoundTripsItsEdgeCases()
    {
        Plan p = new Plan(); p.Name = "Free-Day"; p.Days = 1; p.CodeType = TicketCodeType.ALPHABETIC; p.CodeLength = 7;
        Assert.Equal("profile_Free_Day-se:-co:0.0-pr:-lu:7-lp:7-ut:1d 00:00:00-bt:--kt:false-nu:true-np:true-tp:2-cl:7-ct:A-mb:1", p.Profile);
        Plan back = Mkt.PlanFromName(p.Profile.Replace("-mb:1", ""));
        Assert.Equal("Free_Day", back.Name);
        Assert.Equal(0, back.Price);
        Assert.Equal(0, back.DataLimitMb);
        Assert.Equal(1440, back.TotalMinutes);
        Assert.Equal(TicketCodeType.ALPHABETIC, back.CodeType);
        Assert.True(back.MacBinding);
        Assert.Null(Mkt.PlanFromName("default"));
    }

    // Status rules the list's filter uses: unused until activated, active until the expiry, and a
    // disabled voucher counts as expired. Two days each way stay clear of any router clock offset.
    [Fact]
    public void TicketStatusFollowsActivationExpiryAndDisabled()
    {
        HotspotUser u = new HotspotUser(); u.Name = "S1"; u.Profile = "default"; u.Comment = "TicketPro-pn:X-ot:1";
        Assert.Equal("Not Used", Ticket.FromHotspot(u).Status);
        string now = Mkt.FmtDate(Mkt.NowMs());
        u.Comment = "TicketPro-pn:X-da:" + now + "-ex:" + DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd HH:mm:ss");
        Assert.Equal("Active", Ticket.FromHotspot(u).Status);
        u.Comment = "TicketPro-pn:X-da:" + now + "-ex:" + DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss");
        Assert.Equal("Expired", Ticket.FromHotspot(u).Status);
        u.Comment = "TicketPro-pn:X-ot:1"; u.Disabled = true;
        Assert.Equal("Expired", Ticket.FromHotspot(u).Status);
    }
}
