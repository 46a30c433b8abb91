/*
 * Colours a context menu for a dark or light page theme. Uygula builds a Renkler colour table and
 * gives it to a professional renderer, which draws backgrounds, borders, highlights and separators
 * from it. It also sets the back and fore colours of the menu and of each top-level item directly;
 * items inside submenus are not touched.
 */
using System.Drawing;

namespace PelraNor;

// Program menüsünü sayfanın temasına göre koyu ya da açık renklendirir.
internal static class TemaMenu
{
    internal static void Uygula(ContextMenuStrip menu, bool koyu)
    {
        var renk = new Renkler(koyu);
        menu.Renderer = new ToolStripProfessionalRenderer(renk) { RoundedEdges = false };
        menu.BackColor = renk.Zemin;
        menu.ForeColor = renk.Yazi;
        foreach (ToolStripItem oge in menu.Items) { oge.BackColor = renk.Zemin; oge.ForeColor = renk.Yazi; }
    }

    private sealed class Renkler : ProfessionalColorTable
    {
        /// <summary>
        /// By use: Zemin fills backgrounds and image margins, Yazi sets the text colour, Vurgu is
        /// used for the hovered or selected item and its border, and Cizgi is used for the menu
        /// border and dark separator line. Each has one dark and one light value.
        /// </summary>
        public readonly Color Zemin, Yazi, Vurgu, Cizgi;

        public Renkler(bool koyu)
        {
            Zemin = koyu ? Color.FromArgb(33, 37, 41) : Color.White;
            Yazi = koyu ? Color.FromArgb(233, 236, 239) : Color.FromArgb(33, 37, 41);
            Vurgu = koyu ? Color.FromArgb(73, 80, 87) : Color.FromArgb(222, 226, 230);
            Cizgi = koyu ? Color.FromArgb(73, 80, 87) : Color.FromArgb(206, 212, 218);
        }

        public override Color ToolStripDropDownBackground => Zemin;
        public override Color ImageMarginGradientBegin => Zemin;
        public override Color ImageMarginGradientMiddle => Zemin;
        public override Color ImageMarginGradientEnd => Zemin;
        public override Color MenuBorder => Cizgi;
        public override Color MenuItemBorder => Vurgu;
        public override Color MenuItemSelected => Vurgu;
        public override Color MenuItemSelectedGradientBegin => Vurgu;
        public override Color MenuItemSelectedGradientEnd => Vurgu;
        public override Color SeparatorDark => Cizgi;
        public override Color SeparatorLight => Zemin;
    }
}
