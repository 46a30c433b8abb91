// Microsoft.Web.WebView2 vekili: WinForms denetimi. chromium sekmesinin görüntüsünü (CDP screencast kareleri) çizer,
// fareyi ve klavyeyi Input.dispatch* komutlarıyla sayfaya verir.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Of the WinForms control's public members only CoreWebView2, ZoomFactor and
/// EnsureCoreWebView2Async are here; Source, ExecuteScriptAsync, the navigation events and
/// CoreWebView2InitializationCompleted are absent.
/// </summary>
public class WebView2 : Control
{
    private Bitmap? kare;
    private double zoom = 1;

    public WebView2()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        BackColor = Color.White;
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    // Tarayıcı yakınlaştırması gibi: CSS pikselleri bu oranla büyür.
    public double ZoomFactor
    {
        get => zoom;
        set { zoom = value > 0 ? value : 1; CoreWebView2?.Boyutlandir(); }
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        var c = new CoreWebView2(environment, this);
        var (hedef, oturum) = await environment.HedefAcAsync();
        await c.BaglanAsync(hedef, oturum);
        CoreWebView2 = c;
    }

    internal void KareGeldi(Bitmap b)
    {
        kare?.Dispose();
        kare = b;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        CoreWebView2?.Gorunurluk();   // çiziliyorsa görünürdür: görüntü akışı açılır
        e.Graphics.Clear(BackColor);
        if (kare is not null) e.Graphics.DrawImage(kare, new Rectangle(0, 0, kare.Width, kare.Height));
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); CoreWebView2?.Boyutlandir(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); CoreWebView2?.Gorunurluk(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); CoreWebView2?.OneAl(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { CoreWebView2?.Ayril(); kare?.Dispose(); kare = null; }
        base.Dispose(disposing);
    }

    // ---------- fare: görüntü "scale" ile büyütüldüğünden koordinatlar denetim pikselidir ----------

    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Fare("mouseMoved", e, 0); }
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); Fare("mousePressed", e, Math.Max(1, e.Clicks)); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Fare("mouseReleased", e, 1); }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Fare("mouseWheel", e, 0); }

    private void Fare(string tur, MouseEventArgs e, int tik)
    {
        var b = MouseButtons;
        _ = CoreWebView2?.Gonder("Input.dispatchMouseEvent", new
        {
            type = tur, x = e.X, y = e.Y, clickCount = tik, modifiers = Degistirici(), deltaX = 0, deltaY = -e.Delta,
            button = e.Button switch { MouseButtons.Left => "left", MouseButtons.Right => "right", MouseButtons.Middle => "middle", _ => "none" },
            buttons = (b.HasFlag(MouseButtons.Left) ? 1 : 0) | (b.HasFlag(MouseButtons.Right) ? 2 : 0) | (b.HasFlag(MouseButtons.Middle) ? 4 : 0)
        });
    }

    // ---------- klavye: özel tuşlar ve Ctrl/Alt kısayolları keyDown/keyUp, yazılan karakterler KeyPress ile ----------

    protected override bool IsInputKey(Keys keyData) => true;

    private static int Degistirici()
    {
        var m = ModifierKeys;
        return (m.HasFlag(Keys.Alt) ? 1 : 0) | (m.HasFlag(Keys.Control) ? 2 : 0) | (m.HasFlag(Keys.Shift) ? 8 : 0);
    }

    private static readonly Dictionary<Keys, string> Ozel = new()
    {
        [Keys.Enter] = "Enter", [Keys.Tab] = "Tab", [Keys.Back] = "Backspace", [Keys.Delete] = "Delete", [Keys.Escape] = "Escape",
        [Keys.Left] = "ArrowLeft", [Keys.Right] = "ArrowRight", [Keys.Up] = "ArrowUp", [Keys.Down] = "ArrowDown",
        [Keys.Home] = "Home", [Keys.End] = "End", [Keys.PageUp] = "PageUp", [Keys.PageDown] = "PageDown"
    };

    // (key, code) ya da null: o tuş KeyPress'e bırakılır
    private static (string Key, string Code)? Tus(KeyEventArgs e) =>
        Ozel.TryGetValue(e.KeyCode, out var ad) ? (ad, ad)
        : e.Control == e.Alt ? null
        : e.KeyCode is >= Keys.A and <= Keys.Z ? (((char)(e.KeyCode + 32)).ToString(), "Key" + (char)e.KeyCode)
        : e.KeyCode is >= Keys.D0 and <= Keys.D9 ? (((char)e.KeyCode).ToString(), "Digit" + (char)e.KeyCode) : null;

    // chromium Ctrl+T/W/N'yi kendisi işler (sekme açar, kapatır); bunlar sayfaya betikle keydown olarak verilir
    private static bool Ayrilmis(KeyEventArgs e) => e.Control && !e.Alt && e.KeyCode is Keys.T or Keys.W or Keys.N;

    private void TusGonder(string tur, string key, string code, int vk, string? text) =>
        _ = CoreWebView2?.Gonder("Input.dispatchKeyEvent", new
        {
            type = tur, key, code, windowsVirtualKeyCode = vk, text, unmodifiedText = text, modifiers = Degistirici()
        });

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Tus(e) is not { } t) return;
        e.Handled = true;
        int vk = (int)e.KeyCode;
        if (Ayrilmis(e))
            _ = CoreWebView2?.Gonder("Runtime.evaluate", new
            {
                expression = "(function(){var e=new KeyboardEvent('keydown',{key:'" + t.Key + "',code:'" + t.Code + "',ctrlKey:true,shiftKey:" +
                    (e.Shift ? "true" : "false") + ",bubbles:true,cancelable:true,composed:true});['keyCode','which'].forEach(function(n){" +
                    "Object.defineProperty(e,n,{get:function(){return " + vk + "}})});(document.activeElement||document).dispatchEvent(e)})()"
            });
        else TusGonder(e.KeyCode == Keys.Enter ? "keyDown" : "rawKeyDown", t.Key, t.Code, vk, e.KeyCode == Keys.Enter ? "\r" : null);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (Tus(e) is { } t && !Ayrilmis(e)) TusGonder("keyUp", t.Key, t.Code, (int)e.KeyCode, null);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        var m = ModifierKeys;
        if (e.KeyChar < ' ' || m.HasFlag(Keys.Control) != m.HasFlag(Keys.Alt)) return;   // AltGr (Ctrl+Alt) karakterleri geçer
        string s = e.KeyChar.ToString();
        int vk = char.IsLetterOrDigit(e.KeyChar) && e.KeyChar < 128 ? char.ToUpperInvariant(e.KeyChar) : 0;
        TusGonder("keyDown", s, "", vk, s);
        TusGonder("keyUp", s, "", vk, null);
        e.Handled = true;
    }
}
