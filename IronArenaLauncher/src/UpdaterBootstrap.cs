using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Installs the updater that the launcher carries (embedded as ObvoDexUpdater.exe) into the client
/// folder when it is missing or holds other bytes. The new file is written beside the target and
/// swapped in, so a half-written exe is never left under the real name.
/// </summary>
static class UpdaterBootstrap {
    public static void Ensure(string root) {
        string hedef = Path.Combine(root, "ObvoDexUpdater.exe");
        PatchCore.CheckLinks(hedef);
        byte[] tasinan;
        using (Stream s = typeof(UpdaterBootstrap).Assembly.GetManifestResourceStream("ObvoDexUpdater.exe")) {
            if (s == null) throw new IOException("Gömülü updater yok.");
            using (var m = new MemoryStream()) { s.CopyTo(m); tasinan = m.ToArray(); }
        }
        using (var sha = SHA256.Create())
            if (File.Exists(hedef) && PatchCore.HashFile(hedef) == PatchCore.Hex(sha.ComputeHash(tasinan))) return;
        string tmp = hedef + ".tmp-" + Guid.NewGuid().ToString("N");
        try {
            using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(tasinan, 0, tasinan.Length); f.Flush(true); }
            if (File.Exists(hedef)) File.Replace(tmp, hedef, null); else File.Move(tmp, hedef);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
