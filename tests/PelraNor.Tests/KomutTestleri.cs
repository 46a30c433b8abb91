/*
 * Tests commands the page sends to the program, through Kabuk.gonder or page buttons, and the
 * replies that come back as events read with Kasa.OlayBekle; printer output is read back from the
 * files named by Ui.YaziciDosyasi. It also covers barcode input written to the BARKOD_UC endpoint,
 * the program menu toggle, logout versus close, full screen, and the static DenemeKipi flag, which
 * is set before opening and cleared in finally because it affects every AnaForm.
 */
using System.Text;
using PelraNor;
using Xunit;

namespace PelraNor.Tests;

// Sayfadan programa komutlar, barkod, program menüsü, çıkış, tam ekran ve deneme kipi.
public class KomutTestleri
{
    /// <summary>
    /// Deletes the printer's output file, runs the action, waits until the file exists and is
    /// non-empty, then waits 300 ms more so a write in progress can finish. A file left by an
    /// earlier print can therefore never be returned.
    /// </summary>
    private static byte[] Basilan(string yazici, Action yap)
    {
        string yol = Ui.YaziciDosyasi(yazici);
        File.Delete(yol);
        yap();
        Ui.Bekle(() => File.Exists(yol) && new FileInfo(yol).Length > 0, "baskı: " + yazici);
        Thread.Sleep(300);
        return File.ReadAllBytes(yol);
    }

