// Microsoft.Web.WebView2 vekili: WinForms denetimi. chromium sekmesinin görüntüsünü (CDP screencast kareleri)
// çizer; fareyi ve klavyeyi Input.dispatch* komutlarıyla sayfaya iletir.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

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
        var eski = kare;
        kare = b;
        eski?.Dispose();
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

    protected override void Dispose(bool disposing)
    {
        if (disposing) { CoreWebView2?.Ayril(true); kare?.Dispose(); kare = null; }
        base.Dispose(disposing);
    }

    // ---------- fare (CSS pikseli = denetim pikseli / zoom) ----------

    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Fare("mouseMoved", e, 0); }
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); Fare("mousePressed", e, Math.Max(1, e.Clicks)); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Fare("mouseReleased", e, 1); }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        _ = CoreWebView2?.Gonder("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X / zoom, y = e.Y / zoom, deltaX = 0, deltaY = -e.Delta, modifiers = Degistirici() });
    }

    private void Fare(string tur, MouseEventArgs e, int tik)
    {
        string dugme = e.Button switch { MouseButtons.Left => "left", MouseButtons.Right => "right", MouseButtons.Middle => "middle", _ => "none" };
        var b = MouseButtons;
        int basili = (b.HasFlag(MouseButtons.Left) ? 1 : 0) | (b.HasFlag(MouseButtons.Right) ? 2 : 0) | (b.HasFlag(MouseButtons.Middle) ? 4 : 0);
        _ = CoreWebView2?.Gonder("Input.dispatchMouseEvent", new
        {
            type = tur, x = e.X / zoom, y = e.Y / zoom, button = dugme, buttons = basili, clickCount = tik, modifiers = Degistirici()
        });
    }

    // ---------- klavye ----------

    protected override bool IsInputKey(Keys keyData) => true;

    private static int Degistirici()
    {
        var m = ModifierKeys;
        return (m.HasFlag(Keys.Alt) ? 1 : 0) | (m.HasFlag(Keys.Control) ? 2 : 0) | (m.HasFlag(Keys.Shift) ? 8 : 0);
    }

    // Özel tuşlar ve Ctrl/Alt kısayolları keyDown/keyUp olarak; yazılan harfler KeyPress'te gider.
    private static (string Key, string Code, string? Text)? Tus(KeyEventArgs e) => e.KeyCode switch
    {
        Keys.Enter => ("Enter", "Enter", "\r"),
        Keys.Tab => ("Tab", "Tab", null),
        Keys.Back => ("Backspace", "Backspace", null),
        Keys.Delete => ("Delete", "Delete", null),
        Keys.Escape => ("Escape", "Escape", null),
        Keys.Left => ("ArrowLeft", "ArrowLeft", null),
        Keys.Right => ("ArrowRight", "ArrowRight", null),
        Keys.Up => ("ArrowUp", "ArrowUp", null),
        Keys.Down => ("ArrowDown", "ArrowDown", null),
        Keys.Home => ("Home", "Home", null),
        Keys.End => ("End", "End", null),
        Keys.PageUp => ("PageUp", "PageUp", null),
        Keys.PageDown => ("PageDown", "PageDown", null),
        >= Keys.A and <= Keys.Z when e.Control != e.Alt => (((char)e.KeyCode).ToString().ToLowerInvariant(), "Key" + (char)e.KeyCode, null),
        >= Keys.D0 and <= Keys.D9 when e.Control != e.Alt => (((char)e.KeyCode).ToString(), "Digit" + (char)e.KeyCode, null),
        _ => null
    };

    private void TusGonder(string tur, string key, string code, int vk, string? text) =>
        _ = CoreWebView2?.Gonder("Input.dispatchKeyEvent", new
        {
            type = tur, key, code, windowsVirtualKeyCode = vk, nativeVirtualKeyCode = vk, text, unmodifiedText = text, modifiers = Degistirici()
        });

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Tus(e) is not { } t) return;
        e.Handled = true;
        if (e.Control && !e.Alt && e.KeyCode is Keys.T or Keys.W or Keys.N)
        {
            // chromium bu kısayolları kendisi işler (sekme açar/kapatır); sayfaya keydown olarak betikle verilir
            _ = CoreWebView2?.Gonder("Runtime.evaluate", new
            {
                expression = "(function(){var e=new KeyboardEvent('keydown',{key:'" + t.Key + "',code:'" + t.Code + "',ctrlKey:true,shiftKey:" +
                    (e.Shift ? "true" : "false") + ",bubbles:true,cancelable:true,composed:true});Object.defineProperty(e,'keyCode',{get:function(){return " +
                    (int)e.KeyCode + "}});Object.defineProperty(e,'which',{get:function(){return " + (int)e.KeyCode + "}});(document.activeElement||document).dispatchEvent(e)})()"
            });
            return;
        }
        TusGonder(t.Text is null ? "rawKeyDown" : "keyDown", t.Key, t.Code, (int)e.KeyCode, t.Text);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (Tus(e) is { } t && !(e.Control && e.KeyCode is Keys.T or Keys.W or Keys.N)) TusGonder("keyUp", t.Key, t.Code, (int)e.KeyCode, null);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        var m = ModifierKeys;
        if (e.KeyChar < ' ' || m.HasFlag(Keys.Control) != m.HasFlag(Keys.Alt)) return;
        string s = e.KeyChar.ToString();
        int vk = char.IsLetterOrDigit(e.KeyChar) && e.KeyChar < 128 ? char.ToUpperInvariant(e.KeyChar) : 0;
        TusGonder("keyDown", s, "", vk, s);
        TusGonder("keyUp", s, "", vk, null);
        e.Handled = true;
    }
}
