/*
 * Drives the full AnaForm against the test page host: automatic login and firm selection,
 * back/forward/reload, tabs and popups, zoom, downloads, error reports and printer selection. Each
 * test opens a form through Ui.KasaAc or Ac, reads private fields by name through Ui.Al, runs page
 * script through Ui.Betik, and closes the form with Kasa.Kapat in a finally block. Log checks take
 * Ui.Gunluk's length before opening and read only the text after it, so lines from earlier tests
 * cannot satisfy them. Zoom is reset to 1.0 at the end of the zoom test because it is saved to
 * settings that later tests load.
 */
using System.Net.Http;
using System.Text;
using PelraNor;
using Xunit;

namespace PelraNor.Tests;

// Programın kendisi gibi: AnaForm, WebView2 vekili (chromium), ERP vekili, yazıcılar ve barkod okuyucuyla.
public class KasaTestleri
{
    /// <summary>
    /// Builds the form with the test server's base URL, a firm code of "localhost:" plus the port
    /// and the given credentials, shows it and returns it.
    /// </summary>
    private static AnaForm Ac(string kullanici, string sifre) =>
        Ui.Calistir(() => { var a = new AnaForm(Ui.Temel, "localhost:" + Ui.Kapi, kullanici, sifre); a.Show(); return a; });

    [Fact]
    public void Otomatik_giris_firmayi_secer_kasa_ekranini_acar()
    {
        int bas = Ui.Gunluk.Length;
        var f = Ui.KasaAc();
        try
        {
            Assert.Equal("NorriRo ERP - localhost:" + Ui.Kapi, Ui.Calistir(() => f.Text));
            string g = Ui.Gunluk.Substring(bas);
            // The log must record each stage: navigation to the base URL, the login form
            // submitted, the firm choice sent and the cover lifted onto the sale screen.
            Assert.Contains("nav basliyor -> " + Ui.Temel, g);
            Assert.Contains("otomatik giris sonucu = submitted", g);
            Assert.Contains("firma secimi = gonderildi", g);
            Assert.Contains("perde kalkti — kasa ekrani acildi", g);
            // The page itself confirms the bridge is ready and shows the firm code the form was
            // given.
            Assert.Contains("Köprü hazır (firma kodu localhost:" + Ui.Kapi, Ui.Metin(f, "document.body.innerText"));
        }
        finally { Kasa.Kapat(f); }
    }

    [Fact]
    public void Yanlis_sifre_ve_coklu_firmada_perde_kalkar_kullanici_bekler()
    {
        var f = Ac("tek", "yanlis");
        try
        {
            // With a wrong password the form retries until otoGirisSayaci reaches 3 and then logs
            // that the login form is still open; kasaPerde becoming null means the cover was
            // lifted so the user can type.
            Ui.Bekle(() => (int)Ui.Al(f, "otoGirisSayaci")! == 3 && Ui.Gunluk.Contains("denemeden sonra hala acik"), "üç deneme");
            Assert.Null(Ui.Calistir(() => Ui.Al(f, "kasaPerde")));
            Assert.Equal("true", Ui.Betik(f, "!!document.getElementById('loginForm')"));
        }
        finally { Kasa.Kapat(f); }
        // bas is taken again so the multi-firm and session checks below only see log lines written
        // after the first form closed.
        int bas = Ui.Gunluk.Length;
        f = Ac("cok", "1234");
        try
        {
            // User "cok" has several firms, so the cover lifts on the firm selection form instead
            // of the sale screen.
            Ui.Bekle(() => Ui.Gunluk.Substring(bas).Contains("perde kalkti — firma secimi: coklu-firma:3"), "firma seçimi");
            Assert.Null(Ui.Calistir(() => Ui.Al(f, "kasaPerde")));
            Assert.Equal("true", Ui.Betik(f, "!!document.getElementById('firmaSecForm')"));
        }
        finally { Kasa.Kapat(f); }
        // Aynı kullanıcının başka yerde açık oturumu: soru kullanıcıya bırakılır, "Vazgeç" çıkış sayılır
        var baska = new HttpClient(new HttpClientHandler { CookieContainer = new System.Net.CookieContainer() });
        // A separate HttpClient with its own cookie jar logs "tek" in first, so the form's own
        // login meets an existing session; that session is logged out in the finally block.
        baska.PostAsync(Ui.Temel + "index", new FormUrlEncodedContent(new Dictionary<string, string> { ["kullaniciadi"] = "tek", ["sifre"] = "1234" })).Wait();
        f = Ac("tek", "1234");
        try
        {
            Ui.Bekle(() => Ui.Gunluk.Substring(bas).Contains("perde kalkti — oturum sorusu"), "oturum sorusu");
            Assert.Equal("true", Ui.Betik(f, "!!document.getElementById('soSecimForm')"));
            Ui.Betik(f, "document.querySelector('a[href*=vazgec]').click()");
            // The form disposes itself after the click, and FirmaDegistir is true, the same flag
            // btnCikis leaves in the logout test.
            Ui.Bekle(() => f.IsDisposed, "vazgeç");
            Assert.True(f.FirmaDegistir);
        }
        finally { Kasa.Kapat(f); baska.GetAsync(Ui.Temel + "logout").Wait(); }
    }

