/*
 * Exercises the login side of the program: YerelSunucu.AdresCoz turns typed text into a base
 * address, a display name and a local flag, GirisForm accepts or rejects input with it,
 * YerelSunucu.Hazirla starts an installed server located through sunucu.txt, and Kimlik reads that
 * server's name back. Ara searches the network and is run only inside the prepared network
 * namespace. Form work and Hazirla run inside Ui.Calistir, and only plain values come back for the
 * assertions.
 */
using PelraNor;
using Xunit;

namespace PelraNor.Tests;

public class GirisTestleri
{
    [Fact]
    public void AdresCoz_bulut_adini_yerel_adresi_ve_bozugu_ayirir()
    {
        // Surrounding spaces are trimmed, the name is lowercased and everything from the slash on
        // is dropped, so "  Ornek/menu " becomes the cloud address for "ornek".
        Assert.True(YerelSunucu.AdresCoz("  Ornek/menu ", out var temel, out var gosterim, out var yerel));
        Assert.Equal(("https://ornek.veltelor.example/", "ornek", false), (temel, gosterim, yerel));
        // A full cloud URL maps back to the same name, with its path dropped.
        Assert.True(YerelSunucu.AdresCoz("https://ornek.veltelor.example/x", out temel, out gosterim, out yerel));
        Assert.Equal(("https://ornek.veltelor.example/", "ornek", false), (temel, gosterim, yerel));
        // An IP host keeps its port in the display name and is flagged as local.
        Assert.True(YerelSunucu.AdresCoz("https://192.168.1.5:8443/a", out temel, out gosterim, out yerel));
        Assert.Equal(("https://192.168.1.5:8443/", "192.168.1.5:8443", true), (temel, gosterim, yerel));
        // Bulut adındaki izinsiz karakterler atılır; yerel adreste ise adres reddedilir
        Assert.True(YerelSunucu.AdresCoz("a b/c:x", out temel, out _, out _));
        Assert.Equal("https://ab.veltelor.example/", temel);
        // "a b:x" is rejected while "a b/c:x" above is accepted; the only difference is that there
        // the colon follows the slash. The list also covers empty and blank text, a scheme with no
        // host, only non-ASCII and symbol characters, and a six-digit port.
        foreach (var bozuk in new[] { "", "   ", "a b:x", "http://", "ş$%", "host:123456" })
            Assert.False(YerelSunucu.AdresCoz(bozuk, out _, out _, out _), bozuk);
    }

    [Fact]
    public void Giris_penceresi_gecersiz_adresi_reddeder_gecerliyle_kapanir()
    {
        var (ret, acik, temel, kod) = Ui.Calistir(() =>
        {
            using var g = new GirisForm();
            ((TextBox)Ui.Al(g, "txtAdres")!).Text = "a b:x";
            Ui.Cagir(g, "GirisYap");
            // After the invalid address the dialog result must still be None and the status label
            // must carry the error, so the window stays open.
            var ilk = (g.DialogResult, ((Label)Ui.Al(g, "lblDurum")!).Text);
            ((TextBox)Ui.Al(g, "txtAdres")!).Text = "localhost:" + Ui.Kapi;
            Ui.Cagir(g, "GirisYap");
            return (ilk, g.DialogResult, g.TemelAdres, g.FirmaKodu);
        });
        Assert.Equal(DialogResult.None, ret.DialogResult);
        Assert.Contains("geçerli değil", ret.Text);
        // The firm code is the text exactly as typed, while TemelAdres is the resolved base URL.
        Assert.Equal((DialogResult.OK, Ui.Temel, "localhost:" + Ui.Kapi), (acik, temel, kod));
    }

    [Fact]
    public void Hazirla_kurulu_sunucuyu_baslatir_ve_kimligi_okunur()
    {
        // A throwaway install folder gets hizmet.ps1, www/func/db.php and an ayar.txt carrying the
        // web port, and sunucu.txt in the settings folder points Hazirla at it.
        string klasor = Path.Combine(Path.GetTempPath(), "hrs_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(klasor, "www", "func"));
        File.WriteAllText(Path.Combine(klasor, "hizmet.ps1"), "# hizmet");
        File.WriteAllText(Path.Combine(klasor, "www", "func", "db.php"), "<?php define('HB_YEREL', 1);");
        // Random.Next excludes its upper bound, so the port falls between 20000 and 29999.
        int kapi = new Random().Next(20000, 30000);
        File.WriteAllText(Path.Combine(klasor, "ayar.txt"), "Dil=tr\r\nWebPort=" + kapi + "\r\n");
        File.WriteAllText(Path.Combine(Ayarlar.Klasor(), "sunucu.txt"), klasor);
        var durumlar = new List<string>();
        try
        {
            string? adres = Ui.Calistir(() => YerelSunucu.Hazirla(durumlar.Add));
            Assert.Equal("localhost:" + kapi, adres);
            Assert.Contains("Ana makine başlatılıyor…", durumlar);
            Assert.Equal("Yerel Sunucu", YerelSunucu.Kimlik(adres!).Result);
            // Nothing answers on port 1, so Kimlik yields null there.
            Assert.Null(YerelSunucu.Kimlik("localhost:1").Result);
        }
        finally
        {
            // The started server's process id is read from sunucu.pid and the process is killed;
            // any failure there is ignored.
            var pid = Path.Combine(klasor, "sunucu.pid");
            if (File.Exists(pid)) try { System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())).Kill(); } catch { }
        }
    }
}

// Yalnız calistir.sh'ın kurduğu ağ ad alanında çalışır: yanındaki ad alanında kendi deneme sunucusu durur.
[Trait("Ag", "evet")]
public class AgTestleri
{
    [Fact]
    public void Ara_agdaki_sunucuyu_kimligiyle_bulur()
    {
        var bulunan = YerelSunucu.Ara().Result;
        // Exactly one server must be found, at the address given by the AG_SUNUCU environment
        // variable.
        Assert.Equal(Environment.GetEnvironmentVariable("AG_SUNUCU"), Assert.Single(bulunan).Adres);
        Assert.Equal("Ağ Sunucusu", bulunan[0].Ad);
    }
}
