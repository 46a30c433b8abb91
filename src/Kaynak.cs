using System.Drawing;

namespace PelraNor;

// Programla gömülü gelen kaynaklar.
internal static class Kaynak
{
    // Pencere simgesi: boş bir yer tutucu (simge.ico)
    internal static Icon Simge()
    {
        using var akis = typeof(Kaynak).Assembly.GetManifestResourceStream("PelraNor.simge.ico")!;
        return new Icon(akis);
    }
}
