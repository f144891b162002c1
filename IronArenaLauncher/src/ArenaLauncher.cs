/*
 * Runs a borderless, per-pixel-alpha launcher window that keeps its own pixel buffers: a fixed
 * 1671x959 background, a progress strip, status text and button hover or press sprites. Compose
 * rebuilds the 24-bit frame and records which rows changed, and Katman turns those rows into
 * premultiplied 32-bit pixels, scales them when needed, and pushes them with UpdateLayeredWindow.
 * When the window is shown, it prepares the updater and checks for updates under a named mutex. It
 * then either hands staged files to the updater process and closes, or marks the patch ready. The
 * start button probes the login port, re-verifies files, rewrites the ini files, starts the game,
 * hides the launcher and polls the game until its window looks ready or the game exits.
 * Command-line switches run preview, option-writing and PNG-render modes, and none of these touch
 * the updater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

sealed class ArenaLauncher : Form {
    /// <summary>
    /// Added to every BtnYer y value, both when sprites are blended and when their rows are marked
    /// dirty. The start sprite listed at y 814 is therefore drawn from row 832.
    /// </summary>
    const int OY = 18;
    /// <summary>
    /// Launch refuses to start another game once PatchCore.GameCount reports this many or more.
    /// </summary>
    const int MaxClients = 8;
    const string Host = "dl.game-server.example", WebUrl = "https://www.game-server.example/";
    /// <summary>
    /// The background must be exactly IW x IH or the constructor throws. All buffers, hit
    /// rectangles and the unscaled layered output use this coordinate space.
    /// </summary>
    const int IW = 1671, IH = 959;
    /// <summary>
    /// The strip's left column, top row, width and height. The fill image must be exactly SW x SH,
    /// so fill column h maps to screen column SX + h.
    /// </summary>
    const int SX = 76, SY = 867, SW = 524, SH = 21;
    /// <summary>
    /// FA..FB is the x range the fill end moves over from 0 to 100 percent. The cap image is
    /// CapFill + CapAfter columns wide: CapFill columns end at the fill end, and CapAfter columns
    /// follow it but never pass AfterMax.
    /// </summary>
    const int FA = 79, FB = 596, CapFill = 8, CapAfter = 6, AfterMax = 583;
    const string YaziFont = "Calibri";
    const int YaziPx = 15, YaziX = 443, YaziY = 843;
    /// <summary>
    /// Only measured, never drawn: its width from YaziX fixes yaziSag, the right edge that status
    /// text is aligned to.
    /// </summary>
    const string OrnekYazi = "Downloading patch 2016";
    const TextFormatFlags YF = TextFormatFlags.NoClipping
        | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
    /// <summary>
    /// Compared with the number stored in the flag file. A higher value makes AyarUygula write the
    /// defaults again on the next launch.
    /// </summary>
    const int AyarSurum = 1;
    /// <summary>
    /// Rows marked dirty when the bar or text changes. They cover the text baseline area at YaziY
    /// 843 and the strip rows SY..SY+SH-1 (867..887).
    /// </summary>
    const int BantY0 = 833, BantY1 = 903;
    static readonly Rectangle RClose = new Rectangle(1592, 56, 54, 52);
    static readonly Rectangle RStart = new Rectangle(645, 840, 378, 68);
    static readonly Rectangle RHome = new Rectangle(1058, 852, 270, 53);
    static readonly Rectangle ROption = new Rectangle(1346, 852, 265, 53);
    /// <summary>
    /// Each entry is section|key|value. AyarYaz splits it on '|' and writes it to the ini through
    /// WritePrivateProfileString.
    /// </summary>
    static readonly string[] VarsayilanAyar = {
        "FontState|ClanHeight|12", "FontState|ClanBold|0", "FontState|State|0", "FontState|Default|1",
        "FontState|IdHeight|12", "FontState|IdBold|0", "FontState|ToolTipHeight|9",
        "FontState|ToolTipBold|0", "FontState|ToolTipBack|0", "FontState|ToolTipColor0|-1",
        "FontState|ToolTipColor1|-5374161", "FontState|ToolTipColor2|-958625", "FontState|ToolTipColor3|-10694171",
        "FontState|ToolTipColor4|-7936641", "FontState|ToolTipColor5|-14774017", "FontState|ToolTipColor6|-5374161",
        "FontState|ToolTipColor7|-3292416", "FontState|ToolTipColor8|-1379060", "FontState|ToolTipColor9|-256",
        "FontState|ToolTipColor10|-256", "FontState|ToolTipColor11|-8388864", "FontState|ToolTipColor12|-1",
        "FontState|ChatFontSize|10", "FontState|MsgFontSize|10", "ObvoDex|ClanFont2576|1", "ObvoDex|FpsGoster|0",
        "Texture|LOD_Chr|0", "Texture|LOD_Shape|0", "Texture|LOD_Terrain|0", "Shadow|Use|1",
        "ViewPort|ColorDepth|32", "ViewPort|Distance|500", "Sound|Distance|48", "Sound|Bgm|1",
        "Sound|Effect|1", "Sound|Talk|1", "Sound|Duplicate|0", "Sound|BGMVolume|50", "Sound|EffectVolume|50",
        "Effect|Count|2000", "Effect|PartLoadCount|10", "Effect|HDR|0", "Effect|Zoom|0", "Effect|KeyboardTip|1",
        "Effect|TargetFx|1", "Effect|EarthQuake|1", "Effect|CpuCore|1", "Effect|Wing|0", "Effect|HelmetView|0",
        "Effect|CosView|0", "Cursor|WindowCursor|1", "Screen|WindowMode|0", "WeaponEffect|EffectVisible|1",
        "Movie|MovieVisible|1", "MopBalloon|BalloonVisible|1", "LocalEffect|EffectVisible|1", "NpcFx|FxVisible|1",
        "Graphic2|RandLOD|2", "Graphic2|Randauto|0", "Graphic2|Water|0", "Graphic2|Trr|0", "Graphic2|Shadow|0",
        "Graphic2|Shader|0", "Mouse|RoateSpeed|5", "Frame|SecPerFrame|8333", "Language|LanguageSelect|1",
        "PetOption|PetBalloon|1", "PetOption|PetCountLoot|0", "PetOption|PetLootMoney|0", "PetOption|PetAlpha|0",
        "BufferLine|BuffLine|20", "UIScale|Scale|0", "Chaos|ViewCaption|0", "SubHpBar|ViewOnOff|0",
        "SubHpBar|PosLock|1", "SubHpBar|ToolTipOnOff|1", "SubHpBar|State|4", "SubHpBar|MainHpbar|1",
        "CommanderHotKey|bComSkillLock|0", "Symbol|TargetSymbolType|0", "Misc|VisibleGenie|1", "Misc|CameraRange|0",
        "Misc|AreaRange|0", "Graphic|vsync|0", "Graphic|fullscreen|0", "Loot|Weapon|1", "Loot|Armor|1",
        "Loot|Accessory|1", "Loot|Normal|1", "Loot|Upgrade|1", "Loot|Unique|1", "Loot|Rare|1", "Loot|Craft|1",
        "Loot|Consumable|1", "Loot|m_iBellownova|0", "Loot|Magic|1", "Loot|Price|0"
    };
    /// <summary>
    /// BtnId, BtnDosya and BtnYer are parallel and indexed by button. BtnId holds the id returned
    /// by HitTest and kept in highlight strings, BtnDosya the resource name part, and BtnYer the
    /// top-left x,y before OY is added.
    /// </summary>
    static readonly string[] BtnId = { "start", "web", "options", "close" };
    static readonly string[] BtnDosya = { "start", "home", "option", "close" };
    static readonly int[,] BtnYer = { { 638, 814 }, { 1058, 826 }, { 1347, 826 }, { 1582, 28 } };
    /// <summary>
    /// Writes every default, then the viewport size. The size is capped at 1920x1080, but if either
    /// primary-screen dimension is smaller, both come from the screen. A 2560x1440 screen gives
    /// 1920x1080, 1920x1200 also gives 1920x1080, and 1680x1050 gives 1680x1050. Returns "WxH" for
    /// logging.
    /// </summary>
    static string AyarYaz(string ini) {
        foreach (var x in VarsayilanAyar) {
            string[] p = x.Split('|'); WritePrivateProfileString(p[0], p[1], p[2], ini);
        }
        Rectangle sc = Screen.PrimaryScreen.Bounds;
        int w = 1920, h = 1080;
        if (sc.Width < 1920 || sc.Height < 1080) { w = sc.Width; h = sc.Height; }
        WritePrivateProfileString("ViewPort", "Width", w.ToString(), ini);
        WritePrivateProfileString("ViewPort", "Height", h.ToString(), ini);
        return w + "x" + h;
    }
    /// <summary>
    /// Applies the defaults at most once per AyarSurum value. It also returns without writing while
    /// PatchCore.GameCount reports any running game. Errors are only logged, so a launch continues
    /// past them.
    /// </summary>
    void AyarUygula() {
        try {
            string bayrak = Path.Combine(root, ".arena", "ayar-surum.txt");
            int son = 0;
            // A missing or unparsable flag leaves son at 0, so the defaults get applied.
            if (File.Exists(bayrak)) int.TryParse(File.ReadAllText(bayrak).Trim(), out son);
            if (son >= AyarSurum) return;
            if (PatchCore.GameCount(root) > 0) return;
            string ini = Path.Combine(root, "Option.ini");
            PatchCore.CheckLinks(ini); PatchCore.CheckLinks(bayrak);
            string cozunurluk = AyarYaz(ini);
            // The flag is written only after AyarYaz returns, so a failure part-way retries on the
            // next launch.
            Directory.CreateDirectory(Path.GetDirectoryName(bayrak));
            File.WriteAllText(bayrak, AyarSurum.ToString());
            Log("AYAR_UYGULANDI surum=" + AyarSurum + " cozunurluk=" + cozunurluk);
        } catch (Exception ex) { Log("AYAR_HATA " + ex.Message); }
    }

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool WritePrivateProfileString(string sec, string key, string val, string file);
    /// <summary>
    /// Takes a memory DC holding a 32-bit premultiplied DIB. With hdcDst and pptDst zero, the
    /// window keeps its current position.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, IntPtr pptDst, ref SIZE psize,
                                           IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }
    [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx, cy; }
    /// <summary>
    /// Pack = 1 keeps the four bytes in the native BLENDFUNCTION layout with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
    /// <summary>
    /// Native 40-byte header, which is why DibKur sets biSize to 40.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }
    [DllImport("gdi32.dll")]
    static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage,
                                          out IntPtr bits, IntPtr hSection, uint offset);

    /// <summary>
    /// Two BGRA sprites per button: index b*2 is the hover image and b*2+1 the pressed image.
    /// Width, height and stride are stored once per button, taken from the pressed sprite because
    /// it loads second, and used for both.
    /// </summary>
    byte[][] btnSpr = new byte[8][];
    int[] btnW = new int[4], btnH = new int[4], btnSt = new int[4];
    /// <summary>
    /// The highlight last drawn, as "h:id", "p:id" or empty. Compose compares against it to decide
    /// whether button rows need redrawing.
    /// </summary>
    string cizilenVurgu = "";
    /// <summary>
    /// Dirty row range, empty while kirliY1 is negative. Kirli widens it, and Katman consumes and
    /// resets it.
    /// </summary>
    int kirliY0 = int.MaxValue, kirliY1 = -1;

    readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer();
    /// <summary>
    /// zemin is the background as BGR rows of zStride bytes, and buf is the per-frame working copy.
    /// serit and uc are the BGRA fill and cap images, and alfa holds one background alpha byte per
    /// pixel, row-major, IW wide.
    /// </summary>
    byte[] zemin, buf, serit, uc, alfa;
    int zStride;
    /// <summary>
    /// frame is the 24-bit image Compose produces, and tam32 is the same image with alpha from
    /// alfa. memDC, hDib and dibBits form the GDI section that UpdateLayeredWindow reads, sized
    /// dibW x dibH.
    /// </summary>
    Bitmap frame, tam32; IntPtr memDC, hDib, dibBits, eskiObj; int dibW, dibH;
    Font yaziFont; int yaziSag;
    Process game; DateTime started, readySince;
    /// <summary>
    /// busy blocks overlapping update or launch work. exiting lets FormClosing pass. preview
    /// silences message boxes and skips updating. demo drives fake progress. oyunBekleniyor is set
    /// while a started game is polled. sagaYasli right-aligns the status text.
    /// </summary>
    bool busy, exiting, preview, demo, oyunBekleniyor, sagaYasli = true;
    readonly System.Windows.Forms.Timer demoTimer = new System.Windows.Forms.Timer();
    int demoBekle;
    /// <summary>
    /// durum 0 shows no bar and no text, 1 animates toward hedefYuzde with download text, and 2
    /// shows a full bar with completed text. gosterilen is the eased percentage actually drawn.
    /// </summary>
    int durum, hedefYuzde;
    float gosterilen;
    /// <summary>
    /// Written on the background task in CheckUpdates and read in Report's marshaled delegate.
    /// </summary>
    volatile int surum;
    string release = "";
    /// <summary>
    /// Starts at a value UcX never returns (it gives -1 or at least FA), so the first unforced
    /// Compose sees a change.
    /// </summary>
    int cizilenUc = -99;
    string cizilenYazi = null;
    float olcek = 1f;
    string hover = "", pressed = "";
    int hedefW = IW, hedefH = IH;

    /// <summary>
    /// Static so Launch can release it once the game starts and null it. Main's finally then
    /// releases it only if it is still set.
    /// </summary>
    static Mutex tekKopyaMutex;

    [STAThread]
    static int Main(string[] a) {
        // Makes window sizes and mouse positions physical pixels. A failure is ignored.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // Preview with fake progress. It takes no instance mutex and never checks for updates.
        if (a.Length >= 1 && a[0] == "--goster") {
            using (var f = new ArenaLauncher()) {
                f.preview = true; f.demo = true;
                Application.Run(f);
            }
            return 0;
        }
        // Writes the defaults to the given ini and records the chosen resolution in
        // <path>.sonuc.txt. On error it writes the exception to <path>.hata.txt and exits with
        // code 2.
        if (a.Length == 2 && a[0] == "--ayar-test") {
            try { File.WriteAllText(a[1] + ".sonuc.txt", "cozunurluk=" + AyarYaz(Path.GetFullPath(a[1]))); return 0; }
            catch (Exception ex) { try { File.WriteAllText(a[1] + ".hata.txt", ex.ToString()); } catch { } return 2; }
        }
        if (a.Length >= 2 && a[0] == "--render") {
            try { return Render(a); }
            catch (Exception ex) { try { File.WriteAllText(a[1] + ".hata.txt", ex.ToString()); } catch { } return 2; }
        }
        try {
            using (var f = new ArenaLauncher()) {
                bool tekKopya;
                // The mutex name derives from the client folder, so only one launcher runs per
                // folder. Exit codes are 0 for a normal end, 1 when another launcher holds the
                // mutex, and 3 when startup throws.
                using (var tekil = new Mutex(true, PatchCore.MutexName(f.root) + "-launcher", out tekKopya)) {
                    tekKopyaMutex = tekil;
                    if (!tekKopya) {
                        MessageBox.Show("Bu client klasöründe launcher zaten açık.", "ObvoDex");
                        return 1;
                    }
                    try {
                        Application.Run(f);
                    } finally { if (tekKopyaMutex != null) { try { tekil.ReleaseMutex(); } catch { } } }
                }
            }
            return 0;
        } catch (Exception ex) {
            MessageBox.Show("Launcher başlatılamadı: " + ex.Message, "ObvoDex",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 3;
        }
    }

    public ArenaLauncher() {
        Text = "ObvoDex";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.Black;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        int w, h, st;
        // Splits the 32-bit background into a padded BGR buffer and a separate alpha plane. The
        // stride of Bytes' 32-bit output is width*4, so a pixel sits at yy*st + xx*4.
        var bg = Bytes("ArenaBg2850.png", PixelFormat.Format32bppArgb, out w, out h, out st);
        if (w != IW || h != IH) throw new IOException("Zemin görseli boyutu beklenmiyor.");
        // Rows rounded up to a multiple of 4 bytes: 1671*3 = 5013, plus 3 gives 5016, masked to
        // 5016. Each row therefore ends with 3 padding bytes.
        zStride = (IW * 3 + 3) & ~3;
        zemin = new byte[zStride * IH]; alfa = new byte[IW * IH];
        for (int yy = 0; yy < IH; yy++)
            for (int xx = 0; xx < IW; xx++) {
                int k = yy * st + xx * 4, o = yy * zStride + xx * 3;
                zemin[o] = bg[k]; zemin[o + 1] = bg[k + 1]; zemin[o + 2] = bg[k + 2];
                alfa[yy * IW + xx] = bg[k + 3];
            }
        serit = Bytes("ArenaFill2850.png", PixelFormat.Format32bppArgb, out w, out h, out st);
        if (w != SW || h != SH) throw new IOException("Dolgu görseli boyutu beklenmiyor.");
        uc = Bytes("ArenaCap2850.png", PixelFormat.Format32bppArgb, out w, out h, out st);
        if (w != CapFill + CapAfter || h != SH) throw new IOException("Dolgu ucu boyutu beklenmiyor.");
        // Loads a hover ("h") and a pressed ("p") sprite per button in BtnId order. Any missing
        // resource throws from Bytes.
        for (int b = 0; b < 4; b++)
            for (int vv = 0; vv < 2; vv++) {
                btnSpr[b * 2 + vv] = Bytes("Btn2850-" + BtnDosya[b] + "-" + (vv == 0 ? "h" : "p") + ".png",
                                           PixelFormat.Format32bppArgb, out w, out h, out st);
                btnW[b] = w; btnH[b] = h; btnSt[b] = st;
            }
        // Same size as zemin, so Compose can restore the background with one block copy.
        buf = new byte[zemin.Length];

        frame = new Bitmap(IW, IH, PixelFormat.Format24bppRgb);
        frame.SetResolution(96f, 96f);
        tam32 = new Bitmap(IW, IH, PixelFormat.Format32bppArgb);
        yaziFont = new Font(YaziFont, YaziPx, FontStyle.Regular, GraphicsUnit.Pixel);
        // GDI+ substitutes another family when the requested font is not installed. A name
        // mismatch detects that case and switches to a fixed fallback.
        if (yaziFont.Name != YaziFont) {
            yaziFont.Dispose();
            yaziFont = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel);
        }
        // The width of the sample text from YaziX gives the right edge that Compose aligns later
        // text to.
        using (var g0 = Graphics.FromImage(frame))
            yaziSag = YaziX + TextRenderer.MeasureText(g0, OrnekYazi, yaziFont,
                new Size(int.MaxValue, int.MaxValue), YF).Width;

        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Scale that fits the image into the working area of the cursor's screen, less an 8 px
        // margin, and never enlarges it. A 1366x728 area gives min(1358/1671, 720/959) ≈ 0.7508,
        // which makes a 1255x720 window.
        olcek = Math.Min(1f, Math.Min((wa.Width - 8) / (float)IW, (wa.Height - 8) / (float)IH));
        hedefW = (int)Math.Round(IW * olcek); hedefH = (int)Math.Round(IH * olcek);
        ClientSize = new Size(hedefW, hedefH);
        StartPosition = FormStartPosition.CenterScreen;
        // Builds the first full frame before a handle exists. Katman pushes it once the handle is
        // created.
        Compose(true);
        // WatchGame polling, started only after Launch starts the game.
        timer.Interval = 750; timer.Tick += delegate { WatchGame(); };
        anim.Interval = 30;
        // Every 30 ms gosterilen moves a quarter of the way to the target and snaps to it within
        // 0.1. Going from 0 to 40 gives 10, 17.5, 23.1 and so on. In state 2 the target is 100
        // whatever hedefYuzde holds.
        anim.Tick += delegate {
            float hedef = (durum == 0) ? 0 : (durum == 2 ? 100 : hedefYuzde);
            if (durum == 0) gosterilen = 0;
            else if (Math.Abs(hedef - gosterilen) > 0.1f) gosterilen += (hedef - gosterilen) * 0.25f;
            else gosterilen = hedef;
            if (Compose(false)) Katman(false);
        };
        anim.Start();
        demoTimer.Interval = 50;
        // Adds one percent per 50 ms tick, reaching 100 in about 5 s. It then waits 13 more ticks
        // before switching to the completed state.
        demoTimer.Tick += delegate {
            if (durum != 1) return;
            if (hedefYuzde < 100) hedefYuzde++;
            else if (++demoBekle > 12) { durum = 2; demoTimer.Stop(); }
        };
        // Pushes the whole frame and pushes it again if the window ended up at a different size.
        // Demo and preview stop here. If preparing the updater fails, the update check is skipped
        // and start never becomes active.
        Shown += async delegate {
            Katman(true);
            if (Width != hedefW || Height != hedefH) { Size = new Size(hedefW, hedefH); Katman(true); }
            if (demo) { DemoBasla(); return; }
            if (preview) return;

            try { UpdaterBootstrap.Ensure(root); }
            catch (Exception ex) { Uyari("Updater kurulamadı: " + ex.Message); return; }
            await CheckUpdates();
        };
        // Cancels a close only while an update is in progress with visible progress. CheckUpdates
        // sets exiting before closing for the updater handoff, so that close passes.
        FormClosing += delegate(object o, FormClosingEventArgs e) {
            if (busy && !exiting && durum == 1) {
                e.Cancel = true;
                Uyari("Güncelleme indiriliyor. İşlem bitince launcher kapatılabilir.");
            }
        };
    }

    protected override CreateParams CreateParams {
        // 0x00020000 is WS_MINIMIZEBOX and 0x00080000 is WS_EX_LAYERED. The layered style is what
        // lets UpdateLayeredWindow supply the window's pixels.
        get { CreateParams cp = base.CreateParams; cp.Style |= 0x00020000; cp.ExStyle |= 0x00080000; return cp; }
    }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Katman(true); }
    protected override void OnFormClosed(FormClosedEventArgs e) {
        // Timers stop first so no tick touches the DIB after DibSil frees it.
        anim.Stop(); demoTimer.Stop(); base.OnFormClosed(e); DibSil();
    }

    /// <summary>
    /// Reads an embedded image, locks it in the requested format and copies the raw rows, stride
    /// padding included. It throws IOException when the resource is absent.
    /// </summary>
    static byte[] Bytes(string n, PixelFormat pf, out int w, out int h, out int stride) {
        using (Stream s = typeof(ArenaLauncher).Assembly.GetManifestResourceStream(n)) {
            if (s == null) throw new IOException("Gömülü görsel yok: " + n);
            using (var bmp = (Bitmap)Image.FromStream(s)) {
                w = bmp.Width; h = bmp.Height;
                var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, pf);
                try {
                    stride = d.Stride;
                    byte[] v = new byte[stride * h];
                    Marshal.Copy(d.Scan0, v, 0, v.Length);
                    return v;
                } finally { bmp.UnlockBits(d); }
            }
        }
    }

    void DemoBasla() {
        durum = 1; release = "2730";
        hedefYuzde = 0; gosterilen = 0; demoBekle = 0;
        demoTimer.Start();
    }

    /// <summary>
    /// Silent in preview and render modes. Any failure to show the box is swallowed.
    /// </summary>
    void Uyari(string m) {
        if (preview) return;
        try { MessageBox.Show(this, m, "ObvoDex", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
    }

    /// <summary>
    /// Shown when the game executable is missing or blocked, or exits within 12 s. Answering Yes
    /// opens the Windows Security threat page through its URI and falls back to the page's base
    /// URI.
    /// </summary>
    void AvYardim() {
        if (preview) return;
        try {
            string m =
"Oyun dosyaları antivirüs tarafından yanlışlıkla engellenmiş olabilir (ObvoDex dosyaları bazı antivirüslerde \"yanlış alarm\" veriyor).\n\n"
 + "Güvenli çözüm — antivirüsünü kapatmana gerek yok:\n"
 + "1) Windows Güvenliği → \"Virüs ve tehdit koruması\" → \"Koruma geçmişi\". ObvoDex / KnightOnLine.exe / ObvoDex.dll için \"İzin ver\" veya \"Geri yükle\" seç.\n"
 + "2) Aynı ekranda \"İstisnalar\"a oyun klasörünü (" + root + ") ekle.\n"
 + "3) Bu pencereyi kapat, tekrar START'a bas.\n\n"
 + "Sorun sürerse kurulumu yeniden çalıştırıp \"Windows Defender istisnası\" kutucuğunu işaretle.\n\n"
 + "Windows Güvenliği'ni şimdi açmak için Evet'e bas.";
            Log("AV_YARDIM_3629");
            if (MessageBox.Show(this, m, "Oyun açılmadı — Antivirüs", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {
                try { Process.Start(new ProcessStartInfo("windowsdefender://threat") { UseShellExecute = true }); }
                catch { try { Process.Start(new ProcessStartInfo("windowsdefender://") { UseShellExecute = true }); } catch { } }
            }
        } catch { }
    }

    /// <summary>
    /// Maps the drawn percentage to the fill end column. At 50 it gives 79 + round(258.5, away from
    /// zero) = 338, and at 100 it gives FB = 596. It returns -1 when nothing should show, which
    /// Doldur treats as no fill.
    /// </summary>
    int UcX() {
        if (durum == 0 || gosterilen <= 0f) return -1;
        float f = Math.Min(100f, gosterilen);
        return FA + (int)Math.Round(f * (FB - FA) / 100f, MidpointRounding.AwayFromZero);
    }

    string Yazi() {
        if (durum == 1) return "Downloading patch " + release;
        if (durum == 2) return "Update Completed";
        return "";
    }

    /// <summary>
    /// "p:" is returned only when the pressed button is the one under the cursor, so dragging off a
    /// pressed button drops its highlight. Inactive buttons get no highlight.
    /// </summary>
    string Vurgu() {
        if (hover == "" || !Active(hover)) return "";
        return (pressed == hover ? "p:" : "h:") + hover;
    }

    void Kirli(int a, int b) {
        if (a < kirliY0) kirliY0 = a;
        if (b > kirliY1) kirliY1 = b;
    }

    /// <summary>
    /// Expects an "h:" or "p:" prefix. Shorter strings, including the empty one, are ignored.
    /// </summary>
    void BtnKirli(string v) {
        if (v.Length < 3) return;
        int i = Array.IndexOf(BtnId, v.Substring(2));
        if (i < 0) return;
        int py = BtnYer[i, 1] + OY;
        Kirli(py, py + btnH[i] - 1);
    }

    /// <summary>
    /// Returns false without touching any buffer when the end column, text and highlight all match
    /// what was last drawn and zorla is false. Otherwise it marks dirty rows (the whole image when
    /// forced, else the band and the old and new button rows, so the stale highlight gets erased)
    /// and rebuilds buf from the background.
    /// </summary>
    bool Compose(bool zorla) {
        int u = UcX();
        string yz = Yazi();
        string vg = Vurgu();
        bool barDegisti = u != cizilenUc || yz != cizilenYazi;
        bool btnDegisti = vg != cizilenVurgu;
        if (!zorla && !barDegisti && !btnDegisti) return false;
        if (zorla) Kirli(0, IH - 1);
        else {
            if (barDegisti) Kirli(BantY0, BantY1);
            if (btnDegisti) { BtnKirli(cizilenVurgu); BtnKirli(vg); }
        }
        cizilenUc = u; cizilenYazi = yz; cizilenVurgu = vg;
        Buffer.BlockCopy(zemin, 0, buf, 0, zemin.Length);
        Doldur(buf, u);
        if (vg.Length > 0) Bindir(buf, vg);
        var bmp = frame.LockBits(new Rectangle(0, 0, IW, IH), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try {
            // When GDI+ pads rows differently, each row copies zStride - 3 = 5013 bytes, which is
            // exactly IW*3 pixel bytes without padding.
            if (bmp.Stride == zStride) Marshal.Copy(buf, 0, bmp.Scan0, buf.Length);
            else for (int yy = 0; yy < IH; yy++)
                Marshal.Copy(buf, yy * zStride, bmp.Scan0 + yy * bmp.Stride, zStride - 3);
        } finally { frame.UnlockBits(bmp); }
        // Text is drawn onto frame after the pixel copy, so it never lands in buf and the next
        // rebuild clears it.
        if (yz.Length > 0) {
            using (var g = Graphics.FromImage(frame)) {
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                int X = YaziX;
                // Right alignment keeps the text's right edge at yaziSag whatever its length.
                if (sagaYasli) X = yaziSag - TextRenderer.MeasureText(g, yz, yaziFont,
                    new Size(int.MaxValue, int.MaxValue), YF).Width;
                TextRenderer.DrawText(g, yz, yaziFont, new Point(X, YaziY), Color.White, YF);
            }
        }
        return true;
    }

    /// <summary>
    /// Blends a sprite over buf using its alpha. Alpha 0 skips the pixel and alpha 255 copies it.
    /// Other values round, so source 200 over 100 at alpha 128 gives (25600 + 12700 + 127)/255 =
    /// 150.
    /// </summary>
    void Bindir(byte[] b, string v) {
        int i = Array.IndexOf(BtnId, v.Substring(2));
        if (i < 0) return;
        byte[] sp = btnSpr[i * 2 + (v[0] == 'p' ? 1 : 0)];
        for (int yy = 0, hh = btnH[i], st = btnSt[i]; yy < hh; yy++) {
            // Destination row BtnYer y + OY + yy and column BtnYer x, each pixel taking 3 bytes.
            int k = yy * st, o = (BtnYer[i, 1] + OY + yy) * zStride + BtnYer[i, 0] * 3;
            for (int xx = 0; xx < btnW[i]; xx++, k += 4, o += 3) {
                int av = sp[k + 3];
                if (av == 0) continue;
                if (av == 255) { b[o] = sp[k]; b[o + 1] = sp[k + 1]; b[o + 2] = sp[k + 2]; }
                else {
                    int ar = 255 - av;
                    b[o] = (byte)((sp[k] * av + b[o] * ar + 127) / 255);
                    b[o + 1] = (byte)((sp[k + 1] * av + b[o + 1] * ar + 127) / 255);
                    b[o + 2] = (byte)((sp[k + 2] * av + b[o + 2] * ar + 127) / 255);
                }
            }
        }
    }

    /// <summary>
    /// Draws the fill from SX to the end column e, where fill pixels with zero alpha keep the
    /// background. Below 100 percent the CapFill columns ending at e take cap columns 0..7, and up
    /// to CapAfter columns after e take cap columns 8..13, limited by AfterMax. At e = 338 the fill
    /// covers 76..330, the cap covers 331..338, and the tail covers 339..344.
    /// </summary>
    void Doldur(byte[] b, int e) {
        if (e < FA) return;
        bool son = e < FB;
        int c = CapFill + CapAfter;
        for (int x = SX; x <= Math.Min(e, SX + SW - 1); x++) {
            int h = x - SX;
            for (int yy = 0; yy < SH; yy++) {
                int s = (yy * SW + h) * 4;
                if (serit[s + 3] == 0) continue;
                int o = (SY + yy) * zStride + x * 3;
                if (son && x >= e - (CapFill - 1)) {
                    // The cap image rows are c*4 = 56 bytes, matching the 32-bit stride Bytes
                    // returns for a 14-pixel width.
                    int u = (yy * c + (x - (e - (CapFill - 1)))) * 4;
                    b[o] = uc[u]; b[o + 1] = uc[u + 1]; b[o + 2] = uc[u + 2];
                } else {
                    b[o] = serit[s]; b[o + 1] = serit[s + 1]; b[o + 2] = serit[s + 2];
                }
            }
        }
        if (son) {
            for (int x = e + 1; x <= Math.Min(e + CapAfter, AfterMax); x++) {
                int g = CapFill + (x - e - 1);
                for (int yy = 0; yy < SH; yy++) {
                    int s = (yy * c + g) * 4;
                    int o = (SY + yy) * zStride + x * 3;
                    b[o] = uc[s]; b[o + 1] = uc[s + 1]; b[o + 2] = uc[s + 2];
                }
            }
        }
    }

    /// <summary>
    /// Window content comes only from UpdateLayeredWindow, so normal painting does nothing.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e) { }

    /// <summary>
    /// Converts rows y0..y1 of frame into tam32, attaching each pixel's alpha from alfa. The result
    /// is straight, not premultiplied, ARGB.
    /// </summary>
    void TamGuncelle(int y0, int y1) {
        var r = new Rectangle(0, y0, IW, y1 - y0 + 1);
        var bmp = frame.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var ara = tam32.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try {
            byte[] rgb = new byte[bmp.Stride * r.Height];
            Marshal.Copy(bmp.Scan0, rgb, 0, rgb.Length);
            byte[] bgra = new byte[ara.Stride * r.Height];
            for (int yy = 0; yy < r.Height; yy++) {
                int k = yy * bmp.Stride, o = yy * ara.Stride, a = (y0 + yy) * IW;
                for (int x = 0; x < IW; x++, k += 3, o += 4) {
                    bgra[o] = rgb[k]; bgra[o + 1] = rgb[k + 1]; bgra[o + 2] = rgb[k + 2]; bgra[o + 3] = alfa[a + x];
                }
            }
            Marshal.Copy(bgra, 0, ara.Scan0, bgra.Length);
        } finally { frame.UnlockBits(bmp); tam32.UnlockBits(ara); }
    }

    /// <summary>
    /// Creates a top-down DIB (negative height) so row 0 is the top. The object it replaces in the
    /// DC is kept so DibSil can restore it before deleting.
    /// </summary>
    void DibKur(int w, int h) {
        DibSil();
        var bi = new BITMAPINFOHEADER {
            biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32, biCompression = 0
        };
        memDC = CreateCompatibleDC(IntPtr.Zero);
        hDib = CreateDIBSection(memDC, ref bi, 0, out dibBits, IntPtr.Zero, 0);
        eskiObj = SelectObject(memDC, hDib);
        dibW = w; dibH = h;
    }

    void DibSil() {
        if (memDC != IntPtr.Zero) {
            if (eskiObj != IntPtr.Zero) SelectObject(memDC, eskiObj);
            DeleteDC(memDC); memDC = IntPtr.Zero; eskiObj = IntPtr.Zero;
        }
        if (hDib != IntPtr.Zero) { DeleteObject(hDib); hDib = IntPtr.Zero; dibBits = IntPtr.Zero; }
    }

    /// <summary>
    /// Recreating the DIB for a new size forces a full update. With no dirty rows and no force it
    /// returns before calling UpdateLayeredWindow. The dirty range is reset before conversion, so
    /// later Compose calls start a fresh range.
    /// </summary>
    void Katman(bool tamami) {
        if (!IsHandleCreated || IsDisposed || tam32 == null || frame == null) return;
        int w = hedefW, h = hedefH;
        if (hDib == IntPtr.Zero || dibW != w || dibH != h) { DibKur(w, h); tamami = true; }
        if (hDib == IntPtr.Zero) return;
        int y0, y1;
        if (tamami) { y0 = 0; y1 = IH - 1; }
        else {
            if (kirliY1 < 0) return;
            y0 = Math.Max(0, kirliY0); y1 = Math.Min(IH - 1, kirliY1);
        }
        kirliY0 = int.MaxValue; kirliY1 = -1;
        TamGuncelle(y0, y1);
        // At native size only the dirty rows are premultiplied and copied. Each DIB row is IW*4
        // bytes, so image row y goes to offset y*IW*4. Value 200 at alpha 128 becomes 200*128/255
        // = 100.
        if (w == IW && h == IH) {
            var d = new Rectangle(0, y0, IW, y1 - y0 + 1);
            var ara = tam32.LockBits(d, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try {
                byte[] v = new byte[ara.Stride * d.Height];
                Marshal.Copy(ara.Scan0, v, 0, v.Length);
                for (int q = 0; q < v.Length; q += 4) {
                    int ax = v[q + 3];
                    if (ax < 255) { v[q] = (byte)(v[q] * ax / 255); v[q + 1] = (byte)(v[q + 1] * ax / 255); v[q + 2] = (byte)(v[q + 2] * ax / 255); }
                }
                for (int yy = 0; yy < d.Height; yy++)
                    Marshal.Copy(v, yy * ara.Stride, dibBits + (y0 + yy) * IW * 4, IW * 4);
            } finally { tam32.UnlockBits(ara); }
        } else using (var olcekli = new Bitmap(w, h, PixelFormat.Format32bppPArgb)) {
            using (var g = Graphics.FromImage(olcekli)) {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                using (var ia = new ImageAttributes()) {
                    ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    g.DrawImage(tam32, new Rectangle(0, 0, w, h), 0, 0, IW, IH,
                                GraphicsUnit.Pixel, ia);
                }
            }
            var d = olcekli.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly,
                                  PixelFormat.Format32bppPArgb);
            try {
                byte[] v = new byte[d.Stride * h];
                Marshal.Copy(d.Scan0, v, 0, v.Length);
                for (int yy = 0; yy < h; yy++)
                    Marshal.Copy(v, yy * d.Stride, dibBits + yy * w * 4, w * 4);
            } finally { olcekli.UnlockBits(d); }
        }
        var sz = new SIZE { cx = w, cy = h };
        var pt = new POINT { x = 0, y = 0 };
        var bl = new BLENDFUNCTION { SourceConstantAlpha = 255, AlphaFormat = 1 };
        // The final 2 is ULW_ALPHA, and AlphaFormat 1 makes Windows use the per-pixel
        // premultiplied alpha.
        UpdateLayeredWindow(Handle, IntPtr.Zero, IntPtr.Zero, ref sz, memDC, ref pt, 0, ref bl, 2);
    }

    string HitTest(Point p) {
        // Mouse positions are in scaled window pixels. Dividing by olcek maps them back to the
        // 1671x959 image coordinates of the rectangles.
        int x = (int)(p.X / olcek), y = (int)(p.Y / olcek);
        if (RClose.Contains(x, y)) return "close";
        if (RStart.Contains(x, y)) return "start";
        if (RHome.Contains(x, y)) return "web";
        if (ROption.Contains(x, y)) return "options";
        return "";
    }

    /// <summary>
    /// Only start is ever disabled. It is active once the patch is ready, nothing is busy and no
    /// started game is being watched.
    /// </summary>
    bool Active(string id) { return id == "start" ? (durum == 2 && !busy && !oyunBekleniyor) : true; }

    void Vurgula() { if (Compose(false)) Katman(false); }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        string h = HitTest(e.Location);
        // An inactive button counts as empty space, so it gets neither the hand cursor nor a
        // highlight.
        if (h != "" && !Active(h)) h = "";
        if (h != hover) { hover = h; Cursor = h == "" ? Cursors.Default : Cursors.Hand; Vurgula(); }
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = ""; pressed = ""; Vurgula(); }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        string h = HitTest(e.Location);
        // Releasing capture and sending 0xA1 (WM_NCLBUTTONDOWN) with 2 (HTCAPTION) makes Windows
        // drag the borderless window as if its caption were held.
        if (h == "") { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
        else if (Active(h)) { pressed = h; Vurgula(); }
    }
    protected override async void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        // pressed is cleared and redrawn before anything else. An action runs only when the button
        // is released over the same button that was pressed.
        string h = HitTest(e.Location), basili = pressed; pressed = ""; Vurgula();
        if (h == "" || h != basili) return;
        if (h == "close") { Close(); return; }
        // In demo mode only start does anything, and it restarts the fake progress.
        if (demo) { if (h == "start") DemoBasla(); return; }
        if (h == "start") await Baslat();
        else if (h == "web") {
            if (WebUrl.Length == 0) Uyari("Web sitesi yakında açılacak.");
            else try { Process.Start(new ProcessStartInfo(WebUrl) { UseShellExecute = true }); } catch (Exception ex) { Uyari(ex.Message); }
        } else if (h == "options") {
            try {
                Process.Start(new ProcessStartInfo(Path.Combine(root, "Option.exe")) {
                    WorkingDirectory = root, UseShellExecute = true
                });
            } catch (Exception ex) { Uyari(ex.Message); }
        }
    }

    /// <summary>
    /// Appends one line per message, prefixed with a round-trip UTC timestamp. Any failure is
    /// ignored, so logging never interrupts callers.
    /// </summary>
    void Log(string m) {
        try {
            string p = Path.Combine(root, ".arena", "launcher.log");
            PatchCore.CheckLinks(p);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.AppendAllText(p, DateTime.UtcNow.ToString("o") + " " + m + Environment.NewLine);
        } catch { }
    }
    /// <summary>
    /// Handed to PatchCore.Stage on the background task, so state changes are marshaled through
    /// BeginInvoke. The percent is clamped, so 130 shows as 100 and -5 as 0.
    /// </summary>
    void Report(string m, int p) {
        if (IsDisposed) return;
        try { BeginInvoke((Action)delegate {
            durum = 1; release = surum.ToString(); hedefYuzde = Math.Max(0, Math.Min(100, p));
        }); } catch { }
    }

    /// <summary>
    /// Takes the folder's update mutex without waiting. This mutex name has no "-launcher" suffix,
    /// so it is separate from the instance mutex. Recovery, manifest fetch and verification,
    /// rollback check and staging all run on the background task. A session from staging hands off
    /// to the updater and closes. No session means the patch is ready.
    /// </summary>
    async Task CheckUpdates() {
        if (busy) return;
        busy = true; durum = 0; hedefYuzde = 0; gosterilen = 0;
        if (Compose(false)) Katman(false);
        try {
            string session = null, raw = null; PatchManifest manifest = null;
            await Task.Run(delegate {
                using (var mtx = new Mutex(false, PatchCore.MutexName(root))) {
                    bool owned = false;
                    try {
                        // An abandoned mutex, whose previous owner ended while holding it, is
                        // still acquired by the wait, so it counts as owned.
                        try { owned = mtx.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                        if (!owned) throw new IOException("Güncelleyici çalışıyor.");
                        PatchCore.Recover(root);
                        raw = PatchCore.FetchManifest();
                        manifest = PatchCore.Verify(raw, true);
                        PatchCore.CheckRollback(root, manifest);
                        // Set before staging so Report can show the release number during
                        // progress.
                        surum = manifest.release;
                        session = PatchCore.Stage(root, manifest, raw, Report);
                    } finally { if (owned) mtx.ReleaseMutex(); }
                }
            });
            release = manifest.release.ToString();
            // A failure here is ignored. Launch calls ConfigureGame again and reports errors
            // there.
            try { ConfigureGame(); } catch { }
            if (session != null) {
                string updater = Path.Combine(root, "ObvoDexUpdater.exe");
                // The updater is started only when its SHA-256 hash matches the fixed value,
                // so a changed file is never run.
                if (!File.Exists(updater) || PatchCore.HashFile(updater) !=
                    "89da12381536f6a26ec75d5ca99c9af82668b433e19dd9facb195ff6ffb877d0")
                    throw new IOException("Updater eksik veya doğrulanamadı. Geçiş ZIP'ini yeniden uygulayın.");
                // Passes the quoted client folder, the session and this process id to the updater.
                // exiting is set before Close so FormClosing does not cancel it.
                var psi = new ProcessStartInfo(updater, "--apply " + PatchCore.Quote(root) + " " + session
                    + " " + Process.GetCurrentProcess().Id);
                psi.WorkingDirectory = root; psi.UseShellExecute = true;
                Process.Start(psi);
                Log("UPDATER_STARTED " + session);
                exiting = true; Close(); return;
            }
            durum = 2;
            Log("PATCH_READY release=" + release);
        } catch (Exception ex) {
            durum = 0; hedefYuzde = 0; gosterilen = 0;
            Log(ex.ToString());
            busy = false;
            if (Compose(false)) Katman(false);
            Uyari("Güncelleme tamamlanamadı: " + ex.Message);
        } finally { busy = false; if (Compose(false)) Katman(false); }
    }

    /// <summary>
    /// Sets every IP0= line inside [Server] sections to Host. A [Server] section without IP0 gets
    /// one inserted just before the next header. With no [Server] section, "[Server]", "Count=1"
    /// and the IP0 line are appended. The result is written through PatchCore.AtomicText with CRLF
    /// endings.
    /// </summary>
    void ConfigureGame() {
        string p = Path.Combine(root, "Server.ini");
        PatchCore.CheckLinks(p);
        var lines = File.Exists(p) ? File.ReadAllLines(p).ToList() : new List<string>();
        bool inSrv = false, found = false, section = false;

        for (int i = 0; i < lines.Count; i++) {
            string t = lines[i].Trim();
            if (t.StartsWith("[")) {
                // For "[Server]", "Count=1", "[Option]", the IP0 line is inserted at index 2 and i
                // moves on to the shifted header. t still holds "[Option]", so inSrv turns false.
                if (inSrv && !found) { lines.Insert(i, "IP0=" + Host); found = true; i++; }
                inSrv = t.Equals("[Server]", StringComparison.OrdinalIgnoreCase);
                section |= inSrv;
            }
            if (inSrv && t.StartsWith("IP0=", StringComparison.OrdinalIgnoreCase)) {
                lines[i] = "IP0=" + Host;
                found = true;
            }
        }

        if (!found) {
            if (!section) lines.AddRange(new[] { "[Server]", "Count=1" });
            lines.Add("IP0=" + Host);
        }

        // A release that does not parse, or parses to zero or less, leaves the version keys
        // untouched.
        int build = 0;
        int.TryParse(release, out build);
        if (build > 0) {
            lines = ArenaSetIni(lines, "[Version]", "Files=", build.ToString());
            lines = ArenaSetIni(lines, "[IncludeExe]", "Last=", build.ToString());
        }

        PatchCore.AtomicText(p, string.Join("\r\n", lines) + "\r\n");
    }

    /// <summary>
    /// Finds the first matching header, case-insensitively, and replaces the first line in that
    /// section starting with key. Because key includes "=", "Last=" never matches "LastX=". A
    /// missing key is inserted right after the header, and a missing section is appended with the
    /// key. The list is changed in place and returned.
    /// </summary>
    static List<string> ArenaSetIni(List<string> lines, string section, string key, string val) {
        int s = -1;
        for (int i = 0; i < lines.Count; i++)
            if (lines[i].Trim().Equals(section, StringComparison.OrdinalIgnoreCase)) { s = i; break; }
        if (s < 0) { lines.Add(section); lines.Add(key + val); return lines; }
        for (int i = s + 1; i < lines.Count; i++) {
            string t = lines[i].Trim();
            if (t.StartsWith("[")) break;
            if (t.StartsWith(key, StringComparison.OrdinalIgnoreCase)) { lines[i] = key + val; return lines; }
        }
        lines.Insert(s + 1, key + val);
        return lines;
    }

    /// <summary>
    /// Probes the login port with a 5 s limit, and a timeout or exception counts as offline. busy
    /// is cleared before Launch because Launch checks and sets busy itself.
    /// </summary>
    async Task Baslat() {
        if (busy || oyunBekleniyor) return;
        busy = true; Cursor = Cursors.WaitCursor;
        bool online;
        try {
            online = await Task.Run(delegate() {
                using (var c = new TcpClient()) {
                    try {
                        return c.ConnectAsync(Host, 16100).Wait(5000) && c.Connected;
                    } catch { return false; }
                }
            });
        } finally { busy = false; Cursor = Cursors.Default; }
        if (!online) {
            Log("LOGIN_OFFLINE");
            Uyari("Giriş sunucusuna şu an ulaşılamıyor. Lütfen biraz sonra tekrar dene.");
            return;
        }
        await Launch();
    }

    /// <summary>
    /// Checks run in order: client limit, the stored manifest, any changed files, Server.ini, the
    /// step run only when no game is running, option defaults, then the executable. The launcher's
    /// process id is the game's only argument. After the start it polls, hides, and releases the
    /// instance mutex so another launcher can open in this folder.
    /// </summary>
    async Task Launch() {
        if (busy) return;
        busy = true; Cursor = Cursors.WaitCursor;
        try {
            if (PatchCore.GameCount(root) >= MaxClients) throw new IOException("Bu bilgisayarda aynı anda en fazla " + MaxClients + " oyun açılabilir.");
            var m = PatchCore.Verify(File.ReadAllText(Path.Combine(root, ".arena", "current.json")), true);
            if (await Task.Run(() => PatchCore.Changed(root, m).Count > 0))
                throw new IOException("Dosyalar değişti; launcher'ı kapatıp yeniden açın.");
            ConfigureGame();
            if (PatchCore.GameCount(root) == 0) {
                string gk = await Task.Run(() => SrcGomucu.Gom(root, Log));
                if (gk.Length > 0) Log("SRC_GOM " + gk);
            }
            AyarUygula();
            string exe = Path.Combine(root, "KnightOnLine.exe");
            if (!File.Exists(exe)) {
                Log("GAME_EXE_MISSING");
                if (!Visible) { Show(); Activate(); }
                AvYardim();
                return;
            }
            try {
                game = Process.Start(new ProcessStartInfo(exe, Process.GetCurrentProcess().Id.ToString()) { WorkingDirectory = root, UseShellExecute = true });
            } catch (System.ComponentModel.Win32Exception) {
                Log("GAME_EXE_BLOCKED");
                if (!Visible) { Show(); Activate(); }
                AvYardim();
                return;
            }
            started = DateTime.UtcNow;
            readySince = DateTime.MinValue;
            oyunBekleniyor = true;
            Log("GAME_STARTED " + game.Id);
            timer.Start();
            Hide();
            try { if (tekKopyaMutex != null) { tekKopyaMutex.ReleaseMutex(); tekKopyaMutex = null; } } catch { }
            Log("LAUNCHER_GIZLENDI");
        } catch (Exception ex) {
            Log(ex.ToString());
            busy = false; Cursor = Cursors.Default; Uyari(ex.Message);
        } finally { busy = false; Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Runs every 750 ms. An exit within 12 s of start shows the antivirus help, and a later exit
    /// shows a warning. The window must look ready for 4 s without interruption and at least 10 s
    /// after start. Ready first seen at 3 s therefore closes the launcher at 10 s, while any
    /// not-ready tick restarts the 4 s.
    /// </summary>
    void WatchGame() {
        try {
            game.Refresh();
            if (game.HasExited) {
                timer.Stop(); oyunBekleniyor = false;
                Log("GAME_EXITED_EARLY");
                if (!Visible) { Show(); Activate(); }
                if ((DateTime.UtcNow - started).TotalSeconds < 12) { Log("GAME_EXITED_FAST_3629"); AvYardim(); }
                else Uyari("Oyun kapandı. Başlangıç hatası varsa ObvoDex-startup.log dosyasını kontrol edin.");
                return;
            }
            string title = game.MainWindowTitle ?? "";
            bool ready = game.MainWindowHandle != IntPtr.Zero && game.Responding
                && title.IndexOf("ObvoDex", StringComparison.OrdinalIgnoreCase) >= 0
                && title.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) < 0
                && title.IndexOf("Error", StringComparison.OrdinalIgnoreCase) < 0;
            if (ready) { if (readySince == DateTime.MinValue) readySince = DateTime.UtcNow; }
            else readySince = DateTime.MinValue;
            if ((readySince != DateTime.MinValue && (DateTime.UtcNow - readySince).TotalSeconds >= 4)
                    && (DateTime.UtcNow - started).TotalSeconds >= 10) {
                timer.Stop(); Log("GAME_WINDOW_READY"); exiting = true; Close();
            } else if ((DateTime.UtcNow - started).TotalMinutes > 2) {
                timer.Stop(); Log("GAME_WINDOW_TIMEOUT"); exiting = true; Close();
            }
        } catch (Exception ex) { timer.Stop(); oyunBekleniyor = false; Log(ex.ToString()); if (!Visible) { Show(); Activate(); } Uyari(ex.Message); }
    }

    /// <summary>
    /// Usage is --render &lt;out.png&gt; [mode] [release] [percent]. "indir" draws download
    /// progress, 30 percent by default, parsed with the invariant culture. "tamam" and "tamam-sol"
    /// draw the completed state, right-aligned or at YaziX. Arguments "h:id" and "p:id" set hover
    /// or press, and start still highlights only when Active allows. The straight-alpha tam32 is
    /// saved as PNG without showing a window.
    /// </summary>
    static int Render(string[] a) {
        using (var f = new ArenaLauncher()) {
            f.preview = true;
            string mod = a.Length > 2 ? a[2] : "bos";
            if (mod == "indir") {
                f.durum = 1;
                f.release = a.Length > 3 ? a[3] : "2730";
                f.gosterilen = a.Length > 4 ? float.Parse(a[4], System.Globalization.CultureInfo.InvariantCulture) : 30f;
                f.hedefYuzde = (int)f.gosterilen;
            } else if (mod == "tamam" || mod == "tamam-sol") {
                f.durum = 2;
                f.gosterilen = 100;
                f.sagaYasli = mod == "tamam";
            }
            for (int i = 2; i < a.Length; i++) {
                if (a[i].StartsWith("h:")) f.hover = a[i].Substring(2);
                else if (a[i].StartsWith("p:")) { f.hover = a[i].Substring(2); f.pressed = f.hover; }
            }
            f.Compose(true);
            f.TamGuncelle(0, IH - 1);
            f.tam32.Save(a[1], ImageFormat.Png);
            return 0;
        }
    }
}
