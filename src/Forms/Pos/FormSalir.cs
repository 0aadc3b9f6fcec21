using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    /// <summary>
    /// Confirma la salida del programa. Si hay algo pendiente (venta sin cobrar, mercancía sin
    /// guardar) lo lista y el botón seguro es el que tiene el foco. OK = salir.
    /// </summary>
    public class FormSalir : Dialogo
    {
        public FormSalir(List<string> pendientes) : base("Salir", 520, 150)
        {
            bool hay = pendientes != null && pendientes.Count > 0;
            Controls.Add(Ui.Etiqueta("¿Salir de VentaFácil?", 16, 14, Tema.Mediana, Tema.Azul));
            int y = 54;
            if (hay)
            {
                // Each pending item gets its own label, wrapped to the dialog width.
                foreach (string p in pendientes)
                {
                    int alto = TextRenderer.MeasureText("• " + p, Tema.Negrita, new Size(488, int.MaxValue), TextFormatFlags.WordBreak).Height;
                    Controls.Add(new Label { Text = "• " + p, Left = 16, Top = y, Width = 488, Height = alto + 2,
                                             Font = Tema.Negrita, ForeColor = Tema.Rojo, BackColor = Color.Transparent });
                    y += alto + 6;
                }
                y += 8;
            }
            Button quedar = Ui.Boton("No salir (Esc)", 16, y, 170, 44, delegate { DialogResult = DialogResult.Cancel; }, hay);
            Button salir = Ui.Boton(hay ? "Salir de todos modos" : "Salir (Enter)", 294, y, 210, 44, delegate { DialogResult = DialogResult.OK; }, !hay);
            if (hay) Tema.BotonPeligro(salir);
            Controls.Add(quedar);
            Controls.Add(salir);
            ClientSize = new Size(520, y + 60);
            // With something pending, Enter and Esc both keep the program open; leaving takes a
            // deliberate click (or Tab then Enter) on the red button.
            AcceptButton = hay ? quedar : salir;
            CancelButton = quedar;
            Shown += delegate { (hay ? quedar : salir).Focus(); };
        }
    }
}
