// Microsoft.Web.WebView2 vekili: işi Debian chromium'una Chrome DevTools Protokolü (CDP) ile veren TEK WebSocket bağlantısı.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Sends Chrome DevTools Protocol commands over one WebSocket and matches each reply to its waiting
/// task by an increasing id, while messages without an id go to the listener registered for their
/// session id. Unlike WebView2's CallDevToolsProtocolMethodAsync, which takes and returns JSON
/// strings, GonderAsync returns the parsed result element and throws the protocol's error message
/// as an exception.
/// </summary>
internal sealed class CdpBaglanti
{
    private static readonly JsonSerializerOptions Secenek = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly ClientWebSocket ws = new();
    private readonly SemaphoreSlim yazKilidi = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> bekleyen = new();
    private int sonId;

    // Oturum kimliği ("" = tarayıcının kendisi) → olay işleyicisi; okuma iş parçacığında çağrılır.
    internal readonly ConcurrentDictionary<string, Action<string, JsonElement>> Dinleyiciler = new();

    internal async Task BaglanAsync(Uri adres)
    {
        await ws.ConnectAsync(adres, CancellationToken.None).ConfigureAwait(false);
        _ = Task.Run(OkuAsync);
    }

    // Komutu gönderir ve "result" nesnesini döndürür; CDP hatası istisna olur.
    internal async Task<JsonElement> GonderAsync(string metot, object? p = null, string? oturum = null)
    {
        int id = Interlocked.Increment(ref sonId);
        var tcs = bekleyen[id] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ileti = new Dictionary<string, object> { ["id"] = id, ["method"] = metot, ["params"] = p ?? new { } };
        if (oturum is not null) ileti["sessionId"] = oturum;
        var veri = JsonSerializer.SerializeToUtf8Bytes(ileti, Secenek);   // null alanlar yazılmaz
        await yazKilidi.WaitAsync().ConfigureAwait(false);
        try { await ws.SendAsync(new ArraySegment<byte>(veri), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { bekleyen.TryRemove(id, out _); tcs.TrySetException(ex); }
        finally { yazKilidi.Release(); }
        return await tcs.Task;
    }

    private async Task OkuAsync()
    {
        var tampon = new byte[1 << 16];
        var ms = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(tampon, 0, r.Count);
                if (!r.EndOfMessage) continue;
                JsonElement kok;
                using (var doc = JsonDocument.Parse(ms.ToArray())) kok = doc.RootElement.Clone();
                ms.SetLength(0);
                Isle(kok);
            }
        }
        catch { }
        foreach (var t in bekleyen.Values) t.TrySetException(new InvalidOperationException("CDP bağlantısı kapandı"));
    }

    private void Isle(JsonElement kok)
    {
        if (kok.TryGetProperty("id", out var id))
        {
            if (!bekleyen.TryRemove(id.GetInt32(), out var tcs)) return;
            if (kok.TryGetProperty("error", out var h)) tcs.TrySetException(new InvalidOperationException(h.GetProperty("message").GetString()));
            else tcs.TrySetResult(kok.GetProperty("result"));
        }
        else if (kok.TryGetProperty("method", out var m)
            && Dinleyiciler.TryGetValue(kok.TryGetProperty("sessionId", out var s) ? s.GetString()! : "", out var d))
            try { d(m.GetString()!, kok.TryGetProperty("params", out var p) ? p : default); } catch { }
    }
}
