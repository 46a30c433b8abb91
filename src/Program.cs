namespace PelraNor;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        AnaForm.DenemeKipi = args.Contains("--deneme");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // "Çıkış / Firma Değiştir" giriş ekranına döner (alanlar korunur); başka her kapanış programı bitirir
        using var giris = new GirisForm();
        while (giris.ShowDialog() == DialogResult.OK)
        {
            using var ana = new AnaForm(giris.TemelAdres, giris.FirmaKodu, giris.KullaniciAdi, giris.Sifre);
            ana.ShowDialog();
            if (!ana.FirmaDegistir) break;
        }
    }
}
