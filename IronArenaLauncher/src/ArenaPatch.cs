using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

/// <summary>
/// Static helper that appends loose files found under each pack folder to that pack's .src data
/// file and rewrites the matching .hdr index so entries point at the new bytes.
/// </summary>
internal static class SrcGomucu {
  /// <summary>
  /// Per-file size cap of 256 MiB; files that are empty or larger than this are counted as skipped.
  /// </summary>
  const long AzamiDosya = 256L * 1024 * 1024;
  static readonly string[][] Paketler = new string[][] {
    new string[] {"UI",     "ui"},
    new string[] {"FX",     "fx"},
    new string[] {"Item",   "item"},
    new string[] {"Object", "object"}
  };
  /// <summary>
  /// Extensions excluded from embedding, compared lower-cased, so the pack files and their backups
  /// or temp files are never packed into themselves.
  /// </summary>
  static readonly string[] Atla = new string[] {
    ".hdr", ".src", ".orj", ".orjboy", ".tmp", // yonetilen baska paketler
    ".ini", ".db", ".log", ".txt", ".bak"
  };

  /// <summary>
  /// One index record: the lower-case relative name plus a 32-bit offset and byte count inside the
  /// .src file.
  /// </summary>
  sealed class Girdi { public string Ad; public uint Ofset; public uint Boyut; }

  // Her paket kendi basina islenir; birinin hatasi digerlerini durdurmaz.
  public static string Gom(string root, Action<string> log) {
    StringBuilder rapor = new StringBuilder();
    foreach (string[] paket in Paketler) {
      try {
        string s = GomPaket(root, paket[0], paket[1], log);
        if (!string.IsNullOrEmpty(s)) {
          if (rapor.Length > 0) rapor.Append(" | ");
          rapor.Append(s);
        }
      } catch (Exception ex) {
        if (log != null) log("SRC_GOM_HATA " + paket[0] + " " + ex.Message);
      }
    }
    return rapor.ToString();
  }

  /// <summary>
  /// Returns false on any character outside printable ASCII, because names are written back with
  /// Encoding.ASCII and other characters would not survive the round trip.
  /// </summary>
  static bool AsciiMi(string s) {
    foreach (char c in s) if (c < 32 || c > 126) return false;
    return true;
  }

