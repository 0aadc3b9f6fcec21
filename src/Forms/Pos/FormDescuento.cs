/*
 * Dialog that chooses a discount for the selected sale line or for the whole sale. After OK the
 * caller reads ATodaLaVenta and at most one result property: Porcentaje, NuevoPrecio or Importe.
 * If all three are left at their defaults, the existing discount on the line is removed. The
 * constructor lays controls out from the top with a running y and then sizes the window to fit it.
 * Aceptar turns the one box that was filled into its property.
 */
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    /// <summary>
    /// Descuento a la línea elegida (porcentaje, importe o nuevo precio) o a toda la venta
    /// (porcentaje). Sin línea elegida solo se puede a toda la venta.
    /// </summary>
    public class FormDescuento : Dialogo
    {
        private readonly LineaVenta _linea;
        private readonly decimal _bruto;
        private readonly RadioButton _esta, _toda;
        private readonly TextBox _pct, _importe, _precio;
        public bool ATodaLaVenta { get { return _toda.Checked; } }
        public decimal Porcentaje { get; private set; }
        public decimal? NuevoPrecio { get; private set; }
        public decimal Importe { get; private set; }

        public FormDescuento(LineaVenta linea, decimal total) : base("Descuento", 520, 400)
        {
            _linea = linea;
            // Gross line amount, for example 3 × 12.50 = 37.50. It is the upper limit for Importe.
            // With no line it is 0, but then the Importe box is disabled.
            _bruto = linea == null ? 0 : Fmt.R2(linea.Cantidad * linea.Precio);

            int y = 12;
            if (linea != null)
            {
                Controls.Add(new Label { Text = linea.Descripcion, Left = 16, Top = y, Width = 488, Height = 28, AutoEllipsis = true,
                                         Font = Tema.Mediana, ForeColor = Tema.Azul, BackColor = System.Drawing.Color.Transparent });
                Controls.Add(Ui.Etiqueta(Fmt.Cant(linea.Cantidad, linea.Granel) + " × " + Fmt.Dinero(linea.Precio) + " = " + Fmt.Dinero(_bruto) +
                    (linea.Descuento > 0 ? "   (descuento actual: " + Fmt.Dinero(linea.Descuento) + ")" : ""), 16, y + 32));
                y += 60;
            }
            Controls.Add(Ui.Etiqueta("Total de la venta: " + Fmt.Dinero(total), 16, y, Tema.Negrita, Tema.Humo));
            y += 34;

            _esta = new RadioButton { Text = "F2  Solo esta línea", Left = 16, Top = y, Width = 230, Height = 30, Font = Tema.Mediana,
                                      Checked = linea != null, Enabled = linea != null };
            _toda = new RadioButton { Text = "F3  Toda la venta", Left = 262, Top = y, Width = 230, Height = 30, Font = Tema.Mediana,
                                      Checked = linea == null };
            Controls.Add(_esta);
            Controls.Add(_toda);
            y += 44;

            _pct = Campo("Porcentaje (%):", ref y);
            _importe = Campo("Importe ($):", ref y);
            _precio = Campo("Nuevo precio:", ref y);
            // Only one of the three is used: typing in one clears the other two.
            _pct.TextChanged += delegate { if (_pct.Text != "") { _importe.Text = ""; _precio.Text = ""; } };
            // The `!= ""` guard matters. Clearing the other boxes raises their TextChanged with
            // empty text, and the guard stops that from wiping the box being typed in.
            _importe.TextChanged += delegate { if (_importe.Text != "") { _pct.Text = ""; _precio.Text = ""; } };
            _precio.TextChanged += delegate { if (_precio.Text != "") { _pct.Text = ""; _importe.Text = ""; } };

            // The hint appears only when the line already has a discount. That matches the rule in
            // Aceptar that all-empty is accepted only in that case.
            if (linea != null && linea.Descuento > 0)
                Controls.Add(Ui.Etiqueta("Todo vacío = quitar el descuento de la línea", 16, y, null, Tema.Humo));
            y += 30;

            Button ok = Ui.Boton("Aceptar (Enter)", 216, y, 148, 44, delegate { Aceptar(); }, true);
            Button no = Ui.Boton("Cancelar (Esc)", 372, y, 132, 44, delegate { DialogResult = DialogResult.Cancel; });
            Controls.Add(ok);
            Controls.Add(no);
            AcceptButton = ok;
            CancelButton = no;
            // Height follows y. With a line, y ends at 312 and the client area is 580 wide by 372
            // tall. Without one, y ends at 252 and the client area is 312 tall.
            ClientSize = new System.Drawing.Size(520, y + 60);

            // The whole sale only takes a percentage.
            _toda.CheckedChanged += delegate
            {
                _importe.Enabled = _precio.Enabled = !_toda.Checked;
                if (_toda.Checked) { _importe.Text = ""; _precio.Text = ""; }
            };
            // CheckedChanged fires only on a change. With no line, _toda is already checked when
            // the handler is attached, so the boxes are disabled here instead.
            if (linea == null) _importe.Enabled = _precio.Enabled = false;

            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F2 && linea != null) { e.Handled = true; _esta.Checked = true; _pct.Focus(); }
                if (e.KeyCode == Keys.F3) { e.Handled = true; _toda.Checked = true; _pct.Focus(); }
            };
            Shown += delegate { _pct.Focus(); };
        }

        private TextBox Campo(string etiqueta, ref int y)
        {
            Controls.Add(Ui.Etiqueta(etiqueta, 16, y + 6, Tema.Mediana));
            TextBox t = Ui.Caja(200, y, 304, Tema.Mediana);
            t.TextAlign = HorizontalAlignment.Right;
            Controls.Add(t);
            y += 44;
            return t;
        }

        /// <summary>
        /// Priority order: whole sale or a typed percentage first, then the new price, then the
        /// amount. Typing in one box clears the others, so normally only one of them is filled.
        /// </summary>
        private void Aceptar()
        {
            decimal v;
            if (ATodaLaVenta || _pct.Text.Trim() != "")
            {
                // Accepted range is above 0 up to and including 100.
                if (!Fmt.TryDec(_pct.Text, out v) || v <= 0 || v > 100) { Mal("Escriba un porcentaje mayor que 0 y hasta 100.", _pct); return; }
                Porcentaje = v;
            }
            else if (_precio.Text.Trim() != "")
            {
                if (!Fmt.TryDec(_precio.Text, out v) || Fmt.R2(v) <= 0) { Mal("Escriba un precio mayor que cero.", _precio); return; }
                NuevoPrecio = Fmt.R2(v);
            }
            else if (_importe.Text.Trim() != "")
            {
                // The raw value is compared with _bruto, but the rounded value is stored. With
                // _bruto 37.50, an amount of 37.50 passes and 40 is rejected.
                if (!Fmt.TryDec(_importe.Text, out v) || Fmt.R2(v) <= 0 || v > _bruto)
                { Mal("Escriba un importe mayor que cero y hasta " + Fmt.Dinero(_bruto) + ".", _importe); return; }
                Importe = Fmt.R2(v);
            }
            // All empty on a line: only a line that has a discount can have it removed that way.
            else if (_linea.Descuento <= 0) { Mal("Escriba un porcentaje, un importe o un nuevo precio.", _pct); return; }
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Same as the other dialogs: warn, then refocus and select the offending box. DialogResult
        /// is not set, so the dialog stays open.
        /// </summary>
        private void Mal(string msg, TextBox caja)
        {
            Ui.Aviso(msg, "VentaFácil");
            caja.Focus();
            caja.SelectAll();
        }
    }
}
