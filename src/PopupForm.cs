/*
 * Bare window that holds one WebView2 for windows opened by the main page, sharing the given
 * CoreWebView2Environment. Callers must await HazirAsync before they use CoreWebView2; it
 * initialises the control with that environment and then applies the saved zoom.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;

namespace PelraNor;

// Sayfanın açtığı boş (about:blank) pencere: tek bir WebView2, ortak ortamda.
internal sealed class PopupForm : Form
{
    private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
    private readonly CoreWebView2Environment? ortam;
    private readonly Ayarlar ayarlar;

    public PopupForm(CoreWebView2Environment? ortam, Ayarlar ayarlar)
    {
        this.ortam = ortam;
        this.ayarlar = ayarlar;
        Text = "NorriRo ERP";
        ClientSize = new Size(800, 600);
        StartPosition = FormStartPosition.CenterParent;
        try { Icon = Kaynak.Simge(); } catch { }
        Controls.Add(web);
    }

    public CoreWebView2 CoreWebView2 => web.CoreWebView2;

    public async Task HazirAsync()
    {
        await web.EnsureCoreWebView2Async(ortam);
        web.ZoomFactor = ayarlar.Zoom;
    }
}