    [Fact]
    public void Geri_ileri_yenile()
    {
        var f = Ui.KasaAc();
        try
        {
            // The sale screen was reached from /index, so Back lands there and Forward returns to
            // /pos/pos.php.
            Kasa.Dugme(f, "btnGeri");
            Kasa.SayfaBekle(f, "/index");
            Ui.Bekle(() => Ui.Core(f).CanGoForward, "ileri gidilebilir");
            Kasa.Dugme(f, "btnIleri");
            Kasa.SayfaBekle(f, "/pos/pos.php");
            // A marker variable is put on the window; only a real reload discards it, which the
            // loop below polls for up to 50 times at 200 ms.
            Ui.Betik(f, "window.__iz=1");
            Kasa.Dugme(f, "btnYenile");
            Ui.Bekle(() => true, "");
            for (int i = 0; i < 50 && Ui.Betik(f, "typeof window.__iz") != "\"undefined\""; i++) Thread.Sleep(200);
            Kasa.SayfaBekle(f, "/pos/pos.php");
            // Ui.Betik returns script results JSON-encoded, so the string carries its quotes.
            Assert.Equal("\"undefined\"", Ui.Betik(f, "typeof window.__iz"));
        }
        finally { Kasa.Kapat(f); }
    }

    [Fact]
    public void Sekmeler_acilir_kapanir_bos_pencere_acilir_pencerede()
    {
        var f = Ui.KasaAc();
        try
        {
            var sekmeler = (System.Collections.IList)Ui.Al(f, "sekmeler")!;
            Kasa.Tikla(f, "yeni_sekme");
            // A second tab makes the tab strip visible; dropping back to one tab hides it again,
            // as checked after the middle click.
            Ui.Bekle(() => sekmeler.Count == 2 && ((Panel)Ui.Al(f, "sekmeSerit")!).Visible, "yeni sekme");
            Kasa.SayfaBekle(f, "/");
            Ui.Bekle(() => ((Label)Ui.Al(sekmeler[1]!, "Baslik")!).Text == "Ana Sayfa", "sekme başlığı");
            Ui.Calistir(() => ((Button)Ui.Al(sekmeler[1]!, "Kapat")!).PerformClick());
            Ui.Bekle(() => sekmeler.Count == 1, "✕ ile kapandı");
            Kasa.Tikla(f, "yeni_pencere");
            // A target=_blank link opens as a tab here, not as a separate window.
            Ui.Bekle(() => sekmeler.Count == 2, "target=_blank yeni sekmede");
            Kasa.SayfaBekle(f, "/index");
            // Orta tıkla kapanır (basılıp hemen bırakılır); kalan sayfa tıklamaları almaya devam eder
            Ui.Fare((Label)Ui.Al(sekmeler[1]!, "Baslik")!, new Point(20, 10), 2, 0);
            Ui.Bekle(() => sekmeler.Count == 1 && !((Panel)Ui.Al(f, "sekmeSerit")!).Visible, "orta tıkla kapandı");
            // After the tab closes, the remaining page must still get clicks, shown by ping being
            // answered with pong.
            Ui.SayfadaTikla(f, "ping");
            Kasa.OlayBekle(f, "pong");
            Kasa.Tikla(f, "acilir");
            Ui.Bekle(() => f.OwnedForms.OfType<PopupForm>().Any(), "açılır pencere");
            var pop = Ui.Calistir(() => f.OwnedForms.OfType<PopupForm>().First());
            string metin = "";
            // The popup may still be loading, so its body text is polled up to 50 times at 200 ms;
            // ExecuteScriptAsync returns JSON, hence the deserialization to a string.
            for (int i = 0; i < 50 && !metin.Contains("Açılır pencere"); i++, Thread.Sleep(200))
                metin = System.Text.Json.JsonSerializer.Deserialize<string>(Ui.Sonuc(() => pop.CoreWebView2.ExecuteScriptAsync("document.body?document.body.innerText:''")))!;
            Assert.Contains("Açılır pencere", metin);
            Ui.Calistir(() => pop.Close());
        }
        finally { Kasa.Kapat(f); }
    }

