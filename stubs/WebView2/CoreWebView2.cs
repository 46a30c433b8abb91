// Microsoft.Web.WebView2 vekili: CoreWebView2, chromium'da bir sayfa hedefidir (düzleştirilmiş CDP oturumu).
// Bütün olaylar denetimi yaratan arayüz iş parçacığında doğar.
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Denetim = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2
{
    // Her belgeye sayfanın betiklerinden önce: window.chrome.webview (bağlama ile), tam ekran taklidi (Esc çıkarır), başlık bildirimi
    private const string Kopru = @"(function(){var w=window;if(w.chrome&&w.chrome.webview)return;
var L=[],fe=null,b=function(o){try{w.__pnKopru(JSON.stringify(o))}catch(x){}};
w.chrome=w.chrome||{};
w.chrome.webview={postMessage:function(m){b({t:'m',u:location.href,d:m})},
addEventListener:function(t,f){if(t==='message'&&L.indexOf(f)<0)L.push(f)},
removeEventListener:function(t,f){var i=L.indexOf(f);if(i>=0)L.splice(i,1)}};
w.__pnAl=function(d){var e={data:d};L.slice().forEach(function(f){try{f.call(w.chrome.webview,e)}catch(x){setTimeout(function(){throw x})}})};
function tam(el){var h=el||fe;fe=el;(h&&h.isConnected?h:document).dispatchEvent(new Event('fullscreenchange',{bubbles:true,composed:true}));b({t:'f',v:!!el})}
var D=Document.prototype,E=Element.prototype,g=function(n,f){Object.defineProperty(D,n,{get:f,configurable:true})};
g('fullscreenElement',function(){return fe});g('webkitFullscreenElement',function(){return fe});g('fullscreenEnabled',function(){return true});
E.requestFullscreen=E.webkitRequestFullscreen=function(){tam(this);return Promise.resolve()};
D.exitFullscreen=D.webkitExitFullscreen=function(){if(!fe)return Promise.reject(new TypeError('Belge tam ekranda değil'));tam(null);return Promise.resolve()};
document.addEventListener('keydown',function(e){if(e.key==='Escape'&&fe)tam(null)},true);
var st='';new MutationObserver(function(){var t=document.title;if(t&&t!==st){st=t;b({t:'b',v:t})}}).observe(document,{subtree:true,childList:true,characterData:true});
})();";

    private readonly SynchronizationContext ctx;
    private readonly Denetim kontrol;
    private readonly List<string> betikler = new();
    private string hedef = "", oturum = "";
    private string? belgeIstegi, sonAcilan;
    private int belgeDurumu;
    private bool hataSayfasi, yayinda;

    internal CoreWebView2(CoreWebView2Environment ortam, Denetim kontrol)
    {
        Environment = ortam;
        this.kontrol = kontrol;
        ctx = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        CookieManager = new CoreWebView2CookieManager(this);
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2CookieManager CookieManager { get; }
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";
    /// <summary>
    /// In this stub CanGoBack and CanGoForward are values saved by the last Gecmis run, so they can
    /// lag behind a navigation until the next history event, whereas WebView2 reads them from the
    /// browser on each get.
    /// </summary>
    public bool CanGoBack { get; private set; }
    public bool CanGoForward { get; private set; }
    public bool ContainsFullScreenElement { get; private set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<object>? DocumentTitleChanged;
    public event EventHandler<object>? ContainsFullScreenElementChanged;

    internal Task<JsonElement> Gonder(string metot, object? p = null) => Environment.Cdp.GonderAsync(metot, p, oturum);
    internal void Post(Action a) => ctx.Post(_ => { try { a(); } catch { } }, null);

    /// <summary>
    /// Navigate only queues Page.navigate and returns, so a bad URI or a failed send never reaches
    /// the caller; WebView2's Navigate throws for a URI it cannot use.
    /// </summary>
    public void Navigate(string uri) => _ = Gonder("Page.navigate", new { url = uri });
    public void Reload() => _ = Gonder("Page.reload");
    public void GoBack() => Gecmis(-1);
    public void GoForward() => Gecmis(1);

    // Geçmişi okur (CanGoBack/CanGoForward); adim ≠ 0 ise o kadar geri/ileri gider.
    private async void Gecmis(int adim = 0)
    {
        try
        {
            var r = await Gonder("Page.getNavigationHistory");
            var g = r.GetProperty("entries");
            int i = r.GetProperty("currentIndex").GetInt32();
            CanGoBack = i > 0;
            CanGoForward = i < g.GetArrayLength() - 1;
            i += adim;
            if (adim != 0 && i >= 0 && i < g.GetArrayLength()) await Gonder("Page.navigateToHistoryEntry", new { entryId = g[i].GetProperty("id").GetInt32() });
        }
        catch { }
    }

    // Sonuç WebView2'deki gibi JSON metnidir; undefined ve hata "null" olur.
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var r = await Gonder("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
        if (r.TryGetProperty("exceptionDetails", out _)) return "null";
        return r.GetProperty("result").TryGetProperty("value", out var v) ? v.GetRawText() : "null";
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        betikler.Add(javaScript);
        var r = await Gonder("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript });
        return r.GetProperty("identifier").GetString() ?? "";
    }

    public void PostWebMessageAsJson(string webMessageAsJson) =>
        _ = Gonder("Runtime.evaluate", new { expression = "window.__pnAl&&window.__pnAl(" + webMessageAsJson + ")" });

    // Sayfayı verilen kâğıt boyu, kenar boşlukları, ölçek ve arka planla PDF'e döker.
    public async Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings? printSettings = null)
    {
        var s = printSettings ?? new CoreWebView2PrintSettings();
        try
        {
            var r = await Gonder("Page.printToPDF", new
            {
                printBackground = s.ShouldPrintBackgrounds, displayHeaderFooter = s.ShouldPrintHeaderAndFooter,
                scale = Math.Max(0.1, Math.Min(2, s.ScaleFactor)), paperWidth = s.PageWidth, paperHeight = s.PageHeight,
                marginTop = s.MarginTop, marginBottom = s.MarginBottom, marginLeft = s.MarginLeft, marginRight = s.MarginRight
            });
            File.WriteAllBytes(ResultFilePath, Convert.FromBase64String(r.GetProperty("data").GetString()!));
            return true;
        }
        catch { return false; }
    }

    // PDF'i CUPS'a (lp -d YAZICI) verir; CUPS'un tanımadığı yazıcı PrinterUnavailable olur.
    public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
    {
        string ad = printSettings.PrinterName;
        if (string.IsNullOrEmpty(ad))
        {
            var (_, cikti) = await Calistir("lpstat", "-d");
            int i = cikti.LastIndexOf(':');
            ad = i >= 0 ? cikti.Substring(i + 1).Trim() : "";
        }
        if (ad == "" || (await Calistir("lpstat", "-p \"" + ad + "\"")).Kod != 0) return CoreWebView2PrintStatus.PrinterUnavailable;
        string pdf = Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            if (!await PrintToPdfAsync(pdf, printSettings)) return CoreWebView2PrintStatus.OtherError;
            // Yalnız ham veri alan kuyruk (ESC/POS) PDF'i reddederse iş ham olarak yeniden verilir
            string arg = "-d \"" + ad + "\" \"" + pdf + "\"";
            bool ok = (await Calistir("lp", arg)).Kod == 0 || (await Calistir("lp", "-o raw " + arg)).Kod == 0;
            return ok ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.OtherError;
        }
        finally { try { File.Delete(pdf); } catch { } }
    }

    internal static Task<(int Kod, string Cikti)> Calistir(string exe, string arg) => Task.Run(() =>
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, arg) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            p.BeginErrorReadLine();
            string c = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, c);
        }
        catch { return (-1, ""); }
    });

    // Kullanıcı yazıcıyı seçer (Mono'da CUPS yazıcıları listelenir), sayfa oraya PrintAsync gibi gider.
    public void ShowPrintUI()
    {
        // Unlike WebView2, whose ShowPrintUI opens the browser print preview by default, this stub
        // shows a Windows Forms printer dialog. It then prints with no preview and with
        // backgrounds always on, and it does not report the result.
        using var d = new PrintDialog { UseEXDialog = true };
        if (d.ShowDialog(kontrol.FindForm()) != DialogResult.OK) return;
        var s = Environment.CreatePrintSettings();
        s.PrinterName = d.PrinterSettings.PrinterName;
        s.ShouldPrintBackgrounds = true;
        _ = PrintAsync(s);
    }

    // ---------- hedefe bağlanma ----------

    // Oturumu ayarlar (olaylar, betikler, bağlama, boyut, görüntü akışı) ve bekleyen sekmeyi sürdürür.
    internal async Task BaglanAsync(string yeniHedef, string yeniOturum)
    {
        hedef = yeniHedef; oturum = yeniOturum; yayinda = false;
        Environment.Hedefler[hedef] = this;
        Environment.Cdp.Dinleyiciler[oturum] = Olay;
        // Yanıtlar beklenmeden sıraya konur: sayfanın açtığı ayrı süreçli sekmenin işleyicisi ancak sürdürülünce doğar
        var isler = new List<Task> { Gonder("Page.enable"), Gonder("Network.enable"), Gonder("Runtime.enable"),
            Gonder("Runtime.addBinding", new { name = "__pnKopru" }), Gonder("Emulation.setFocusEmulationEnabled", new { enabled = true }) };
        foreach (var b in betikler.Prepend(Kopru)) isler.Add(Gonder("Page.addScriptToEvaluateOnNewDocument", new { source = b }));
        Boyutlandir();
        Gorunurluk();
        await Environment.Surdur(oturum);
        await Task.WhenAll(isler);
    }

    // Sekmeyi bırakır ve kapatır (Dispose, ya da başka bir sekmeyi üstlenirken)
    internal void Ayril()
    {
        Environment.Cdp.Dinleyiciler.TryRemove(oturum, out _);
        Environment.Hedefler.TryRemove(hedef, out _);
        if (hedef != "") _ = Environment.Cdp.GonderAsync("Target.closeTarget", new { targetId = hedef });
    }

    // Yakınlaştırma: CSS görünümü zoom kadar küçülür, görüntü (scale) zoom kadar büyür. Sekmenin penceresi denetim
    // boyunda (yükseklikte üstteki sekme/araç çubuğu payıyla) tutulur; ekran görüntüsü o alandan alınır.
    internal async void Boyutlandir()
    {
        var b = kontrol.ClientSize;
        double z = kontrol.ZoomFactor;
        if (b.Width < 2 || b.Height < 2 || oturum == "") return;
        try
        {
            var p = await Environment.Cdp.GonderAsync("Browser.getWindowForTarget", new { targetId = hedef });
            await Environment.Cdp.GonderAsync("Browser.setWindowBounds",
                new { windowId = p.GetProperty("windowId").GetInt32(), bounds = new { width = b.Width, height = b.Height + 200 } });
            await Gonder("Emulation.setDeviceMetricsOverride", new
            {
                width = (int)Math.Round(b.Width / z), height = (int)Math.Round(b.Height / z), deviceScaleFactor = z, scale = z,
                mobile = false, dontSetVisibleSize = true
            });
        }
        catch { }
    }

    // Görünen denetimin sekmesi öne alınır ve görüntü akışı açılır; gizlenince akış durur.
    internal void Gorunurluk()
    {
        bool gorunur = kontrol.Visible && !kontrol.IsDisposed;
        if (gorunur == yayinda || oturum == "") return;
        yayinda = gorunur;
        if (gorunur) { OneAl(); YayinBaslat(); }
        else _ = Gonder("Page.stopScreencast");
    }

    // Sayfanın açtığı pencereler açanın chromium penceresinde sekme olur ve yalnız öndeki çizilir: görünen ya da
    // odak alan denetimin sekmesi öne alınır, pencere onun boyuna getirilir.
    internal void OneAl()
    {
        if (oturum == "") return;
        _ = Gonder("Page.bringToFront");
        Boyutlandir();
    }

    private void YayinBaslat() => _ = Gonder("Page.startScreencast", new { format = "jpeg", quality = 90 });

    // ---------- olaylar ----------

    private void Olay(string metot, JsonElement p)
    {
        if (metot == "Page.screencastFrame")
        {
            _ = Gonder("Page.screencastFrameAck", new { sessionId = p.GetProperty("sessionId").GetInt32() });
            // libgdiplus akıştan açılan JPEG'i çizemiyor; kopyası çizilir
            Bitmap kare;
            using (var resim = Image.FromStream(new MemoryStream(Convert.FromBase64String(p.GetProperty("data").GetString()!)))) kare = new Bitmap(resim);
            Post(() => kontrol.KareGeldi(kare));
        }
        else if (metot == "Page.screencastVisibilityChanged") { if (p.GetProperty("visible").GetBoolean()) Post(Boyutlandir); }
        else Post(() => ArayuzOlayi(metot, p));
    }

    private void ArayuzOlayi(string metot, JsonElement p)
    {
        string? Al(string ad) => p.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        switch (metot)
        {
            case "Network.requestWillBeSent" when Al("type") == "Document" && Al("frameId") == hedef:
                belgeIstegi = Al("requestId"); belgeDurumu = 0; hataSayfasi = false;
                NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(
                    p.GetProperty("request").GetProperty("url").GetString() ?? "", p.TryGetProperty("redirectResponse", out _)));
                break;
            case "Network.responseReceived" when Al("requestId") == belgeIstegi:
                belgeDurumu = p.GetProperty("response").GetProperty("status").GetInt32();
                break;
            case "Network.loadingFailed" when belgeIstegi is not null && Al("requestId") == belgeIstegi:
                belgeIstegi = null;
                hataSayfasi = !(p.TryGetProperty("canceled", out var ip) && ip.GetBoolean());   // hata sayfasının yüklenmesi sayılmaz
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false));
                break;
            case "Page.loadEventFired":
                Gecmis();
                if (hataSayfasi) { hataSayfasi = false; break; }
                belgeIstegi = null;
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(belgeDurumu < 400));
                belgeDurumu = 0;
                break;
            case "Page.frameNavigated":
                {
                    var f = p.GetProperty("frame");
                    if (f.TryGetProperty("parentId", out _)) break;
                    Source = f.GetProperty("url").GetString() + (f.TryGetProperty("urlFragment", out var u) ? u.GetString() : "");
                    if (ContainsFullScreenElement) TamEkran(false);   // yeni belge tam ekranda başlamaz
                    if (yayinda) YayinBaslat();   // gezinti sürerken başlatılan akış yeni belgede kopabiliyor
                    Gecmis();
                    if (Al("type") == "BackForwardCacheRestore")
                    {
                        // Önbellekten dönen sayfa yüklenmez; gezinti olayları burada verilir
                        NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(Source, false));
                        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
                    }
                    break;
                }
            case "Page.navigatedWithinDocument" when Al("frameId") == hedef:
                Source = Al("url") ?? Source;
                Gecmis();
                break;
            case "Page.windowOpen":
                sonAcilan = Al("url");
                break;
            case "Runtime.bindingCalled" when Al("name") == "__pnKopru":
                {
                    using var doc = JsonDocument.Parse(Al("payload") ?? "{}");
                    var k = doc.RootElement;
                    string t = k.GetProperty("t").GetString()!;
                    if (t == "f") TamEkran(k.GetProperty("v").GetBoolean());
                    else if (t == "b") BaslikGeldi(k.GetProperty("v").GetString()!);
                    else if (k.TryGetProperty("d", out var d))
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(k.GetProperty("u").GetString() ?? "", d.Clone()));
                    break;
                }
        }
    }

    private void TamEkran(bool acik)
    {
        if (acik == ContainsFullScreenElement) return;
        ContainsFullScreenElement = acik;
        ContainsFullScreenElementChanged?.Invoke(this, null!);
    }

    internal void BaslikGeldi(string baslik)
    {
        if (baslik == DocumentTitle) return;
        DocumentTitle = baslik;
        DocumentTitleChanged?.Invoke(this, null!);
    }

    // Sayfa yeni pencere açtı: sekme bekletilirken NewWindowRequested sorulur (erteleme beklenir).
    internal async void PencereAcildi(string yeniHedef, string yeniOturum)
    {
        var e = new CoreWebView2NewWindowRequestedEventArgs(sonAcilan ?? "");
        sonAcilan = null;
        try
        {
            NewWindowRequested?.Invoke(this, e);
            if (e.Erteleme is { } d) await d.Gorev;
        }
        catch { }
        if (e.NewWindow is { } yeni && yeni != this)
        {
            // Yeni sekmeyi o CoreWebView2 üstlenir (betikleri, bağlaması, görüntüsü); kendi eski sekmesi kapanır
            yeni.Ayril();
            try { await yeni.BaglanAsync(yeniHedef, yeniOturum); } catch { }
            return;
        }
        // Bekletilen sekme kapatılmadan önce sürdürülür, yoksa açan sayfanın window.open'ı dönmez
        try { await Environment.Surdur(yeniOturum); } catch { }
        if (e.Handled) _ = Environment.Cdp.GonderAsync("Target.closeTarget", new { targetId = yeniHedef });
    }

    internal void IndirmeBasladi(CoreWebView2DownloadOperation op)
    {
        var e = new CoreWebView2DownloadStartingEventArgs(op) { ResultFilePath = op.ResultFilePath };
        DownloadStarting?.Invoke(this, e);
        op.ResultFilePath = e.ResultFilePath;
    }
}
