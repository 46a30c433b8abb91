/*
 * Login dialog that collects a restaurant address, user name and password, and closes with OK only
 * once the address parses. On first show it calls YerelSunucu.Hazirla to prepare a server on this
 * machine, with progress shown in the status label, and puts the returned address in the box if
 * the box is still empty. The search button awaits YerelSunucu.Ara and lists the results, and
 * picking one copies its address into the box. Callers read TemelAdres and FirmaKodu, which only a
 * successful GirisYap sets, plus the live KullaniciAdi and Sifre.
 */
using System.Drawing;

namespace PelraNor;

// Kabuğun giriş ekranı: restoran adresi, kullanıcı adı ve şifre; yerel sunucu hazırlığı ve ağda sunucu arama.
internal sealed class GirisForm : Form
{
    private readonly TextBox txtAdres = new TextBox();
    private readonly TextBox txtKullanici = new TextBox();
    private readonly TextBox txtSifre = new TextBox { UseSystemPasswordChar = true };
    private readonly Button btnGiris = new Button { Text = "Giriş" };
    private readonly Button btnAra = new Button { Text = "Ağda ara" };
    private readonly ListBox lstBulunan = new ListBox();
    private readonly Label lblDurum = new Label { AutoSize = false };
    private List<YerelSunucu.Bulunan> bulunanlar = new List<YerelSunucu.Bulunan>();
    private bool hazirlandi;

    public string TemelAdres { get; private set; } = "";
    public string FirmaKodu { get; private set; } = "";
    public string KullaniciAdi => txtKullanici.Text.Trim();
    public string Sifre => txtSifre.Text;

    public GirisForm()
    {
        Text = "NorriRo ERP - Giriş";
        ClientSize = new Size(420, 330);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9f);
        try { Icon = Kaynak.Simge(); } catch { }

        int y = 14;
        // The three label and box rows are placed 32 pixels apart from y=14, so y is 110 after the
        // loop and the buttons, list and status label are placed relative to it.
        foreach (var (etiket, kutu) in new[] { ("Restoran adresi", txtAdres), ("Kullanıcı adı", txtKullanici), ("Şifre", txtSifre) })
        {
            Controls.Add(new Label { Text = etiket, Bounds = new Rectangle(14, y + 3, 110, 20) });
            kutu.Bounds = new Rectangle(128, y, 276, 24);
            Controls.Add(kutu);
            y += 32;
        }
        btnGiris.Bounds = new Rectangle(304, y, 100, 30);
        btnAra.Bounds = new Rectangle(128, y, 100, 30);
        lstBulunan.Bounds = new Rectangle(14, y + 40, 390, 100);
        lblDurum.Bounds = new Rectangle(14, y + 146, 390, 40);
        Controls.AddRange(new Control[] { btnGiris, btnAra, lstBulunan, lblDurum });
        AcceptButton = btnGiris;

        btnGiris.Click += (_, _) => GirisYap();
        btnAra.Click += async (_, _) => await AgdaAra();
        // Bulunan bir sunucu seçilince adresi adres kutusuna yazılır
        lstBulunan.SelectedIndexChanged += (_, _) =>
        {
            int i = lstBulunan.SelectedIndex;
            // The range check skips -1 (no selection) and any index beyond the current bulunanlar
            // list.
            if (i >= 0 && i < bulunanlar.Count) txtAdres.Text = bulunanlar[i].Adres;
        };
        Shown += (_, _) =>
        {
            if (hazirlandi) return;
            hazirlandi = true;
            // Bu bilgisayarda kurulu sunucu varsa hazırlanır; adresi boş adres kutusuna yazılır
            string? adres = YerelSunucu.Hazirla(d => { lblDurum.Text = d; lblDurum.Refresh(); });
            if (adres != null && txtAdres.Text.Trim() == "") txtAdres.Text = adres;
            lblDurum.Text = "";
        };
    }

    private void GirisYap()
    {
        // The second out value of AdresCoz becomes TemelAdres and its display value becomes
        // FirmaKodu, while the third is discarded. Setting DialogResult to OK closes the form when
        // it is shown modally.
        if (!YerelSunucu.AdresCoz(txtAdres.Text, out string temel, out string gosterim, out _))
        {
            lblDurum.Text = "Restoran adresi geçerli değil.";
            return;
        }
        TemelAdres = temel;
        FirmaKodu = gosterim;
        lblDurum.Text = "";
        DialogResult = DialogResult.OK;
    }

    private async Task AgdaAra()
    {
        // The button stays disabled while the search is awaited, so a second click cannot start an
        // overlapping search, and finally enables it again even if Ara throws.
        btnAra.Enabled = false;
        lblDurum.Text = "Ağda sunucu aranıyor…";
        try
        {
            bulunanlar = await YerelSunucu.Ara();
            lstBulunan.Items.Clear();
            foreach (var b in bulunanlar) lstBulunan.Items.Add(b.Ad + "  —  " + b.Adres);
            lblDurum.Text = bulunanlar.Count == 0 ? "Ağda sunucu bulunamadı." : bulunanlar.Count + " sunucu bulundu; birini seçin.";
        }
        finally { btnAra.Enabled = true; }
    }
}
