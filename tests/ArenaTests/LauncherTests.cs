/*
 * Tests for the launcher form and its updater install. Most tests reach private fields and methods
 * of ArenaLauncher by reflection through Al, Ver and Cagir, and they build the form in preview
 * mode so that no message box blocks. Other tests run the built launcher under mono with --render,
 * --ayar-test or --goster, then check pixels of the PNG or screen capture it leaves, at fixed
 * coordinates near row 870. Members are looked up by name at run time, so renaming a private
 * member of ArenaLauncher breaks these tests only when they run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

public class LauncherTests {
    /// <summary>
    /// Covers public and non-public, instance and static members, so the same flags find both the
    /// form's private fields and static tables such as VarsayilanAyar.
    /// </summary>
    const BindingFlags Her = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// GetField returns null for an unknown name, so a misspelt or renamed field fails here with a
    /// NullReferenceException rather than at compile time.
    /// </summary>
    static object Al(object o, string ad) { return typeof(ArenaLauncher).GetField(ad, Her).GetValue(o); }
    static void Ver(object o, string ad, object v) { typeof(ArenaLauncher).GetField(ad, Her).SetValue(o, v); }
    /// <summary>
    /// Invoke wraps any exception thrown by the called method in a TargetInvocationException, so a
    /// test expecting a failure from a private method would have to unwrap it.
    /// </summary>
    static object Cagir(object o, string ad, params object[] a) { return typeof(ArenaLauncher).GetMethod(ad, Her).Invoke(o, a); }
    /// <summary>A launcher form as --render makes it: preview, so no message box stops a test.</summary>
    static ArenaLauncher Form(string root = null) { var f = new ArenaLauncher(); Ver(f, "preview", true); if (root != null) Ver(f, "root", root); return f; }

    /// <summary>
    /// Pins the embedded updater: its SHA-256 must equal the first quoted 64-digit lowercase hex
    /// string in ArenaLauncher.cs, so any other such literal placed earlier in that file would be
    /// compared instead.
    /// </summary>
    [Fact]
    public void UpdaterPin_TasinanUpdaterinSha256si() {
        byte[] tasinan;
        using (var s = typeof(ArenaLauncher).Assembly.GetManifestResourceStream("ObvoDexUpdater.exe")) { var m = new MemoryStream(); s.CopyTo(m); tasinan = m.ToArray(); }
        string kaynak = File.ReadAllText(Path.Combine(Yardim.Kok, "IronArenaLauncher", "src", "ArenaLauncher.cs"));
        Assert.Equal(Regex.Match(kaynak, "\"([0-9a-f]{64})\"").Groups[1].Value, Yardim.Sha(tasinan));
        string root = Yardim.Klasor();
        // The first call installs into an empty folder; writing "baska" then makes the bytes
        // differ, so the second call must take the replace path.
        UpdaterBootstrap.Ensure(root);
        Assert.Equal(tasinan, File.ReadAllBytes(root + "ObvoDexUpdater.exe"));
        File.WriteAllText(root + "ObvoDexUpdater.exe", "baska");
        UpdaterBootstrap.Ensure(root);
        Assert.Equal(tasinan, File.ReadAllBytes(root + "ObvoDexUpdater.exe"));
        // Only the exe may remain, so the temporary ".tmp-" file that Ensure writes must be gone
        // after both the create path and the replace path.
        Assert.Single(Directory.GetFiles(root));
    }

    /// <summary>
    /// Pixel (1,1) of each asset is taken as its flat colour, so the asset images must be uniform
    /// at that spot.
    /// </summary>
    static Color Renk(string png) { using (var b = new Bitmap(png)) return b.GetPixel(1, 1); }

    [Fact]
    public void Render_CubukUcYaziVeVurgu() {
        string root = Yardim.Istemci(), png = root + "kare.png", img = Path.Combine(Yardim.Kok, "IronArenaLauncher", "src") + "/";
        Color zemin = Renk(img + "ArenaBg2850.png"), dolgu = Renk(img + "ArenaFill2850.png"), uc = Renk(img + "ArenaCap2850.png");
        // With 40 the bar stops at 40 %, as the comment below traces, and the pixel at (1100, 870)
        // must then show the colour of the home hover image.
        Assert.EndsWith("exit=0", Yardim.Kos("mono", root + "IronArenaLauncher.exe --render " + png + " indir 2730 40 h:web"));
        using (var b = new Bitmap(png)) {
            // 40 % ends at column 79 + round(40 * 517 / 100) = 286: the cap covers 279..292.
            Assert.Equal(dolgu, b.GetPixel(278, 870)); Assert.Equal(uc, b.GetPixel(279, 870)); Assert.Equal(uc, b.GetPixel(292, 870)); Assert.Equal(zemin, b.GetPixel(293, 870));
            Assert.Equal(Renk(img + "Btn2850-home-h.png"), b.GetPixel(1100, 870));
            Assert.Equal(zemin, b.GetPixel(700, 870));
            // Some pixel in columns 440 to 639 of row 850 must have red above 150; this is how the
            // test finds text over the bar without fixing its exact position.
            Assert.Contains(Enumerable.Range(440, 200), x => b.GetPixel(x, 850).R > 150);
        }
        // With tamam and p:start, the pressed start image appears at (700, 870) and column 590 of
        // the bar shows the fill colour.
        Assert.EndsWith("exit=0", Yardim.Kos("mono", root + "IronArenaLauncher.exe --render " + png + " tamam p:start"));
        using (var b = new Bitmap(png)) { Assert.Equal(Renk(img + "Btn2850-start-p.png"), b.GetPixel(700, 870)); Assert.Equal(dolgu, b.GetPixel(590, 870)); }
        // With bos no fill is drawn, so column 100 of row 870 keeps the background colour.
        Assert.EndsWith("exit=0", Yardim.Kos("mono", root + "IronArenaLauncher.exe --render " + png + " bos"));
        using (var b = new Bitmap(png)) Assert.Equal(zemin, b.GetPixel(100, 870));
    }

    /// <summary>
    /// Option.ini starts with a foreign section, a sound section whose bgm is 0, and an extra key
    /// X. Every VarsayilanAyar entry is split on '|', and its second and third parts must appear as
    /// a key=value line. bgm must become 1 in place, A and X must stay, and [sound] must not be
    /// written twice; lines are lowered, so case is not checked.
    /// </summary>
    [Fact]
    public void AyarTest_VarsayilanlarVeCozunurlukDigerAnahtarlarKalir() {
        string root = Yardim.Istemci(), ini = root + "Option.ini";
        File.WriteAllText(ini, "[Diger]\r\nA=1\r\n[sound]\r\nbgm=0\r\nX=5\r\n");
        Assert.EndsWith("exit=0", Yardim.Kos("mono", root + "IronArenaLauncher.exe --ayar-test " + ini));
        var satirlar = File.ReadAllLines(ini);
        var varsayilan = (string[])typeof(ArenaLauncher).GetField("VarsayilanAyar", Her).GetValue(null);
        foreach (var v in varsayilan) { var p = v.Split('|'); Assert.Contains(p[1] + "=" + p[2], satirlar); }
        Assert.Contains("Width=1920", satirlar); Assert.Contains("Height=1080", satirlar);
        Assert.Equal(new[] { "[diger]", "a=1", "[sound]", "bgm=1", "x=5" }, satirlar.Take(5).Select(x => x.ToLower()));
        Assert.Single(satirlar, l => l.ToLower() == "[sound]");
        // The run also writes the chosen resolution to a side file next to the ini, here
        // 1920x1080, matching the Width and Height lines.
        Assert.Equal("cozunurluk=1920x1080", File.ReadAllText(ini + ".sonuc.txt"));
    }

    /// <summary>
    /// Shows the real window and waits for the bar pixel at (590, 870) to reach the fill colour. It
    /// clicks START until that pixel changes, waits for the fill to return, then clicks (1610, 80)
    /// and expects the process to exit within ten seconds; the finally kills it otherwise.
    /// </summary>
    [Fact]
    public void Goster_PencereCubukBaslatVeKapat() {
        string root = Yardim.Istemci();
        var p = Yardim.Baslat("mono", root + "IronArenaLauncher.exe --goster");
        try {
            string w = Yardim.Pencere(30);
            // Each probe captures the window with ImageMagick import into ekran.png and reads the
            // same bar pixel, so every poll costs one screenshot.
            Func<Color> cubuk = () => { Yardim.Kos("import", "-window " + w + " " + root + "ekran.png"); using (var b = new Bitmap(root + "ekran.png")) return b.GetPixel(590, 870); };
            Color dolgu = Renk(Path.Combine(Yardim.Kok, "IronArenaLauncher", "src", "ArenaFill2850.png"));
            Assert.True(Yardim.Bekle(() => cubuk() == dolgu, 30));
            // START is active once "Update Completed" shows, a moment after the bar is full.
            Assert.True(Yardim.Bekle(() => { Yardim.Kos("xdotool", "mousemove --window " + w + " 700 870 click 1"); return cubuk() != dolgu; }, 10));
            Assert.True(Yardim.Bekle(() => cubuk() == dolgu, 30));
            Yardim.Kos("xdotool", "mousemove --window " + w + " 1610 80 click 1");
            Assert.True(p.WaitForExit(10000));
        } finally { if (!p.HasExited) p.Kill(); }
    }

    /// <summary>
    /// UcX gives the cap's column. It is -1 before durum is set and at 0 %; otherwise it is 79 +
    /// percent × 517 / 100, rounded and capped at 100 %. Worked: 0.05 % gives 79.26, so 79; 50 %
    /// gives 337.5, so 338; 100 % and 150 % both give 596.
    /// </summary>
    [Fact]
    public void UcX_YuzdeSutunaDoldurUcSutunlari() {
        using (var f = Form()) {
            Assert.Equal(-1, Cagir(f, "UcX"));
            Ver(f, "durum", 1);
            foreach (var c in new[] { Tuple.Create(0f, -1), Tuple.Create(0.05f, 79), Tuple.Create(50f, 338), Tuple.Create(100f, 596), Tuple.Create(150f, 596) }) { Ver(f, "gosterilen", c.Item1); Assert.Equal(c.Item2, Cagir(f, "UcX")); }
            // zStride is the byte length of one row in the buffer that Doldur paints, with three
            // bytes per pixel.
            int st = (int)Al(f, "zStride");
            // Paints a blank 959-row buffer with the cap at e and encodes row 870 as a string,
            // reading the middle byte of each pixel: 0 is untouched, 180 is fill and any other
            // value is cap.
            Func<int, string> sutunlar = e => {
                var b = new byte[st * 959]; Cagir(f, "Doldur", b, e);
                // f: fill, u: cap, .: untouched, in row 870 from column 74 to 605.
                return new string(Enumerable.Range(74, 532).Select(x => b[870 * st + x * 3 + 1] == 0 ? '.' : b[870 * st + x * 3 + 1] == 180 ? 'f' : 'u').ToArray());
            };
            // e = 78 is left of the bar's first column 79, so nothing at all is drawn.
            Assert.Equal(new string('.', 532), sutunlar(78));
            // e = 300: fill from 76, cap columns 0..7 on 293..300 and 8..13 on 301..306.
            Assert.Equal(".." + new string('f', 217) + new string('u', 14) + new string('.', 299), sutunlar(300));
            // At 100 % (e = FB) no cap: fill from 76 to 596.
            Assert.Equal(new string('f', 521) + "...", sutunlar(596).Substring(2, 524));
            // Near the right end the cap is cut short: for e = 580 it covers 573..583, eight
            // columns up to e and only three after, and column 584 stays untouched.
            Assert.Equal(new string('u', 8 + 3), sutunlar(580).Substring(580 - 7 - 74, 11));
            Assert.Equal('.', sutunlar(580)[584 - 74]);
        }
    }

    /// <summary>
    /// HitTest maps a window point to a button name, or an empty string when no button is hit. At
    /// scale 0.5, the point (330, 430) corresponds to (660, 860) at full size and hits start, near
    /// the full-size probe at (645, 840). start is inactive until durum is 2 and inactive again
    /// while busy; web is active from the beginning.
    /// </summary>
    [Fact]
    public void HitTest_DugmelerOlcekVeActive() {
        using (var f = Form()) {
            Func<int, int, string> vur = (x, y) => (string)Cagir(f, "HitTest", new Point(x, y));
            Assert.Equal(new[] { "close", "start", "web", "options", "" }, new[] { vur(1592, 56), vur(645, 840), vur(1327, 904), vur(1346, 852), vur(1646, 108) });
            Ver(f, "olcek", 0.5f);
            Assert.Equal("start", vur(330, 430));
            Assert.False((bool)Cagir(f, "Active", "start"));
            Assert.True((bool)Cagir(f, "Active", "web"));
            Ver(f, "durum", 2);
            Assert.True((bool)Cagir(f, "Active", "start"));
            Ver(f, "busy", true);
            Assert.False((bool)Cagir(f, "Active", "start"));
        }
    }

    /// <summary>
    /// ConfigureGame rewrites Server.ini for the value in "release". An empty file gets a server
    /// section with Count=1 and IP0, then Version Files and IncludeExe Last. An existing server
    /// section, matched without case, keeps its name and other keys; only IP0 is replaced and no
    /// Count is added. Files is updated in place and keys such as Old stay. IP0 under another
    /// section is untouched, an empty IncludeExe is filled in place and a missing Version is
    /// appended. With release "0", only the server section is written.
    /// </summary>
    [Fact]
    public void ConfigureGame_IP0VeSurumAnahtarlari() {
        string root = Yardim.Klasor();
        using (var f = Form(root)) {
            Func<string, string, string> yaz = (ini, rel) => { File.WriteAllText(root + "Server.ini", ini); Ver(f, "release", rel); Cagir(f, "ConfigureGame"); return File.ReadAllText(root + "Server.ini"); };
            Assert.Equal("[Server]\r\nCount=1\r\nIP0=dl.game-server.example\r\n[Version]\r\nFiles=7\r\n[IncludeExe]\r\nLast=7\r\n", yaz("", "7"));
            Assert.Equal("[A]\r\nx=1\r\n[server]\r\nIP0=dl.game-server.example\r\n[Version]\r\nFiles=7\r\nOld=1\r\n[IncludeExe]\r\nLast=7\r\n", yaz("[A]\r\nx=1\r\n[server]\r\nip0=1.2.3.4\r\n[Version]\r\nFiles=3\r\nOld=1\r\n", "7"));
            Assert.Equal("[Server]\r\nCount=1\r\nIP0=dl.game-server.example\r\n[B]\r\nIP0=keep\r\n[IncludeExe]\r\nLast=2\r\n[Version]\r\nFiles=2\r\n", yaz("[Server]\r\nCount=1\r\n[B]\r\nIP0=keep\r\n[IncludeExe]\r\n", "2"));
            Assert.Equal("[A]\r\n[Server]\r\nCount=1\r\nIP0=dl.game-server.example\r\n", yaz("[A]\r\n", "0"));
        }
    }

    /// <summary>
    /// A marker of 1 in .arena/ayar-surum.txt means the settings were already applied, so
    /// AyarUygula writes no Option.ini. Once the marker is removed, a running game still blocks it:
    /// neither Option.ini nor the marker may appear while GameCount reports one game.
    /// </summary>
    [Fact]
    public void AyarUygula_SurumBasinaBirKezOyunAcikkenAsla() {
        string root = Yardim.Istemci();
        using (var f = Form(root)) {
            Yardim.Yaz(root, ".arena/ayar-surum.txt=1");
            Cagir(f, "AyarUygula");
            Assert.False(File.Exists(root + "Option.ini"));
            File.Delete(root + ".arena/ayar-surum.txt");
            var oyun = Yardim.Baslat(root + "KnightOnLine.exe", "1");
            try {
                Assert.True(Yardim.Bekle(() => PatchCore.GameCount(root) == 1, 10));
                Cagir(f, "AyarUygula");
                Assert.False(File.Exists(root + "Option.ini") || File.Exists(root + ".arena/ayar-surum.txt"));
            } finally { oyun.Kill(); }
        }
    }

    /// <summary>
    /// With eight games already counted, Launch must return a finished task and log the limit
    /// message. It must also start no ninth game, which the game's log still holding exactly eight
    /// lines confirms.
    /// </summary>
    [Fact]
    public void Launch_EnFazlaSekizOyun() {
        string root = Yardim.Istemci();
        var oyunlar = Enumerable.Range(0, 8).Select(i => Yardim.Baslat(root + "KnightOnLine.exe", "1")).ToList();
        try {
            using (var f = Form(root)) {
                Assert.True(Yardim.Bekle(() => PatchCore.GameCount(root) == 8, 10));
                Assert.True(((Task)Cagir(f, "Launch")).IsCompleted);
                Assert.Contains("en fazla 8 oyun", Yardim.Log(root));
                Assert.Equal(8, File.ReadAllLines(root + ".standins/KnightOnLine.exe.log").Length);
            }
        } finally { oyunlar.ForEach(o => o.Kill()); }
    }
}
