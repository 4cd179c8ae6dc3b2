using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TicketProSetup;
using Xunit;

// The uninstall test deletes %APPDATA%\TorsaTor, the folder LocalDbTests writes, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The installer's jobs through its own forms: the wizard is clicked up to the install step, then the
/// two steps its timer runs (DoFiles, DoLinks) are called, since the timer needs a message loop and a
/// failing tick would stop at a message box. Everything stays under the run's temp HOME. The installer
/// hands the launch to explorer.exe and the folder delete to cmd.exe: their stand-ins in stubs/ are put
/// on PATH.
/// </summary>
public class InstallerTests : IDisposable
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Ticket Pro";
    readonly string home = Environment.GetEnvironmentVariable("HOME"), cwd = Environment.CurrentDirectory, dir;

    public InstallerTests()
    {
        // These tests delete the data folder and would stop any process named TorsaTor.
        Assert.StartsWith(Path.GetTempPath(), home + "/");
        Assert.StartsWith(home + "/", Brand.DataDir);
        Assert.Empty(Process.GetProcessesByName("TorsaTor"));
        // As root Mono keeps HKLM in /etc/mono/registry; this moves it under HOME. Mono reads MONO_REGISTRY_PATH
        // on the run's first registry use, which another test's form may already have made, so its field is set.
        typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler").GetField("machine_store", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, Path.Combine(home, ".mono", "machine"));
        // SpecialFolder.Programs is "" on Mono, so the Start Menu shortcut path is relative to here.
        Environment.CurrentDirectory = home;
        Registry.LocalMachine.DeleteSubKeyTree(Key, false); Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        dir = Path.Combine(home, Guid.NewGuid().ToString("N").Substring(0, 6), "Ticket Pro");
        string stubs = cwd;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose() { Environment.CurrentDirectory = cwd; }

    [Fact]
    public void InstallPutsTheFilesInTheFolderAndWritesTheEntry()
    {
        Install();
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
        Assert.Equal("TorsaTor", AssemblyName.GetAssemblyName(Path.Combine(dir, "TorsaTor.exe")).Name);
        Assert.Contains("<add key=\"IdentityUrl\"", File.ReadAllText(Path.Combine(dir, "TorsaTor.exe.config")));
        using (RegistryKey k = Entry())
        {
            Assert.Equal(dir, k.GetValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(dir, "Uninstall.exe") + "\" --uninstall", k.GetValue("UninstallString"));
        }
    }

    [Fact]
    public void UpdateReplacesTheExeAndKeepsTheDataFolder()
    {
        Install();
        string exe = Path.Combine(dir, "TorsaTor.exe"), marker = Path.Combine(Brand.DataDir, "marker");
        File.WriteAllText(exe, "old");
        Directory.CreateDirectory(Brand.DataDir); File.WriteAllText(marker, "kept");
        using (SetupForm f = new SetupForm())
        {
            Assert.Equal("Ticket Pro Update", f.Text);
            Call(f, "DoFiles"); Call(f, "DoLinks");
        }
        Assert.Equal("TorsaTor", AssemblyName.GetAssemblyName(exe).Name);
        Assert.Equal("kept", File.ReadAllText(marker));
    }

    [Fact]
    public void FinishLaunchesTheInstalledProgram()
    {
        Install();
        string exe = Path.Combine(dir, "TorsaTor.exe");
        // A second run is an update, whose Finish always relaunches the app.
        using (SetupForm f = new SetupForm()) Call(f, "Finish");
        // It runs as "mono TorsaTor.exe"; a process that ends at once would fail the Kill below.
        int pid = 0;
        for (int i = 0; i < 50 && pid == 0; i++, Thread.Sleep(200))
            foreach (string p in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
                try { if (File.ReadAllText(p + "/cmdline").Split('\0')[1] == exe) pid = int.Parse(Path.GetFileName(p)); } catch { }
        Assert.NotEqual(0, pid);
        Thread.Sleep(2000);
        Process.GetProcessById(pid).Kill();
    }

    [Theory, InlineData(true), InlineData(false)]
    public void UninstallRemovesTheEntryTheFilesAndTheDataFolderWhenAsked(bool data)
    {
        Install();
        Directory.CreateDirectory(Brand.DataDir);
        using (UninstallForm f = new UninstallForm())
        {
            if (!data) Click(Find(f, "Also delete my account, license and saved data"));
            // The folder it deletes is the one the running exe sits in; here that is the test runner's,
            // so it is pointed at the install folder, as the installed Uninstall.exe would find it.
            f.GetType().GetField("dir", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, dir);
            // The timer's phases 0-4: prepare, shortcuts and registry, data, app, folder delete.
            for (int i = 0; i < 5; i++) Call(f, "Tick");
        }
        Assert.Null(Entry());
        Assert.Equal(!data, Directory.Exists(Brand.DataDir));
        for (int i = 0; i < 50 && Directory.Exists(dir); i++) Thread.Sleep(200);
        Assert.False(Directory.Exists(dir));
    }

    void Install()
    {
        using (SetupForm f = new SetupForm())
        {
            Control next = Find(f, "Next");
            Click(Find(f, "I accept the terms of this agreement")); Click(next);
            Find(f, Brand.DefaultDir).Text = dir; Click(next);
            // Shortcuts need COM (WScript.Shell), which Mono lacks.
            Click(Find(f, "Create a desktop shortcut")); Click(Find(f, "Create a Start Menu shortcut"));
            Call(f, "DoFiles"); Call(f, "DoLinks");
        }
    }

    static RegistryKey Entry() { return Registry.LocalMachine.OpenSubKey(Key) ?? Registry.CurrentUser.OpenSubKey(Key); }

    static Control Find(Control c, string text)
    {
        foreach (Control k in c.Controls) { if (k.Text == text) return k; Control d = Find(k, text); if (d != null) return d; }
        return null;
    }

    static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty }); }

    static void Call(object o, string method) { o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, null); }
}
