/*
 * Bug-report dialog that shows an optional screenshot and asks for a description, then writes both
 * to a new timestamped folder under the settings folder. Gonder refuses a description that is
 * empty or only whitespace. It saves ekran.png only when a bitmap was given, and it writes
 * bildirim.txt with the firm, user, version, time and the text. Any failure appears in a message
 * box and leaves the dialog open; only success sets DialogResult to OK and closes it.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace PelraNor;

// Hata bildirimi: ekran görüntüsü ve açıklama, LocalApplicationData/PelraNor altında tarihli bir klasöre kaydedilir.
internal sealed class HataBildirForm : Form
{
    private readonly Bitmap? ekran;
    private readonly string firmaKodu, kullaniciAdi, surum;
    private readonly TextBox txtAciklama = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };

    public HataBildirForm(Bitmap? ekran, string firmaKodu, string kullaniciAdi, string surum)
    {
        this.ekran = ekran;
        this.firmaKodu = firmaKodu;
        this.kullaniciAdi = kullaniciAdi;
        this.surum = surum;
        Text = "Hata Bildir";
        ClientSize = new Size(640, 520);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);
        // With a null bitmap the PictureBox stays empty, and the label below says that no
        // screenshot could be taken.
        var resim = new PictureBox { Image = ekran, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(12, 12, 616, 300), BorderStyle = BorderStyle.FixedSingle };
        var etiket = new Label { Text = ekran is null ? "Ekran görüntüsü alınamadı. Sorunu anlatın:" : "Sorunu kısaca anlatın:", Bounds = new Rectangle(12, 320, 616, 20) };
        txtAciklama.Bounds = new Rectangle(12, 342, 616, 126);
        var gonder = new Button { Text = "Gönder", Bounds = new Rectangle(428, 478, 96, 30) };
        // Vazgeç closes the dialog with Cancel through its DialogResult, and CancelButton maps Esc
        // to the same button.
        var vazgec = new Button { Text = "Vazgeç", Bounds = new Rectangle(532, 478, 96, 30), DialogResult = DialogResult.Cancel };
        gonder.Click += (_, _) => Gonder();
        Controls.AddRange(new Control[] { resim, etiket, txtAciklama, gonder, vazgec });
        CancelButton = vazgec;
    }

    private void Gonder()
    {
        string aciklama = txtAciklama.Text.Trim();
        if (aciklama == "")
        {
            MessageBox.Show(this, "Lütfen sorunu kısaca anlatın.", "Hata Bildir", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // The fff millisecond part keeps two reports saved within the same second in separate
            // folders.
            string klasor = Path.Combine(Ayarlar.Klasor(), "HataBildirimi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(klasor);
            ekran?.Save(Path.Combine(klasor, "ekran.png"), ImageFormat.Png);
            File.WriteAllText(Path.Combine(klasor, "bildirim.txt"),
                "Firma: " + firmaKodu + "\r\nKullanıcı: " + kullaniciAdi + "\r\nSürüm: " + surum + "\r\nTarih: " +
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n\r\n" + aciklama + "\r\n");
            MessageBox.Show(this, "Bildirim kaydedildi:\r\n" + klasor, "Hata Bildir", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Bildirim kaydedilemedi: " + ex.Message, "Hata Bildir", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
