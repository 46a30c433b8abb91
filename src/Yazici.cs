/*
 * Printer helpers for receipts. They list installed printers, read the default printer, send bytes
 * unchanged to a spooler queue as one RAW job through winspool, and build ESC/POS receipt bytes.
 * FisBaytlari reads receipt JSON into (text, alignment, bold, large) lines, and EscPos encodes
 * those lines in the given code page between an init sequence and a paper feed with an optional
 * cut. Failures come back as short text, with "" for success, or as empty values.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace PelraNor;

// YAZICI — yazıcı listesi, ham (RAW) yazdırma kuyruğu işi ve ESC/POS fiş baytları.
internal static class Yazici
{
    // Mono'da (Linux) CharSet.Auto = UTF-8 char*, Windows'ta ...W işlevleri
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class DOC_INFO_1
    {
        public string? pDocName;
        public string? pOutputFile;
        public string? pDataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Auto)] private static extern bool OpenPrinter(string ad, out IntPtr h, IntPtr varsayilan);
    [DllImport("winspool.drv", CharSet = CharSet.Auto)] private static extern int StartDocPrinter(IntPtr h, int seviye, [In] DOC_INFO_1 belge);
    [DllImport("winspool.drv")] private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv")] private static extern bool WritePrinter(IntPtr h, byte[] veri, int uzunluk, out int yazilan);
    [DllImport("winspool.drv")] private static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv")] private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv")] private static extern bool ClosePrinter(IntPtr h);

    public static string[] Yazicilar()
    {
        // Any failure while listing printers gives an empty array, so callers get an empty list
        // instead of an exception.
        try { return PrinterSettings.InstalledPrinters.Cast<string>().ToArray(); }
        catch { return Array.Empty<string>(); }
    }

    public static string VarsayilanYazici()
    {
        try { return new PrinterSettings().PrinterName ?? ""; }
        catch { return ""; }
    }

    // Baytları değiştirmeden tek bir RAW iş olarak gönderir; başarıda "", yoksa kısa sebep.
    public static string HamGonder(string yazici, byte[] veri, string belgeAdi)
    {
        if (veri is null || veri.Length == 0) return "veri boş";
        if (string.IsNullOrEmpty(yazici)) return "yazıcı seçilmedi";
        if (!OpenPrinter(yazici, out IntPtr h, IntPtr.Zero)) return "yazıcı bulunamadı: " + yazici;
        // Every path after a successful OpenPrinter runs through finally, so the handle is closed,
        // including on the early return when StartDocPrinter gives 0.
        try
        {
            if (StartDocPrinter(h, 1, new DOC_INFO_1 { pDocName = belgeAdi, pDataType = "RAW" }) == 0) return "yazdırma başlatılamadı";
            // && stops at the first failure, so WritePrinter is skipped if StartPagePrinter fails.
            // A short write, where yazilan is less than veri.Length, also counts as a failure.
            // EndPagePrinter and EndDocPrinter run regardless, and a false from either one also
            // produces the error text.
            bool ok = StartPagePrinter(h) && WritePrinter(h, veri, veri.Length, out int yazilan) && yazilan == veri.Length;
            ok &= EndPagePrinter(h);
            ok &= EndDocPrinter(h);
            return ok ? "" : "yazıcıya yazılamadı";
        }
        finally { ClosePrinter(h); }
    }

    public static byte[] MetinBaytlari(string metin, int kodSayfasi) => Encoding.GetEncoding(kodSayfasi).GetBytes(metin);

    // {satirlar:[ "metin" | {metin, hiza:"sol"|"orta"|"sag", kalin, buyuk} ], kes:true}
    public static byte[] FisBaytlari(JsonElement kok, int kodSayfasi)
    {
        var satirlar = new List<(string, int, bool, bool)>();
        if (kok.TryGetProperty("satirlar", out var s) && s.ValueKind == JsonValueKind.Array)
            foreach (var x in s.EnumerateArray())
            {
                if (x.ValueKind == JsonValueKind.String) { satirlar.Add((x.GetString()!, 0, false, false)); continue; }
                if (x.ValueKind != JsonValueKind.Object) continue;
                string hiza = x.TryGetProperty("hiza", out var h) ? h.GetString() ?? "" : "";
                satirlar.Add((x.TryGetProperty("metin", out var m) ? m.GetString() ?? "" : "",
                    hiza == "orta" ? 1 : hiza is "sag" or "sağ" ? 2 : 0,
                    x.TryGetProperty("kalin", out var k) && k.ValueKind == JsonValueKind.True,
                    x.TryGetProperty("buyuk", out var b) && b.ValueKind == JsonValueKind.True));
            }
        // Cutting is on by default; only an explicit false for kes leaves the cut command out.
        bool kes = !kok.TryGetProperty("kes", out var ks) || ks.ValueKind != JsonValueKind.False;
        return EscPos(satirlar, kodSayfasi, kes);
    }

    public static byte[] TestFisi() => EscPos(new List<(string, int, bool, bool)>
    {
        ("TEST FİŞİ", 1, true, true),
        (DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), 1, false, false),
        ("ÇĞİÖŞÜ çğıöşü", 0, false, false),
    }, 857, true);

    // ESC @, karakter tablosu (ESC t), her satır hiza/kalın/büyük ile, sonra besleme ve kesme
    private static byte[] EscPos(List<(string metin, int hiza, bool kalin, bool buyuk)> satirlar, int kodSayfasi, bool kes)
    {
        var b = new List<byte> { 0x1B, 0x40 };
        // Only code pages 857 and 1254 have a character table number here. Any other page sends no
        // ESC t, so the printer keeps its current table while the text is still encoded in the
        // requested page.
        int tablo = kodSayfasi switch { 857 => 13, 1254 => 48, _ => -1 };   // Epson: PC857, WPC1254
        if (tablo >= 0) b.AddRange(new byte[] { 0x1B, 0x74, (byte)tablo });
        foreach (var (metin, hiza, kalin, buyuk) in satirlar)
        {
            // For each line, ESC a sets alignment, ESC E turns bold on or off, and GS ! sets 0x11
            // for double width and height or 0 for normal size. Every line sets all three again,
            // so no style carries over to the next line.
            b.AddRange(new byte[] { 0x1B, 0x61, (byte)hiza, 0x1B, 0x45, (byte)(kalin ? 1 : 0), 0x1D, 0x21, (byte)(buyuk ? 0x11 : 0) });
            b.AddRange(MetinBaytlari(metin, kodSayfasi));
            b.Add(0x0A);
        }
        // ESC d 3 prints and feeds three lines; GS V 0 then cuts the paper.
        b.AddRange(new byte[] { 0x1B, 0x64, 3 });
        if (kes) b.AddRange(new byte[] { 0x1D, 0x56, 0 });
        return b.ToArray();
    }
}
