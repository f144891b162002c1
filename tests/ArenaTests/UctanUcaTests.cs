/*
 * End-to-end tests that drive the built launcher and updater as real processes on the X display.
 * Sunucuyla starts the client script for a publish folder and a release, waits for a log line, and
 * returns the window id for xdotool clicks at the same coordinates the form tests use. Each test
 * ends the run with Yardim.Bitir in a finally. The checks read only what the run leaves on disk:
 * the log, Server.ini, Option.ini, backups and the per-program logs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>The jobs as a user runs them: stubs/run-client.sh, the launcher under Xvfb, the stand-ins.</summary>
public class UctanUcaTests {
    /// <summary>
    /// The log is passed as the assertion message, so a timeout shows what the client did. After
    /// the window appears, the method waits half a second more before returning it.
    /// </summary>
    static string Sunucuyla(string root, string yayin, int release, string bekle) {
        Yardim.Baslat("bash", Path.Combine(Yardim.Kok, "stubs", "run-client.sh") + " " + root + " " + yayin + " " + release);
        Assert.True(Yardim.Bekle(() => Yardim.Log(root).Contains(bekle), 90), Yardim.Log(root));
        string w = Yardim.Pencere(20);
        Thread.Sleep(500);
        return w;
    }
    static void Tikla(string w, int x, int y) { Yardim.Kos("xdotool", "mousemove --window " + w + " " + x + " " + y + " click 1"); }

    /// <summary>
    /// Release 5 installs three files through the updater and writes Server.ini for release 5.
    /// Release 6 changes only a.tbl, so exactly one blob request may follow the server's last
    /// PATCH_SERVER line, and the replaced a1 must be found among the backups.
    /// </summary>
    [Fact]
    public void Patch_IndirUygulaYenidenAc() {
        string root = Yardim.Istemci(), yayin = Yardim.Klasor();
        Yardim.Yaz(yayin, "ONCE-OKU.txt=1", "Data/a.tbl=a1", "UI/b.dds=b1");
        try { Sunucuyla(root, yayin, 5, "PATCH_READY release=5"); } finally { Yardim.Bitir(root); }
        Assert.Contains("UPDATER_STARTED", Yardim.Log(root));
        Assert.Equal("a1b1", File.ReadAllText(root + "Data/a.tbl") + File.ReadAllText(root + "UI/b.dds"));
        Assert.Equal("[Server]|Count=1|IP0=dl.game-server.example|[Version]|Files=5|[IncludeExe]|Last=5", string.Join("|", File.ReadAllLines(root + "Server.ini")));
        Yardim.Yaz(yayin, "Data/a.tbl=a2");
        try { Sunucuyla(root, yayin, 6, "PATCH_READY release=6"); } finally { Yardim.Bitir(root); }
        Assert.Equal("a2", File.ReadAllText(root + "Data/a.tbl"));
        var sunucu = File.ReadAllLines(root + ".standins/patch-server.log");
        Assert.Single(sunucu.Skip(sunucu.ToList().FindLastIndex(l => l.StartsWith("PATCH_SERVER"))), l => l.Contains("/blobs/"));
        Assert.Contains("a1", Directory.GetFiles(root + ".arena/backups", "*.bin", SearchOption.AllDirectories).Select(File.ReadAllText));
    }

    /// <summary>
    /// Stages release 3 directly through PatchCore with the updater installed, then runs the
    /// updater's --apply-headless on that stage. Without the trailing 0 it prints the launcher
    /// message and exits 1; it is run twice, once per check. With the 0 it prints UPDATE_APPLIED,
    /// exits 0, and a.tbl holds a1.
    /// </summary>
    [Fact]
    public void ApplyHeadless_LauncherinSahnesiniUygular() {
        string root = Yardim.Istemci(), yayin = Yardim.Klasor(), id;
        Yardim.Yaz(yayin, "Data/a.tbl=a1");
        using (var s = Yardim.Sunucu(root, yayin, 3, new List<string>())) {
            try { UpdaterBootstrap.Ensure(root); string raw = PatchCore.FetchManifest(); id = PatchCore.Stage(root, PatchCore.Verify(raw, true), raw, delegate { }); } finally { s.Kill(); }
        }
        string upd = root + "ObvoDexUpdater.exe --apply-headless " + root + " " + id;
        Assert.Contains("Güncelleyiciyi launcher üzerinden açın.", Yardim.Kos("mono", upd));
        Assert.EndsWith("exit=1", Yardim.Kos("mono", upd));
        Assert.Equal("UPDATE_APPLIED\n\nexit=0", Yardim.Kos("mono", upd + " 0"));
        Assert.Equal("a1", File.ReadAllText(root + "Data/a.tbl"));
    }

    /// <summary>
    /// Writes the same files to a new publish folder and to the client, so that release brings
    /// nothing to download.
    /// </summary>
    static string Guncel(string root, params string[] dosyalar) { string yayin = Yardim.Klasor(); Yardim.Yaz(yayin, dosyalar); Yardim.Yaz(root, dosyalar); return yayin; }

    /// <summary>
    /// The client starts with a foreign Server.ini section and a UI index of four zero bytes, that
    /// is a count of 0, beside ui.src. Clicking START must hide the launcher and start the game in
    /// the client folder with the launcher's pid as its argument. It must also fold b.dds into the
    /// UI index as one new entry and append the server, version and exe sections after [Other].
    /// Settings must be applied with marker 1, and no visible window of that name may remain, so
    /// xdotool search exits 1.
    /// </summary>
    [Fact]
    public void Start_OyunuBaslatirVeGizlenir() {
        string root = Yardim.Istemci(), yayin = Guncel(root, "ONCE-OKU.txt=1", "UI/b.dds=b1");
        Yardim.Yaz(root, "Server.ini=[Other]\r\nK=1\r\n", "UI/ui.src=abc");
        File.WriteAllBytes(root + "UI/ui.hdr", new byte[4]);
        try {
            Tikla(Sunucuyla(root, yayin, 4, "PATCH_READY release=4"), 700, 870);
            Assert.True(Yardim.Bekle(() => Yardim.Log(root).Contains("LAUNCHER_GIZLENDI"), 30), Yardim.Log(root));
            string pid = Yardim.Kos("pgrep", "-f " + root + "IronArenaLauncher.exe").Split('\n')[0];
            Assert.Equal("cwd=" + root.TrimEnd('/') + " args=" + pid, File.ReadAllText(root + ".standins/KnightOnLine.exe.log").Trim());
            Assert.Contains("SRC_GOM ui: 1 yeni, 0 guncel, 0 ayni", Yardim.Log(root));
            Assert.Equal("[Other]|K=1|[Server]|Count=1|IP0=dl.game-server.example|[Version]|Files=4|[IncludeExe]|Last=4", string.Join("|", File.ReadAllLines(root + "Server.ini")));
            Assert.Contains("LOD_Chr=0", File.ReadAllLines(root + "Option.ini"));
            Assert.Equal("1", File.ReadAllText(root + ".arena/ayar-surum.txt"));
            Assert.True(File.Exists(root + "UI/ui.hdr.orj"));
            Assert.Equal("\nexit=1", Yardim.Kos("xdotool", "search --onlyvisible --name ^ObvoDex$"));
        } finally { Yardim.Bitir(root); }
    }

    /// <summary>
    /// Clicking (1400, 870) must start Option.exe in the client folder with no arguments, as its
    /// log records.
    /// </summary>
    [Fact]
    public void AyarDugmesi_OptionExeyiBaslatir() {
        string root = Yardim.Istemci(), yayin = Guncel(root, "ONCE-OKU.txt=1");
        try {
            Tikla(Sunucuyla(root, yayin, 2, "PATCH_READY release=2"), 1400, 870);
            Assert.True(Yardim.Bekle(() => File.Exists(root + ".standins/Option.exe.log"), 20));
            Assert.Equal("cwd=" + root.TrimEnd('/') + " args=", File.ReadAllText(root + ".standins/Option.exe.log").Trim());
        } finally { Yardim.Bitir(root); }
    }
}
