/*
 * Checks the byte layout built by Yazici.FisBaytlari, that HamGonder refuses bad input with a
 * reason, and that Ayarlar saves values and falls back to defaults when ayarlar.json is corrupt.
 */
using System.Text;
using System.Text.Json;
using PelraNor;
using Xunit;

namespace PelraNor.Tests;

public class YaziciTestleri
{
    [Fact]
    public void FisBaytlari_hiza_kalin_buyuk_kod_sayfasi_ve_kesim()
    {
        // The last item, the number 5, produces no line of its own: only three lines are expected.
        var kok = JsonDocument.Parse("{\"satirlar\":[\"Düz\",{\"metin\":\"Başlık\",\"hiza\":\"orta\",\"kalin\":true,\"buyuk\":true},{\"metin\":\"Sağ\",\"hiza\":\"sag\"},5]}").RootElement;
        var v = Yazici.FisBaytlari(kok, 857);
        var cp = Encoding.GetEncoding(857);
        var beklenen = new List<byte> { 0x1B, 0x40, 0x1B, 0x74, 13 };
        // Each line gets a nine-byte prefix built from hiza (missing 0, orta 1, sag 2), kalin (0
        // or 1) and buyuk (0 or 0x11), then its code page 857 text and 0x0A; a fixed five-byte
        // header comes first and a six-byte trailer last.
        foreach (var (m, h, k, b) in new[] { ("Düz", 0, 0, 0), ("Başlık", 1, 1, 0x11), ("Sağ", 2, 0, 0) })
        {
            beklenen.AddRange(new byte[] { 0x1B, 0x61, (byte)h, 0x1B, 0x45, (byte)k, 0x1D, 0x21, (byte)b });
            beklenen.AddRange(cp.GetBytes(m));
            beklenen.Add(0x0A);
        }
        beklenen.AddRange(new byte[] { 0x1B, 0x64, 3, 0x1D, 0x56, 0 });
        Assert.Equal(beklenen, v);
        // kes:false kesmez; 1254 kendi tablosunu seçer
        var kesmez = Yazici.FisBaytlari(JsonDocument.Parse("{\"satirlar\":[\"ı\"],\"kes\":false}").RootElement, 1254);
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 48 }, kesmez.Take(5));
        // The five-byte header plus the nine-byte prefix puts the first text byte at index 14,
        // which must be the 1254 encoding of "ı".
        Assert.Equal(Encoding.GetEncoding(1254).GetBytes("ı")[0], kesmez[14]);
        // With kes false the output ends with only the first three trailer bytes, so no cut
        // follows.
        Assert.Equal(new byte[] { 0x1B, 0x64, 3 }, kesmez.Skip(kesmez.Length - 3));
    }

    [Fact]
    public void HamGonder_bilinmeyen_yaziciya_ve_bos_veriye_sebep_verir()
    {
        // An unknown printer and empty data both return a non-empty reason string.
        Assert.NotEqual("", Yazici.HamGonder("Olmayan", new byte[] { 1 }, "x"));
        Assert.NotEqual("", Yazici.HamGonder("Fis", Array.Empty<byte>(), "x"));
    }

    [Fact]
    public void Ayarlar_kaydedilir_bozuk_dosyada_varsayilanlar_gelir()
    {
        var a = Ayarlar.Yukle();
        a.Zoom = 1.25; a.EtiketYazici = "Etiket";
        Assert.True(a.CihazAyariKaydet());
        Assert.Equal((1.25, "Etiket"), (Ayarlar.Yukle().Zoom, Ayarlar.Yukle().EtiketYazici));
        string dosya = Path.Combine(Ayarlar.Klasor(), "ayarlar.json");
        File.WriteAllText(dosya, "{bozuk");
        var v = Ayarlar.Yukle();
        // Defaults are zoom 1.0, no printers and code page 857.
        Assert.Equal((1.0, "", "", 857), (v.Zoom, v.FisYazici, v.EtiketYazici, v.KodSayfasi));
        File.Delete(dosya);
    }
}
