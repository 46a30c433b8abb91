using System.IO.Ports;
using System.Text;
using System.Threading;

namespace PelraNor;

// BARKOD DİNLEYİCİ — seri porta bağlı okuyuculardan gelen kodlar (CR ya da LF ile biter).
internal sealed class BarkodDinleyici : IDisposable
{
    private readonly List<SerialPort> portlar = new();
    private readonly List<Thread> iplikler = new();
    private volatile bool kapandi;

    // Okuma ipliğinden çağrılır; abone UI iş parçacığına kendisi aktarır.
    public event Action<string>? BarkodOkundu;

    public void Baslat()
    {
        foreach (var ad in SerialPort.GetPortNames())
        {
            var port = new SerialPort(ad, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 300 };
            try { port.Open(); }
            catch { port.Dispose(); continue; } // açılmayan port atlanır
            var iplik = new Thread(() => Oku(port)) { IsBackground = true, Name = "Barkod " + ad };
            portlar.Add(port);
            iplikler.Add(iplik);
            iplik.Start();
        }
    }

    private void Oku(SerialPort port)
    {
        var tampon = new StringBuilder();
        while (!kapandi)
        {
            int c;
            try { c = port.ReadChar(); }
            catch (TimeoutException) { continue; }
            catch { return; } // port kapandı ya da çekildi
            if (c != '\r' && c != '\n') { tampon.Append((char)c); continue; }
            // CR LF'deki LF boş okuma verir; boşlar atılır.
            var kod = tampon.ToString().Trim();
            tampon.Clear();
            if (kod.Length > 0 && !kapandi) BarkodOkundu?.Invoke(kod);
        }
    }

    public void Dispose()
    {
        kapandi = true;
        foreach (var p in portlar) try { p.Close(); } catch { }
        foreach (var i in iplikler) i.Join(1000);
        portlar.Clear();
        iplikler.Clear();
    }
}
