/*
 * Creates and manages the tabs, each a WebView2 in the shared environment with the bridge script
 * injected, and drives the startup flow on the first tab. After each navigation of that tab,
 * NavigationCompleted fills in the login form up to three times, completes company, branch and
 * year selection when there is a single choice, then sends the tab once to the POS screen and
 * lifts the cover; states that need the user lift it early. The same handler closes the form after
 * a logout navigation. Zoom is one setting applied to every tab and re-applied by the timer while
 * tabs settle. Downloads, error reports, the program menu, full screen and script escaping are
 * here too.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PelraNor;

// ANAFORM DEVAMI — WebView2 kurulumu, çıkış/oturum akışı, sekmeler, yazdırma.
public partial class AnaForm
{
    // ---------- WebView ayarlarının kapısı ----------

    private async Task<Sekme> SekmeOlustur(string? url, bool aktifYap)
    {
        // Created hidden and added to the panel before its core is initialised; SekmeSec makes it
        // visible.
        var web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        icerik.Controls.Add(web);
        // All tabs use the one environment, so they share its profile, cookies and login.
        await web.EnsureCoreWebView2Async(ortam);

        var s = new Sekme { Web = web, Kutu = new Panel { BackColor = Color.FromArgb(73, 80, 87), Height = 26 } };
        s.Baslik = new Label
        {
            AutoSize = false, ForeColor = Color.White, Font = new Font("Segoe UI", 8.5f),
            TextAlign = ContentAlignment.MiddleLeft, Text = "Yeni sekme", Dock = DockStyle.Fill,
            Padding = new Padding(8, 0, 0, 0), Cursor = Cursors.Hand
        };
        s.Kapat = new Button
        {
            Text = "✕", Width = 24, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat,
            ForeColor = Color.Gainsboro, BackColor = Color.FromArgb(73, 80, 87),
            Font = new Font("Segoe UI", 8f)
        };
        s.Kapat.FlatAppearance.BorderSize = 0;
        s.Kapat.Click += (_, _) => SekmeKapat(s);
        // Tıklama ve sürükleme sekmenin düğmesine de verilir: başlık etiketinin üstünde çalışsın.
        s.Baslik.Click += (_, _) => SekmeSec(s);
        s.Kutu.Click += (_, _) => SekmeSec(s);
        // Middle click closes the tab on release; left click selects it and starts a drag, which MouseMove
        // turns into reordering.
        MouseEventHandler dn = (_, e) =>
        {
            // A left press marks this tab as dragged and selects it.
            if (e.Button == MouseButtons.Left) { surukleniyor = s; SekmeSec(s); }
        };
        MouseEventHandler mv = (_, _) =>
        {
            // Ignores moves when no drag started or the left button is no longer held.
            if (surukleniyor is null || (Control.MouseButtons & MouseButtons.Left) == 0) return;
            // Cursor position in strip coordinates, since the event may come from either the label
            // or the box.
            var ekran = sekmeSerit.PointToClient(Cursor.Position);
            // E.g. with 190 px tabs the step is 193, so X = 400 gives (400-4)/193 = 2 and the
            // dragged tab moves to index 2 while the mouse is still moving.
            int hedef = HedefIndeks(ekran.X), eski = sekmeler.IndexOf(surukleniyor);
            if (hedef >= 0 && eski >= 0 && hedef != eski)
            {
                sekmeler.RemoveAt(eski); sekmeler.Insert(hedef, surukleniyor); SeridiDuzenle();
            }
        };
        MouseEventHandler up = (_, e) =>
        {
            surukleniyor = null;
            if (e.Button == MouseButtons.Middle) SekmeKapat(s);
        };
        s.Kutu.MouseDown += dn; s.Baslik.MouseDown += dn;
        s.Kutu.MouseMove += mv; s.Baslik.MouseMove += mv;
        s.Kutu.MouseUp += up;   s.Baslik.MouseUp += up;
        s.Kutu.Controls.Add(s.Baslik);
        s.Kutu.Controls.Add(s.Kapat);
        sekmeSerit.Controls.Add(s.Kutu);

        var core = s.Web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = true;  // sağ tık: geri/yenile, kopyala-yapıştır
        core.Settings.IsStatusBarEnabled = false;
        // Applies the saved zoom before the first page loads.
        ZoomUygula(s);
        // The bridge script runs in each new document of this tab and receives the company code,
        // version and ERP origin.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(Kopru.BetikOlustur(firmaKodu, SURUM, ErpKoken));
        // Every tab shares this handler; its replies go to the active tab through WebeOlayGonder.
        core.WebMessageReceived += CoreWebView2_WebMessageReceived;
        core.NewWindowRequested += YeniPencereIstendi;
        // Sayfa tam ekrana geçince üst çubuk ve pencere kenarlığı gizlenir
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            try { TamEkranUygula(core.ContainsFullScreenElement); } catch { }
        };
        // İndirmeler kullanıcının İndirilenler klasörüne, benzersiz bir adla kaydedilir
        core.DownloadStarting += (_, ev) =>
        {
            try
            {
                // The file name WebView2 suggests is kept but placed in the user's Downloads
                // folder, with (1), (2) and so on added when the name is taken.
                var ad = Path.GetFileName(ev.ResultFilePath);
                if (string.IsNullOrEmpty(ad)) ad = "indirilen";
                ev.ResultFilePath = BenzersizYol(IndirilenlerKlasoru(), ad);
                var op = ev.DownloadOperation;
                op.StateChanged += (_, _) =>
                {
                    // IsHandleCreated prevents BeginInvoke on a window whose handle is gone; the
                    // status update runs on the UI thread.
                    if (op.State == CoreWebView2DownloadState.Completed && IsHandleCreated)
                        BeginInvoke(() => DurumGoster("İndirildi: " + Path.GetFileName(op.ResultFilePath), true));
                };
            }
            catch { }
        };
        core.DocumentTitleChanged += (_, _) =>
        {
            string b = core.DocumentTitle;
            // An empty title shows Sayfa; the tooltip holds the full title the narrow box may cut
            // off.
            s.Baslik.Text = string.IsNullOrWhiteSpace(b) ? "Sayfa" : b;
            baslikIpucu.SetToolTip(s.Baslik, s.Baslik.Text);
        };
        // Zoom, navigasyon bittikten sonra uygulanır
        core.NavigationStarting += (_, e) =>
        {
            KasaGunluk("nav basliyor -> " + (e.Uri ?? "(bos)") + (e.IsRedirected ? "  [yonlendirme]" : ""));
            // Logout is detected when navigation starts, so that the completed navigation can
            // close the window.
            if (CikisAdresiMi(e.Uri))
            {
                cikisIstendi = true;
                KasaGunluk("CIKIS ADRESI YAKALANDI");
            }
            else if ((e.Uri ?? "").IndexOf("index?vazgec=1", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                cikisIstendi = true;   // "Vazgeç" da çıkış sayılır, bekleme sonsuza dek sürmesin
                KasaGunluk("OTURUM SORUSUNDAN VAZGECILDI");
            }
            s.ZoomYalit = true;                  // navigasyon sürerken dokunma
        };
        core.NavigationCompleted += async (_, e) =>
        {
            // Zoom is applied again after every completed navigation, and the 2 s settling window
            // starts from now.
            ZoomUygula(s);
            s.ZoomYalit = false;
            // Milliseconds: ticks divided by ticks per millisecond.
            s.NavBitisTick = Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
            // A logout seen on any tab closes the form here; FirmaDegistir tells the caller
            // whether to return to company selection.
            if (cikisIstendi)
            {
                KasaGunluk("cikis yapildi — kabugun giris ekranina donuluyor");
                BeginInvoke(() =>
                {
                    FirmaDegistir = !cikisSonrasiKapat;
                    kapatOnayli = true;     // Çıkış programı kapatırken de araya soru girmesin
                    Close();
                });
            }
            else if (sekmeler.Count > 0 && s == sekmeler[0])
            {
                // Oturum başka cihazda açıksa kullanıcının seçimi beklenir; otomatik girişi atla
                bool sorusu = await OturumSorusuVar(s.Web);
                if (sorusu)
                {
                    // Counted as logged in so later steps are not blocked, and the cover comes off
                    // so the user can answer.
                    girisGonderildi = true;
                    KasaGunluk("oturum sorusu (baska cihazda acik) — kullanicinin secimi bekleniyor");
                    PerdeKaldir("oturum sorusu");
                }
                else if (e.IsSuccess)
                {
                    // no-form is assumed when auto login is not tried; after three submissions the
                    // form is only checked for.
                    string sonuc = "no-form";
                    if (otoGirisSayaci < OtoGirisEnFazla)
                    {
                        // Each submission counts toward the limit and clears kasayaGidildi,
                        // allowing another trip to the POS screen.
                        sonuc = await OtomatikGiris(s.Web);
                        KasaGunluk("otomatik giris sonucu = " + sonuc);
                        if (sonuc == "submitted") { otoGirisSayaci++; kasayaGidildi = false; }
                        // A page without a login form counts as already logged in.
                        if (sonuc == "submitted" || sonuc == "no-form") girisGonderildi = true;
                    }
                    else if (await s.Web.CoreWebView2.ExecuteScriptAsync("!!document.getElementById('loginForm')") == "true")
                    {
                        sonuc = "form-acik";
                        PerdeKaldir("giris formu " + OtoGirisEnFazla + " denemeden sonra hala acik");
                    }
                    string bekle = "";
                    // Şube listesi sunucudan gelene dek firma seçimi en fazla 6 kez denenir
                    for (int i = 0; i < 6; i++)
                    {
                        // Up to 6 tries 400 ms apart, about 2.4 s, for the branch list to fill
                        // after a company is chosen.
                        bekle = await FirmaSecTamamla(s.Web);
                        if (bekle != "sube-bekleniyor") { KasaGunluk("firma secimi = " + bekle); break; }
                        await Task.Delay(400);
                    }
                    // Programın tek başına yapamadığı seçimde kullanıcı beklenir
                    if (bekle.StartsWith("coklu-") || bekle == "yil-yok" || bekle == "dugme-yok") PerdeKaldir("firma secimi: " + bekle);
                    // Giriş ve firma seçimi bitti: ilk sekme bir kez kasa ekranına gider, o yüklenince perde kalkar
                    else if (bekle == "sayfa-degil" && sonuc == "no-form" && girisGonderildi && ErpKokenMi(s.Web.CoreWebView2.Source))
                    {
                        // Reached only on an ERP page with neither the company form nor a login
                        // form; the first such page triggers the POS navigation and the POS page
                        // itself lifts the cover.
                        if (!kasayaGidildi) { kasayaGidildi = true; s.Web.CoreWebView2.Navigate(KasaAdresi()); }
                        else PerdeKaldir("kasa ekrani acildi");
                    }
                }
                else PerdeKaldir("ilk sayfa yuklenemedi");
            }
        };

        // The tab joins the list before navigating, so its first load already sees it as
        // sekmeler[0] when it is the first tab.
        sekmeler.Add(s);
        // A null url leaves the tab blank, as for new-window requests that supply their own
        // target.
        if (!string.IsNullOrEmpty(url)) core.Navigate(url);
        if (aktifYap) SekmeSec(s);
        // The strip appears from the second tab on.
        sekmeSerit.Visible = sekmeler.Count > 1;
        SeridiDuzenle();
        return s;
    }

    private void SekmeSec(Sekme? s)
    {
        if (s is null) return;
        // Only the chosen tab's WebView2 is shown; the others keep their pages loaded.
        aktif = s;
        foreach (var x in sekmeler)
        {
            bool oz = x == s;
            x.Web.Visible = oz;
            x.Kutu.BackColor = oz ? Color.FromArgb(108, 117, 125) : Color.FromArgb(73, 80, 87);
            x.Kapat.BackColor = x.Kutu.BackColor;   // kapatma düğmesi kutunun rengini alır
        }
        s.Web.BringToFront();
        // Keeps the login cover above the newly fronted page.
        kasaPerde?.BringToFront();
        ZoomUygula(s);
        try { s.Web.Focus(); } catch { }
    }

    /// <summary>
    /// A tab is settling while navigation runs or within 2000 ms after it finished; e.g. finished
    /// at 10000 ms, it stops settling at 12000.
    /// </summary>
    private static bool Yerlesiyor(Sekme s) => s.ZoomYalit || Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000) - s.NavBitisTick < 2000;

    // Navigasyon sürerken ve bittikten sonraki 2 sn içinde oranı toparla; her 250 ms'de bir (ucuz: değer karşılaştırması)
    private void ZoomSenkron()
    {
        // Every tick, only settling tabs whose zoom differs from the setting by more than 0.001
        // are corrected, pulling back pages that change zoom while loading.
        foreach (var x in sekmeler)
            if (Yerlesiyor(x)) try { if (x.Web?.CoreWebView2 is not null && Math.Abs(x.Web.ZoomFactor - ayarlar.Zoom) > 0.001) x.Web.ZoomFactor = ayarlar.Zoom; } catch { }
    }

    /// <summary>
    /// Styles a 28x30 bold zoom button at the given x.
    /// </summary>
    private void ZoomButonu(Button b, string metin, int x)
    {
        b.Text = metin; b.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
        b.ForeColor = Color.White; b.BackColor = Color.FromArgb(52, 58, 64);
        b.Bounds = new Rectangle(x, 5, 28, 30);
    }

    private void ZoomKademeDegistir(int yon)
    {
        // Finds the step nearest the current zoom, moves one step and clamps at the ends; e.g.
        // zoom 0.72 is nearest 0.75, so plus gives 0.8, minus 0.67, and plus at 1.5 stays at 1.5.
        int at = 0;
        double best = double.MaxValue;
        for (int i = 0; i < ZoomKademe.Length; i++)
            if (Math.Abs(ZoomKademe[i] - ayarlar.Zoom) < best) { best = Math.Abs(ZoomKademe[i] - ayarlar.Zoom); at = i; }
        at = Math.Max(0, Math.Min(ZoomKademe.Length - 1, at + yon));
        ZoomAyarla(ZoomKademe[at]);
    }

    private void ZoomAyarla(double oran)
    {
        ayarlar.Zoom = oran;            // kullanıcı seçimi
        ayarlar.ZoomKullanici = true;
        // Saved at once so the zoom survives a restart.
        ayarlar.CihazAyariKaydet();
        // Applied to every open tab at once; new tabs get it in SekmeOlustur.
        foreach (var x in sekmeler)
            try { if (x.Web?.CoreWebView2 is not null) x.Web.ZoomFactor = oran; } catch { }
        ZoomEtiketiGuncelle();
    }

    /// <summary>
    /// E.g. zoom 1.25 shows %125.
    /// </summary>
    private void ZoomEtiketiGuncelle() => lblZoom.Text = "%" + Math.Round(ayarlar.Zoom * 100).ToString();

    // İstenen zoom'u sekmeye uygular; bu sırada sekme yerleşiyor sayılır
    private void ZoomUygula(Sekme? s)
    {
        if (s?.Web?.CoreWebView2 is null) return;
        // The settling flag is raised only for the change and then restored, so the tab's
        // navigation state is kept.
        bool onceki = s.ZoomYalit;
        s.ZoomYalit = true;
        try { if (Math.Abs(s.Web.ZoomFactor - ayarlar.Zoom) > 0.001) s.Web.ZoomFactor = ayarlar.Zoom; }
        catch { }
        finally { s.ZoomYalit = onceki; }
    }

    private void SekmeKapat(Sekme? s)
    {
        if (s is null || sekmeler.Count <= 1) return;   // son sekme kapanmaz
        // When the active tab closes, the tab to its left becomes active, or the new first tab if
        // it was first.
        int idx = sekmeler.IndexOf(s);
        sekmeler.Remove(s);
        // Box and view are removed from their panels and disposed; failures there are ignored so
        // the list stays consistent.
        try { sekmeSerit.Controls.Remove(s.Kutu); s.Kutu.Dispose(); } catch { }
        try { icerik.Controls.Remove(s.Web); s.Web.Dispose(); } catch { }
        if (ReferenceEquals(aktif, s)) SekmeSec(sekmeler[Math.Max(0, idx - 1)]);
        sekmeSerit.Visible = sekmeler.Count > 1;
        SeridiDuzenle();
    }

    // Sekmeler serit boyunca eşit paylaşılır; dar pencerede sıkışır.
    private void SeridiDuzenle()
    {
        // Tabs are 190 px while they fit; otherwise they share the width minus a 3 px gap, not
        // below 90. E.g. an 800 px strip fits 792/193 = 4; with 6 tabs each is 792/6-3 = 129.
        const int sol = 4, enAz = 90, enCok = 190, bosluk = 3;
        int g = Math.Max(1, (sekmeSerit.Width - 8) / (enCok + bosluk));
        int w = sekmeler.Count <= g ? enCok : Math.Max(enAz, (sekmeSerit.Width - 8) / sekmeler.Count - bosluk);
        // Stored for HedefIndeks.
        sonSekmeGenislik = w;
        int x = sol;
        foreach (var b in sekmeler) { b.Kutu.SetBounds(x, 3, w, 26); x += w + bosluk; }
    }

    // Taşımada fare koordinatının hangi sekme düğmesinin üstünde olduğu; sonuç geçerli sıralara sıkıştırılır.
    private int HedefIndeks(int x)
    {
        // Step is tab width plus gap; an X left of the first tab or past the last is clamped to
        // the first or last index.
        int adim = sonSekmeGenislik + 3;
        if (adim <= 0) return -1;
        int i = (x - 4) / adim;
        return Math.Max(0, Math.Min(sekmeler.Count - 1, i));
    }

    // ---------- Başlatma ----------
    private async Task WebBaslat()
    {
        try
        {
            // A null browser folder selects the installed runtime; the app's own user data folder
            // holds the profile, including cookies, between runs.
            ortam = await CoreWebView2Environment.CreateAsync(null, Ayarlar.WebView2VeriKlasoru());
        }
        catch (Exception ex)
        {
            // Without a runtime the form closes right after the message.
            MessageBox.Show(
                "WebView2 çalışma zamanı başlatılamadı.\r\n\r\n" +
                "Microsoft Edge WebView2 Runtime kurulu olmalı.\r\n" +
                "İndirme: https://developer.microsoft.com/microsoft-edge/webview2/\r\n\r\n" +
                "Hata: " + ex.Message,
                "WebView2 Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        // The cover is up before the first tab exists, so the login steps run behind it.
        PerdeKur();
        await SekmeOlustur(temelAdres, aktifYap: true);
        // Barcode listening and the zoom timer start only after the first tab has been created.
        barkod.Baslat();
        ZoomEtiketiGuncelle();
        zoomTimer.Start();
        KonumlandirSagButonlar();
    }

    // Aynı sayfayı gösteren sekmeyi bulur.
    // Yol (sunan ev + betik adı), en sondaki sorgu/çapa/döküm eki yok sayılarak karşılaştırılır.
    private Sekme? AyniSayfaSekmesi(string? adres)
    {
        static string? Yol(string? v)
        {
            try
            {
                var u = new Uri(v!);
                var yol = u.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                if (yol.EndsWith(".php")) yol = yol[..^4];   // "stok" ile "stok.php" aynı sayfadır
                return u.Host.ToLowerInvariant() + ":" + u.Port + yol;
            }
            catch { return null; }
        }
        var hedef = Yol(adres);
        // An address that does not parse matches no tab.
        if (hedef is null) return null;
        foreach (var s in sekmeler)
        {
            // The first tab whose current page has the same key is returned.
            try { if (s.Web?.CoreWebView2 != null && Yol(s.Web.CoreWebView2.Source) == hedef) return s; }
            catch { }
        }
        return null;
    }

    // Gerçek adresler yeni sekmede, boş (about:blank) pencereler ayrı açılır pencerede açılır; diğerleri yok sayılır.
    private async void YeniPencereIstendi(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        string adres = (e.Uri ?? "").Trim();
        string kucuk = adres.ToLowerInvariant();
        bool gercekAdres = kucuk.StartsWith("http://") || kucuk.StartsWith("https://");
        // E.g. javascript:void(0) or mailto:x is neither a real nor a blank address, so it is only
        // marked handled.
        bool bosAdres = adres == "" || kucuk.StartsWith("about:blank");
        // The deferral lets the handler await the new tab or pop-up before WebView2 reads
        // e.NewWindow.
        var def = e.GetDeferral();
        try
        {
            // A blank tab is created and handed over as the target, and WebView2 loads the
            // requested address in it.
            if (gercekAdres) { var yeni = await SekmeOlustur(null, true); e.NewWindow = yeni.Web.CoreWebView2; e.Handled = true; return; }
            // A blank window goes to a pop-up form owned by this window, once that form reports
            // its core is ready.
            if (bosAdres)
            { var pop = new PopupForm(ortam, ayarlar); pop.Show(this); await pop.HazirAsync(); e.NewWindow = pop.CoreWebView2; e.Handled = true; return; }
            e.Handled = true;   // javascript:/mailto vb.: yok say, yeni iç pencere açılmasın
        }
        catch { e.Handled = true; }
        finally { def.Complete(); }   // ertelemeyi her durumda tamamla
    }

    // ---------- Sayfayı indir ----------

    private static string IndirilenlerKlasoru()
    {
        // Downloads under the user profile, created if missing; the path is returned even if
        // creation fails.
        var k = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        try { if (!Directory.Exists(k)) Directory.CreateDirectory(k); } catch { }
        return k;
    }

    /// <summary>
    /// E.g. with rapor.pdf present, tries rapor (1).pdf through rapor (999).pdf, then adds six
    /// characters of a new GUID.
    /// </summary>
    private static string BenzersizYol(string klasor, string ad)
    {
        var yol = Path.Combine(klasor, ad);
        if (!File.Exists(yol)) return yol;
        string aday = Path.GetFileNameWithoutExtension(ad), uz = Path.GetExtension(ad);
        for (int i = 1; i < 1000; i++)
        {
            yol = Path.Combine(klasor, aday + " (" + i + ")" + uz);
            if (!File.Exists(yol)) return yol;
        }
        return Path.Combine(klasor, aday + "_" + Guid.NewGuid().ToString("N")[..6] + uz);
    }

    // Açık belgeyi (PDF, Excel vb.) sekmenin oturum çerezleriyle sunucudan yeniden çeker ve İndirilenler
    // klasörüne kaydeder; düz HTML sayfaları indirilmez.
    private async void GuncelSayfayiIndir()
    {
        var core = AktifCore;
        if (core is null) return;
        string url = core.Source ?? "";
        // An empty or about: page has nothing to download.
        if (url == "" || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
        { DurumGoster("İndirilecek sayfa yok", false); return; }

        // The button is disabled during the download and restored in finally.
        btnIndir.Enabled = false; btnIndir.Text = "İndiriliyor…";
        try
        {
            var uri = new Uri(url);
            // A fresh cookie container is filled from the tab's cookies so the request carries the
            // same session.
            var handler = new HttpClientHandler
            {
                UseCookies = true, CookieContainer = new System.Net.CookieContainer(),
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            try
            {
                foreach (var ck in await core.CookieManager.GetCookiesAsync(url))
                {
                    try
                    {
                        // A cookie without a domain gets the page host, a leading dot is dropped,
                        // and an empty path becomes /; cookies the container rejects are skipped.
                        var alan = (ck.Domain ?? uri.Host).TrimStart('.');
                        handler.CookieContainer.Add(new System.Net.Cookie(ck.Name, ck.Value, string.IsNullOrEmpty(ck.Path) ? "/" : ck.Path, alan));
                    }
                    catch { }
                }
            }
            catch { }
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };   // büyük dosyalar için uzun zaman aşımı
            http.DefaultRequestHeaders.Add("User-Agent", "JalnoVanERP");
            // Only headers are read first; the body is fetched after the type check.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            string ctype = (resp.Content.Headers.ContentType?.MediaType ?? "").ToLowerInvariant();
            bool attach = (resp.Content.Headers.ContentDisposition?.DispositionType ?? "").Equals("attachment", StringComparison.OrdinalIgnoreCase);
            // HTML is refused unless marked as an attachment; e.g. text/html with
            // Content-Disposition: attachment is still saved.
            if ((ctype.Contains("text/html") || ctype.Contains("xhtml")) && !attach)
            {
                DurumGoster("Bu sayfa indirilebilir belge değil", false);
                MessageBox.Show("Bu ekran normal bir web sayfası; indirilecek bir belge değil.\r\n\r\n⬇ İndir düğmesi PDF, Excel gibi belgeler açıkken kullanılır.\r\nSayfayı kâğıda dökmek için \"Yazıcı ▾ → Bu sayfayı yazdır\" seçeneğini kullanın.",
                    "İndirilecek belge yok", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string ad = DosyaAdiCoz(resp, uri);
            string hedef = BenzersizYol(IndirilenlerKlasoru(), ad);
            var veri = await resp.Content.ReadAsByteArrayAsync();
            // The write runs on a worker thread so the UI stays responsive for large files.
            await Task.Run(() => File.WriteAllBytes(hedef, veri));
            DurumGoster("İndirildi: " + Path.GetFileName(hedef), true);
            if (MessageBox.Show("İndirildi:\r\n" + hedef + "\r\n\r\nDosyayı açmak ister misiniz?",
                "İndirme Tamamlandı", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            { try { Process.Start(new ProcessStartInfo { FileName = hedef, UseShellExecute = true }); } catch { } }
        }
        catch (Exception ex)
        {
            DurumGoster("İndirme başarısız", false);
            MessageBox.Show("İndirme başarısız: " + ex.Message, "İndirme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { btnIndir.Enabled = true; btnIndir.Text = "⬇ İndir"; }
    }

    private static string DosyaAdiCoz(HttpResponseMessage resp, Uri uri)
    {
        string? ad = null;
        try
        {
            // Name order: FileNameStar, then FileName without quotes, then the last URL path
            // segment if it has a dot, then indirilen_ plus the time with an extension guessed
            // from the content type.
            ad = resp.Content.Headers.ContentDisposition?.FileNameStar ?? resp.Content.Headers.ContentDisposition?.FileName;
            if (!string.IsNullOrEmpty(ad)) ad = ad!.Trim('"');
        }
        catch { }
        if (string.IsNullOrEmpty(ad))
        {
            ad = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrEmpty(ad) || !ad.Contains('.')) ad = null;
        }
        if (string.IsNullOrEmpty(ad))
        {
            string ct = resp.Content.Headers.ContentType?.MediaType ?? "";
            // E.g. application/pdf gives .pdf, a spreadsheet type .xlsx, and an unknown type .dat.
            string uz = ct.Contains("pdf") ? ".pdf" : ct.Contains("spreadsheet") || ct.Contains("excel") ? ".xlsx"
                : ct.Contains("csv") ? ".csv" : ct.Contains("zip") ? ".zip" : ct.Contains("html") ? ".html" : ".dat";
            ad = "indirilen_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + uz;
        }
        // Characters not allowed in file names become underscores; e.g. a:b.pdf becomes a_b.pdf.
        foreach (char c in Path.GetInvalidFileNameChars()) ad = ad.Replace(c, '_');
        return ad;
    }

    // ---------- Hata bildir ----------

    private void HataBildir()
    {
        // The window's screen area is captured before the dialog opens, so the report shows the
        // page as the user saw it; if capture fails the report goes without an image.
        Bitmap? ekran = null;
        try
        {
            var r = Bounds;
            if (r.Width > 0 && r.Height > 0)
            {
                ekran = new Bitmap(r.Width, r.Height);
                using var g = Graphics.FromImage(ekran);
                // Copies the pixels on screen within the window bounds, including anything lying
                // over the window.
                g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            }
        }
        catch { ekran = null; }
        using var f = new HataBildirForm(ekran, firmaKodu, kullaniciAdi, SURUM);
        f.ShowDialog(this);
        // The bitmap is disposed after the modal dialog returns.
        ekran?.Dispose();
    }

    // ---------- Program menüsü ----------

    private void ProgramMenusuGoster()
    {
        // Works as a toggle: an open menu is closed, and its Closed handler clears programMenu.
        if (programMenu is not null)
        {
            try { programMenu.Close(); } catch { }
            return;
        }
        var m = new ContextMenuStrip();
        m.Items.Add("Yakınlaştır  (" + lblZoom.Text + ")", null, (_, _) => ZoomKademeDegistir(1));
        m.Items.Add("Uzaklaştır", null, (_, _) => ZoomKademeDegistir(-1));
        m.Items.Add(new ToolStripSeparator());
        // Yazıcı işlemleri üst çubuktaki "Yazıcı ▾" menüsüyle aynı sıra ve yazılarla sunulur
        var yaziciMenu = YaziciMenusu();
        var yaziciOgeleri = new ToolStripItem[yaziciMenu.Items.Count];
        // The items are taken from a freshly built printer menu; adding them to m moves them out
        // of it.
        yaziciMenu.Items.CopyTo(yaziciOgeleri, 0);
        m.Items.AddRange(yaziciOgeleri);
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Hata bildir", null, (_, _) => HataBildir());
        // Deferred with BeginInvoke so the question is asked after the menu's click handling has
        // returned.
        m.Items.Add("Çıkış / kullanıcı değiştir", null, (_, _) => BeginInvoke(new Action(async () =>
        {
            // Kazara çıkışa karşı önce onay sorulur
            if (await SayfadaSor("Çıkış yapılsın mı?", "Oturum kapanır, giriş ekranına dönülür. Açık masalar ve hesaplar kaybolmaz.", "Evet, çıkış yap"))
                CikisYap(kapat: false);
        })));
        m.Items.Add("Programı kapat", null, (_, _) => BeginInvoke(new Action(async () =>
        {
            if (await SayfadaSor("NorriRo ERP kapatılsın mı?", "Açık masalar ve hesaplar kaybolmaz; program yeniden açılınca kaldığı yerden devam eder.", "Evet, kapat"))
                CikisYap(kapat: true);
        })));
        // Colours the menu for the theme read from the page.
        TemaMenu.Uygula(m, menuKoyu);
        // Pencereyi örten, neredeyse saydam kalkan: menü dışına tıklamayı ve Esc'yi yakalayıp menüyü kapatır
        var kalkan = new Form
        {
            FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual
        };
        // The shield covers the client area in screen coordinates; at opacity 0.01 it is barely
        // visible but still receives clicks.
        kalkan.Bounds = RectangleToScreen(ClientRectangle);
        kalkan.BackColor = Color.Black;
        kalkan.Opacity = 0.01;
        // KeyPreview lets the shield see Esc before any child control.
        kalkan.KeyPreview = true;
        kalkan.MouseDown += (_, _) => { try { m.Close(); } catch { } };
        kalkan.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { try { m.Close(); } catch { } }
        };
        // Makes the cleanup run once, whether it is reached from Closed or from a failed Show.
        bool toplandi = false;
        void Topla()
        {
            if (toplandi) return;
            toplandi = true;
            // Mono, Close() ile kapanan menüyü klavye yakalayıcısı olarak tutar; menü atılmadan önce bırakılır
            var yakalayici = typeof(Application).GetProperty("KeyboardCapture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (yakalayici?.GetValue(null) == m) yakalayici.SetValue(null, null);
            // programMenu is cleared only if it still refers to this menu.
            if (ReferenceEquals(programMenu, m)) programMenu = null;
            try { if (!kalkan.IsDisposed) { kalkan.Hide(); kalkan.Dispose(); } } catch { }
            try
            {
                // The menu is disposed later through BeginInvoke because Closed is raised from
                // within it; focus then returns to the active page.
                if (!IsDisposed) BeginInvoke(() =>
                {
                    try
                    {
                        m.Dispose();
                        if (!IsDisposed) AktifWeb?.Focus();
                    }
                    catch { }
                });
            }
            catch { }
        }
        // Hooked before Show so any close, including by the shield, runs the cleanup.
        m.Closed += (_, _) => Topla();
        programMenu = m;
        try
        {
            kalkan.Show(this);
            // The menu opens at the cursor, in shield coordinates.
            m.Show(kalkan, kalkan.PointToClient(Cursor.Position));
        }
        catch { Topla(); }
    }

    // Deneme kipi: program menüsünü açıp kapatır, koyu ve açık tema görüntülerini geçici klasöre kaydeder,
    // her adımda menü durumunu günlüğe yazar.
    internal async void DenemeMenu()
    {
        try
        {
            // The first call opens the menu so its item texts can be read; the second closes it.
            ProgramMenusuGoster();
            await Task.Delay(300);
            var labels = new List<string?>();
            if (programMenu != null) foreach (ToolStripItem it in programMenu.Items) labels.Add(it is ToolStripSeparator ? null : it.Text);
            ProgramMenusuGoster();   // menü kapatılır
            await Task.Delay(300);
            foreach (bool dark in new[] { true, false })
            {
                try
                {
                    using var cm = new ContextMenuStrip();
                    // Copies of the items are rebuilt for each theme and saved as hb_menu_koyu.png
                    // and hb_menu_acik.png in the temp folder.
                    foreach (var L in labels) cm.Items.Add(L is null ? new ToolStripSeparator() : new ToolStripMenuItem(L));
                    TemaMenu.Uygula(cm, dark);
                    cm.Show(this, new Point(40, 40));
                    await Task.Delay(250);
                    using var bmp = new Bitmap(cm.Width, cm.Height);
                    cm.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                    bmp.Save(Path.Combine(Path.GetTempPath(), "hb_menu_" + (dark ? "koyu" : "acik") + ".png"));
                    cm.Close();
                }
                catch (Exception ex) { KasaGunluk("menu resmi: " + ex.Message); }
            }
            // Open, press again, open again: each step logs whether the toggle closed and reopened
            // the menu and whether a shield form remains.
            ProgramMenusuGoster();
            await Task.Delay(400);
            KasaGunluk("menu denemesi | acildi        : " + MenuHal() +
                (OwnedForms.Length > 0 ? " kalkanSinir=" + OwnedForms[^1].Bounds + " pencere=" + RectangleToScreen(ClientRectangle) : ""));
            ProgramMenusuGoster();
            await Task.Delay(400);
            KasaGunluk("menu denemesi | ikinci basis  : " + MenuHal());
            ProgramMenusuGoster();
            await Task.Delay(400);
            KasaGunluk("menu denemesi | yeniden acildi: " + MenuHal());
            if (OwnedForms.Length > 0)
            {
                // Kalkana gerçek bir sol tık iletisi gönderilir
                IntPtr kh = OwnedForms[^1].Handle, nokta = (IntPtr)((300 << 16) | 300);
                // lParam packs x in the low word and y in the high word, here point (300, 300) in
                // the shield's client area; wParam 1 marks the left button as down.
                PostMessage(kh, 0x0201, (IntPtr)1, nokta);   // WM_LBUTTONDOWN
                PostMessage(kh, 0x0202, IntPtr.Zero, nokta); // WM_LBUTTONUP
            }
            await Task.Delay(500);
            // Logs the state after the click, showing whether the shield closed the menu.
            KasaGunluk("menu denemesi | sayfaya tik   : " + MenuHal());
        }
        catch (Exception ex) { KasaGunluk("menu denemesi hatasi: " + ex.Message); }
    }

    // Deneme kipi: tam ekranı açıp kapatır, her adımda pencere durumunu günlüğe yazar.
    internal void TamEkranDene()
    {
        // Logs border, state, bounds, screen and top-bar visibility before, during and after full
        // screen.
        Action<string> göster = etiket => KasaGunluk("tam ekran denemesi | " + etiket + ": kenar=" + FormBorderStyle + " durum=" + WindowState +
            " sinir=" + Bounds + " ekran=" + Screen.FromControl(this).Bounds + " ustBar=" + ustBar.Visible);
        göster("once  ");
        TamEkranUygula(true);
        göster("acik  ");
        TamEkranUygula(false);
        göster("kapali");
    }

    private void TamEkranUygula(bool ac)
    {
        // A repeated call with the same state does nothing, so the saved bounds are not
        // overwritten.
        if (ac == tamEkran) return;
        tamEkran = ac;
        SuspendLayout();
        try
        {
            if (ac)
            {
                // A minimized window is recorded as maximized, so leaving full screen restores to
                // maximized.
                tamEkranOncesiDurum = WindowState == FormWindowState.Minimized ? FormWindowState.Maximized : WindowState;
                ustBar.Visible = false;
                sekmeSerit.Visible = sekmeler.Count > 1;
                // Setting Normal first means the bounds saved next are the normal ones, not the
                // maximized area.
                WindowState = FormWindowState.Normal;
                // Normal sınırlar tam ekran bitince geri konur
                tamEkranOncesiSinir = Bounds;
                FormBorderStyle = FormBorderStyle.None;
                // Borderless and sized to the whole monitor the window is on.
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                // The border and saved bounds return first, then the saved state, e.g. maximized
                // again.
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = tamEkranOncesiSinir;
                WindowState = tamEkranOncesiDurum;
                ustBar.Visible = true;
                sekmeSerit.Visible = sekmeler.Count > 1;
            }
        }
        finally { ResumeLayout(true); }
    }

    // ---------- WebView2 köprüsü ----------

    // Kasa (POS) ekranının adresi
    private string KasaAdresi()
    {
        string kok = temelAdres ?? "";
        if (!kok.EndsWith("/")) kok += "/";
        return kok + "pos/pos.php";
    }

    // Firma seçim sayfasında tek firma/şube varsa onu, yıl seçilmemişse içinde bulunulan yılı (yoksa sonuncuyu)
    // seçip formu gönderir. Şube listesi henüz yüklenmediyse 'sube-bekleniyor' döner.
    private async Task<string> FirmaSecTamamla(WebView2 w)
    {
        // Returns one status word: sayfa-degil without the company form, firma-kutusu-yok,
        // coklu-firma:N or coklu-sube:N for several choices, sube-bekleniyor while branches are
        // empty, yil-yok, dugme-yok, or gonderildi after clicking submit. With no year selected it
        // picks the current calendar year, else the last non-empty option. Each automatic choice
        // fires change so the page's own handlers run.
        string js =
            "(function(){" +
            "  var f=document.getElementById('firmaSecForm'); if(!f) return 'sayfa-degil';" +
            "  var ff=document.getElementById('secili_firma'); if(!ff) return 'firma-kutusu-yok';" +
            "  var se=[].filter.call(ff.options,function(o){return o.value;});" +
            "  if(!ff.value){" +
            "    if(se.length!==1) return 'coklu-firma:'+se.length;" +
            "    ff.value=se[0].value;" +
            "    ff.dispatchEvent(new Event('change',{bubbles:true}));" +
            "  }" +
            "  var sb=document.getElementById('secili_sube');" +
            "  if(sb){" +
            "    var so=[].filter.call(sb.options,function(o){return o.value;});" +
            "    if(so.length===0) return 'sube-bekleniyor';" +
            "    if(!sb.value){" +
            "      if(so.length!==1) return 'coklu-sube:'+so.length;" +
            "      sb.value=so[0].value;" +
            "      sb.dispatchEvent(new Event('change',{bubbles:true}));" +
            "    }" +
            "  }" +
            "  var yl=document.getElementById('secili_yillar');" +
            "  if(yl){" +
            "    var secili=[].filter.call(yl.options,function(o){return o.selected&&o.value;});" +
            "    if(secili.length===0){" +
            "      var simdi=String(new Date().getFullYear());" +
            "      var hedef=[].filter.call(yl.options,function(o){return o.value===simdi;})[0]" +
            "              || [].filter.call(yl.options,function(o){return o.value;}).pop();" +
            "      if(!hedef) return 'yil-yok';" +
            "      hedef.selected=true;" +
            "      yl.dispatchEvent(new Event('change',{bubbles:true}));" +
            "    }" +
            "  }" +
            "  var b=document.querySelector('button[name=firma_sec]'); if(!b) return 'dugme-yok';" +
            "  b.click(); return 'gonderildi';" +
            "})();";
        // The script's string result arrives as JSON with quotes, which are trimmed; an exception
        // gives hata.
        try { return (await w.CoreWebView2.ExecuteScriptAsync(js) ?? "").Trim('"'); }
        catch { return "hata"; }
    }

    // Giriş formu varsa kayıtlı kullanıcı adı ve şifreyle doldurup gönderir; yalnız ERP sunucusunun sayfasında.
    private async Task<string> OtomatikGiris(WebView2 w)
    {
        // Başka bir sunucunun sayfasına şifre yazılmaz
        string? adres = null; try { adres = w.CoreWebView2.Source; } catch { }
        // This check uses the tab's recorded source before the script is built; the script checks
        // location.origin again when it runs.
        if (!ErpKokenMi(adres)) return "baska-adres";
        // origin denetimi: sayfa bu arada başka sunucuya geçtiyse şifre gönderilmez
        string js =
            "(function(){" +
            "  if(location.origin!==" + JsMetin(ErpKoken) + ") return 'baska-adres';" +
            "  var f=document.getElementById('loginForm');" +
            "  if(!f) return 'no-form';" +
            "  var u=document.getElementById('kullaniciadi');" +
            "  var p=document.getElementById('sifre');" +
            "  if(!u||!p) return 'no-fields';" +
            "  u.value=" + JsMetin(kullaniciAdi) + ";" +
            "  p.value=" + JsMetin(sifre) + ";" +
            "  var b=document.querySelector('button[name=giris]');" +
            "  if(b){b.click();return 'submitted';}" +
            "  return 'no-button';" +
            "})();";
        // Results: baska-adres, no-form, no-fields, submitted, no-button, or hata when the call
        // fails; NavigationCompleted treats submitted and no-form as progress.
        try { return (await w.CoreWebView2.ExecuteScriptAsync(js) ?? "").Trim('"'); }
        catch { return "hata"; }
    }

    // Betiğe gömülen her dış değer buradan geçer: tırnak/ters eğik çizgi kaçışı ve <,> ikame karakterleri
    // (XSS önleme: kullanıcı adı betik bağıyla (</script>) sayfaya enjekte edilemez).
    internal static string JsMetin(string? s)
    {
        // null becomes the empty literal ''.
        if (s is null) return "''";
        var sb = new System.Text.StringBuilder();
        sb.Append('\'');
        // Each character is escaped on its own; e.g. a'b<c> becomes 'a\'b\x3Cc\x3E'.
        foreach (char c in s)
            switch (c)
            {
                case '\\': sb.Append(@"\\"); break;
                case '\'': sb.Append(@"\'"); break;
                case '\n': sb.Append(@"\n"); break;
                case '\r': sb.Append(@"\r"); break;
                case '<': sb.Append(@"\x3C"); break;
                case '>': sb.Append(@"\x3E"); break;
                default: sb.Append(c); break;
            }
        sb.Append('\'');
        return sb.ToString();
    }
}
