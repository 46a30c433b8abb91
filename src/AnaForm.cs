/*
 * Builds the main window that hosts the ERP web pages. It has a dark top bar with navigation,
 * download, zoom, status, error-report, printer and exit controls, an optional tab strip, and a
 * content panel that holds one WebView2 per tab. The fields here are state that the other partial
 * parts of the form share: the active and dragged tab, the login and exit flags, pending in-page
 * confirmations and the saved full-screen bounds. The constructor only lays out controls and wires
 * events; the browser environment and the first tab are created later, when Load runs WebBaslat.
 * ErpKoken and ErpKokenMi decide which page origins count as the ERP server, and the message,
 * login and print paths test against them.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelraNor;

// ANAFORM — alanlar, üst çubuk kurulumu, yardımcı özellikler.
public partial class AnaForm : Form
{
    /// <summary>
    /// Version text passed to the page bridge script and to the error report form.
    /// </summary>
    private const string SURUM = "1.0";
    /// <summary>
    /// WebView2 environment shared by the tabs, the hidden print view and pop-ups; it stays null
    /// until WebBaslat creates it, and UrlYazdir returns early while it is null.
    /// </summary>
    private CoreWebView2Environment? ortam;
    /// <summary>
    /// Tab whose WebView2 is visible; AktifWeb, AktifCore, the top-bar buttons and outgoing page
    /// events all address this tab.
    /// </summary>
    private Sekme? aktif;
    /// <summary>
    /// Tab being dragged in the strip; set on left mouse down and cleared on mouse up.
    /// </summary>
    private Sekme? surukleniyor;
    private readonly string temelAdres;
    private readonly string firmaKodu;
    /// <summary>
    /// Set once the first tab has been sent to the POS screen after login, so the next qualifying
    /// navigation lifts the cover instead of navigating again; cleared after each submitted auto
    /// login.
    /// </summary>
    private bool kasayaGidildi;
    /// <summary>
    /// True once a login was submitted, a page had no login form, or the other-device session
    /// question appeared; it is one of the conditions for going to the POS screen.
    /// </summary>
    private bool girisGonderildi;
    /// <summary>
    /// Cover panel shown over the content while logging in; null once PerdeKaldir has removed it.
    /// </summary>
    private Panel? kasaPerde;
    private readonly string kullaniciAdi;
    private readonly string sifre;
    /// <summary>
    /// Number of auto-login submissions so far; after OtoGirisEnFazla of them the form is no longer
    /// filled, and if it is still open the cover is lifted so the user can type.
    /// </summary>
    private int otoGirisSayaci;
    private const int OtoGirisEnFazla = 3;
    /// <summary>
    /// Set when a navigation to a logout address or to the session-question cancel address starts;
    /// the next completed navigation of any tab then closes the window.
    /// </summary>
    private bool cikisIstendi;
    /// <summary>
    /// Program menu currently open, or null; a second request while it is open closes it instead of
    /// opening another.
    /// </summary>
    private ContextMenuStrip? programMenu;
    /// <summary>
    /// Guards CikisYap so that repeated exit requests start only one logout.
    /// </summary>
    private bool cikisBasladi;
    /// <summary>
    /// Whether the program is to close after logout rather than return to company selection; read
    /// when the logout navigation completes.
    /// </summary>
    private bool cikisSonrasiKapat;

    // Sayfanın içinde gösterilen onay kutusu; cevap "onay_cevap" iletisiyle döner.
    private const string OnayBetigi =
        "(function(a){try{\r\n" +
        "var e=document.getElementById('hbMsOnay');if(e)e.remove();\r\n" +
        "var koyu=document.documentElement.dataset.theme==='dark'||document.body.classList.contains('dark');\r\n" +
        "var d=document.createElement('div');d.id='hbMsOnay';\r\n" +
        "d.style.cssText='position:fixed;inset:0;z-index:2147483000;background:rgba(15,23,42,.5);display:grid;place-items:center;font-family:Segoe UI,system-ui,sans-serif';\r\n" +
        "var k=document.createElement('div');\r\n" +
        "k.style.cssText='width:min(440px,calc(100vw - 32px));border-radius:16px;padding:28px 26px 22px;text-align:center;box-shadow:0 24px 64px rgba(0,0,0,.35);'+(koyu?'background:#1e2433;color:#e8eaf0':'background:#fff;color:#1d2033');\r\n" +
        "var ik=document.createElement('div');ik.textContent='?';\r\n" +
        "ik.style.cssText='width:64px;height:64px;margin:0 auto 14px;border-radius:50%;border:3px solid #87adbd;color:#87adbd;display:grid;place-items:center;font-size:34px;font-weight:600';\r\n" +
        "var b=document.createElement('div');b.textContent=a.baslik;b.style.cssText='font-size:21px;font-weight:700;margin-bottom:8px';\r\n" +
        "var m=document.createElement('div');m.textContent=a.metin;m.style.cssText='font-size:15px;line-height:1.5;margin-bottom:22px;'+(koyu?'color:#b4bacb':'color:#545a6d');\r\n" +
        "var r=document.createElement('div');r.style.cssText='display:flex;gap:10px;justify-content:center;flex-wrap:wrap';\r\n" +
        "function dg(t,ana){var x=document.createElement('button');x.type='button';x.textContent=t;x.style.cssText='min-width:130px;min-height:46px;padding:0 20px;border-radius:10px;border:0;font:600 15px Segoe UI,system-ui,sans-serif;cursor:pointer;'+(ana?'background:#4e73df;color:#fff':(koyu?'background:#2d3446;color:#e8eaf0':'background:#e9ecef;color:#343a40'));return x;}\r\n" +
        "var h=dg(a.hayir,false),y=dg(a.evet,true);r.appendChild(h);r.appendChild(y);\r\n" +
        "k.appendChild(ik);k.appendChild(b);k.appendChild(m);k.appendChild(r);d.appendChild(k);document.body.appendChild(d);\r\n" +
        "var bitti=false;function cevap(v){if(bitti)return;bitti=true;document.removeEventListener('keydown',tus,true);d.remove();window.chrome.webview.postMessage(JSON.stringify({cmd:'onay_cevap',id:a.id,evet:v}));}\r\n" +
        "function tus(ev){if(ev.key==='Escape'){ev.preventDefault();ev.stopPropagation();cevap(false);}}\r\n" +
        "document.addEventListener('keydown',tus,true);\r\n" +
        "h.onclick=function(){cevap(false);};y.onclick=function(){cevap(true);};d.onclick=function(ev){if(ev.target===d)cevap(false);};\r\n" +
        "setTimeout(function(){h.focus();},30);\r\n" +
        "return true;}catch(x){return false;}})(__ARG__)";

    /// <summary>
    /// Whether the page currently shows a full-screen element; TamEkranUygula ignores calls that
    /// would not change it.
    /// </summary>
    private bool tamEkran;
    /// <summary>
    /// Lets FormClosing pass without asking; set just before the form closes itself after logout.
    /// </summary>
    private bool kapatOnayli;

    /// <summary>
    /// Win32 PostMessage, used by the menu test in DenemeMenu to post mouse messages to the shield
    /// form.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    // ERP sunucusunun kökeni (şema + sunucu + port)
    private string ErpKoken =>
        Uri.TryCreate(temelAdres ?? "", UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) : "";

    private bool ErpKokenMi(string? adres)
    {
        // A base address that does not parse gives an empty origin, and then no address matches.
        string koken = ErpKoken;
        if (koken.Length == 0 || !Uri.TryCreate(adres ?? "", UriKind.Absolute, out var u)) return false;
        return string.Equals(u.GetLeftPart(UriPartial.Authority), koken, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shortcuts to the active tab's control and its core; the core is null until
    /// EnsureCoreWebView2Async has finished for that tab.
    /// </summary>
    private WebView2? AktifWeb => aktif?.Web;
    private CoreWebView2? AktifCore => aktif?.Web?.CoreWebView2;

    /// <summary>
    /// Set just before closing: true when the exit was a logout to change company or user, false
    /// when the program itself is to close.
    /// </summary>
    public bool FirmaDegistir { get; private set; }

    private static bool CikisAdresiMi(string? adres)
    {
        if (string.IsNullOrEmpty(adres)) return false;
        try
        {
            string yol = new Uri(adres).AbsolutePath.TrimEnd('/');
            return yol.EndsWith("/logout", StringComparison.OrdinalIgnoreCase) || yol.EndsWith("/logout.php", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private readonly Panel ustBar = new Panel();
    private readonly Panel sekmeSerit = new Panel();
    private readonly Panel icerik = new Panel();
    private readonly Button btnGeri = new Button();
    private readonly Button btnIleri = new Button();
    private readonly Button btnYenile = new Button();
    private readonly Button btnIndir = new Button();
    private readonly Button btnZoomAz = new Button();
    private readonly Button btnZoomArt = new Button();
    private readonly Label lblZoom = new Label();
    private readonly Button btnHata = new Button();
    private readonly Button btnYazici = new Button();
    private readonly Button btnCikis = new Button();
    private readonly Label lblDurum = new Label();
    /// <summary>
    /// Hides the status label 2.5 s after the latest DurumGoster call.
    /// </summary>
    private readonly System.Windows.Forms.Timer durumTimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Ticks every 250 ms to re-apply the chosen zoom to tabs that are still settling after
    /// navigation.
    /// </summary>
    private readonly System.Windows.Forms.Timer zoomTimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Barcode listener; its event may arrive off the UI thread, hence the InvokeRequired check in
    /// the constructor.
    /// </summary>
    private readonly BarkodDinleyici barkod = new BarkodDinleyici();
    /// <summary>
    /// Device settings loaded once at construction: zoom, receipt and label printer names, code
    /// page.
    /// </summary>
    private readonly Ayarlar ayarlar = Ayarlar.Yukle();
    private readonly List<Sekme> sekmeler = new List<Sekme>();
    /// <summary>
    /// Tab width last computed by SeridiDuzenle; HedefIndeks uses it to turn a mouse X into a tab
    /// index.
    /// </summary>
    private int sonSekmeGenislik = 190;
    /// <summary>
    /// Theme for the program menu; read from the page background when the menu is requested while
    /// none is open.
    /// </summary>
    private bool menuKoyu = true;
    /// <summary>
    /// In-page confirmations waiting for their onay_cevap message, keyed by a fresh GUID per
    /// question.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<bool>> onayBekleyen = new Dictionary<string, TaskCompletionSource<bool>>();
    /// <summary>
    /// Window state and bounds to restore when the page leaves full screen; a minimized window is
    /// recorded as maximized.
    /// </summary>
    private FormWindowState tamEkranOncesiDurum = FormWindowState.Maximized;
    private Rectangle tamEkranOncesiSinir;
    private readonly ToolTip baslikIpucu = new ToolTip();

    /// <summary>
    /// Zoom steps the minus and plus buttons move through; the current zoom is first snapped to the
    /// nearest step.
    /// </summary>
    private static readonly double[] ZoomKademe = { 0.5, 0.6, 0.67, 0.75, 0.8, 0.9, 1.0, 1.1, 1.25, 1.5 };
    /// <summary>
    /// Test mode: confirmations answer yes, the backup flag is not written, and the page may send
    /// the test commands.
    /// </summary>
    internal static bool DenemeKipi = false;

    /// <summary>
    /// Keeps the server address, company and credentials for the later auto login, then builds the
    /// top bar with fixed x positions on the left and right-anchored buttons on the right.
    /// </summary>
    public AnaForm(string temelAdres, string firmaKodu, string kullaniciAdi, string sifre)
    {
        this.temelAdres = temelAdres;
        this.firmaKodu = firmaKodu;
        this.kullaniciAdi = kullaniciAdi;
        this.sifre = sifre;
        Text = "NorriRo ERP - " + firmaKodu;
        ClientSize = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        Font = new Font("Segoe UI", 9f);
        MinimumSize = new Size(900, 600);
        // A missing icon is ignored so the window still opens.
        try { Icon = Kaynak.Simge(); } catch { }

        ustBar.Dock = DockStyle.Top;
        ustBar.Height = 40;
        ustBar.BackColor = Color.FromArgb(33, 37, 41);

        NavButonu(btnGeri, "◀", 6, "Geri");
        NavButonu(btnIleri, "▶", 44, "İleri");
        NavButonu(btnYenile, "⟳", 82, "Yenile");
        // Back and forward check the active core's history first; before the first tab exists they
        // do nothing.
        btnGeri.Click += (_, _) => { if (AktifCore is not null && AktifCore.CanGoBack) AktifCore.GoBack(); };
        btnIleri.Click += (_, _) => { if (AktifCore is not null && AktifCore.CanGoForward) AktifCore.GoForward(); };
        btnYenile.Click += (_, _) => AktifCore?.Reload();

        btnIndir.Text = "⬇ İndir";
        btnIndir.Font = new Font("Segoe UI", 9f);
        btnIndir.FlatStyle = FlatStyle.Flat;
        btnIndir.FlatAppearance.BorderSize = 0;
        btnIndir.ForeColor = Color.White;
        btnIndir.BackColor = Color.FromArgb(52, 58, 64);
        btnIndir.Bounds = new Rectangle(120, 5, 72, 30);
        new ToolTip().SetToolTip(btnIndir, "Açık belgeyi indir (PDF, Excel vb.) — normal sayfalar indirilmez");
        btnIndir.Click += (_, _) => GuncelSayfayiIndir();

        ZoomButonu(btnZoomAz, "−", 198);
        btnZoomAz.Click += (_, _) => ZoomKademeDegistir(-1);
        lblZoom.AutoSize = false;
        lblZoom.Bounds = new Rectangle(228, 5, 46, 30);
        lblZoom.TextAlign = ContentAlignment.MiddleCenter;
        lblZoom.ForeColor = Color.White;
        lblZoom.BackColor = Color.FromArgb(52, 58, 64);
        lblZoom.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        new ToolTip().SetToolTip(lblZoom, "Sayfa boyutu — tüm sekmelere ve yeni sekmelere uygulanır");
        ZoomButonu(btnZoomArt, "+", 274);
        btnZoomArt.Click += (_, _) => ZoomKademeDegistir(1);

        lblDurum.AutoSize = false;
        // The status label sits between the zoom controls and the right-hand buttons and stays
        // hidden until DurumGoster shows it.
        lblDurum.Bounds = new Rectangle(552, 6, 250, 28);
        lblDurum.TextAlign = ContentAlignment.MiddleCenter;
        lblDurum.ForeColor = Color.White;
        lblDurum.BackColor = Color.FromArgb(25, 135, 84);
        lblDurum.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        lblDurum.Visible = false;

        btnHata.Text = "⚠ Hata Bildir";
        AracButonu(btnHata, Color.FromArgb(176, 42, 55), 105);
        btnHata.Click += (_, _) => HataBildir();

        btnYazici.Text = "Yazıcı ▾";
        AracButonu(btnYazici, Color.FromArgb(52, 58, 64), 80);
        btnYazici.Click += (_, _) => YaziciMenusu().Show(btnYazici, new Point(0, btnYazici.Height));

        btnCikis.Text = "Çıkış / Firma Değiştir";
        AracButonu(btnCikis, Color.FromArgb(176, 42, 55), 160);
        btnCikis.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        btnCikis.Click += (_, _) => CikisYap(false);

        // The right-hand buttons get their positions from KonumlandirSagButonlar on every bar
        // resize, not from fixed bounds.
        ustBar.Controls.AddRange(new Control[] { btnGeri, btnIleri, btnYenile, btnIndir, btnZoomAz, lblZoom, btnZoomArt, lblDurum, btnHata, btnYazici, btnCikis });
        ustBar.Resize += (_, _) => KonumlandirSagButonlar();

        sekmeSerit.Dock = DockStyle.Top;
        sekmeSerit.Height = 32;
        sekmeSerit.BackColor = Color.FromArgb(52, 58, 64);
        // The strip becomes visible only once there is more than one tab.
        sekmeSerit.Visible = false;
        sekmeSerit.Resize += (_, _) => SeridiDuzenle();

        icerik.Dock = DockStyle.Fill;
        // Add order matters for docking: the fill panel goes first, so the later top-docked strip
        // and bar take their space above it, and the bar, added last, ends up topmost.
        Controls.Add(icerik);
        Controls.Add(sekmeSerit);
        Controls.Add(ustBar);

        durumTimer.Interval = 2500;
        // One-shot: the timer stops itself when it hides the label.
        durumTimer.Tick += (_, _) => { durumTimer.Stop(); lblDurum.Visible = false; };
        zoomTimer.Interval = 250;
        zoomTimer.Tick += (_, _) => ZoomSenkron();

        barkod.BarkodOkundu += kod =>
        {
            if (InvokeRequired) BeginInvoke(() => BarkodIsle(kod));
            else BarkodIsle(kod);
        };

        // WebBaslat runs once the form loads and handles its own startup errors.
        Load += async (_, _) => await WebBaslat();
        // Pencerenin kapatma düğmesi önce sayfada sorar; CikisYap ve çıkış navigasyonunun kapatışları geçer
        FormClosing += (_, e) =>
        {
            // With no active core no page can show the question, so the window closes without
            // asking.
            if (kapatOnayli || AktifCore is null) return;
            e.Cancel = true;
            ProgramiKapatSor();
        };
        FormClosed += (_, _) =>
        {
            // Releases the listener and timers created in the field initialisers.
            barkod.Dispose();
            durumTimer.Dispose();
            zoomTimer.Dispose();
        };
    }

    /// <summary>
    /// Styles a 32x30 button at the given x on the bar; each call creates its own ToolTip.
    /// </summary>
    private void NavButonu(Button b, string metin, int x, string ipucu)
    {
        b.Text = metin; b.Font = new Font("Segoe UI", 12f);
        b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
        b.ForeColor = Color.White; b.BackColor = Color.FromArgb(52, 58, 64);
        b.Bounds = new Rectangle(x, 5, 32, 30);
        new ToolTip().SetToolTip(b, ipucu);
    }

    /// <summary>
    /// Sets size and anchoring but no location; KonumlandirSagButonlar places these buttons.
    /// </summary>
    private void AracButonu(Button b, Color renk, int genislik)
    {
        b.Font = new Font("Segoe UI", 9f);
        b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
        b.ForeColor = Color.White; b.BackColor = renk;
        b.Size = new Size(genislik, 30);
        b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    }

    // Sağdaki düğmeler çubuğun sağ kenarına dizilir
    private void KonumlandirSagButonlar()
    {
        // Worked example: a 1280 px bar puts the exit button at 1280-160-8 = 1112, the printer
        // button at 1112-80-6 = 1026 and the error button at 1026-105-6 = 915.
        btnCikis.Location = new Point(ustBar.Width - btnCikis.Width - 8, 5);
        btnYazici.Location = new Point(btnCikis.Left - btnYazici.Width - 6, 5);
        btnHata.Location = new Point(btnYazici.Left - btnHata.Width - 6, 5);
    }
}
