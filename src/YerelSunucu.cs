/*
 * Finds and starts a locally installed restaurant server, scans the local network for other such
 * servers, and turns a typed address into a base URL. Klasor locates the install folder and Kurulu
 * confirms it is configured. WebKapisi reads its port, and Hazirla uses all three to launch the
 * service and return a localhost address. Ara probes private subnets with the same TCP check as
 * KapiAcik, then confirms each open port through Kimlik. AdresCoz is independent and classifies
 * input as either a hosted subdomain or a local address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelraNor
{
    // Yerel Hızlı Restoran Sunucusu tespiti ve restoran adresi çözümü
    static class YerelSunucu
    {
        // Ağda sunucu aranırken sırayla denenen web kapıları
        static readonly int[] Kapilar = { 8080, 8090, 80 };
        // Kurulu sunucu klasörünü bulur (hizmet.ps1 ve www klasörü olan yer); bulunan yolu sonraki açılış için saklar.
        internal static string Klasor()
        {
            // Candidates are checked in insertion order: the executable's folder, its parent, the
            // previously saved path, then fixed drive roots; the first valid one wins.
            var adaylar = new List<string>();
            try { var b = Path.GetDirectoryName(Guncelleyici.ExeYolu()) ?? ""; adaylar.Add(b); adaylar.Add(Path.GetDirectoryName(b) ?? ""); }
            catch { }
            // Reading the saved path lets a folder found in an earlier run be tried before the
            // drive guesses.
            try { string k = KayitDosyasi(); if (File.Exists(k)) adaylar.Add(File.ReadAllText(k).Trim()); } catch { }
            foreach (var x in new[] { "C", "D", "E" }) adaylar.Add(x + @":\HizliRestoranSunucu");
            foreach (var aday in adaylar)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(aday)) continue;
                    // A folder counts only if both the service script and the web root exist; the
                    // winner is written back so the next start finds it earlier.
                    if (File.Exists(Path.Combine(aday, "hizmet.ps1")) && Directory.Exists(Path.Combine(aday, "www")))
                    { try { File.WriteAllText(KayitDosyasi(), aday); } catch { } return aday; }
                }
                catch { }
            }
            return null;
        }
        static string KayitDosyasi() => Path.Combine(Ayarlar.Klasor(), "sunucu.txt");
        internal static bool Kurulu(string klasor)
        {
            try
            {
                string db = Path.Combine(klasor, "www", "func", "db.php");
                // Installation is judged by a marker string inside the database config, not by the
                // file's mere existence.
                return File.Exists(db) && File.ReadAllText(db).Contains("HB_YEREL");
            }
            catch { return false; }
        }
        internal static int WebKapisi(string klasor)
        {
            // The first line shaped like "WebPort = 8090" wins; an unparsable number throws into
            // the catch, so any read or parse failure falls back to 8080.
            try { foreach (var s in File.ReadAllLines(Path.Combine(klasor, "ayar.txt"))) { var m = Regex.Match(s, @"^\s*WebPort\s*=\s*(\d+)\s*$"); if (m.Success) return int.Parse(m.Groups[1].Value); } }
            catch { }
            return 8080;
        }
        // Kurulu sunucunun web servisi açık değilse PowerShell hizmetini gizli pencerede başlatır; kapı ayağa kalkana kadar bekler ("localhost" adresini döndürür).
        internal static string Hazirla(Action<string> durum = null)
        {
            string klasor = Klasor();
            if (klasor == null || !Kurulu(klasor)) return null;
            int kapi = WebKapisi(klasor);
            // A 400 ms probe decides whether the service is already listening; if so, nothing is
            // launched.
            if (!KapiAcik("127.0.0.1", kapi, 400))
            {
                durum?.Invoke("Ana makine başlatılıyor…");
                try
                {
                    // A leftover stop flag is removed first, since the script is started fresh.
                    string stop = Path.Combine(klasor, "dur.flag");
                    if (File.Exists(stop)) File.Delete(stop);
                    Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + Path.Combine(klasor, "hizmet.ps1") + "\"", WorkingDirectory = klasor, UseShellExecute = false, CreateNoWindow = true });
                }
                catch { return null; }
                // Polls for up to 90 rounds of a 500 ms sleep plus the probe time; DoEvents keeps
                // the calling form responsive during the wait.
                for (int i = 0; i < 90 && !KapiAcik("127.0.0.1", kapi, 400); i++) { System.Threading.Thread.Sleep(500); Application.DoEvents(); }
                if (!KapiAcik("127.0.0.1", kapi, 400)) return null;
            }
            // Port 80 is left implicit, so 8080 gives "localhost:8080" while 80 gives "localhost".
            return "localhost" + (kapi == 80 ? "" : ":" + kapi);
        }

        internal static bool KapiAcik(string host, int kapi, int ms)
        {
            // Wait returns false on timeout; a refused connection faults the task, and the
            // resulting exception becomes false.
            try { using (var t = new TcpClient()) return t.ConnectAsync(host, kapi).Wait(ms) && t.Connected; }
            catch { return false; }
        }
        internal static async Task<string> Kimlik(string adres, int ms = 1500)
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(ms) })
                {
                    string cevap = await http.GetStringAsync("http://" + adres + "/yerel/kimlik.php");
                    // Null means unreachable or not this server type; an empty string means a
                    // matching server whose response has no readable name.
                    if (!cevap.Contains("HizliRestoranSunucu")) return null;
                    Match m = Regex.Match(cevap, @"""ad""\s*:\s*""([^""]*)""");
                    return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
                }
            }
            catch { return null; }
        }

        internal class Bulunan { public string Adres = ""; public string Ad = ""; }

        // Aynı ağdaki bilgisayarlarda sunucu tarar; kimliği doğrulanan sunucuları verir
        internal static async Task<List<Bulunan>> Ara()
        {
            var agOnekleri = new HashSet<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        if (Regex.IsMatch(ip, @"^(10\.|192\.168\.|172\.(1[6-9]|2\d|3[01])\.)")) agOnekleri.Add(ip.Substring(0, ip.LastIndexOf('.') + 1));
                    }
                }
            }
            catch { }
            var bulunan = new List<Bulunan>();
            // Ports are tried in array order, and scanning stops at the first port that yields any
            // server, so later ports are skipped once a match exists.
            foreach (int kapi in Kapilar)
            {
                var isler = new List<Task<Bulunan>>();
                foreach (string on in agOnekleri)
                    for (int i = 1; i < 255; i++)
                    {
                        string host = on + i;
                        int k = kapi;
                        // Each prefix gets 254 host tasks per port, every one with its own 450 ms
                        // connect limit, and all run concurrently.
                        isler.Add(Task.Run(async () =>
                        {
                            try { using (var t = new TcpClient()) { var c = t.ConnectAsync(host, k); if (await Task.WhenAny(c, Task.Delay(450)) != c || !t.Connected) return null; } }
                            catch { return null; }
                            string adres = host + (k == 80 ? "" : ":" + k);
                            string ad = await Kimlik(adres);
                            return ad != null ? new Bulunan { Adres = adres, Ad = ad } : null;
                        }));
                    }
                try { await Task.WhenAll(isler); } catch { }
                // Faulted or cancelled tasks are excluded, as are hosts whose identity check
                // failed.
                bulunan.AddRange(isler.Where(t => t.Status == TaskStatus.RanToCompletion && t.Result != null).Select(t => t.Result));
                if (bulunan.Count > 0) break;
            }
            return bulunan;
        }

        // Patron sadece çıplak bölüm yazabilsin: "ornek" → https://ornek.veltelor.example/
        // IP adresi / localhost gibi adresler yerel sunucu olarak yorumlanır
        internal static bool AdresCoz(string ham, out string temel, out string gosterim, out bool yerel)
        {
            temel = ""; gosterim = ""; yerel = false;
            string a = (ham ?? "").Trim();
            if (a == "") return false;
            string semaGiris = "";
            var mSema = Regex.Match(a, @"^(https?)://", RegexOptions.IgnoreCase);
            if (mSema.Success) { semaGiris = mSema.Groups[1].Value.ToLowerInvariant(); a = a.Substring(mSema.Length); }
            a = a.Split('/')[0].Trim().ToLowerInvariant();
            if (a == "") return false;
            if (a.EndsWith(".veltelor.example")) a = a.Substring(0, a.Length - ".veltelor.example".Length);
            // A name with no dot or colon is treated as a hosted subdomain, and any scheme typed
            // with it is discarded. Disallowed characters are removed, so "my shop" becomes
            // "myshop".
            if (!a.Contains(".") && !a.Contains(":") && a != "localhost")
            {
                a = Regex.Replace(a, @"[^a-z0-9\-]", "");
                if (a == "") return false;
                temel = "https://" + a + ".veltelor.example/";
                gosterim = a;
                return true;
            }
            if (!Regex.IsMatch(a, @"^[a-z0-9\.\-]+(:\d{1,5})?$")) return false;
            temel = (semaGiris == "" ? "http" : semaGiris) + "://" + a + "/";
            gosterim = a;
            yerel = true;
            return true;
        }
    }
}
