/*
 * Handles the parts of the main form that talk to the loaded page and to the printers. Pages post
 * JSON commands through the WebView2 message channel; CoreWebView2_WebMessageReceived checks the
 * sender's origin and dispatches them to confirmation replies, logging, tab commands, the program
 * menu and the printing helpers, and results return to the page through WebeOlayGonder. Questions
 * asked by SayfadaSor are drawn inside the page by OnayBetigi and completed when the matching
 * onay_cevap message arrives. CikisYap logs out by navigating the first tab to the logout address,
 * with a four-second timer that closes the window if that stalls. The login cover and the kasa.log
 * writer are here too.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelraNor;

// ANAFORM DEVAMI — Çıkış, sayfa içi onay, WebView2 betik iletişimi, ESC/POS yazdırma, KAPAK PERDESİ.
public partial class AnaForm
{
    /// <summary>
    /// Started from FormClosing, which cannot wait, so it runs as async void; if the user agrees,
    /// CikisYap closes the window through the logout path.
    /// </summary>
    private async void ProgramiKapatSor()
    {
        if (await SayfadaSor("NorriRo ERP kapatılsın mı?",
            "Açık masalar ve hesaplar kaybolmaz; program yeniden açılınca kaldığı yerden devam eder.", "Evet, kapat"))
            CikisYap(kapat: true);
    }

    /// <summary>
    /// Text for the test log: whether the program menu is visible and how many owned forms, such as
    /// the menu shield, exist.
    /// </summary>
    private string MenuHal() => "menu=" + (programMenu is { Visible: true }).ToString() + " kalkan=" + OwnedForms.Length;

    // Arka planın parlaklığından sayfanın koyu temada olup olmadığını çıkarır
    private async Task<bool> SayfaKoyuMu()
    {
        try
        {
            // The script reads the body's computed background colour and returns its luma
            // 0.299R+0.587G+0.114B, or -1 when fewer than three numbers are found; e.g.
            // rgb(30,36,51) gives 36, which counts as dark.
            string r = await AktifWeb!.CoreWebView2.ExecuteScriptAsync(
                "(function(){var m=(getComputedStyle(document.body).backgroundColor||'').match(/[0-9]+/g);if(!m||m.length<3)return -1;return Math.round(0.299*m[0]+0.587*m[1]+0.114*m[2]);})()");
            // A -1, an unparsable result or a thrown error keeps the current menuKoyu value.
            return int.TryParse(r, out int parlaklik) && parlaklik >= 0 ? parlaklik < 128 : menuKoyu;
        }
        catch { return menuKoyu; }
    }

    // ---------- Çıkış ----------

    // Sunucudaki oturum kapatılır; sunucu 4 sn içinde yanıt vermezse pencere yine de kapanır.
    private void CikisYap(bool kapat)
    {
        // Only the first exit request runs; later calls return at once, even ones asking for the
        // other kind of exit.
        if (cikisBasladi) return;
        cikisBasladi = true;
        cikisSonrasiKapat = kapat;
        // When the program is really closing outside test mode, a sortable timestamp is written to
        // yedek.flag next to the executable if hizmet.ps1 is present there; file errors are
        // ignored.
        if (kapat && !DenemeKipi)
        {
            try
            {
                string klasor = Path.GetDirectoryName(Guncelleyici.ExeYolu()) ?? "";
                if (File.Exists(Path.Combine(klasor, "hizmet.ps1")))
                    File.WriteAllText(Path.Combine(klasor, "yedek.flag"), DateTime.Now.ToString("s"));
            }
            catch { }
        }
        CoreWebView2? core = null;
        // The logout is sent through the first tab, not the active one.
        try { core = sekmeler.Count > 0 ? sekmeler[0].Web?.CoreWebView2 : null; } catch { }

        // Marks the close as approved so FormClosing does not ask again, records whether to return
        // to company selection, then closes.
        void Bitir()
        {
            if (IsDisposed) return;
            FirmaDegistir = !kapat;
            kapatOnayli = true;
            Close();
        }

        // No first-tab core, or closing in test mode, closes at once without contacting the
        // server.
        if (core is null || (DenemeKipi && kapat)) { Bitir(); return; }
        // Fallback: if the logout navigation has not closed the window within 4000 ms, this timer
        // closes it.
        var emniyet = new System.Windows.Forms.Timer { Interval = 4000 };
        emniyet.Tick += (_, _) =>
        {
            emniyet.Stop();
            emniyet.Dispose();
            if (!IsDisposed)
            {
                KasaGunluk("cikis: sunucu 4 sn icinde yanit vermedi — pencere yine de kapaniyor");
                Bitir();
            }
        };
        emniyet.Start();
        // Stops the fallback timer if the window closes by another path first.
        FormClosed += (_, _) => { try { emniyet.Stop(); emniyet.Dispose(); } catch { } };
        KasaGunluk("cikis istendi (" + (kapat ? "programi kapat" : "kullanici degistir") + ") — sunucudaki oturum kapatiliyor");
        // Navigating to base/logout makes NavigationStarting set cikisIstendi, and the completed
        // navigation then closes the form; if Navigate throws, the window closes at once.
        try { core.Navigate(temelAdres.TrimEnd('/') + "/logout"); }
        catch { emniyet.Stop(); Bitir(); }
    }

    // Onay sayfanın içinde sorulur; betik çalışmazsa sistem ileti kutusuna düşülür.
    private async Task<bool> SayfadaSor(string baslik, string metin, string evetYazi)
    {
        // In test mode every question counts as answered yes.
        if (DenemeKipi) return true;
        var core = AktifCore;
        if (core is not null)
        {
            // Each question gets its own id so that a reply is matched to its waiting task in
            // onayBekleyen.
            string id = Guid.NewGuid().ToString("N");
            var tcs = new TaskCompletionSource<bool>();
            onayBekleyen[id] = tcs;
            // The arguments are JSON-serialised and put in place of __ARG__, so the script
            // receives them as an object literal; its buttons read a.evet and a.hayir.
            string arg = JsonSerializer.Serialize(new { id, baslik, metin, evet = evetYazi, hayir = "Vazgeç" });
            string? r = null;
            try { r = await core.ExecuteScriptAsync(OnayBetigi.Replace("__ARG__", arg)); } catch { }
            // The script returns true once the dialog is in the page, and the answer arrives later
            // through onay_cevap. Any other result, or an exception, removes the entry and falls
            // back to a message box whose default button is No.
            if (r == "true") return await tcs.Task;
            onayBekleyen.Remove(id);
        }
        return MessageBox.Show(this, baslik + "\r\n\r\n" + metin, "NorriRo ERP", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private static async Task<bool> OturumSorusuVar(WebView2 w)
    {
        // Detects the page asking what to do with a session open on another device by the presence
        // of soSecimForm; any error counts as no.
        try { return await w.CoreWebView2.ExecuteScriptAsync("!!document.getElementById('soSecimForm')") == "true"; }
        catch { return false; }
    }

    // ---------- Yazıcılar ----------

    private ContextMenuStrip YaziciMenusu()
    {
        // Builds a new menu on each call so item texts show the current printer names; the program
        // menu reuses these items.
        var m = new ContextMenuStrip();
        m.Items.Add("Fiş yazıcısını seç" + (ayarlar.FisYazici != "" ? "  (" + ayarlar.FisYazici + ")" : ""), null, (_, _) =>
        {
            // A null selection means the user cancelled, and nothing is changed.
            string? sec = YaziciSecici.Sec(this, "Fiş Yazıcısı", ayarlar.FisYazici);
            if (sec is null) return;
            ayarlar.FisYazici = sec;
            // A failed save shows a red status, but the choice stays in the settings for this run.
            if (!ayarlar.CihazAyariKaydet()) DurumGoster("Yazıcı ayarı kaydedilemedi", false);
        });
        m.Items.Add("Etiket yazıcısını seç" + (ayarlar.EtiketYazici != "" ? "  (" + ayarlar.EtiketYazici + ")" : ""), null, (_, _) =>
        {
            string? sec = YaziciSecici.Sec(this, "Etiket Yazıcısı", ayarlar.EtiketYazici);
            if (sec is null) return;
            ayarlar.EtiketYazici = sec;
            if (!ayarlar.CihazAyariKaydet()) DurumGoster("Yazıcı ayarı kaydedilemedi", false);
        });
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Test fişi yazdır", null, (_, _) => TestFisiYazdir());
        m.Items.Add("Bu sayfayı yazdır (PDF/A4)", null, async (_, _) => await SayfaYazdir(null, false));
        return m;
    }

    private void TestFisiYazdir()
    {
        // Without a saved receipt printer, asks for one starting from the system default and saves
        // it before printing.
        string? yazici = ayarlar.FisYazici;
        if (string.IsNullOrEmpty(yazici))
        {
            yazici = YaziciSecici.Sec(this, "Test için Fiş Yazıcısı", Yazici.VarsayilanYazici());
            if (yazici is null) return;
            ayarlar.FisYazici = yazici;
            ayarlar.CihazAyariKaydet();
        }
        // An empty string from HamGonder means success; any other text is shown as the error.
        string hata = Yazici.HamGonder(yazici, Yazici.TestFisi(), "JalnoVan Test Fisi");
        if (hata != "")
        {
            MessageBox.Show(hata, "Yazdırma Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        DurumGoster("Test fişi gönderildi", true);
    }

    // ---------- Sayfadan gelen komutlar ----------

    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json;
        // A message that cannot be read as a string is ignored.
        try { json = e.TryGetWebMessageAsString(); } catch { return; }
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            // Messages are JSON objects with a cmd field; malformed JSON ends in the outer catch
            // and unknown commands match no case, so both are ignored.
            using var doc = JsonDocument.Parse(json);
            var kok = doc.RootElement;
            string? cmd = kok.TryGetProperty("cmd", out var c) ? c.GetString() : null;
            string? kaynak = null;
            // Source of the posting page; if it cannot be read, the origin check fails.
            try { kaynak = e.Source; } catch { }
            // Sekme açma/kapatma dışındaki komutları yalnız ERP sunucusunun sayfaları verebilir
            if (cmd != "yeni_sekme" && cmd != "sekme_kapat" && !ErpKokenMi(kaynak)) return;
            switch (cmd)
            {
                case "ping":
                    // Replies with the local time so the page can see that the bridge answers.
                    WebeOlayGonder(new { type = "pong", zaman = DateTime.Now.ToString("HH:mm:ss") });
                    break;
                case "onay_cevap":
                {
                    string? id = kok.TryGetProperty("id", out var idDeger) ? idDeger.GetString() : null;
                    // Any evet value other than JSON true counts as no; an unknown or already
                    // answered id is ignored, and the entry is removed before the task completes.
                    bool evet = kok.TryGetProperty("evet", out var evetDeger) && evetDeger.ValueKind == JsonValueKind.True;
                    if (id is null || !onayBekleyen.TryGetValue(id, out var tcs)) break;
                    onayBekleyen.Remove(id);
                    tcs.TrySetResult(evet);
                    break;
                }
                case "log":
                    KasaGunluk("sayfa | " + (kok.TryGetProperty("metin", out var metin) ? metin.GetString() : ""));
                    break;
                case "yeni_sekme":
                    // Opens a tab at the base address and activates it; the task is not awaited.
                    _ = SekmeOlustur(temelAdres, true);
                    break;
                case "program_menu":
                    // Deferred with BeginInvoke so the menu opens after this handler returns; the
                    // theme is read from the page only when no menu is already open.
                    BeginInvoke(new Action(async () =>
                    {
                        if (programMenu is null) menuKoyu = await SayfaKoyuMu();
                        ProgramMenusuGoster();
                    }));
                    break;
                case "deneme_menu":
                    // Test-only commands are ignored unless DenemeKipi is set.
                    if (DenemeKipi) BeginInvoke(DenemeMenu);
                    break;
                case "deneme_cikis":
                    if (DenemeKipi) BeginInvoke(() => CikisYap(false));
                    break;
                case "url_yazdir":
                {
                    string? url = kok.TryGetProperty("url", out var urlDeger) ? urlDeger.GetString() : null;
                    // A PDF path is accepted only in test mode; otherwise UrlYazdir sends the page
                    // to the receipt printer.
                    string? pdf = DenemeKipi && kok.TryGetProperty("pdf", out var pdfDeger) ? pdfDeger.GetString() : null;
                    _ = UrlYazdir(url, pdf);
                    break;
                }
                case "sekme_kapat":
                    // Closes the active tab; SekmeKapat refuses to close the last one.
                    SekmeKapat(aktif);
                    break;
                case "yazicilar":
                    WebeOlayGonder(new
                    {
                        type = "yazicilar", liste = Yazici.Yazicilar(), varsayilan = Yazici.VarsayilanYazici(),
                        fis = ayarlar.FisYazici, etiket = ayarlar.EtiketYazici
                    });
                    break;
                case "fis_yazdir":
                case "etiket_yazdir":
                {
                    bool etiket = cmd == "etiket_yazdir";
                    string? kayitli = etiket ? ayarlar.EtiketYazici : ayarlar.FisYazici;
                    // Printer choice order: a non-empty yazici field in the message, then the
                    // saved receipt or label printer, then the system default.
                    string? yazici = kok.TryGetProperty("yazici", out var y) && !string.IsNullOrEmpty(y.GetString()) ? y.GetString() : kayitli;
                    if (string.IsNullOrEmpty(yazici)) yazici = Yazici.VarsayilanYazici();
                    // The message object itself is turned into printer bytes using the configured
                    // code page.
                    byte[] veri = Yazici.FisBaytlari(kok, ayarlar.KodSayfasi);
                    string hata = Yazici.HamGonder(yazici, veri, etiket ? "JalnoVan Etiket" : "JalnoVan Fis");
                    YazdirmaSonucGonder(cmd, hata);
                    break;
                }
                case "ham_yazdir":
                {
                    // Same printer order as receipts, but with no label variant.
                    string? yazici = kok.TryGetProperty("yazici", out var y) && !string.IsNullOrEmpty(y.GetString()) ? y.GetString() : ayarlar.FisYazici;
                    if (string.IsNullOrEmpty(yazici)) yazici = Yazici.VarsayilanYazici();
                    byte[] veri = HamVeriCoz(kok, ayarlar.KodSayfasi);
                    string hata = Yazici.HamGonder(yazici, veri, "JalnoVan Ham");
                    YazdirmaSonucGonder(cmd, hata);
                    break;
                }
                case "sayfa_yazdir":
                {
                    string? yazici = kok.TryGetProperty("yazici", out var y) ? y.GetString() : null;
                    // sessiz defaults to true: only an explicit JSON false opens the print dialog.
                    bool sessiz = !kok.TryGetProperty("sessiz", out var s) || s.ValueKind != JsonValueKind.False;
                    _ = SayfaYazdir(yazici, sessiz);
                    break;
                }
            }
        }
        catch { }
    }

    // Olaylar yalnız ERP sunucusunun sayfasına gönderilir
    private void WebeOlayGonder(object olay)
    {
        if (AktifCore is null) return;
        string? kaynak = null;
        try { kaynak = AktifCore.Source; } catch { }
        // If the active tab is showing another site, the event is dropped, not queued.
        if (!ErpKokenMi(kaynak)) return;
        AktifCore.PostWebMessageAsJson(JsonSerializer.Serialize(olay));
    }

    // ---------- Barkod ----------

    private void BarkodIsle(string kod)
    {
        // The code goes to the active page as a barcode event together with its length, and is
        // shown in the status label.
        WebeOlayGonder(new { type = "barcode", kod, uzunluk = kod.Length });
        DurumGoster("Barkod: " + kod, true);
    }

    private void DurumGoster(string metin, bool basarili)
    {
        lblDurum.Text = metin;
        // Green for success, red otherwise; restarting the timer keeps the label up for 2.5 s
        // after the latest message.
        lblDurum.BackColor = basarili ? Color.FromArgb(25, 135, 84) : Color.FromArgb(176, 42, 55);
        lblDurum.Visible = true;
        KonumlandirSagButonlar();
        durumTimer.Stop();
        durumTimer.Start();
    }

    // ---------- ESC/POS yazdırma ----------

    private void YazdirmaSonucGonder(string komut, string? hata)
    {
        // Null and empty error text both mean success.
        bool ok = string.IsNullOrEmpty(hata);
        WebeOlayGonder(new { type = "yazdirma_sonuc", cmd = komut, ok, hata = hata ?? "" });
        DurumGoster(ok ? "Yazdırıldı" : "Yazdırma hatası", ok);
    }

    // "veri" base64 ise çözülür; değilse metindeki \n, \r kaçışları gerçek satır sonlarına çevrilir.
    private static byte[] HamVeriCoz(JsonElement kok, int kodSayfasi)
    {
        // A missing veri field gives an empty string; with base64 true, invalid base64 yields an
        // empty byte array rather than an error.
        string veri = kok.TryGetProperty("veri", out var v) ? v.GetString() ?? "" : "";
        if (kok.TryGetProperty("base64", out var b) && b.ValueKind == JsonValueKind.True)
        {
            try { return Convert.FromBase64String(veri); }
            catch { return Array.Empty<byte>(); }
        }
        // E.g. the text A\nB with a literal backslash and n becomes A, a real newline, B before
        // being encoded with the code page.
        return Yazici.MetinBaytlari(veri.Replace("\\n", "\n").Replace("\\r", "\r"), kodSayfasi);
    }

    // Fiş sayfasını görünmez bir WebView2'de açıp kâğıt genişliğine (en=mm) göre sessizce yazdırır.
    private async Task UrlYazdir(string? url, string? pdfYolu = null)
    {
        // Declared outside the try so the finally block removes and disposes the hidden view on
        // every path.
        WebView2? w = null;
        try
        {
            if (string.IsNullOrEmpty(url) || ortam is null) return;
            // Only addresses beginning with the base address are printed; a null base is replaced
            // by ~, which ordinary addresses do not begin with.
            if (!url.StartsWith(temelAdres ?? "~", StringComparison.OrdinalIgnoreCase))
            {
                YazdirmaSonuc(false, "adres bu sunucuya ait değil");
                return;
            }
            string? hedef = ayarlar.FisYazici;
            // PDF output needs no printer; otherwise a missing receipt printer is asked for once
            // and saved.
            if (pdfYolu is null && string.IsNullOrEmpty(hedef))
            {
                hedef = YaziciSecici.Sec(this, "Fiş Yazıcısı", Yazici.VarsayilanYazici());
                if (hedef is null)
                {
                    YazdirmaSonuc(false, "fiş yazıcısı seçilmedi");
                    return;
                }
                ayarlar.FisYazici = hedef;
                ayarlar.CihazAyariKaydet();
            }
            int enMm = 80;
            // Paper width in mm from an en= query value of two or three digits, clamped to
            // 40..210, default 80; e.g. en=58 gives 58, en=300 gives 210, en=20 gives 40.
            var en = Regex.Match(url, @"[?&]en=(\d{2,3})");
            if (en.Success) enMm = Math.Max(40, Math.Min(210, int.Parse(en.Groups[1].Value)));

            // Width in pixels at 96 per inch plus 20 px; for 80 mm that is (int)(7680/25.4) = 302,
            // plus 20 = 322.
            w = new WebView2 { Bounds = new Rectangle(0, 0, (int)(enMm * 96 / 25.4) + 20, 600), TabStop = false };
            // Added to the content panel so it gets a window, then sent behind the visible tab.
            icerik.Controls.Add(w);
            w.SendToBack();
            await w.EnsureCoreWebView2Async(ortam);
            var core = w.CoreWebView2;
            var yuklendi = new TaskCompletionSource<bool>();
            core.NavigationCompleted += (_, e) => yuklendi.TrySetResult(e.IsSuccess);
            // Replacing window.print with an empty function keeps the page's own print call from
            // opening a dialog.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.print = function () {};");
            // Drops a yaz=1 parameter, e.g. fis.php?yaz=1&id=5 becomes fis.php?id=5.
            core.Navigate(Regex.Replace(url, "([?&])yaz=1&?", "$1"));
            // Gives up if loading has not succeeded within 15 s.
            if (await Task.WhenAny(yuklendi.Task, Task.Delay(15000)) != yuklendi.Task || !yuklendi.Task.Result)
            {
                YazdirmaSonuc(false, "fiş sayfası açılamadı");
                return;
            }
            // Short pause so the layout settles before measuring.
            await Task.Delay(350);
            double yukPx = 600;
            try
            {
                // Content height in CSS pixels; a result of 50 or less keeps the 600 px default.
                string olcum = await core.ExecuteScriptAsync("Math.ceil(document.body ? document.body.getBoundingClientRect().bottom + window.scrollY : document.documentElement.scrollHeight)");
                if (double.TryParse(olcum, NumberStyles.Any, CultureInfo.InvariantCulture, out double px) && px > 50) yukPx = px;
            }
            catch { }

            var ayar = core.Environment.CreatePrintSettings();
            ayar.ShouldPrintBackgrounds = true;
            ayar.ShouldPrintHeaderAndFooter = false;
            ayar.MarginTop = ayar.MarginBottom = ayar.MarginLeft = ayar.MarginRight = 0;
            ayar.ScaleFactor = 1;
            // Page size in inches: width mm/25.4, height content px/96 + 0.25, at least 1.5; e.g.
            // 80 mm and 960 px give 3.15 x 10.25 inches.
            ayar.PageWidth = enMm / 25.4;
            ayar.PageHeight = Math.Max(1.5, yukPx / 96 + 0.25);
            if (pdfYolu is not null)
            {
                // PDF mode writes the file and reports without touching a printer.
                bool ok = await core.PrintToPdfAsync(pdfYolu, ayar);
                KasaGunluk("url_yazdir PDF | ok=" + ok + " | en=" + enMm + "mm | icerik=" + yukPx + "px | kagit=" +
                    ayar.PageWidth.ToString("0.00") + "x" + ayar.PageHeight.ToString("0.00") + " inc | " + pdfYolu);
                YazdirmaSonuc(ok, ok ? "" : "PDF yazılamadı");
                return;
            }
            ayar.PrinterName = hedef;
            // PrinterUnavailable gets its own message naming the printer; other statuses are
            // reported by name.
            var durum = await core.PrintAsync(ayar);
            bool basarili = durum == CoreWebView2PrintStatus.Succeeded;
            KasaGunluk("url_yazdir | yazici=" + hedef + " | durum=" + durum + " | en=" + enMm + "mm | icerik=" + yukPx + "px");
            YazdirmaSonuc(basarili, basarili ? "" : durum == CoreWebView2PrintStatus.PrinterUnavailable
                ? "yazıcıya ulaşılamadı: " + hedef : "yazdırılamadı (" + durum + ")");
        }
        catch (Exception ex)
        {
            KasaGunluk("url_yazdir hatasi: " + ex.Message);
            YazdirmaSonuc(false, ex.Message);
        }
        finally
        {
            if (w is not null)
            {
                try { icerik.Controls.Remove(w); w.Dispose(); } catch { }
            }
        }
    }

    private void YazdirmaSonuc(bool ok, string mesaj)
    {
        // Results carry cmd url_yazdir so the page can tell them from direct print results; errors
        // while posting are ignored.
        try { WebeOlayGonder(new { type = "yazdirma_sonuc", cmd = "url_yazdir", ok, mesaj }); } catch { }
    }

    // Sessiz değilse tarayıcının yazdırma penceresi açılır; sessizse seçilen (ya da fiş/varsayılan) yazıcıya gider.
    private async Task SayfaYazdir(string? yaziciAdi, bool sessiz)
    {
        var core = AktifCore;
        // With no active tab nothing happens and the page gets no result.
        if (core is null) return;
        try
        {
            if (!sessiz)
            {
                // The dialog path returns without reporting a result.
                core.ShowPrintUI();
                return;
            }
            // Same fallback order as receipt printing: requested name, saved receipt printer,
            // system default.
            string? yazici = yaziciAdi;
            if (string.IsNullOrEmpty(yazici)) yazici = ayarlar.FisYazici;
            if (string.IsNullOrEmpty(yazici)) yazici = Yazici.VarsayilanYazici();
            var ayar = core.Environment.CreatePrintSettings();
            ayar.PrinterName = yazici;
            ayar.ShouldPrintBackgrounds = true;
            var durum = await core.PrintAsync(ayar);
            bool ok = durum == CoreWebView2PrintStatus.Succeeded;
            WebeOlayGonder(new { type = "yazdirma_sonuc", cmd = "sayfa_yazdir", ok, durum = durum.ToString() });
            DurumGoster(ok ? "Sayfa yazdırıldı" : "Yazdırma: " + durum, ok);
        }
        catch
        {
            DurumGoster("Yazdırma hatası", false);
        }
    }

    // ---------- Kapak perdesi ----------

    private void PerdeKur()
    {
        // The cover fills the content panel; SekmeSec brings it forward after each tab switch, so
        // it stays above the pages until PerdeKaldir.
        kasaPerde = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(33, 37, 41) };
        kasaPerde.Controls.Add(new Label
        {
            Text = "Giriş yapılıyor, lütfen bekleyin…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White, Font = new Font("Segoe UI", 14f)
        });
        icerik.Controls.Add(kasaPerde);
    }

    private void PerdeKaldir(string neden)
    {
        // Once removed, later calls return at once and log nothing.
        if (kasaPerde is null) return;
        KasaGunluk("perde kalkti — " + neden);
        try { icerik.Controls.Remove(kasaPerde); kasaPerde.Dispose(); } catch { }
        kasaPerde = null;
    }

    private static void KasaGunluk(string satir)
    {
        // kasa.log in the settings folder, one timestamped line per call; write errors are
        // swallowed so logging cannot break the caller.
        try { File.AppendAllText(Path.Combine(Ayarlar.Klasor(), "kasa.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + satir + Environment.NewLine); }
        catch { }
    }

    internal void DenemeBetik(string js)
    {
        // The returned task is not awaited, so only synchronous failures reach the catch.
        try { AktifCore?.ExecuteScriptAsync(js); }
        catch (Exception ex) { KasaGunluk("deneme betigi hatasi: " + ex.Message); }
    }

    // ---------- Sekme veri modeli ve çubuk ----------

    private class Sekme
    {
        /// <summary>
        /// One tab: its WebView2, and the strip box holding the title label and close button.
        /// </summary>
        public WebView2 Web = null!;
        public Panel Kutu = null!;
        public Label Baslik = null!;
        public Button Kapat = null!;
        /// <summary>
        /// True while a navigation is in progress; such tabs count as settling, and ZoomSenkron
        /// corrects their zoom.
        /// </summary>
        public bool ZoomYalit;
        /// <summary>
        /// Millisecond timestamp of the last completed navigation; Yerlesiyor treats the tab as
        /// settling for 2 s after it.
        /// </summary>
        public long NavBitisTick;
    }
}
