/*
 * Dialog for an item that is not in the catalog: it collects a description, a quantity and a
 * price, checks them when Aceptar runs, and fills the read-only properties only when all three
 * pass. The caller reads Descripcion, Cantidad and Precio after DialogResult.OK; if the dialog is
 * cancelled they keep their defaults.
 */
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    /// <summary>Artículo que no está en el catálogo ("Varios"): descripción, cantidad y precio.</summary>
    public class FormArticuloComun : Dialogo
    {
        private readonly TextBox _desc, _cant, _precio;
        public string Descripcion { get; private set; }
        public decimal Cantidad { get; private set; }
        public decimal Precio { get; private set; }

        /// <summary>
        /// The quantity passed in pre-fills its box. The price box starts empty, so a price must
        /// always be typed.
        /// </summary>
        public FormArticuloComun(decimal cantidad) : base("Artículo varios", 480, 264)
        {
            Controls.Add(Ui.Etiqueta("Descripción:", 16, 14, Tema.Negrita));
            _desc = Ui.Caja(16, 38, 448, Tema.Mediana);
            _desc.Text = "Varios";
            Controls.Add(_desc);

            Controls.Add(Ui.Etiqueta("Cantidad:", 16, 94, Tema.Mediana));
            _cant = Ui.Caja(170, 86, 294, Tema.Mediana);
            _cant.TextAlign = HorizontalAlignment.Right;
            _cant.Text = Fmt.Dec(cantidad);
            Controls.Add(_cant);

            Controls.Add(Ui.Etiqueta("Precio:", 16, 146, Tema.Mediana));
            _precio = Ui.Caja(170, 136, 294, Tema.Captura);
            _precio.TextAlign = HorizontalAlignment.Right;
            Controls.Add(_precio);

            Button ok = Ui.Boton("Aceptar (Enter)", 180, 204, 148, 44, delegate { Aceptar(); }, true);
            Button no = Ui.Boton("Cancelar (Esc)", 336, 204, 128, 44, delegate { DialogResult = DialogResult.Cancel; });
            Controls.Add(ok);
            Controls.Add(no);
            AcceptButton = ok;
            CancelButton = no;
            // The description starts selected, so typing replaces "Varios".
            Shown += delegate { _desc.Focus(); _desc.SelectAll(); };
        }

        /// <summary>
        /// Checks run in order: description, then quantity, then price. At the first failure Mal
        /// warns, and the method returns without setting any property, so the dialog stays open.
        /// </summary>
        private void Aceptar()
        {
            decimal cant, precio;
            if (_desc.Text.Trim() == "") { Mal("Escriba la descripción.", _desc); return; }
            if (!Fmt.TryDec(_cant.Text, out cant) || cant <= 0) { Mal("Escriba una cantidad mayor que cero.", _cant); return; }
            // The check runs on the value after Fmt.R2, and the same value is what gets stored, so
            // the price that passed the check is the one returned.
            if (!Fmt.TryDec(_precio.Text, out precio) || Fmt.R2(precio) <= 0) { Mal("Escriba el precio (mayor que cero).", _precio); return; }
            Descripcion = _desc.Text.Trim();
            Cantidad = cant;
            Precio = Fmt.R2(precio);
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Puts focus back on the wrong box and selects its text, so the next keystrokes replace
        /// the bad entry.
        /// </summary>
        private void Mal(string msg, TextBox caja)
        {
            Ui.Aviso(msg, "VentaFácil");
            caja.Focus();
            caja.SelectAll();
        }
    }
}
