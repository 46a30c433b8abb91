// Microsoft.Web.WebView2 vekili: her ortam, kendi kullanıcı klasörüyle başlatılan bir başsız (headless) Debian
// chromium'udur; iş ona Chrome DevTools Protokolü ile verilir. Program kapanınca chromium PID'iyle sonlandırılır.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    internal readonly CdpBaglanti Cdp = new();
    internal readonly ConcurrentDictionary<string, CoreWebView2> Hedefler = new();   // sekme kimliği → onu gösteren
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> eklenen = new();   // sekme → oturum
    private readonly ConcurrentDictionary<string, (CoreWebView2 Core, CoreWebView2DownloadOperation Op)> indirmeler = new();
    private string indirmeKlasoru = "";

    private CoreWebView2Environment() { }

    /// <summary>
    /// browserExecutableFolder is ignored in this stub, which always starts the program named by
    /// WEBVIEW2_CHROMIUM, or chromium; WebView2 uses that folder to find a fixed-version runtime.
    /// The options parameter that WebView2's CreateAsync also takes is absent.
    /// </summary>
    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        var o = new CoreWebView2Environment();
        string klasor = Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-vekil"));
        Directory.CreateDirectory(o.indirmeKlasoru = Path.Combine(klasor, "indirme"));
        string portDosyasi = Path.Combine(klasor, "DevToolsActivePort");
        File.Delete(portDosyasi);   // eskisi kalmışsa yanlış porta bağlanılmasın
        // Klasörü önceki (çökmüş ya da kapanmış formun) chromium'u tutuyorsa: SingletonLock → "makine-PID"
        var (_, kilit) = await CoreWebView2.Calistir("readlink", "\"" + Path.Combine(klasor, "SingletonLock") + "\"");
        if (int.TryParse(kilit.Trim().Split('-').Last(), out int eski))
            try { using var e = Process.GetProcessById(eski); if (e.ProcessName.Contains("chrom")) { e.Kill(); e.WaitForExit(5000); } } catch { }

        string exe = System.Environment.GetEnvironmentVariable("WEBVIEW2_CHROMIUM") is { Length: > 0 } y ? y : "chromium";
        var p = Process.Start(new ProcessStartInfo(exe, "--headless --remote-debugging-port=0 --no-sandbox --disable-gpu " +
            "--disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync " +
            "--disable-popup-blocking --user-data-dir=\"" + klasor + "\" about:blank")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();   // chromium'un günlüğü yutulur
        EventHandler bitir = (_, _) => { try { if (!p.HasExited) p.Kill(); } catch { } };
        AppDomain.CurrentDomain.ProcessExit += bitir;
        Application.ApplicationExit += bitir;

        // DevToolsActivePort: 1. satır port, 2. satır tarayıcının ws yolu
        string[] satir = Array.Empty<string>();
        for (int i = 0; i < 300 && satir.Length < 2; i++)
        {
            if (p.HasExited) throw new InvalidOperationException("chromium başlatılamadı (" + exe + ")");
            await Task.Delay(100);
            try { if (File.Exists(portDosyasi)) satir = File.ReadAllLines(portDosyasi); } catch { }
        }
        if (satir.Length < 2) throw new TimeoutException("chromium DevTools portu açılmadı");
        await o.Cdp.BaglanAsync(new Uri("ws://127.0.0.1:" + satir[0].Trim() + satir[1].Trim()));
        o.Cdp.Dinleyiciler[""] = o.TarayiciOlayi;
        await o.Cdp.GonderAsync("Target.setDiscoverTargets", new { discover = true });
        // Her yeni sekme (window.open ve target=_blank dahil) bağlanır ve ayarlanıp sürdürülene dek bekletilir
        await o.Cdp.GonderAsync("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true });
        await o.Cdp.GonderAsync("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = o.indirmeKlasoru, eventsEnabled = true });
        return o;
    }

    public CoreWebView2PrintSettings CreatePrintSettings() => new();

    // Kendi penceresinde yeni bir sekme açar; (sekme, oturum) döner. Sekme, sürdürülene dek bekler.
    internal async Task<(string Hedef, string Oturum)> HedefAcAsync()
    {
        var r = await Cdp.GonderAsync("Target.createTarget", new { url = "about:blank", newWindow = true });
        string hedef = r.GetProperty("targetId").GetString()!;
        string oturum = await Bekleyen(hedef).Task;
        eklenen.TryRemove(hedef, out _);
        return (hedef, oturum);
    }

    private TaskCompletionSource<string> Bekleyen(string hedef) =>
        eklenen.GetOrAdd(hedef, _ => new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously));

    internal Task Surdur(string oturum) => Cdp.GonderAsync("Runtime.runIfWaitingForDebugger", null, oturum);

    // Tarayıcı düzeyindeki olaylar (okuma iş parçacığında)
    private void TarayiciOlayi(string metot, JsonElement p)
    {
        string Al(JsonElement e, string ad) => e.GetProperty(ad).GetString() ?? "";
        switch (metot)
        {
            case "Target.attachedToTarget":
                {
                    string oturum = Al(p, "sessionId");
                    var bilgi = p.GetProperty("targetInfo");
                    string hedef = Al(bilgi, "targetId");
                    bool bekliyor = p.GetProperty("waitingForDebugger").GetBoolean();
                    if (Al(bilgi, "type") != "page")
                    {
                        if (bekliyor) _ = Surdur(oturum);
                        _ = Cdp.GonderAsync("Target.detachFromTarget", new { sessionId = oturum });
                    }
                    else if (bilgi.TryGetProperty("openerId", out var ac))
                    {
                        // Sayfanın açtığı pencere: açan CoreWebView2 NewWindowRequested ile sorar
                        if (Hedefler.TryGetValue(ac.GetString()!, out var acan)) acan.Post(() => acan.PencereAcildi(hedef, oturum));
                        else if (bekliyor) _ = Surdur(oturum);
                    }
                    else Bekleyen(hedef).TrySetResult(oturum);
                    break;
                }
            case "Target.targetInfoChanged":
                {
                    var bilgi = p.GetProperty("targetInfo");
                    string baslik = Al(bilgi, "title");
                    if (Hedefler.TryGetValue(Al(bilgi, "targetId"), out var c)) c.Post(() => c.BaslikGeldi(baslik));
                    break;
                }
            case "Browser.downloadWillBegin":
                {
                    var c = Hedefler.TryGetValue(Al(p, "frameId"), out var x) ? x : Hedefler.Values.FirstOrDefault();
                    if (c is null) break;
                    var op = new CoreWebView2DownloadOperation { ResultFilePath = Path.Combine(System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.UserProfile), "Downloads", Al(p, "suggestedFilename")) };
                    indirmeler[Al(p, "guid")] = (c, op);
                    c.Post(() => c.IndirmeBasladi(op));
                    break;
                }
            case "Browser.downloadProgress":
                {
                    string guid = Al(p, "guid"), durum = Al(p, "state");
                    if (durum == "inProgress" || !indirmeler.TryRemove(guid, out var i)) break;
                    string dosya = Path.Combine(indirmeKlasoru, guid);
                    i.Core.Post(() => i.Op.Bitti(durum == "completed" ? dosya : null));
                    break;
                }
        }
    }
}
