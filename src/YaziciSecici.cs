/*
 * Shows a modal list of installed printers with the current choice selected and returns the chosen
 * name. It returns null on cancel, on close, or on OK with nothing selected.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelraNor;

// YAZICI SEÇİCİ — kurulu yazıcılardan birini seçtiren küçük kalıcı pencere; iptalde null.
internal static class YaziciSecici
{
    public static string? Sec(IWin32Window owner, string baslik, string? secili)
    {
        using var f = new Form
        {
            Text = baslik, ClientSize = new Size(320, 250), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
        };
        string[] adlar = Yazici.Yazicilar();
        var liste = new ListBox { Bounds = new Rectangle(10, 10, 300, 196), IntegralHeight = false };
        liste.Items.AddRange(adlar);
        // IndexOf gives -1 when secili is null or no longer installed, which leaves the list with
        // no selection.
        liste.SelectedIndex = Array.IndexOf(adlar, secili);
        var tamam = new Button { Text = "Tamam", Bounds = new Rectangle(150, 214, 75, 26), DialogResult = DialogResult.OK };
        var iptal = new Button { Text = "İptal", Bounds = new Rectangle(235, 214, 75, 26), DialogResult = DialogResult.Cancel };
        // A double-click on an item sets DialogResult, which ends ShowDialog the same way Tamam
        // does.
        liste.DoubleClick += (_, _) => { if (liste.SelectedIndex >= 0) f.DialogResult = DialogResult.OK; };
        f.Controls.AddRange(new Control[] { liste, tamam, iptal });
        f.AcceptButton = tamam;
        f.CancelButton = iptal;
        return f.ShowDialog(owner) == DialogResult.OK ? liste.SelectedItem as string : null;
    }
}