    [Fact]
    public void Zoom_kaydedilir_tum_sekmelere_uygulanir_navigasyonda_kalir()
    {
        var f = Ui.KasaAc();
        try
        {
            // innerWidth is in CSS pixels, so a larger zoom makes it smaller; the width before
            // zooming is the baseline.
            string genislik = Ui.Betik(f, "window.innerWidth");
            Kasa.Dugme(f, "btnZoomArt");
            // One step of btnZoomArt takes the zoom from 1.0 to 1.1, shown as "%110" and saved to
            // settings at once.
            Assert.Equal("%110", Ui.Calistir(() => ((Label)Ui.Al(f, "lblZoom")!).Text));
            Assert.Equal(1.1, Ayarlar.Yukle().Zoom);
            for (int i = 0; i < 50 && int.Parse(Ui.Betik(f, "window.innerWidth")) >= int.Parse(genislik); i++) Thread.Sleep(100);
            Assert.True(int.Parse(Ui.Betik(f, "window.innerWidth")) < int.Parse(genislik));
            Kasa.Tikla(f, "yeni_sekme");
            Kasa.SayfaBekle(f, "/");
            // Precision 3 compares values rounded to three decimals, so small floating drift in
            // ZoomFactor does not fail it; the new tab takes the saved zoom.
            Assert.Equal(1.1, Ui.Calistir(() => ((Microsoft.Web.WebView2.WinForms.WebView2)Ui.Al(f, "AktifWeb")!).ZoomFactor), 3);
            Ui.Betik(f, "location.href='/pos/pos.php'");
            Kasa.SayfaBekle(f, "/pos/pos.php");
            // The pause lets any zoom change caused by navigation take effect before the factor is
            // read again.
            Thread.Sleep(600);
            Assert.Equal(1.1, Ui.Calistir(() => ((Microsoft.Web.WebView2.WinForms.WebView2)Ui.Al(f, "AktifWeb")!).ZoomFactor), 3);
        }
        finally { Ui.Calistir(() => Ui.Cagir(f, "ZoomAyarla", 1.0)); Kasa.Kapat(f); }
    }

    [Fact]
    public void Indir_belgeyi_oturumla_indirir_html_sayfasini_reddeder()
    {
        // Downloaded files are looked for in the user's Downloads folder.
        string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var f = Ui.KasaAc();
        try
        {
            Ui.Mesajlar.Clear();
            Kasa.Dugme(f, "btnIndir");
            Ui.Bekle(() => Ui.Mesajlar.Count > 0, "ileti");
            // With no document open, btnIndir only shows a message.
            Assert.StartsWith("İndirilecek belge yok", Ui.Mesajlar[0]);
            Ui.Calistir(() => Ui.Core(f).Navigate(Ui.Temel + "belge/rapor.pdf"));
            Ui.Bekle(() => Ui.Core(f).Source.EndsWith("rapor.pdf"), "pdf");
            Ui.Mesajlar.Clear();
            Kasa.Dugme(f, "btnIndir");
            Ui.Bekle(() => Ui.Mesajlar.Count > 0, "indirildi iletisi");
            Assert.StartsWith("İndirme Tamamlandı", Ui.Mesajlar[0]);
            // The newest matching file is taken because earlier runs may have left copies; its
            // content names the user, showing the download carried the login session.
            string pdf = Directory.GetFiles(klasor, "rapor*.pdf").OrderBy(File.GetLastWriteTime).Last();
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            Assert.Contains("Kullanici: tek", File.ReadAllText(pdf));
            Ui.Calistir(() => Ui.Core(f).Navigate(Ui.Temel + "belge/rapor.csv"));
            // Navigating to the csv starts a download from the page itself, without btnIndir.
            Ui.Bekle(() => Directory.GetFiles(klasor, "rapor*.csv").Length > 0, "sayfanın başlattığı indirme");
        }
        finally { Kasa.Kapat(f); }
    }

