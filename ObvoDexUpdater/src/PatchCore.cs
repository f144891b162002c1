/*
 * Downloads a signed patch manifest, stages the changed game files beside the client and swaps
 * them in under a journal so an interrupted update can be undone. Data flows FetchManifest →
 * Verify → Stage, which downloads blobs into .arena\stage\<id> and saves the manifest there last,
 * then Apply. Apply first runs Recover, verifies the manifest again, backs up and replaces each
 * file, and finally commits current.json. All shared state lives on disk under root\.arena:
 * current.json, journal.json, stage and backups. Every manifest path goes through ValidateName,
 * SafeFile and CheckLinks before it is touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class PatchCore {
    /// <summary>
    /// Per-file size ceiling of 1 GiB (1,073,741,824 bytes), enforced in ValidateManifest.
    /// </summary>
    internal const long MaxFileSize = 1024L * 1024L * 1024L;
    /// <summary>
    /// Allow-list for single-segment manifest paths, compared case-insensitively in ValidateName.
    /// </summary>
    private static readonly string[] RootFiles = { "IronArenaLauncher.exe", "IronArenaLauncher.exe.config", "KnightOnLine.exe", "ObvoDex.dll", "D3DX9_43.dll", "Option.exe", "OpenAL32.dll", "wrap_oal.dll", "libvorbisfile.dll", "KOFPL.dll", "Apr_Show.dll", "dsetup.dll", "ONCE-OKU.txt" };
    /// <summary>
    /// Allowed first segment of multi-segment paths; combined with Extensions, "UI/main.uif" passes
    /// but "UI/run.exe" and "Bin/a.tbl" are rejected.
    /// </summary>
    private static readonly string[] Folders = { "Data", "UI", "UIs", "Item", "Chr", "Character", "Object", "Effect", "FX", "Zones", "Sound", "Misc", "ObvoDex", "Arena", "Font" };
    private static readonly string[] Extensions = { ".tbl", ".src", ".gev", ".gmd", ".tct", ".tlt", ".dxt", ".dds", ".png", ".jpg", ".jpeg", ".bmp", ".tga", ".uif", ".obvodex", ".hdr", ".gtt", ".opd", ".gtd", ".smd", ".n3chr", ".n3joint", ".n3anim", ".n3pmesh", ".n3cpart", ".n3cskin", ".n3cskins", ".n3cplug", ".n3fxplug", ".n3fxbundle", ".n3sky", ".n3camera", ".n3shape", ".n3vmesh", ".n3tex", ".wav", ".ogg", ".mp3", ".ttf", ".txt", ".flag" };

    /// <summary>
    /// A new serializer per call, capped at 16 MiB of JSON and 64 nesting levels.
    /// </summary>
    public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 }; }
    /// <summary>
    /// Produces lowercase hex, the same form the manifest's sha256 regex demands, so hashes compare
    /// with plain string equality.
    /// </summary>
    public static string HashFile(string file) { using (var sha = SHA256.Create()) using (var fs = File.OpenRead(file)) { return Hex(sha.ComputeHash(fs)); } }
    /// <summary>
    /// BitConverter yields "AB-CD"; dashes are stripped and the result lowercased to "abcd".
    /// </summary>
    public static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Trailing backslashes are trimmed because a backslash directly before the closing quote would
    /// escape it under standard Windows argument parsing.
    /// </summary>
    public static string Quote(string s) { if (s.Contains("\"")) { throw new ArgumentException("Invalid path"); } return "\"" + s.TrimEnd('\\') + "\""; }
    /// <summary>
    /// The full path is uppercased so different spellings of one folder map to one mutex; 24 hex
    /// chars keep 96 bits of the hash, in the per-session Local namespace.
    /// </summary>
    public static string MutexName(string root) {
        using (var sha = SHA256.Create()) {
            string canonical = Path.GetFullPath(root).ToUpperInvariant();
            return "Local\\ObvoDexPatch-" + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Substring(0, 24);
        }
    }

    /// <summary>
    /// Only forward slashes may separate segments; backslashes, a leading slash and colons (drive
    /// letters, stream names) are refused, as are names over 180 chars.
    /// </summary>
    public static void ValidateName(string name) {
        if (string.IsNullOrEmpty(name) || name.Length > 180 || name.Contains("\\") || name.StartsWith("/") || name.Contains(":")) { throw new InvalidDataException("Geçersiz patch yolu."); }
        string[] parts = name.Split('/');
        foreach (string part in parts) {
            // Rejects empty segments (from "a//b" or a trailing slash), dot segments, trailing
            // dots or spaces that Windows silently drops, control characters and wildcard or
            // redirection characters.
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.Any(c => c < 32) || part.IndexOfAny(new char[] { '<', '>', '"', '|', '?', '*' }) >= 0) { throw new InvalidDataException("Güvensiz patch yolu: " + name); }
            // Device names are checked on the text before the first dot, so "nul.txt" becomes
            // "NUL" and is refused; "COM1" and "LPT9" hit the regex.
            string upper = part.Split('.')[0].ToUpperInvariant();
            if (new[] { "CON", "PRN", "AUX", "NUL", "CLOCK$" }.Contains(upper) || Regex.IsMatch(upper, @"^(COM|LPT)[0-9]+$")) { throw new InvalidDataException("Ayrılmış dosya adı."); }
        }
        // A bare name must be in RootFiles; otherwise the first folder and the extension of the
        // whole path must both be allow-listed.
        bool allowed = parts.Length == 1 ? RootFiles.Contains(name, StringComparer.OrdinalIgnoreCase) : Folders.Contains(parts[0], StringComparer.OrdinalIgnoreCase) && Extensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);
        if (!allowed) { throw new InvalidDataException("Oyuncu patch'inde izin verilmeyen dosya: " + name); }
    }

    /// <summary>
    /// Walks from the path up to its drive root and refuses any existing component that is a
    /// reparse point. Components that do not exist yet are skipped, so it can run before
    /// directories are created.
    /// </summary>
    public static void CheckLinks(string full) {
        string current = Path.GetFullPath(full);
        while (!string.IsNullOrEmpty(current)) {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Junction/symlink içeren yol reddedildi: " + current); }
            if (Path.GetPathRoot(current) == current) { return; }
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// Root gets exactly one trailing separator so the prefix test cannot accept a sibling folder
    /// such as "Game2" under root "Game"; the resolved path is also capped at 240 chars.
    /// </summary>
    public static string SafeFile(string root, string relative) {
        ValidateName(relative);
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length > 240) { throw new IOException("Geçersiz veya çok uzun client yolu."); }
        CheckLinks(full);
        return full;
    }

    /// <summary>
    /// The payload is only parsed as a manifest after its bytes pass the RSA SHA-256 signature
    /// check against Trust.PublicKeyXml; fresh is passed through to the date checks.
    /// </summary>
    public static PatchManifest Verify(string raw, bool fresh) {
        if (raw == null || raw.Length > 8 * 1024 * 1024) { throw new InvalidDataException("Manifest boyutu aşıldı."); }
        var envelope = Json().Deserialize<PatchEnvelope>(raw);
        if (envelope == null || envelope.payload == null || envelope.signature == null) { throw new InvalidDataException("Eksik manifest."); }
        byte[] payload = Convert.FromBase64String(envelope.payload);
        byte[] signature = Convert.FromBase64String(envelope.signature);
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            // Keeps the imported public key from being stored in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(Trust.PublicKeyXml);
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) { throw new InvalidDataException("Güncelleme imzası geçersiz."); }
        }
        var manifest = Json().Deserialize<PatchManifest>(Encoding.UTF8.GetString(payload));
        ValidateManifest(manifest, fresh);
        return manifest;
    }

    public static void ValidateManifest(PatchManifest m, bool fresh) {
        // Besides app and protocol identity, the manifest must list between 1 and 20000 files.
        if (m == null || m.app != "obvodex" || m.protocol != 2369 || m.release < 1 || m.files == null || m.files.Count < 1 || m.files.Count > 20000) { throw new InvalidDataException("Uyumsuz manifest."); }
        DateTime created, expires;
        // RoundtripKind keeps a "Z" or offset, and both dates are then normalized to UTC before
        // comparison.
        if (!DateTime.TryParse(m.created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created) || !DateTime.TryParse(m.expires, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires)) { throw new InvalidDataException("Geçersiz sürüm tarihi."); }
        created = created.ToUniversalTime(); expires = expires.ToUniversalTime();
        // The validity window must be positive and at most 91 days. With fresh, creation may be at
        // most 15 minutes ahead of the local clock and expiry not yet passed; stored manifests are
        // checked with fresh=false so they stay readable after expiry.
        if (expires <= created || (expires - created).TotalDays > 91 || (fresh && (created > DateTime.UtcNow.AddMinutes(15) || expires < DateTime.UtcNow))) { throw new InvalidDataException("Manifest süresi doldu veya bilgisayar saati yanlış."); }
        long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.files) {
            if (f == null) { throw new InvalidDataException("Eksik dosya."); }
            ValidateName(f.path);
            // Duplicates are detected case-insensitively, since "UI/a.uif" and "ui/A.uif" are one
            // file on Windows.
            if (!names.Add(f.path) || f.size < 0 || f.size > MaxFileSize || f.sha256 == null || !Regex.IsMatch(f.sha256, "^[a-f0-9]{64}$")) { throw new InvalidDataException("Geçersiz/tekrarlı dosya kaydı."); }
            total += f.size;
        }
        // Total download is capped at 8 GiB, and notes must be present and at most 5000 chars.
        if (total > 8L * 1024 * 1024 * 1024 || m.notes == null || m.notes.Length > 5000) { throw new InvalidDataException("Manifest sınırı aşıldı."); }
    }

    /// <summary>
    /// Writes to a unique sibling temp file, flushes it to disk, then replaces or moves it into
    /// place, so readers see either the old or the complete new text; UTF-8 without BOM.
    /// </summary>
    public static void AtomicText(string file, string text) {
        CheckLinks(file); Directory.CreateDirectory(Path.GetDirectoryName(file));
        string tmp = file + ".tmp-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] b = new UTF8Encoding(false).GetBytes(text); stream.Write(b, 0, b.Length); stream.Flush(true); }
        if (File.Exists(file)) { File.Replace(tmp, file, null); } else { File.Move(tmp, file); }
    }

    private static HttpWebResponse Request(string url) {
        var req = (HttpWebRequest)WebRequest.Create(url);
        // Redirects are not followed, so any 3xx reply fails the OK check below.
        req.Timeout = 15000; req.ReadWriteTimeout = 20000; req.AllowAutoRedirect = false; req.UserAgent = "ObvoDex/0.4";
        var response = (HttpWebResponse)req.GetResponse();
        if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("Güncelleme HTTP yanıtı geçersiz."); }
        return response;
    }

    public static string FetchManifest() {
        using (var response = Request(Trust.BaseUrl + "manifest.json"))
        using (var input = response.GetResponseStream())
        using (var memory = new MemoryStream()) {
            byte[] b = new byte[32768]; int n;
            // Reads in 32 KiB chunks and aborts as soon as the total would pass 8 MiB instead of
            // buffering an unbounded body.
            while ((n = input.Read(b, 0, b.Length)) > 0) { if (memory.Length + n > 8 * 1024 * 1024) { throw new IOException("Manifest sınırı aşıldı."); } memory.Write(b, 0, n); }
            return Encoding.UTF8.GetString(memory.ToArray());
        }
    }

    /// <summary>
    /// The installed current.json is re-verified with fresh=false; a higher installed release
    /// blocks the new one, while an equal release is allowed.
    /// </summary>
    public static void CheckRollback(string root, PatchManifest m) {
        string current = Path.Combine(root, ".arena", "current.json");
        CheckLinks(current);
        if (File.Exists(current) && Verify(File.ReadAllText(current), false).release > m.release) { throw new InvalidDataException("Eski güncelleme reddedildi."); }
    }

    public static List<PatchFile> Changed(string root, PatchManifest m) {
        var changed = new List<PatchFile>();
        // A file counts as changed if it is missing or its size or hash differs; the cheap size
        // test runs before hashing.
        foreach (var f in m.files) { string p = SafeFile(root, f.path); if (!File.Exists(p) || new FileInfo(p).Length != f.size || HashFile(p) != f.sha256) { changed.Add(f); } }
        return changed;
    }

    /// <summary>
    /// Counts KnightOnLine processes whose executable is this root's. Access-denied processes are
    /// counted as matches, and processes that exited meanwhile are ignored.
    /// </summary>
    public static int GameCount(string root) {
        string expected = Path.GetFullPath(Path.Combine(root, "KnightOnLine.exe")); int count = 0;
        foreach (var process in Process.GetProcessesByName("KnightOnLine")) using (process) {
            try { if (!process.HasExited && string.Equals(Path.GetFullPath(process.MainModule.FileName), expected, StringComparison.OrdinalIgnoreCase)) count++; }
            catch (System.ComponentModel.Win32Exception) { count++; } catch (InvalidOperationException) { }
        }
        return count;
    }

    /// <summary>
    /// Same match as GameCount, but a process whose path cannot be read aborts with an error
    /// instead of being guessed.
    /// </summary>
    public static bool GameRunning(string root) {
        string expected = Path.GetFullPath(Path.Combine(root, "KnightOnLine.exe"));
        foreach (var process in Process.GetProcessesByName("KnightOnLine")) using (process) {
            try { if (!process.HasExited && string.Equals(Path.GetFullPath(process.MainModule.FileName), expected, StringComparison.OrdinalIgnoreCase)) { return true; } }
            catch (System.ComponentModel.Win32Exception) { throw new IOException("Oyun durumu okunamadı; güncelleme durduruldu."); }
            catch (InvalidOperationException) { }
        }
        return false;
    }

    public static string Stage(string root, PatchManifest m, string raw, Action<string, int> report) {
        var changed = Changed(root, m);
        if (changed.Count > 0 && GameRunning(root)) { throw new IOException("Yeni güncelleme var. Güncellemek için bu klasörden açık tüm oyunları kapatın."); }
        // When nothing differs, the manifest is recorded as current and null tells the caller
        // there is nothing to apply.
        if (changed.Count == 0) { AtomicText(Path.Combine(root, ".arena", "current.json"), raw); return null; }
        string id = Guid.NewGuid().ToString("N"), stage = Path.Combine(root, ".arena", "stage", id);
        CheckLinks(stage); Directory.CreateDirectory(stage);
        // need is the bytes to download, and oldBytes the size of the files they will replace.
        long need = changed.Sum(f => f.size), done = 0, oldBytes = 0;
        foreach (var f in changed) { string existing = SafeFile(root, f.path); if (File.Exists(existing)) { oldBytes += new FileInfo(existing).Length; } }
        // Room for the staged copy, ReplaceFrom's temp copy, backups of old files and 64 MiB
        // spare; for example 100 MB replacing 80 MB needs 100*2+80+64 = 344 MB.
        if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < need * 2 + oldBytes + 64L*1024*1024) { throw new IOException("İndirme ve yedek için disk alanı yetersiz."); }
        foreach (var f in changed) {
            // Blobs are named by hash inside this stage folder, so entries with identical content
            // are downloaded once and reused through the check below.
            string tmp = Path.Combine(stage, f.sha256);
            if (File.Exists(tmp) && new FileInfo(tmp).Length == f.size && HashFile(tmp) == f.sha256) { done += f.size; continue; }
            using (var response = Request(Trust.BaseUrl + "blobs/" + f.sha256))
            using (var input = response.GetResponseStream())
            using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var started = Stopwatch.StartNew(); byte[] buffer = new byte[65536]; int n; long local = 0;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                    // Aborts if the server sends more than the declared size or one file takes
                    // over 15 minutes.
                    local += n; if (local > f.size || started.Elapsed.TotalMinutes > 15) { throw new IOException("İndirme boyutu/süresi sınırı aşıldı."); }
                    // Overall percentage; with done=50, local=25, need=100 it reports 75, and
                    // Math.Max avoids division by zero when every size is 0.
                    output.Write(buffer, 0, n); report("İndiriliyor: " + f.path, (int)(100 * (done + local) / Math.Max(1, need)));
                }
                // A short body is caught here before hashing.
                output.Flush(true); if (local != f.size) { throw new IOException("İndirme yarım kaldı; oyun dosyaları değiştirilmedi."); }
            }
            if (HashFile(tmp) != f.sha256) { throw new IOException("Dosya bütünlüğü doğrulanamadı: " + f.path); }
            done += f.size;
        }
        // Written last, so a stage folder with manifest.json holds a complete, verified download.
        AtomicText(Path.Combine(stage, "manifest.json"), raw);
        return id;
    }

    private static string JournalPath(string root) { return Path.Combine(root, ".arena", "journal.json"); }
    /// <summary>
    /// Only a 32-hex-digit id is accepted, so the id cannot steer the path; the index is the
    /// entry's position in the journal.
    /// </summary>
    private static string BackupPath(string root, string id, int i) { Guid parsed; if (!Guid.TryParseExact(id, "N", out parsed)) { throw new IOException("Geçersiz işlem kimliği."); } string p = Path.Combine(root, ".arena", "backups", id, i + ".bin"); CheckLinks(p); return p; }
    /// <summary>
    /// Copies to a temp file beside the target so the final swap stays on one volume, and flushes
    /// before replacing; the source is left intact for later retries.
    /// </summary>
    private static void ReplaceFrom(string source, string target) { CheckLinks(source); CheckLinks(target); Directory.CreateDirectory(Path.GetDirectoryName(target)); string tmp = target + ".arena-" + Guid.NewGuid().ToString("N"); File.Copy(source, tmp, false); using (var f = new FileStream(tmp, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { f.Flush(true); } if (File.Exists(target)) { File.Replace(tmp, target, null); } else { File.Move(tmp, target); } }

    /// <summary>
    /// Does nothing without an unfinished journal; otherwise undoes prepared entries in reverse
    /// order and restores the previous current.json.
    /// </summary>
    public static void Recover(string root) {
        string path = JournalPath(root); CheckLinks(path); if (!File.Exists(path)) { return; }
        var journal = Json().Deserialize<PatchJournal>(File.ReadAllText(path));
        if (journal == null || journal.completed) { return; }
        if (journal.entries == null || journal.entries.Count > 20000) { throw new IOException("Geçersiz işlem günlüğü."); }
        if (GameRunning(root)) { throw new IOException("Geri alma için önce oyunu kapatın."); }
        // The saved old manifest must still carry a valid signature before it is written back.
        if (journal.oldManifest != null) { Verify(journal.oldManifest, false); }
        for (int i = journal.entries.Count - 1; i >= 0; i--) {
            var e = journal.entries[i]; if (!e.prepared) { continue; }
            string target = SafeFile(root, e.path), backup = BackupPath(root, journal.id, i);
            // A target matching neither the old nor the new hash was changed by something else, so
            // recovery stops rather than overwrite it.
            if (File.Exists(target)) { string now = HashFile(target); if (now != e.oldHash && now != e.newHash) { throw new IOException("Geri alma: dışarıdan değişen dosya: " + e.path); } }
            // Files that existed are restored from their hash-checked backup; files the update
            // created are deleted.
            if (e.existed) { if (!File.Exists(backup) || HashFile(backup) != e.oldHash) { throw new IOException("Yedek doğrulanamadı: " + e.path); } ReplaceFrom(backup, target); }
            else if (File.Exists(target)) { File.Delete(target); }
        }
        string current = Path.Combine(root, ".arena", "current.json"); CheckLinks(current);
        if (journal.oldManifest != null) { AtomicText(current, journal.oldManifest); } else if (File.Exists(current)) { File.Delete(current); }
        // Marking the journal completed makes later Recover calls return at once.
        journal.completed = true; AtomicText(path, Json().Serialize(journal));
    }

    public static void Apply(string root, string id, Action<string, int> report, int failAfterForTests = -1) {
        Guid parsed; if (!Guid.TryParseExact(id, "N", out parsed)) { throw new ArgumentException("Geçersiz güncelleme oturumu."); }
        if (GameRunning(root)) { throw new IOException("Oyun açık; güncelleme uygulanmadı."); }
        // Finishes undoing any interrupted earlier apply before a new journal overwrites the old
        // one.
        Recover(root);
        string stage = Path.Combine(root, ".arena", "stage", id); CheckLinks(stage);
        string raw = File.ReadAllText(Path.Combine(stage, "manifest.json"));
        // Verified with fresh=true, so an expired staged manifest cannot be applied.
        var manifest = Verify(raw, true);
        CheckRollback(root, manifest);
        // Recomputed from the disk as it is now, not taken from Stage.
        var changed = Changed(root, manifest);
        string currentPath = Path.Combine(root, ".arena", "current.json");
        CheckLinks(currentPath);
        // oldManifest keeps the current.json text so Recover can put it back.
        var journal = new PatchJournal { id = Guid.NewGuid().ToString("N"), oldManifest = File.Exists(currentPath) ? File.ReadAllText(currentPath) : null };
        int count = 0;
        // Every staged blob is checked before any game file is touched.
        foreach (var f in changed) {
            string src = Path.Combine(stage, f.sha256); CheckLinks(src);
            if (!File.Exists(src) || new FileInfo(src).Length != f.size || HashFile(src) != f.sha256) { throw new IOException("Hazırlanan dosya geçersiz: " + f.path); }
        }
        // The journal exists before the first change, so a crash at any later point is
        // recoverable.
        AtomicText(JournalPath(root), Json().Serialize(journal));
        // Any failure in the loop or the commit triggers Recover and is then rethrown.
        try {
            foreach (var f in changed) {
                if (GameRunning(root)) { throw new IOException("Oyun açıldı; güncelleme geri alınıyor."); }
                string target = SafeFile(root, f.path);
                var e = new JournalEntry { path = f.path, newHash = f.sha256, existed = File.Exists(target) };
                // The backup is hash-checked before the entry is journaled, so Recover never
                // restores an unverified copy.
                if (e.existed) { e.oldHash = HashFile(target); string backup = BackupPath(root, journal.id, journal.entries.Count); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(target, backup, false); if (HashFile(backup) != e.oldHash) { throw new IOException("Yedek doğrulanamadı."); } }
                // The entry is saved before the replace; if the process dies in between, Recover
                // finds the old hash on the target and restoring it is harmless.
                e.prepared = true; journal.entries.Add(e); AtomicText(JournalPath(root), Json().Serialize(journal));
                ReplaceFrom(Path.Combine(stage, f.sha256), target);
                count++; report("Uygulanıyor: " + f.path, 100 * count / Math.Max(1, changed.Count));
                // When set, it throws after that many files to exercise the rollback path.
                if (failAfterForTests == count) { throw new IOException("TEST: geri alma hatası"); }
            }
            // current.json is written before the journal is marked completed; a crash in between
            // rolls the files back and restores the old current.json.
            AtomicText(currentPath, raw); journal.completed = true; AtomicText(JournalPath(root), Json().Serialize(journal));
            // Removing the stage is best effort; a leftover folder does not undo the applied
            // update.
            try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        } catch { Recover(root); throw; }
    }
}
