/*
 * Keeps per-device settings (page zoom, receipt and label printer names, receipt code page) and
 * saves and loads them as JSON in a per-user folder that is created when first needed. Yukle never
 * throws: a missing, unreadable or malformed file, or one holding JSON null, gives a new object
 * with the defaults. CihazAyariKaydet returns false only for I/O and access failures; any other
 * exception reaches the caller.
 */
using System.Text.Json;

namespace PelraNor;

// Cihaz ayarları (zoom, yazıcılar); LocalApplicationData/PelraNor/ayarlar.json dosyasında JSON olarak durur.
internal sealed class Ayarlar
{
    public double Zoom { get; set; } = 1.0;
    public bool ZoomKullanici { get; set; }
    public string FisYazici { get; set; } = "";
    public string EtiketYazici { get; set; } = "";
    // Fiş yazıcısının kod sayfası; 857 Türkçe
    public int KodSayfasi { get; set; } = 857;

    // YerelSunucu'nun sunucu.txt'yi tuttuğu klasör
    internal static string Klasor()
    {
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraNor");
        // CreateDirectory does nothing when the folder already exists, so Klasor can be called
        // before every read or write.
        Directory.CreateDirectory(d);
        return d;
    }

    private static string Dosya() => Path.Combine(Klasor(), "ayarlar.json");

    // Dosya yoksa ya da okunamıyorsa varsayılanlar
    internal static Ayarlar Yukle()
    {
        try { return JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(Dosya())) ?? new Ayarlar(); }
        catch { return new Ayarlar(); }
    }

    internal bool CihazAyariKaydet()
    {
        try { File.WriteAllText(Dosya(), JsonSerializer.Serialize(this)); return true; }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return false; }
    }

    internal static string WebView2VeriKlasoru()
    {
        string d = Path.Combine(Klasor(), "WebView2");
        Directory.CreateDirectory(d);
        return d;
    }
}