    [Fact]
    public void Sayfa_komutlari_yanitlanir_yazdirilir_baska_kokenden_yok_sayilir()
    {
        var f = Ui.KasaAc();
        try
        {
            // The printers are set on the form's in-memory settings only, so the commands below
            // print to Fis and Etiket without anything being saved.
            Ui.Calistir(() => { var a = (Ayarlar)Ui.Al(f, "ayarlar")!; a.FisYazici = "Fis"; a.EtiketYazici = "Etiket"; });
            Kasa.Tikla(f, "ping");
            Assert.Matches(@"^\d\d:\d\d:\d\d$", Kasa.OlayBekle(f, "pong")[0].GetProperty("zaman").GetString());
            Kasa.Tikla(f, "yazicilar");
            var y = Kasa.OlayBekle(f, "yazicilar")[0];
            Assert.Contains("Etiket", y.GetProperty("liste").EnumerateArray().Select(x => x.GetString()));
            // The default reported to the page is the receipt printer just set.
            Assert.Equal("Fis", y.GetProperty("varsayilan").GetString());
            var cp = Encoding.GetEncoding(857);
            var fis = Basilan("Fis", () => Kasa.Tikla(f, "fis_yazdir"));
            // Read by the prefix layout FisBaytlari is tested with, this is a right-aligned, bold,
            // normal-size line carrying the total.
            Assert.Contains("\u001ba\u0002\u001bE\u0001\u001d!\0Toplam 270,00", cp.GetString(fis));
            Assert.True(Kasa.OlayBekle(f, "yazdirma_sonuc")[0].GetProperty("ok").GetBoolean());
            Assert.Contains("ETİKET", cp.GetString(Basilan("Etiket", () => Kasa.Tikla(f, "etiket_yazdir"))));
            // İletide yazıcı adı kayıtlı olana üstün gelir
            Assert.Contains("Etiketten fişe", cp.GetString(Basilan("Fis", () => Ui.Betik(f, "Kabuk.gonder('etiket_yazdir',{yazici:'Fis',satirlar:['Etiketten fişe']})"))));
            // ham_yazdir text is written as its code page 857 bytes exactly, with nothing added
            // before or after.
            Assert.Equal(cp.GetBytes("Satır 1\nSatır 2\n"), Basilan("Fis", () => Kasa.Tikla(f, "ham_yazdir")));
            // The printed bytes must equal this sequence exactly, with no header or trailer added.
            Assert.Equal(Encoding.ASCII.GetBytes("\u001b@Base64 deneme\n\n\n\u001dV\0"), Basilan("Fis", () => Kasa.Tikla(f, "ham_yazdir64")));
            Ui.Betik(f, "Kabuk.gonder('fis_yazdir',{yazici:'Olmayan',satirlar:['x']})");
            // Six results are awaited, those of the five print commands above and of this one, and
            // the last must report failure with a reason.
            var sonuc = Kasa.OlayBekle(f, "yazdirma_sonuc", 6).Last();
            Assert.False(sonuc.GetProperty("ok").GetBoolean());
            Assert.NotEqual("", sonuc.GetProperty("hata").GetString());
            // url_yazdir and sayfa_yazdir both produce PDF output on the Fis printer.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Basilan("Fis", () => Kasa.Tikla(f, "url_yazdir"))));
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Basilan("Fis", () => Kasa.Tikla(f, "sayfa_yazdir"))));
            Kasa.Tikla(f, "log");
            Ui.Bekle(() => Ui.Gunluk.Contains("sayfa | Kasa ekranından deneme"), "sayfanın günlük satırı");
            // Başka köken: köprü nesnesi yok, elle gönderilen komut yok sayılır
            Ui.Calistir(() => Ui.Core(f).Navigate("http://127.0.0.1:" + Ui.Kapi + "/index"));
            Kasa.SayfaBekle(f, "/index");
            Assert.Equal("\"undefined\"", Ui.Betik(f, "typeof window.Kabuk"));
            File.Delete(Ui.YaziciDosyasi("Fis"));
            Ui.Betik(f, "window.chrome.webview.postMessage(JSON.stringify({cmd:'ham_yazdir',veri:'yabanci'}))");
            // The 1.5 s wait gives an accepted command time to print; the file must still be
            // absent afterwards.
            Thread.Sleep(1500);
            Assert.False(File.Exists(Ui.YaziciDosyasi("Fis")));
            // Ctrl+T ve Ctrl+W her kökende çalışır
            var sekmeler = (System.Collections.IList)Ui.Al(f, "sekmeler")!;
            // The keys are dispatched from script on a page without Kabuk, yet still open and
            // close tabs.
            Ui.Betik(f, "window.dispatchEvent(new KeyboardEvent('keydown',{key:'t',ctrlKey:true}))");
            Ui.Bekle(() => sekmeler.Count == 2, "Ctrl+T");
            Kasa.SayfaBekle(f, "/");
            Ui.Betik(f, "window.dispatchEvent(new KeyboardEvent('keydown',{key:'w',ctrlKey:true}))");
            Ui.Bekle(() => sekmeler.Count == 1, "Ctrl+W");
        }
        finally { Kasa.Kapat(f); }
    }

    [Fact]
    public void Barkod_okutmasi_sayfaya_olay_ve_durum_cubuguna_gelir()
    {
        var f = Ui.KasaAc();
        try
        {
            // Opens the barcode endpoint for writing and sends the text as ASCII, one byte per
            // character.
            void Okut(string s) { using var uc = new FileStream(Environment.GetEnvironmentVariable("BARKOD_UC")!, FileMode.Open, FileAccess.Write); uc.Write(Encoding.ASCII.GetBytes(s), 0, s.Length); }
            Thread.Sleep(500);
            // A carriage return ends a scan, so this becomes one barcode event with the code and
            // its length 13, and the status label shows it.
            Okut("8690000000017\r");
            var o = Kasa.OlayBekle(f, "barcode")[0];
            Assert.Equal(("8690000000017", 13), (o.GetProperty("kod").GetString(), o.GetProperty("uzunluk").GetInt32()));
            Assert.Equal("Barkod: 8690000000017", Ui.Calistir(() => ((Label)Ui.Al(f, "lblDurum")!).Text));
            // Empty and blank pieces between line ends must not produce events; only "42" follows,
            // and half a second later there are still exactly two.
            Okut("\r\n \r42\n");
            Assert.Equal("42", Kasa.OlayBekle(f, "barcode", 2)[1].GetProperty("kod").GetString());
            Thread.Sleep(500);
            Assert.Equal(2, Kasa.OlayBekle(f, "barcode", 2).Count);
        }
        finally { Kasa.Kapat(f); }
    }

    [Fact]
    public void Program_menusu_sayfanin_temasini_alir_ogeleri_calisir_ikinci_istekte_kapanir()
    {
        var f = Ui.KasaAc();
        try
        {
            Kasa.Tikla(f, "program_menu");
            // While open the menu also counts as one owned form, so OwnedForms returning to zero
            // shows it fully closed.
            Ui.Bekle(() => Ui.Al(f, "programMenu") is ContextMenuStrip { Visible: true } && f.OwnedForms.Length == 1, "menü");
            var m = Ui.Calistir(() => (ContextMenuStrip)Ui.Al(f, "programMenu")!);
            // On the sale screen the menu takes the page's dark theme, so its background
            // brightness is below 0.5.
            Assert.True(Ui.Calistir(() => m.BackColor.GetBrightness() < 0.5));
            Ui.Calistir(() => m.Items.Cast<ToolStripItem>().First(i => i.Text == "Uzaklaştır").PerformClick());
            // Uzaklaştır lowers the zoom from 1.0 to 0.9 and closes the menu.
            Ui.Bekle(() => ((Label)Ui.Al(f, "lblZoom")!).Text == "%90" && Ui.Al(f, "programMenu") is null && f.OwnedForms.Length == 0, "uzaklaştır");
            // ProgramMenusuGoster toggles: one call opens the menu, the next closes it.
            Ui.Calistir(() => Ui.Cagir(f, "ProgramMenusuGoster"));
            Ui.Bekle(() => Ui.Al(f, "programMenu") is ContextMenuStrip { Visible: true }, "yeniden açıldı");
            Ui.Calistir(() => Ui.Cagir(f, "ProgramMenusuGoster"));
            Ui.Bekle(() => Ui.Al(f, "programMenu") is null && f.OwnedForms.Length == 0, "ikinci istekte kapandı");
            Ui.Betik(f, "location.href='/index'");
            Kasa.SayfaBekle(f, "/index");
            Ui.Betik(f, "Kabuk.gonder('program_menu')");
            Ui.Bekle(() => Ui.Al(f, "programMenu") is ContextMenuStrip, "açık temada menü");
            // /index has a light theme, so the background brightness is above 0.5; the call after
            // it closes the menu again.
            Assert.True(Ui.Calistir(() => ((ContextMenuStrip)Ui.Al(f, "programMenu")!).BackColor.GetBrightness() > 0.5));
            Ui.Calistir(() => Ui.Cagir(f, "ProgramMenusuGoster"));
        }
        finally { Ui.Calistir(() => Ui.Cagir(f, "ZoomAyarla", 1.0)); Kasa.Kapat(f); }
    }

    [Fact]
    public void Cikis_giris_ekranina_dondurur_kapatma_dugmesi_sayfada_sorar()
    {
        int bas = Ui.Gunluk.Length;
        var f = Ui.KasaAc();
        // btnCikis disposes the form with FirmaDegistir set, and the log records the logout.
        Kasa.Dugme(f, "btnCikis");
        Ui.Bekle(() => f.IsDisposed, "çıkış");
        Assert.True(f.FirmaDegistir);
        Assert.Contains("cikis yapildi", Ui.Gunluk.Substring(bas));
        f = Ui.KasaAc();
        try
        {
            // Kapatma düğmesi sayfada sorar; cevap sayfadaki düğmeyle verilir
            void KapatVeCevapla(string dugme)
            {
                // Close does not close at once: the page shows a question in #hbMsOnay, polled for
                // up to 10 s, and the button whose text equals dugme is clicked.
                Ui.Calistir(() => f.Close());
                string sor = "document.getElementById('hbMsOnay')?document.getElementById('hbMsOnay').innerText:''";
                for (int i = 0; i < 50 && !Ui.Betik(f, sor).Contains("kapatılsın mı"); i++) Thread.Sleep(200);
                Ui.Betik(f, "[].filter.call(document.querySelectorAll('#hbMsOnay button'),function(b){return b.textContent==='" + dugme + "';})[0].click()");
            }
            KapatVeCevapla("Vazgeç");
            Thread.Sleep(1000);
            // After "Vazgeç" the form must still exist a second later.
            Assert.False(Ui.Calistir(() => f.IsDisposed));
            KapatVeCevapla("Evet, kapat");
            Ui.Bekle(() => f.IsDisposed, "kapandı");
            // Closing through the question leaves FirmaDegistir false, unlike logout.
            Assert.False(f.FirmaDegistir);
        }
        finally { Kasa.Kapat(f); }
    }

    [Fact]
    public void Tam_ekran_ust_cubugu_ve_kenarligi_gizler_geri_getirir()
    {
        var f = Ui.KasaAc();
        try
        {
            var sinir = Ui.Calistir(() => f.Bounds);
            Kasa.Tikla(f, "tam_ekran");
            Ui.Bekle(() => !((Panel)Ui.Al(f, "ustBar")!).Visible && f.FormBorderStyle == FormBorderStyle.None, "tam ekran");
            Ui.Betik(f, "document.exitFullscreen()");
            // Leaving full screen must restore the top bar, the sizable border and the exact
            // bounds saved before.
            Ui.Bekle(() => ((Panel)Ui.Al(f, "ustBar")!).Visible && f.FormBorderStyle == FormBorderStyle.Sizable && f.Bounds == sinir, "tam ekrandan çıkış");
        }
        finally { Kasa.Kapat(f); }
    }

    [Fact]
    public void Deneme_kipi_pdf_tam_ekran_menu_ve_cikis_gunluge_yazar()
    {
        int bas = Ui.Gunluk.Length;
        AnaForm.DenemeKipi = true;
        // Any exception from ShowDialog is caught into hata so the test can assert it stayed null;
        // the form is disposed when the dialog ends either way.
        Exception? hata = null;
        // Program.Main gibi kalıcı pencere döngüsünde
        var f = Ui.KasaAc(ac: a => Kasa.Gonder(() => { try { a.ShowDialog(); } catch (Exception ex) { hata = ex; } finally { a.Dispose(); } }));
        try
        {
            string pdf = Path.Combine(Path.GetTempPath(), "fis_" + Guid.NewGuid().ToString("N") + ".pdf");
            // The pdf option makes url_yazdir write to the given path; the path is JSON-serialized
            // so it is quoted and escaped as a script string, and en=58 shows up as 58mm in the
            // log.
            Ui.Betik(f, "Kabuk.gonder('url_yazdir',{url:location.origin+'/fis.php?en=58&yaz=1',pdf:" + System.Text.Json.JsonSerializer.Serialize(pdf) + "})");
            Ui.Bekle(() => File.Exists(pdf), "pdf");
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            Ui.Calistir(() => f.TamEkranDene());
            // Menü imlecin yerinde, kalkana gönderilen tıklamanın (300,300) üstünde açılır
            Ui.Fare(f, new Point(260, 260));
            Kasa.Tikla(f, "deneme_menu");
            Ui.Bekle(() => Ui.Gunluk.Substring(bas).Contains("menu denemesi | sayfaya tik"), "menü denemesi");
            Ui.SayfadaTikla(f, "deneme_cikis");
            // The wait ends on either disposal or a caught exception, so a failing dialog does not
            // run on to the timeout.
            Ui.Bekle(() => f.IsDisposed || hata is not null, "deneme çıkışı");
            Assert.Null(hata);
            string g = Ui.Gunluk.Substring(bas);
            // The log must record the PDF result, the border in and out of full screen, and that a
            // click on the page left the menu closed; hb_menu_koyu.png must also be in the temp
            // folder.
            Assert.Contains("url_yazdir PDF | ok=True | en=58mm", g);
            Assert.Contains("tam ekran denemesi | acik  : kenar=None", g);
            Assert.Contains("tam ekran denemesi | kapali: kenar=Sizable", g);
            Assert.Contains("menu denemesi | sayfaya tik   : menu=False kalkan=0", g);
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "hb_menu_koyu.png")));
        }
        finally { AnaForm.DenemeKipi = false; Kasa.Kapat(f); }
    }
}