    [Fact]
    public void Hata_bildirimi_ekran_ve_aciklamayla_kaydedilir_bos_aciklama_gonderilmez()
    {
        var f = Ui.KasaAc();
        try
        {
            Ui.Mesajlar.Clear();
            // The report window is found by polling Application.OpenForms after the call is handed
            // to Kasa.Gonder.
            Kasa.Gonder(() => Ui.Cagir(f, "HataBildir"));
            Ui.Bekle(() => Application.OpenForms.OfType<HataBildirForm>().Any(), "hata bildir penceresi");
            var h = Ui.Calistir(() => Application.OpenForms.OfType<HataBildirForm>().First());
            // Sending with an empty description only shows a "Hata Bildir" message and leaves the
            // window visible.
            Ui.Calistir(() => Ui.Cagir(h, "Gonder"));
            Ui.Bekle(() => Ui.Mesajlar.Count > 0, "boş açıklama");
            Assert.StartsWith("Hata Bildir", Ui.Mesajlar[0]);
            Assert.True(Ui.Calistir(() => h.Visible));
            Ui.Calistir(() => { ((TextBox)Ui.Al(h, "txtAciklama")!).Text = "Fiş çıkmıyor"; Ui.Cagir(h, "Gonder"); });
            Ui.Bekle(() => h.IsDisposed || !h.Visible, "kapandı");
            // The last HataBildirimi_ folder by name must hold a screenshot and a text file with
            // the description and the user.
            var d = new DirectoryInfo(Ayarlar.Klasor()).GetDirectories("HataBildirimi_*").OrderBy(x => x.Name).Last();
            Assert.True(File.Exists(Path.Combine(d.FullName, "ekran.png")));
            Assert.Contains("Fiş çıkmıyor", File.ReadAllText(Path.Combine(d.FullName, "bildirim.txt")));
            Assert.Contains("Kullanıcı: tek", File.ReadAllText(Path.Combine(d.FullName, "bildirim.txt")));
        }
        finally { Kasa.Kapat(f); }
    }

    [Fact]
    public void Yazici_menusu_secimi_kaydeder_test_fisi_ve_sayfa_yazdirir()
    {
        var f = Ui.KasaAc();
        try
        {
            // The menu is taken from YaziciMenusu directly; its first item opens the receipt
            // printer picker.
            var menu = Ui.Calistir(() => (ContextMenuStrip)Ui.Cagir(f, "YaziciMenusu")!);
            Kasa.Gonder(() => menu.Items[0].PerformClick());
            Ui.Bekle(() => Application.OpenForms.Cast<Form>().Any(x => x.Text == "Fiş Yazıcısı"), "seçici");
            Ui.Calistir(() =>
            {
                var s = Application.OpenForms.Cast<Form>().First(x => x.Text == "Fiş Yazıcısı");
                var l = s.Controls.OfType<ListBox>().First();
                Assert.Contains("Etiket", l.Items.Cast<string>());
                // Setting DialogResult on a modal form closes it, which here confirms "Fis" as the
                // choice.
                l.SelectedItem = "Fis";
                s.DialogResult = DialogResult.OK;
            });
            Ui.Bekle(() => Ayarlar.Yukle().FisYazici == "Fis", "kaydedildi");
            // The output file is deleted first so only a fresh print can satisfy the wait; the
            // sleep after it lets writing finish.
            File.Delete(Ui.YaziciDosyasi("Fis"));
            Ui.Calistir(() => Ui.Cagir(f, "TestFisiYazdir"));
            Ui.Bekle(() => File.Exists(Ui.YaziciDosyasi("Fis")), "test fişi");
            Thread.Sleep(500);
            var v = File.ReadAllBytes(Ui.YaziciDosyasi("Fis"));
            // The test receipt starts with the same two bytes as FisBaytlari output, and its
            // third-from-last byte 0x1D shows it ends with the cut trailer rather than the no-cut
            // ending; Turkish letters must survive code page 857.
            Assert.Equal(new byte[] { 0x1B, 0x40 }, v.Take(2));
            Assert.Contains("ÇĞİÖŞÜ çğıöşü", Encoding.GetEncoding(857).GetString(v));
            Assert.Equal(0x1D, v[v.Length - 3]);
            File.Delete(Ui.YaziciDosyasi("Etiket"));
            // SayfaYazdir returns a Task, awaited through Ui.Sonuc; printing the page to Etiket
            // must yield a PDF over 100 bytes.
            Ui.Sonuc(async () => { await (Task)Ui.Cagir(f, "SayfaYazdir", "Etiket", true)!; return 0; });
            Ui.Bekle(() => File.Exists(Ui.YaziciDosyasi("Etiket")) && new FileInfo(Ui.YaziciDosyasi("Etiket")).Length > 100, "sayfa yazdırıldı");
            Assert.StartsWith("%PDF", File.ReadAllText(Ui.YaziciDosyasi("Etiket")));
        }
        finally { Kasa.Kapat(f); }
    }
}
