/*
 * Test helpers that run all WinForms work on one background STA thread with its own message loop,
 * so a test can build an AnaForm and drive it step by step. Calistir and Sonuc post a delegate to
 * that thread and block the test thread until it finishes or times out, and Bekle polls a
 * condition there. Al and Cagir reach private members by reflection, Betik and Metin run script in
 * the active tab, and Fare sends real X pointer events. Kasa builds clicks, page and event waits,
 * and closing between tests from these.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using PelraNor;
using System.Text.Json;

namespace PelraNor.Tests;

// Testlerin ortak UI iş parçacığı (WinForms tek iş parçacığında döner), gizli üyelere erişim ve beklemeler.
internal static class Ui
{
    /// <summary>
    /// The UI thread starts on first use; hazir.Task.Result blocks until the thread has installed
    /// its WindowsFormsSynchronizationContext, so every later Post has a target.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> baglam = new Lazy<SynchronizationContext>(() =>
    {
        var hazir = new TaskCompletionSource<SynchronizationContext>();
        var t = new Thread(() =>
        {
            var b = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(b);
            // Açılan ileti kutuları kapatılıp metinleri saklanır; test ileti kutusunda takılı kalmaz
            var zamanlayici = new System.Windows.Forms.Timer { Interval = 300 };
            // Every 300 ms on the UI thread, any open form whose type name contains MessageBox has
            // its title and control texts added to Mesajlar and is then closed.
            zamanlayici.Tick += (_, _) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.GetType().Name.Contains("MessageBox")) { Mesajlar.Add(f.Text + " | " + string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text))); f.Close(); }
            };
            zamanlayici.Start();
            hazir.SetResult(b);
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs an STA thread; IsBackground keeps it from holding the test process open.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return hazir.Task.Result;
    });

    public static readonly List<string> Mesajlar = new List<string>();
    /// <summary>
    /// With ERP_KAPI unset the port is 8090; a value that is not a number makes int.Parse throw.
    /// </summary>
    public static int Kapi => int.Parse(Environment.GetEnvironmentVariable("ERP_KAPI") ?? "8090");
    public static string Temel => "http://localhost:" + Kapi + "/";
    /// <summary>
    /// YAZICI_KLASORU must be set, or Path.Combine gets null and throws; for example ad fis gives
    /// fis.prn in that folder.
    /// </summary>
    public static string YaziciDosyasi(string ad) => Path.Combine(Environment.GetEnvironmentVariable("YAZICI_KLASORU")!, ad + ".prn");
    public static string Gunluk => File.Exists(GunlukYolu) ? File.ReadAllText(GunlukYolu) : "";
    public static string GunlukYolu => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraNor", "kasa.log");

    /// <summary>
    /// The awaited work continues on the UI thread because its context is current. A fault in is_
    /// reaches the test thread as an AggregateException from Wait. On timeout the work keeps
    /// running on the UI thread. Calling this from the UI thread itself blocks the thread the
    /// posted work needs, so it always ends in the timeout.
    /// </summary>
    public static T Sonuc<T>(Func<Task<T>> is_, int ms = 60000)
    {
        var tcs = new TaskCompletionSource<T>();
        baglam.Value.Post(async _ => { try { tcs.SetResult(await is_()); } catch (Exception ex) { tcs.SetException(ex); } }, null);
        if (!tcs.Task.Wait(ms)) throw new TimeoutException("UI işi bitmedi");
        return tcs.Task.Result;
    }
    public static T Calistir<T>(Func<T> is_) => Sonuc(() => Task.FromResult(is_()));
    public static void Calistir(Action is_) => Calistir(() => { is_(); return 0; });

    // Koşul UI iş parçacığında sınanır
    public static void Bekle(Func<bool> kosul, string neden, int ms = 30000)
    {
        // Each check is a separate round trip to the UI thread, with 200 ms sleeps on the test
        // thread in between; the condition is always tested at least once.
        var sure = System.Diagnostics.Stopwatch.StartNew();
        while (!Calistir(kosul))
        {
            if (sure.ElapsedMilliseconds > ms) throw new TimeoutException("beklenen olmadı: " + neden);
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// A field is looked for before a property. Private members declared in base classes are not
    /// found this way, and a missing name ends in a NullReferenceException.
    /// </summary>
    public static object? Al(object o, string ad)
    {
        const BindingFlags b = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        var f = o.GetType().GetField(ad, b);
        return f is not null ? f.GetValue(o) : o.GetType().GetProperty(ad, b)!.GetValue(o);
    }
    /// <summary>
    /// Overloads sharing the name make GetMethod throw AmbiguousMatchException.
    /// </summary>
    public static object? Cagir(object o, string ad, params object?[] a) =>
        o.GetType().GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)!.Invoke(o, a);

    // Gerçek X fare olayları (XTEST): işaretçi denetimin noktasına gider; düğme verilirse basılır, "basili" ms sonra bırakılır
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr ad);
    [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr d);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(IntPtr d, int ekran, int x, int y, UIntPtr gecikme);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(IntPtr d, uint dugme, bool bas, UIntPtr gecikme);
    private static readonly Lazy<IntPtr> ekran = new Lazy<IntPtr>(() => XOpenDisplay(IntPtr.Zero));
    /// <summary>
    /// Only PointToScreen runs on the UI thread; the X calls run on the test thread. Screen -1
    /// means the screen the pointer is on, and XFlush sends each event at once. In X, button 1 is
    /// left, 2 middle and 3 right; dugme 0 only moves the pointer.
    /// </summary>
    public static void Fare(Control c, Point nokta, uint dugme = 0, int basili = 100)
    {
        var p = Calistir(() => c.PointToScreen(nokta));
        XTestFakeMotionEvent(ekran.Value, -1, p.X, p.Y, UIntPtr.Zero);
        XFlush(ekran.Value);
        if (dugme == 0) return;
        XTestFakeButtonEvent(ekran.Value, dugme, true, UIntPtr.Zero);
        XFlush(ekran.Value);
        Thread.Sleep(basili);
        XTestFakeButtonEvent(ekran.Value, dugme, false, UIntPtr.Zero);
        XFlush(ekran.Value);
    }
    // Sayfadaki öğeye gerçek X tıklaması (yakınlaştırma hesaba katılır)
    public static void SayfadaTikla(AnaForm f, string id)
    {
        // The CSS centre is multiplied by devicePixelRatio to give control pixels. For example, a
        // box at x 100 and width 40 with ratio 1.5 gives (100+20)*1.5 = 180.
        var n = Metin(f, "(function(){var b=document.getElementById('" + id + "').getBoundingClientRect(),z=devicePixelRatio;return Math.round((b.x+b.width/2)*z)+' '+Math.round((b.y+b.height/2)*z)})()").Split(' ');
        Fare(Calistir(() => (Control)Al(f, "AktifWeb")!), new Point(int.Parse(n[0]), int.Parse(n[1])), 1);
    }

    public static Microsoft.Web.WebView2.Core.CoreWebView2 Core(AnaForm f) => (Microsoft.Web.WebView2.Core.CoreWebView2)Al(f, "AktifCore")!;
    public static string Adres(AnaForm f) => Calistir(() => Core(f).Source);

    // Etkin sekmede betik çalıştırır; sonuç JSON metnidir
    public static string Betik(AnaForm f, string js) => Sonuc(() => Core(f).ExecuteScriptAsync(js));
    /// <summary>
    /// This is for scripts that return a string: JSON null gives an empty string, and any other
    /// non-string result throws JsonException.
    /// </summary>
    public static string Metin(AnaForm f, string js) => JsonSerializer.Deserialize<string>(Betik(f, js)) ?? "";
    /// <summary>
    /// The text is decoded twice. The page's JSON.stringify text comes back JSON-encoded by
    /// ExecuteScriptAsync, Metin decodes it once, and Parse then reads the array.
    /// </summary>
    public static JsonElement Olaylar(AnaForm f) =>
        JsonDocument.Parse(Metin(f, "JSON.stringify([].map.call(document.querySelectorAll('#olaylar li'),function(l){return JSON.parse(l.textContent);}))")).RootElement;

    // Program açılıp kasa ekranına ve perdenin kalkmasına kadar bekler
    public static AnaForm KasaAc(string kullanici = "tek", Action<AnaForm>? ac = null)
    {
        var f = Calistir(() => new AnaForm(Temel, "localhost:" + Kapi, kullanici, "1234"));
        (ac ?? (a => Calistir(() => a.Show())))(f);
        // Core(f) can be null before the first tab exists, hence the ?. operator. On any failure
        // the form is closed and the collected message box texts go into the exception.
        try { Bekle(() => Al(f, "kasaPerde") is null && (Core(f)?.Source ?? "").EndsWith("pos/pos.php"), "kasa ekranı"); }
        catch { Kasa.Kapat(f); throw new TimeoutException("kasa ekranı açılmadı: " + string.Join(" / ", Mesajlar)); }
        return f;
    }
}

// Kasa ekranıyla ilgili kısa yollar
internal static class Kasa
{
    /// <summary>
    /// This is a DOM click by script, not real X input as in Ui.SayfadaTikla.
    /// </summary>
    public static void Tikla(AnaForm f, string id) => Ui.Betik(f, "document.getElementById('" + id + "').click()");
    public static void Dugme(AnaForm f, string ad) => Ui.Calistir(() => ((Button)Ui.Al(f, ad)!).PerformClick());
    // UI iş parçacığını bekletmeden gönderir (kalıcı pencereler için)
    public static void Gonder(Action is_) => Ui.Calistir(() => { new System.Windows.Forms.Timer { Interval = 1, Enabled = true }.Tick += (s, _) => { ((System.Windows.Forms.Timer)s!).Dispose(); is_(); }; });

    public static void SayfaBekle(AnaForm f, string yolSonu)
    {
        var sure = System.Diagnostics.Stopwatch.StartNew();
        // The match is a substring test, so yolSonu pos.php matches /pos/pos.php|complete.
        while (Ui.Betik(f, "location.pathname+'|'+document.readyState") is var r && !(r.Contains(yolSonu + "|complete")))
        {
            if (sure.ElapsedMilliseconds > 30000) throw new TimeoutException("sayfa: " + yolSonu + " (" + r + ")");
            Thread.Sleep(200);
        }
    }

    public static List<JsonElement> OlayBekle(AnaForm f, string tur, int adet = 1)
    {
        var sure = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // The whole list is read again on each pass; entries that are not objects are skipped,
            // and an object without a type property throws.
            var l = Ui.Olaylar(f).EnumerateArray().Where(o => o.ValueKind == JsonValueKind.Object && o.GetProperty("type").GetString() == tur).ToList();
            if (l.Count >= adet) return l;
            if (sure.ElapsedMilliseconds > 20000) throw new TimeoutException("olay: " + tur);
            Thread.Sleep(200);
        }
    }

    // Sunucudaki oturumu kapatıp pencereyi kapatır; bir sonraki test temiz başlar
    public static void Kapat(AnaForm f)
    {
        // A form that is already disposed is left alone; otherwise the private CikisYap runs on
        // the UI thread and the wait lasts until the form is disposed.
        if (Ui.Calistir(() => f.IsDisposed)) return;
        Ui.Calistir(() => Ui.Cagir(f, "CikisYap", false));
        Ui.Bekle(() => f.IsDisposed, "pencere kapanmadı");
    }
}
