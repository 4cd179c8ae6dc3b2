using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using TorsaTor;
using Xunit;

// The hotspot portal's jobs as PortalDesignForm, OneClickRunner and TroubleshootForm join the
// classes, against the router stand-in in <repo>/stubs.
public class PortalTests
{
    // <repo>/stubs/start brings the stand-ins up (it leaves any that already answer alone).
    static RouterConfig Router()
    {
        // The stubs start script runs only when the REST port 8099 or the FTP port 21 does not
        // answer.
        if (!Answers(8099) || !Answers(21))
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "stubs", "start"));
            psi.UseShellExecute = false;
            // Waits at most 30 seconds for the start script to finish.
            using (Process p = Process.Start(psi)) p.WaitForExit(30000);
        }
        RouterConfig r = new RouterConfig();
        r.Name = "Lab"; r.Host = "127.0.0.1"; r.Port = 8099; r.User = "admin"; r.Password = "secret";
        return r;
    }

    static bool Answers(int port)
    {
        // A port counts as answering only if the connect completes within 300 ms; any exception
        // reads as silent.
        try { using (TcpClient c = new TcpClient()) return c.ConnectAsync("127.0.0.1", port).Wait(300) && c.Connected; }
        catch { return false; }
    }

    /// <summary>
    /// A fresh brand each run, so the Contains check on the router's file list cannot match an
    /// earlier upload.
    /// </summary>
    static string Unique() { return "Lab " + Guid.NewGuid().ToString("N").Substring(0, 8); }

    [Fact]
    public void SavedDesignComesBackAndABadColourIsRefused()
    {
        PortalDesign d = PortalDesign.Default();
        d.Brand = Unique(); d.Phone = "09 123"; d.Layout = "glass"; d.ShowPrices = false;
        // NormHex accepts a colour without the leading #; it reads back through AccentHex as
        // #E8912B.
        d.Primary = PortalDesign.NormHex("e8912b");
        // Text with non-hex digits is refused with null.
        Assert.Null(PortalDesign.NormHex("#12ZZ99"));
        PortalDesign.Save(d);
        PortalDesign back = PortalDesign.Load();
        Assert.Equal(d.Brand, back.Brand); Assert.Equal("09 123", back.Phone); Assert.Equal("glass", back.Layout);
        Assert.False(back.ShowPrices); Assert.Equal("#E8912B", back.AccentHex()); Assert.Null(back.LogoPath);
        // The colour picker is disposed once closed, so no finalizer lays it out later.
        using (PortalDesignForm f = new PortalDesignForm(Router()))
        {
            Form picker = null;
            // While PickColor runs, the timer checks the open forms every 200 ms and closes the
            // window titled Pick Accent; the assert then requires that closed picker to be
            // disposed.
            Timer t = new Timer();
            t.Interval = 200;
            t.Tick += delegate { foreach (Form o in Application.OpenForms) if (o.Text == "Pick Accent") picker = o; if (picker != null) { t.Stop(); picker.Close(); } };
            t.Start();
            typeof(PortalDesignForm).GetMethod("PickColor", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { "Accent", "#12ZZ99", (Action<string>)delegate { } });
            Assert.True(picker.IsDisposed);
        }
    }

    [Fact]
    public void ChosenTemplateBringsItsWordingColoursAndLayout()
    {
        Assert.Contains("Cafe", PortalTemplates.Categories());
        PortalTemplate t = PortalTemplates.InCategory("Cafe")[0];
        PortalDesign d = PortalTemplates.Apply(t, PortalDesign.Default());
        Assert.Equal(t.Subtitle, d.Subtitle); Assert.Equal(t.Primary, d.AccentHex());
        Assert.Equal(t.Page, d.PageHex()); Assert.Equal(t.Layout, d.Layout); Assert.Equal(t.Id, d.TemplateId);
    }

    [Fact]
    public void PreviewShowsTheTextsAndTheRoutersPlanPrices()
    {
        PortalDesign d = PortalDesign.Default();
        d.Title = "Hello <guest>"; d.Notice = "Pay $5";
        string plans = TemplateInstaller.BuildPlanList(PlanStore.Load(new MikrotikClient(Router())));
        string html = TemplateInstaller.BuildPreviewHtml(d, plans);
        // Written out for a person to open in a browser; Mono's WebBrowser draws nothing.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "portal-preview.html"), html);
        // The preview HTML-escapes the design's texts: the angle brackets become entities, and the
        // dollar sign becomes &#36;, so no $( sequence is left in the page.
        Assert.Contains("Hello &lt;guest&gt;", html); Assert.Contains("Pay &#36;5", html);
        Assert.Contains("500 Ks", html);
        Assert.DoesNotContain("$(", html);
        d.ShowPrices = false;
        // With ShowPrices off, the preview leaves the plan prices out.
        Assert.DoesNotContain("500 Ks", TemplateInstaller.BuildPreviewHtml(d, plans));
    }

    [Fact]
    public void SaveAndInstallPutsThePagesInTheHotspotDirectory()
    {
        RouterConfig r = Router();
        MikrotikClient c = new MikrotikClient(r);
        PortalDesign d = PortalDesign.Default();
        d.Brand = Unique();
        string pic = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // A 900 by 300 image serves as the logo to fit.
        using (Bitmap b = new Bitmap(900, 300)) b.Save(pic);
        d.LogoPath = PortalImages.Fit(pic, false);
        // Fitting an image that is already fitted returns the same path.
        Assert.Equal(d.LogoPath, PortalImages.Fit(d.LogoPath, false));
        Dictionary<string, byte[]> files = TemplateInstaller.BuildFiles(d, TemplateInstaller.BuildPlanList(PlanStore.Load(c)));
        // BuildFiles puts login.html first among the pages.
        Assert.Equal("login.html", new List<string>(files.Keys)[0]);
        Assert.Contains("logo.png", files.Keys);
        List<string> dirs = c.PreparePortalDir();
        List<string> lines = TemplateInstaller.Upload(r, dirs, files);
        // Upload returns one line for each file it sends.
        Assert.Equal(files.Count, lines.Count);
        Assert.True(c.TemplateInstalled(dirs));
        Assert.Contains(d.Brand, c.Get("/file"));
    }

    [Fact]
    public void InstallWithTheRouterDownThrowsFtpException()
    {
        RouterConfig r = new RouterConfig();
        r.Host = "127.0.0.1"; r.FtpPort = 2;   // nothing listens there
        // With nothing listening on FTP port 2, Upload throws FtpException rather than returning
        // lines.
        Assert.Throws<FtpException>(() => TemplateInstaller.Upload(r, new List<string> { "TicketProTemplate" }, TemplateInstaller.BuildFiles(PortalDesign.Default(), null)));
    }

    [Fact]
    public void OneClickAndFixAllInstallTheSavedDesign()
    {
        RouterConfig r = Router();
        MikrotikClient c = new MikrotikClient(r);
        PortalDesign d = PortalDesign.Default();
        d.Brand = Unique();
        PortalDesign.Save(d);
        List<string> lines = OneClickRunner.InstallPortal(c, r, null);
        // InstallPortal reports seven lines for the saved design.
        Assert.Equal(7, lines.Count);
        Assert.True(c.TemplateInstalled(new List<string> { c.PortalDir() }));
        Assert.Contains(d.Brand, c.Get("/file"));
    }
}
