namespace PelraNor;

// Program dosyasıyla ilgili yardımcılar.
internal static class Guncelleyici
{
    // Çalışan exe'nin tam yolu (YerelSunucu.Klasor ve CikisYap kullanır)
    internal static string ExeYolu() => System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Application.ExecutablePath;
}
