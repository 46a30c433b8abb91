// Microsoft.Web.WebView2 vekili: programın kullandığı olay bağımsız değişkenleri, ayarlar ve sayılamalar.
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, bool yonlendirme) { Uri = uri; IsRedirected = yonlendirme; }
    public string Uri { get; }
    public bool IsRedirected { get; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool basarili) => IsSuccess = basarili;
    public bool IsSuccess { get; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly JsonElement ileti;
    internal CoreWebView2WebMessageReceivedEventArgs(string kaynak, JsonElement ileti) { Source = kaynak; this.ileti = ileti; }
    public string Source { get; }
    public string WebMessageAsJson => ileti.GetRawText();
    // WebView2'deki gibi: ileti metin değilse ArgumentException
    public string TryGetWebMessageAsString() =>
        ileti.ValueKind == JsonValueKind.String ? ileti.GetString()! : throw new ArgumentException("İleti metin değil");
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    internal CoreWebView2Deferral? Erteleme;
    public string Uri { get; }
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }
    public CoreWebView2Deferral GetDeferral() => Erteleme ??= new CoreWebView2Deferral();
}

public sealed class CoreWebView2Deferral
{
    private readonly TaskCompletionSource<bool> tcs = new();
    internal Task Gorev => tcs.Task;
    public void Complete() => tcs.TrySetResult(true);
}

public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation op) => DownloadOperation = op;
    public CoreWebView2DownloadOperation DownloadOperation { get; }
    /// <summary>
    /// Starts empty here, whereas in WebView2 it already holds the default download path; this stub
    /// puts that path in DownloadOperation.ResultFilePath instead. The Cancel and Handled
    /// properties that WebView2's args also have are absent.
    /// </summary>
    public string ResultFilePath { get; set; } = "";
}

public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

public sealed class CoreWebView2DownloadOperation
{
    public CoreWebView2DownloadState State { get; private set; }
    public string ResultFilePath { get; internal set; } = "";
    public event EventHandler<object>? StateChanged;

    // chromium'un indirdiği dosya (null: yarıda kaldı) işleyicinin verdiği yola taşınır.
    internal void Bitti(string? dosya)
    {
        State = CoreWebView2DownloadState.Interrupted;
        try
        {
            if (dosya is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ResultFilePath)!);
                File.Delete(ResultFilePath);
                File.Move(dosya, ResultFilePath);
                State = CoreWebView2DownloadState.Completed;
            }
        }
        catch { }
        StateChanged?.Invoke(this, null!);
    }
}

/// <summary>
/// Only name, value, domain and path exist, and none can be set from outside; WebView2's cookie
/// also has expiry, HttpOnly, Secure and SameSite, and a settable Value.
/// </summary>
public sealed class CoreWebView2Cookie
{
    public string Name { get; internal set; } = "";
    public string Value { get; internal set; } = "";
    public string Domain { get; internal set; } = "";
    public string Path { get; internal set; } = "";
}

public sealed class CoreWebView2CookieManager
{
    private readonly CoreWebView2 core;
    internal CoreWebView2CookieManager(CoreWebView2 core) => this.core = core;

    public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
    {
        var r = await core.Gonder("Network.getCookies", new { urls = new[] { uri } });
        string Al(JsonElement c, string ad) => c.GetProperty(ad).GetString() ?? "";
        return r.GetProperty("cookies").EnumerateArray()
            .Select(c => new CoreWebView2Cookie { Name = Al(c, "name"), Value = Al(c, "value"), Domain = Al(c, "domain"), Path = Al(c, "path") }).ToList();
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

// Ölçüler inç cinsindendir; varsayılanlar WebView2'ninkiler.
public sealed class CoreWebView2PrintSettings
{
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public double MarginTop { get; set; } = 0.4;
    public double MarginBottom { get; set; } = 0.4;
    public double MarginLeft { get; set; } = 0.4;
    public double MarginRight { get; set; } = 0.4;
    public double ScaleFactor { get; set; } = 1;
    public double PageWidth { get; set; } = 8.5;
    public double PageHeight { get; set; } = 11;
    public string PrinterName { get; set; } = "";
}

public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
