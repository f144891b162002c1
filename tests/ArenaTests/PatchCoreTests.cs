/*
 * Tests for PatchCore's update pipeline, roughly in the order an update takes. They cover path
 * rules, envelope and manifest checks, rollback refusal, the changed-file diff, staging from a
 * running patch server, applying with backups and a journal, and recovery from a journal left
 * mid-apply. Files are given as "path=content" strings, which Yardim turns into files, manifests
 * and signed envelopes. Eski sets up an installed release 1, Kesik adds a half-done journal on
 * top, and Yeni is the release 2 file list the apply tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class PatchCoreTests {
    /// <summary>
    /// Accepted names are the listed root files and files under Data and ui, with folder case
    /// ignored. The rejected set covers other root files, an exe under Data, unknown folders, dot
    /// and empty segments, a trailing dot or space, device names, absolute and drive paths,
    /// backslashes, wildcards and control characters. SafeFile joins the name to root and throws
    /// InvalidDataException when the name climbs out of root.
    /// </summary>
    [Fact]
    public void ValidateName_KokDosyalariKlasorlerUzantilarVeTehlikeliAdlar() {
        foreach (var ok in new[] { "ONCE-OKU.txt", "knightonline.exe", "IronArenaLauncher.exe", "Data/item.tbl", "ui/sub/logo.DDS" }) PatchCore.ValidateName(ok);
        foreach (var kotu in new[] { "", "Readme.txt", "Data/x.exe", "Other/x.tbl", "Data/../x.tbl", "Data/./x.tbl", "Data//x.tbl", "Data/x.tbl.", "Data/x.tbl ",
                                     "Data/nul.txt", "Data/COM1.tbl", "Data/CLOCK$.tbl", "/Data/x.tbl", "Data\\x.tbl", "C:/Data/x.tbl", "Data/x?.tbl", "Data/a\u0001.tbl" })
            Assert.ThrowsAny<Exception>(() => PatchCore.ValidateName(kotu));
        string root = Yardim.Klasor();
        Assert.Equal(Path.Combine(root, "Data", "item.tbl"), PatchCore.SafeFile(root, "Data/item.tbl"));
        Assert.Throws<InvalidDataException>(() => PatchCore.SafeFile(root, "Data/../../x.tbl"));
    }

    /// <summary>
    /// A good envelope yields its manifest. A signature that is valid for another payload is
    /// refused, and so is protocol 2368 where 2369 is expected. An expiry 92 days ahead is refused
    /// even with the second argument false. Paths that differ only in case count as repeated.
    /// </summary>
    [Fact]
    public void Verify_ImzaProtokolSureVeTekrar() {
        var m = Yardim.Manifest(3, "Data/a.tbl=a");
        Assert.Equal(3, PatchCore.Verify(Yardim.Zarf(m), true).release);
        // A valid signature over another payload.
        var baska = PatchCore.Json().Deserialize<PatchEnvelope>(Yardim.Zarf(Yardim.Manifest(4, "Data/a.tbl=a")));
        var zarf = PatchCore.Json().Deserialize<PatchEnvelope>(Yardim.Zarf(m)); zarf.signature = baska.signature;
        Assert.Contains("imzası", Assert.Throws<InvalidDataException>(() => PatchCore.Verify(PatchCore.Json().Serialize(zarf), true)).Message);
        m.protocol = 2368; Assert.Contains("Uyumsuz", Assert.Throws<InvalidDataException>(() => PatchCore.Verify(Yardim.Zarf(m), true)).Message);
        m.protocol = 2369; m.expires = DateTime.UtcNow.AddDays(92).ToString("o");
        Assert.Throws<InvalidDataException>(() => PatchCore.ValidateManifest(m, false));
        // An expired manifest passes only when it is re-read, without the clock checks.
        m.created = DateTime.UtcNow.AddDays(-30).ToString("o"); m.expires = DateTime.UtcNow.AddDays(-1).ToString("o");
        PatchCore.ValidateManifest(m, false);
        Assert.Contains("süresi", Assert.Throws<InvalidDataException>(() => PatchCore.ValidateManifest(m, true)).Message);
        var tekrar = Yardim.Manifest(3, "Data/a.tbl=a", "data/A.tbl=b");
        Assert.Contains("tekrarlı", Assert.Throws<InvalidDataException>(() => PatchCore.ValidateManifest(tekrar, true)).Message);
    }

    /// <summary>
    /// Passes when no current.json exists and when the new release equals the installed one (5
    /// after 5). It refuses a lower release (4 after 5) with that exact message.
    /// </summary>
    [Fact]
    public void CheckRollback_DahaEskiSurumuReddeder() {
        string root = Yardim.Klasor();
        PatchCore.CheckRollback(root, Yardim.Manifest(1, "Data/a.tbl=a"));
        Yardim.Yaz(root, ".arena/current.json=" + Yardim.Zarf(Yardim.Manifest(5, "Data/a.tbl=a")));
        PatchCore.CheckRollback(root, Yardim.Manifest(5, "Data/a.tbl=a"));
        Assert.Equal("Eski güncelleme reddedildi.", Assert.Throws<InvalidDataException>(() => PatchCore.CheckRollback(root, Yardim.Manifest(4, "Data/a.tbl=a"))).Message);
    }

    /// <summary>
    /// Only a file with the same size and content counts as unchanged. boy.tbl differs in size,
    /// icerik.tbl has the same size but other bytes, and eksik.tbl is absent; the result keeps the
    /// manifest's order.
    /// </summary>
    [Fact]
    public void Changed_EksikBoyuVeIcerigiFarkliDosyalar() {
        string root = Yardim.Klasor();
        Yardim.Yaz(root, "Data/ayni.tbl=x", "Data/boy.tbl=xx", "Data/icerik.tbl=y");
        var m = Yardim.Manifest(1, "Data/ayni.tbl=x", "Data/boy.tbl=x", "Data/icerik.tbl=z", "Data/eksik.tbl=x");
        Assert.Equal(new[] { "Data/boy.tbl", "Data/icerik.tbl", "Data/eksik.tbl" }, PatchCore.Changed(root, m).Select(f => f.path));
    }

    /// <summary>
    /// Installs release 1 with two files and its envelope as .arena/current.json, and returns that
    /// envelope so tests can check it is restored text for text.
    /// </summary>
    static string Eski(string root) {
        Yardim.Yaz(root, "Data/a.tbl=eski a", "UI/b.dds=b");
        string raw = Yardim.Zarf(Yardim.Manifest(1, "Data/a.tbl=eski a", "UI/b.dds=b"));
        Yardim.Yaz(root, ".arena/current.json=" + raw);
        return raw;
    }
    /// <summary>
    /// Against Eski, a.tbl changes, b.dds stays the same and two files are new, so three files
    /// differ.
    /// </summary>
    static readonly string[] Yeni = { "Data/a.tbl=yeni a", "UI/b.dds=b", "ONCE-OKU.txt=oku", "UI/c.dds=c" };

    /// <summary>
    /// Three changed files give progress 33, 66 and 100, which fits 100 × k / 3 with the fraction
    /// dropped. Afterwards current.json holds release 2 and the journal is completed. The stage
    /// folder is gone, and the single backup named 0.bin holds the old a.tbl, the only changed file
    /// that existed before.
    /// </summary>
    [Fact]
    public void Apply_SahneyiUygularVeEskiyiYedekler() {
        string root = Yardim.Klasor(); Eski(root);
        var m = Yardim.Manifest(2, Yeni); string id = Yardim.Sahne(root, m, Yeni);
        var adimlar = new List<int>();
        PatchCore.Apply(root, id, (s, n) => adimlar.Add(n));
        Assert.Equal("yeni a", File.ReadAllText(root + "Data/a.tbl"));
        Assert.Equal("oku", File.ReadAllText(root + "ONCE-OKU.txt"));
        Assert.Equal(new[] { 33, 66, 100 }, adimlar);
        Assert.Equal(2, PatchCore.Verify(File.ReadAllText(root + ".arena/current.json"), false).release);
        Assert.True(PatchCore.Json().Deserialize<PatchJournal>(File.ReadAllText(root + ".arena/journal.json")).completed);
        Assert.False(Directory.Exists(root + ".arena/stage/" + id));
        Assert.Equal("eski a", File.ReadAllText(Directory.GetFiles(root + ".arena/backups", "0.bin", SearchOption.AllDirectories).Single()));
    }

    /// <summary>
    /// The extra argument 2 makes Apply fail partway with an IOException naming TEST. The old
    /// a.tbl, the absence of ONCE-OKU.txt and the old current.json must all be back. The stage
    /// survives that failure, so the test can then corrupt a staged blob and see Apply refuse
    /// before touching any file.
    /// </summary>
    [Fact]
    public void Apply_YaridaKesilinceGeriAlir() {
        string root = Yardim.Klasor(); string eski = Eski(root);
        string id = Yardim.Sahne(root, Yardim.Manifest(2, Yeni), Yeni);
        Assert.Contains("TEST", Assert.Throws<IOException>(() => PatchCore.Apply(root, id, delegate { }, 2)).Message);
        Assert.Equal("eski a", File.ReadAllText(root + "Data/a.tbl"));
        Assert.False(File.Exists(root + "ONCE-OKU.txt"));
        Assert.Equal(eski, File.ReadAllText(root + ".arena/current.json"));
        // A bad stage changes nothing.
        File.WriteAllText(Directory.GetFiles(root + ".arena/stage/" + id).First(f => !f.EndsWith(".json")), "bozuk");
        Assert.Contains("Hazırlanan", Assert.Throws<IOException>(() => PatchCore.Apply(root, id, delegate { })).Message);
        Assert.Equal("eski a", File.ReadAllText(root + "Data/a.tbl"));
    }

    /// <summary>A journal left on disk by an apply stopped after its first file.</summary>
    static string Kesik(string root) {
        // The journal marks a.tbl as prepared, with its old hash taken from backup 0.bin and its
        // new hash from the already replaced file; the second entry is not yet prepared.
        string eski = Eski(root), jid = Guid.NewGuid().ToString("N");
        Yardim.Yaz(root, ".arena/backups/" + jid + "/0.bin=eski a", "Data/a.tbl=yeni a");
        var j = new PatchJournal { id = jid, oldManifest = eski };
        j.entries.Add(new JournalEntry { path = "Data/a.tbl", oldHash = PatchCore.HashFile(root + ".arena/backups/" + jid + "/0.bin"), newHash = PatchCore.HashFile(root + "Data/a.tbl"), existed = true, prepared = true });
        j.entries.Add(new JournalEntry { path = "ONCE-OKU.txt", newHash = new string('0', 64) });
        Yardim.Yaz(root, ".arena/journal.json=" + PatchCore.Json().Serialize(j));
        return eski;
    }

    /// <summary>
    /// Recover puts a.tbl back from its backup and marks the journal completed.
    /// </summary>
    [Fact]
    public void Recover_KesikGuncellemeyiGeriAlir() {
        string root = Yardim.Klasor(); Kesik(root);
        PatchCore.Recover(root);
        Assert.Equal("eski a", File.ReadAllText(root + "Data/a.tbl"));
        Assert.True(PatchCore.Json().Deserialize<PatchJournal>(File.ReadAllText(root + ".arena/journal.json")).completed);
    }

    /// <summary>
    /// When a.tbl matches neither hash in the journal, Recover refuses with an IOException and
    /// leaves the hand-edited file as it is.
    /// </summary>
    [Fact]
    public void Recover_DisaridanDegisenDosyayiReddeder() {
        string root = Yardim.Klasor(); Kesik(root);
        Yardim.Yaz(root, "Data/a.tbl=elle");
        Assert.Contains("dışarıdan", Assert.Throws<IOException>(() => PatchCore.Recover(root)).Message);
        Assert.Equal("elle", File.ReadAllText(root + "Data/a.tbl"));
    }

    /// <summary>
    /// Publishes release 7, where a.tbl is already up to date and two files share the content
    /// "ikiz". Stage must skip a.tbl, store the shared content once under its SHA-256 next to
    /// manifest.json, and make a single blob request. After the published files change, a second
    /// Stage gets bytes whose hash no longer fits. It must fail on integrity and write nothing into
    /// the client folder.
    /// </summary>
    [Fact]
    public void Stage_DegismeyeniAtlarAyniBlobuBirKezIndirirBozukBlobuReddeder() {
        string root = Yardim.Istemci(), yayin = Yardim.Klasor();
        Yardim.Yaz(yayin, "Data/a.tbl=a", "UI/x.dds=ikiz", "UI/y.dds=ikiz");
        Yardim.Yaz(root, "Data/a.tbl=a");
        var log = new List<string>();
        using (var sunucu = Yardim.Sunucu(root, yayin, 7, log)) {
            try {
                string raw = PatchCore.FetchManifest(); var m = PatchCore.Verify(raw, true);
                string id = PatchCore.Stage(root, m, raw, delegate { });
                string stage = root + ".arena/stage/" + id;
                Assert.Equal(new[] { Yardim.Sha(System.Text.Encoding.UTF8.GetBytes("ikiz")), "manifest.json" }, Directory.GetFiles(stage).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Single(log, l => l.Contains("/blobs/"));
                // The server sends the file's bytes of now, which no longer match the manifest.
                raw = PatchCore.FetchManifest(); m = PatchCore.Verify(raw, true);
                File.WriteAllText(yayin + "UI/x.dds", "ikiZ"); File.WriteAllText(yayin + "UI/y.dds", "ikiZ");
                Assert.Contains("bütünlüğü", Assert.Throws<IOException>(() => PatchCore.Stage(root, m, raw, delegate { })).Message);
                Assert.False(File.Exists(root + "UI/x.dds"));
            } finally { sunucu.Kill(); }
        }
    }
}
