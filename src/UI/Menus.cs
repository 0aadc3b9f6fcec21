/*
 * Gives the window menus and the help dialog the app's blue-and-cream look. MenuColores feeds
 * fixed Tema colors into the WinForms professional color table. MenuRenderer draws with that table
 * and switches text and arrows to white on the blue highlight. FormAyudaTeclas is a Dialogo that
 * shows a fixed, read-only list of the keyboard shortcuts.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VentaFacil.UI
{
    /// <summary>
    /// Each Begin, Middle and End stop returns the same color, so every gradient the professional
    /// renderer would paint comes out as a solid fill.
    /// </summary>
    public class MenuColores : ProfessionalColorTable
    {
        public MenuColores()
        {
            // The overrides below return their values regardless; this only keeps the colors that
            // are not overridden on the professional palette rather than on plain system colors.
            UseSystemColors = false;
        }

        public override Color MenuStripGradientBegin { get { return Tema.AzulOscuro; } }
        public override Color MenuStripGradientEnd { get { return Tema.AzulOscuro; } }
        /// <summary>
        /// Selected and pressed items are filled with Tema.Azul, which is why MenuRenderer turns
        /// their text and arrows white.
        /// </summary>
        public override Color MenuItemSelected { get { return Tema.Azul; } }
        public override Color MenuItemSelectedGradientBegin { get { return Tema.Azul; } }
        public override Color MenuItemSelectedGradientEnd { get { return Tema.Azul; } }
        public override Color MenuItemPressedGradientBegin { get { return Tema.Azul; } }
        public override Color MenuItemPressedGradientMiddle { get { return Tema.Azul; } }
        public override Color MenuItemPressedGradientEnd { get { return Tema.Azul; } }
        public override Color MenuItemBorder { get { return Tema.Azul; } }
        public override Color MenuBorder { get { return Tema.Azul; } }
        /// <summary>
        /// Setting the image margin to the same Crema as the drop-down background hides the usual
        /// grey strip down the left side of the menu.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return Tema.Crema; } }
        public override Color ImageMarginGradientBegin { get { return Tema.Crema; } }
        public override Color ImageMarginGradientMiddle { get { return Tema.Crema; } }
        public override Color ImageMarginGradientEnd { get { return Tema.Crema; } }
        public override Color SeparatorDark { get { return Tema.Piedra; } }
        public override Color SeparatorLight { get { return Tema.Crema; } }
    }

    public class MenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Every renderer gets its own MenuColores instance, so assigning one renderer to a menu is
        /// enough to apply the whole palette.
        /// </summary>
        public MenuRenderer() : base(new MenuColores()) { }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Only enabled items that are highlighted get white text. Disabled items keep the
            // default text color even while hovered.
            if (e.Item.Enabled && (e.Item.Selected || e.Item.Pressed))
                e.TextColor = Color.White;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // The submenu arrow follows the same rule as the text: white on the blue highlight,
            // Tema.Azul on the cream background.
            e.ArrowColor = e.Item.Enabled && (e.Item.Selected || e.Item.Pressed) ? Color.White : Tema.Azul;
            base.OnRenderArrow(e);
        }
    }

    // Ayuda de teclas rápidas.
    public class FormAyudaTeclas : Dialogo
    {
        public FormAyudaTeclas() : base("Teclas rápidas", 720, 640)
        {
            Controls.Add(Ui.Etiqueta("Teclas rápidas", 16, 12, Tema.Mediana, Tema.Azul));
            TextBox t = new TextBox();
            // The box runs from 54 to 574 px, below the title label at 12 and above the close
            // button at 586. Its right edge (16 + 688 = 704) lines up with the button's (556 +
            // 148).
            t.Left = 16; t.Top = 54; t.Width = 688; t.Height = 520;
            t.Multiline = true; t.ReadOnly = true;
            t.ScrollBars = ScrollBars.Vertical;
            t.Font = Tema.Mono; t.BackColor = Tema.Crema;
            // A multiline TextBox needs CRLF to break lines, hence the "\r\n" separator. The
            // Tema.Mono font keeps the dotted columns lined up.
            t.Text = string.Join("\r\n", new string[] {
                "MÓDULOS (en cualquier pantalla)",
                "F1 Caja     F2 Turno     F3 Catálogo",
                "F4 Almacén  F5 Resultados  F6 Ajustes",
                "Esc ............ regresar a Caja",
                "F10 ............ cambiar usuario",
                "",
                "CAJA",
                "Código + Enter ... agregar artículo",
                "3*  + código ..... cantidad 3 de un artículo",
                "+ o Ctrl+F1 ...... COBRAR",
                "Ctrl+F2 .......... buscar artículo",
                "Ctrl+F3 o Supr ... quitar artículo",
                "Ctrl+F4 .......... consultar precio",
                "Ctrl+F5 .......... venta en espera",
                "Ctrl+F6 .......... descuento / precio",
                "Ctrl+F7 .......... artículo varios",
                "Ctrl+F8 .......... cancelar ticket",
                "Ctrl+P ........... reimprimir último ticket",
                "Ctrl+D ........... abrir cajón",
                "Ctrl+I ........... elegir / detectar impresora",
                "",
                "CATÁLOGO, ALMACÉN, RESULTADOS Y AJUSTES",
                "Ctrl+N nuevo   Ctrl+M modificar   Ctrl+E eliminar",
                "Códigos de barras: Ctrl+S saltar  Ctrl+K sin código",
                "                   Ctrl+Q quitar  Ctrl+T etiqueta",
                "Ctrl+B buscar (Almacén)   Ctrl+R consultar (Resultados)",
                "",
                "F2 Turno: Recibir envío de la oficina (USB)",
                "",
                "Los demás módulos: Ctrl+F1, Ctrl+F2… son los botones",
                "que se ven arriba de cada uno (cambian de vista o hacen algo)."
            });
            Controls.Add(t);
            Controls.Add(Ui.Boton("Cerrar (Esc)", 556, 586, 148, 44,
                delegate { Close(); }, false));
        }
    }
}
