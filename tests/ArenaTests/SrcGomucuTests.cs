/*
 * Tests for SrcGomucu.Gom, which folds loose .dds files under UI into the ui.hdr index and the
 * ui.src data file. Indeks writes an index the way BinaryWriter lays it out: a uint count, then
 * for each entry a uint name length, the ASCII name, a uint offset and a uint length into ui.src.
 * Oku reads that layout back and slices ui.src into a name-to-content map, so the tests compare
 * whole results rather than bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class SrcGomucuTests {
    /// <summary>
    /// Arguments come in triples of name, offset and length, so the entry count is the argument
    /// count divided by three.
    /// </summary>
    static byte[] Indeks(params object[] girdiler) {
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        w.Write((uint)(girdiler.Length / 3));
        for (int i = 0; i < girdiler.Length; i += 3) { byte[] ad = Encoding.ASCII.GetBytes((string)girdiler[i]); w.Write((uint)ad.Length); w.Write(ad); w.Write((uint)(int)girdiler[i + 1]); w.Write((uint)(int)girdiler[i + 2]); }
        return ms.ToArray();
    }
    static Dictionary<string, string> Oku(string ui) {
        byte[] h = File.ReadAllBytes(ui + "ui.hdr"), src = File.ReadAllBytes(ui + "ui.src"); var d = new Dictionary<string, string>();
        // p starts after the four-byte count and advances by 4 plus the name length, then by 8 for
        // the offset and length pair.
        for (int i = 0, p = 4; i < System.BitConverter.ToUInt32(h, 0); i++) { int n = (int)System.BitConverter.ToUInt32(h, p); string ad = Encoding.ASCII.GetString(h, p + 4, n); p += 4 + n; d[ad] = Encoding.ASCII.GetString(src, (int)System.BitConverter.ToUInt32(h, p), (int)System.BitConverter.ToUInt32(h, p + 4)); p += 8; }
        return d;
    }

    /// <summary>
    /// The starting index holds a.dds at 0..3 ("abc") and c.dds at 3..6 ("old"). Loose a.dds
    /// matches, c.dds differs and Sub/B.DDS is new, stored as sub\b.dds; not.txt is ignored. The
    /// first run saves the index to ui.hdr.orj and the old data length 6 to ui.src.orjboy. A run
    /// with nothing changed returns an empty string, and a later change to c.dds leaves both saved
    /// files as they were.
    /// </summary>
    [Fact]
    public void Gom_YeniDegisenVeAyniDosyalarYedekBirKez() {
        string root = Yardim.Klasor(), ui = root + "UI/";
        Directory.CreateDirectory(ui);
        byte[] ilk = Indeks("a.dds", 0, 3, "c.dds", 3, 3);
        File.WriteAllBytes(ui + "ui.hdr", ilk); File.WriteAllText(ui + "ui.src", "abcold");
        Yardim.Yaz(ui, "a.dds=abc", "c.dds=new!", "Sub/B.DDS=xyz", "not.txt=atla");
        Assert.Equal("ui: 1 yeni, 1 guncel, 1 ayni", SrcGomucu.Gom(root, null));
        var d = Oku(ui);
        Assert.Equal(new Dictionary<string, string> { { "a.dds", "abc" }, { "c.dds", "new!" }, { "sub\\b.dds", "xyz" } }, d);
        Assert.Equal(ilk, File.ReadAllBytes(ui + "ui.hdr.orj"));
        Assert.Equal("6", File.ReadAllText(ui + "ui.src.orjboy"));
        Assert.Equal("", SrcGomucu.Gom(root, null));
        Yardim.Yaz(ui, "c.dds=new2");
        Assert.Equal("ui: 0 yeni, 1 guncel, 2 ayni", SrcGomucu.Gom(root, null));
        Assert.Equal("new2", Oku(ui)["c.dds"]);
        Assert.Equal(ilk, File.ReadAllBytes(ui + "ui.hdr.orj"));
        Assert.Equal("6", File.ReadAllText(ui + "ui.src.orjboy"));
    }

    /// <summary>
    /// Three bad indexes are tried: two bytes, too short for the count; an entry with one byte cut
    /// off; and one stray byte after the last entry. Each time Gom must return an empty string,
    /// leave ui.hdr and ui.src unchanged, and report one log line per case in that order.
    /// </summary>
    [Fact]
    public void Gom_BozukIndeksDosyalaraDokunmaz() {
        string root = Yardim.Klasor(), ui = root + "UI/";
        Yardim.Yaz(ui, "x.dds=yeni", "ui.src=abc");
        var log = new List<string>();
        byte[] kisa = Indeks("a.dds", 0, 3); System.Array.Resize(ref kisa, kisa.Length - 1);
        byte[] fazla = Indeks("a.dds", 0, 3); System.Array.Resize(ref fazla, fazla.Length + 1);
        foreach (var hdr in new[] { new byte[] { 1, 0 }, kisa, fazla }) {
            File.WriteAllBytes(ui + "ui.hdr", hdr);
            Assert.Equal("", SrcGomucu.Gom(root, log.Add));
            Assert.Equal(hdr, File.ReadAllBytes(ui + "ui.hdr"));
            Assert.Equal("abc", File.ReadAllText(ui + "ui.src"));
        }
        Assert.Equal(new[] { "SRC_GOM_HATA UI hdr kisa", "SRC_GOM_HATA UI hdr bozuk", "SRC_GOM_HATA UI hdr sonu uyusmuyor" }, log);
    }
}
