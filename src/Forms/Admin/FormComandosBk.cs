using System;
using System.Drawing;
using System.Windows.Forms;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>
    /// Muestra exactamente el script que manda al motor. Sirve para dos cosas: que el cliente
    /// vea qué se pide (es código de SQL Server, no lo inventa el programa) y para poder
    /// probarlo pegándolo en osql o en el SQL Server Management Studio.
    /// </summary>
    public class FormComandosBk : Dialogo
    {
        public FormComandosBk(string texto)
            : base("Comandos de SQL Server", 760, 440)
        {
            Controls.Add(Ui.Etiqueta(
                "Esto es exactamente lo que hace VentaFácil. Sirve para probarlo a mano en osql o Management Studio.",
                16, 12, Tema.Normal, Tema.Humo));

            var caja = new TextBox
            {
                Left = 16, Top = 44, Width = 728, Height = 320,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, Font = new Font("Consolas", 10.5f, FontStyle.Bold),
                BackColor = Color.White,
                Text = texto.Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            Controls.Add(caja);

            Controls.Add(Ui.Boton("Copiar", 16, 378, 150, 42,
                (s, e) => { try { Clipboard.SetText(caja.Text); } catch (Exception) { Ui.Aviso("No se pudo copiar.", "VentaFácil"); } }));
            Controls.Add(Ui.Boton("Cerrar (Esc)", 594, 378, 150, 42,
                (s, e) => Close()));
            // Removes the default full-text selection so the script is not shown highlighted and
            // cannot be overwritten by a keystroke.
            Shown += (s, e) => caja.Select(0, 0);
        }
    }
}