  static string GomPaket(string root, string klasorAd, string taban, Action<string> log) {
    string kok = Path.GetFullPath(Path.Combine(root, klasorAd));
    string hdrPath = Path.Combine(kok, taban + ".hdr");
    string srcPath = Path.Combine(kok, taban + ".src");
    if (!File.Exists(hdrPath) || !File.Exists(srcPath)) return null;

    List<string> dosyalar = new List<string>();
    // Recurses into all subfolders, so nested files get relative names such as "img\a.png".
    foreach (string yol in Directory.GetFiles(kok, "*", SearchOption.AllDirectories)) {
      string ad = Path.GetFileName(yol);
      if (ad.StartsWith(".")) continue;
      string uz = Path.GetExtension(yol).ToLowerInvariant();
      if (Array.IndexOf(Atla, uz) >= 0) continue;
      FileAttributes attr = File.GetAttributes(yol);
      if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
      dosyalar.Add(yol);
    }
    if (dosyalar.Count == 0) return null;

    // Indeks: [sayı][ad uzunluğu][ad][ofset][boyut]
    byte[] hdr = File.ReadAllBytes(hdrPath);
    if (hdr.Length < 4) throw new InvalidDataException("hdr kisa");
    uint sayi = BitConverter.ToUInt32(hdr, 0);
    List<Girdi> indeks = new List<Girdi>();
    Dictionary<string, Girdi> sozluk = new Dictionary<string, Girdi>(StringComparer.OrdinalIgnoreCase);
    int p = 4;
    for (uint i = 0; i < sayi; i++) {
      if (p + 4 > hdr.Length) throw new InvalidDataException("hdr bozuk");
      int adUzunluk = (int)BitConverter.ToUInt32(hdr, p); p += 4;
      // Bounds the name to 1..1024 bytes and requires the name plus its 8 bytes of offset and size
      // to fit; for an 8-character name the entry takes 4+8+8 = 20 bytes.
      if (adUzunluk <= 0 || adUzunluk > 1024 || p + adUzunluk + 8 > hdr.Length) throw new InvalidDataException("hdr bozuk");
      Girdi g = new Girdi();
      g.Ad = Encoding.ASCII.GetString(hdr, p, adUzunluk); p += adUzunluk;
      g.Ofset = BitConverter.ToUInt32(hdr, p);
      g.Boyut = BitConverter.ToUInt32(hdr, p + 4);
      p += 8;
      indeks.Add(g);
      // With duplicate names the first entry wins the lookup; later duplicates stay in the list
      // and are written back unchanged.
      if (!sozluk.ContainsKey(g.Ad)) sozluk[g.Ad] = g;
    }
    // Trailing bytes after the last entry make the whole header invalid rather than being ignored.
    if (p != hdr.Length) throw new InvalidDataException("hdr sonu uyusmuyor");

    int yeni = 0, guncel = 0, ayni = 0, atlanan = 0;
    bool degisti = false;
    long srcBoyut0;
    using (FileStream src = new FileStream(srcPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
      srcBoyut0 = src.Length;
      foreach (string yol in dosyalar) {
        // For root\UI\img\A.png this yields "img\A.png", then "img\a.png" after lower-casing,
        // which matches the index keys case-insensitively.
        string goreli = yol.Substring(kok.Length).TrimStart('\\', '/').Replace('/', '\\');
        string ad = goreli.ToLowerInvariant();
        if (!AsciiMi(ad) || ad.Length > 1024) { atlanan++; continue; }
        FileInfo fi = new FileInfo(yol);
        if (fi.Length <= 0 || fi.Length > AzamiDosya) { atlanan++; continue; }
        byte[] veri = File.ReadAllBytes(yol);
        Girdi g;
        sozluk.TryGetValue(ad, out g);

        // Identical content at the recorded offset is left alone, so rerunning on unchanged files
        // writes nothing.
        if (g != null && g.Boyut == (uint)veri.Length && AyniMi(src, g.Ofset, veri)) { ayni++; continue; }

        // Her zaman dosyanın SONUNA yazılır
        long ofset = src.Length;
        // Offsets are stored as 32 bits, so once the appended end would pass uint.MaxValue every
        // further changed file is skipped and logged.
        if (ofset + veri.LongLength > uint.MaxValue) {
          atlanan++;
          if (log != null) log("SRC_GOM_DOLU " + taban + ".src");
          continue;
        }
        src.Seek(ofset, SeekOrigin.Begin);
        src.Write(veri, 0, veri.Length);

        // An existing entry is repointed to the appended copy, while a new name is added at the
        // end of the index.
        if (g != null) { g.Ofset = (uint)ofset; g.Boyut = (uint)veri.Length; guncel++; }
        else {
          g = new Girdi();
          g.Ad = ad; g.Ofset = (uint)ofset; g.Boyut = (uint)veri.Length;
          indeks.Add(g); sozluk[ad] = g;
          yeni++;
        }
        degisti = true;
      }
      // Forces the appended data to disk before the header that references it is rewritten.
      if (degisti) src.Flush(true);
    }

    if (degisti) {
      string orj = hdrPath + ".orj";
      // Backups are made only on the first change, so the .orj header and the .orjboy length
      // always describe the state before any embedding.
      if (!File.Exists(orj)) {
        File.Copy(hdrPath, orj);
        File.WriteAllText(srcPath + ".orjboy", srcBoyut0.ToString());
      }
      // Ata: [sayı][ad uzunluğu][ad][ofset][boyut]
      byte[] yeniHdr;
      using (MemoryStream ms = new MemoryStream())
      using (BinaryWriter bw = new BinaryWriter(ms)) {
        bw.Write((uint)indeks.Count);
        foreach (Girdi g in indeks) {
          byte[] ad = Encoding.ASCII.GetBytes(g.Ad);
          bw.Write((uint)ad.Length);
          bw.Write(ad);
          bw.Write(g.Ofset);
          bw.Write(g.Boyut);
        }
        bw.Flush();
        yeniHdr = ms.ToArray();
      }
      string tmp = hdrPath + ".tmp";
      File.WriteAllBytes(tmp, yeniHdr);
      // If File.Replace throws, the temp file is copied over the header and then deleted.
      try { File.Replace(tmp, hdrPath, null); } catch (Exception) { File.Copy(tmp, hdrPath, true); File.Delete(tmp); }
    }

    string ozet = taban + ": " + yeni + " yeni, " + guncel + " guncel, " + ayni + " ayni";
    if (atlanan > 0) ozet += ", " + atlanan + " atlandi";
    // Runs that found only identical files return null, so Gom leaves them out of its report.
    return yeni + guncel + atlanan > 0 ? ozet : null;
  }

  static bool AyniMi(FileStream src, uint ofset, byte[] veri) {
    // The sum is computed as long, so a large offset cannot wrap; a record reaching past the end
    // counts as different.
    if (ofset + veri.LongLength > src.Length) return false;
    byte[] mevcut = new byte[veri.Length];
    src.Seek(ofset, SeekOrigin.Begin);
    int okundu = 0;
    while (okundu < mevcut.Length) {
      int n = src.Read(mevcut, okundu, mevcut.Length - okundu);
      // A short read means the stored range is incomplete, which is treated as a mismatch and
      // makes the caller append a fresh copy.
      if (n <= 0) return false;
      okundu += n;
    }
    for (int i = 0; i < mevcut.Length; i++) if (mevcut[i] != veri[i]) return false;
    return true;
  }
}
internal sealed class PatchFile {
  public string path;
  public string sha256;
  public long size;
}

internal sealed class PatchManifest {
  public string app;
  public int release;
  public int protocol;
  public string created;
  public string expires;
  public string notes;
  public List<PatchFile> files;
}

internal sealed class PatchEnvelope {
  public string payload;
  public string signature;
}

internal sealed class JournalEntry {
  public string path;
  public string oldHash;
  public string newHash;
  public bool existed;
  public bool prepared;
}

internal sealed class PatchJournal {
  public string id;
  public string oldManifest;
  public List<JournalEntry> entries = new List<JournalEntry>();
  public bool completed;
}
