/*
 * Test helpers that build client folders and signed patch releases, run outside programs and wait
 * on them. Manifest describes path=content pairs by UTF-8 size and SHA-256. Zarf signs that
 * manifest's JSON with the key found under the root that Kokbul locates. Sahne writes the signed
 * manifest and its content-named blobs into a stage folder. Every process starts through Baslat,
 * which passes the test output folder as ARENA_BIN. Kos runs a command to its end, while Sunucu
 * keeps the server running and gathers its output lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// Every test that uses port 18081, the display or the game stand-in runs alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Client folders, releases and the stand-ins for the tests.</summary>
static class Yardim {
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Kok = Kokbul();
    /// <summary>
    /// Climbs from the test output folder to the first ancestor holding stubs/run-client.sh; if
    /// none has it, Parent ends as null and the loop throws.
    /// </summary>
    static string Kokbul() { var d = new DirectoryInfo(Bin); while (!File.Exists(Path.Combine(d.FullName, "stubs", "run-client.sh"))) d = d.Parent; return d.FullName; }

    /// <summary>
    /// The trailing slash matters: callers such as Sunucu append relative paths straight onto this
    /// string.
    /// </summary>
    public static string Klasor() { string d = Path.Combine(Path.GetTempPath(), "arena-test-" + Guid.NewGuid().ToString("N").Substring(0, 10)); Directory.CreateDirectory(d); return d + "/"; }
    public static string Sha(byte[] b) { using (var h = SHA256.Create()) return PatchCore.Hex(h.ComputeHash(b)); }

    /// <summary>Writes path=content pairs under a folder.</summary>
    public static void Yaz(string kok, params string[] dosyalar) {
        // Splitting with a limit of 2 keeps later '=' signs in the content; an entry with no '='
        // throws on p[1].
        foreach (var d in dosyalar) { string[] p = d.Split(new[] { '=' }, 2); string f = Path.Combine(kok, p[0]); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, p[1]); }
    }

    public static PatchManifest Manifest(int release, params string[] dosyalar) {
        // Size counts UTF-8 bytes, not characters, so "a.txt=é" gets size 2.
        return new PatchManifest { app = "obvodex", protocol = 2369, release = release, notes = "", created = DateTime.UtcNow.ToString("o"), expires = DateTime.UtcNow.AddDays(90).ToString("o"),
            files = dosyalar.Select(d => d.Split(new[] { '=' }, 2)).Select(p => new PatchFile { path = p[0], size = Encoding.UTF8.GetByteCount(p[1]), sha256 = Sha(Encoding.UTF8.GetBytes(p[1])) }).ToList() };
    }

    /// <summary>The signed envelope of a manifest, as the patch server sends it (stubs/patch-key.xml).</summary>
    public static string Zarf(PatchManifest m) {
        byte[] payload = Encoding.UTF8.GetBytes(PatchCore.Json().Serialize(m));
        string key = File.ReadAllText(Path.Combine(Kok, "stubs", "patch-key.xml"));
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            // Substring skips any text before the key element, and PersistKeyInCsp=false keeps the
            // imported key out of the machine's key store.
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(key.Substring(key.IndexOf("<RSAKeyValue>")));
            // The signature covers the exact payload bytes, so a checker must verify the
            // base64-decoded payload rather than JSON it serializes again.
            return PatchCore.Json().Serialize(new PatchEnvelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
        }
    }

    /// <summary>A stage as the launcher leaves it: .arena/stage/ID with the manifest and the blobs.</summary>
    public static string Sahne(string root, PatchManifest m, params string[] dosyalar) {
        string id = Guid.NewGuid().ToString("N"), stage = Path.Combine(root, ".arena", "stage", id);
        Directory.CreateDirectory(stage); File.WriteAllText(Path.Combine(stage, "manifest.json"), Zarf(m));
        // Each blob is named by the SHA-256 hex of its content, so identical contents share one
        // file.
        foreach (var d in dosyalar) { string c = d.Split(new[] { '=' }, 2)[1]; File.WriteAllText(Path.Combine(stage, Sha(Encoding.UTF8.GetBytes(c))), c); }
        return id;
    }

    /// <summary>A client folder laid out by the README's start script, with this build's launcher.</summary>
    public static string Istemci() { string d = Klasor(); Kos("bash", Path.Combine(Kok, "stubs", "run-client.sh") + " --lay " + d, 120000); return d; }

    public static Process Baslat(string exe, string args, bool oku = false) {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = oku, RedirectStandardError = oku };
        psi.EnvironmentVariables["ARENA_BIN"] = Bin;
        return Process.Start(psi);
    }
    public static string Kos(string exe, string args, int ms = 60000) {
        using (var p = Baslat(exe, args, true)) {
            // Stderr drains asynchronously while stdout is read, so neither full pipe can stall
            // the child.
            var err = p.StandardError.ReadToEndAsync(); string o = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(ms), exe + " " + args);
            return o + err.Result + "\nexit=" + p.ExitCode;
        }
    }

    /// <summary>The patch-server stand-in on a release folder; its output lines are collected.</summary>
    public static Process Sunucu(string istemci, string yayin, int release, List<string> satirlar) {
        var p = Baslat("mono", istemci + ".standins/PatchServer.exe " + yayin + " " + release, true);
        p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (satirlar) satirlar.Add(e.Data); };
        p.BeginOutputReadLine();
        // The first output line is taken as the sign that the server is up.
        Assert.True(Bekle(() => { lock (satirlar) return satirlar.Count > 0; }, 20));
        return p;
    }

    /// <summary>The launcher's visible window, waited for up to sn seconds.</summary>
    public static string Pencere(int sn) {
        string w = null;
        // xdotool prints one window id per line; an empty first line means no matching window yet.
        Assert.True(Bekle(() => (w = Kos("xdotool", "search --onlyvisible --name ^ObvoDex$").Split('\n')[0]) != "", sn));
        return w;
    }
    /// <summary>
    /// Polls every 200 ms and tries once more after the deadline, so a condition that turns true
    /// during the last sleep still counts.
    /// </summary>
    public static bool Bekle(Func<bool> f, int sn) { var sw = Stopwatch.StartNew(); while (sw.Elapsed.TotalSeconds < sn) { if (f()) return true; Thread.Sleep(200); } return f(); }
    /// <summary>
    /// A missing log or folder reads as empty text.
    /// </summary>
    public static string Log(string root) { string p = Path.Combine(root, ".arena", "launcher.log"); try { return File.ReadAllText(p); } catch (IOException) { return ""; } }
    /// <summary>
    /// pkill -f matches full command lines, so every process whose arguments contain this folder's
    /// path is ended.
    /// </summary>
    public static void Bitir(string root) { Kos("pkill", "-f " + root); Thread.Sleep(300); }
}
