/*
 * Two modal dialogs for the point of sale: one turns a typed or scale-read quantity into a weight
 * in kilos, the other settles a sale total and works out change. In FormPeso, every edit of the
 * text box runs Calcular for a live preview, and Aceptar converts the same text through
 * PesoCapturado. The field's meaning depends on _porImporte, which F2 toggles and a scale reading
 * resets. FormCobro starts with the total already in the payment box. A button, a function key or
 * Enter calls Cobrar, which fills FormaPago, PagoCon and Cambio before closing with OK.
 */
using System;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    /// <summary>
    /// Venta por peso. La cajera puede capturar el peso en kg o el importe; en ambos casos se
    /// guarda el peso calculado con el precio de ese momento.
    /// </summary>
    public class FormPeso : Dialogo
    {
        private readonly TextBox _txt;
        private readonly Label _importe;
        private readonly Producto _p;
        /// <summary>
        /// When true, the text is a money amount that PesoCapturado divides by the price per kg,
        /// instead of a weight.
        /// </summary>
        private bool _porImporte;
        public decimal Peso { get; private set; }

        /// <summary>
        /// Returns null when the dialog closes with anything but OK. Peso is read before the using
        /// block disposes the form.
        /// </summary>
        public static decimal? Pedir(IWin32Window dueno, Producto p)
        {
            using (FormPeso f = new FormPeso(p))
            {
                return f.ShowDialog(dueno) == DialogResult.OK ? (decimal?)f.Peso : null;
            }
        }

        private FormPeso(Producto p) : base("Venta a granel", 480, 250)
        {
            _p = p;
            Controls.Add(Ui.Etiqueta(p.Descripcion, 16, 12, Tema.Mediana, Tema.Azul));
            Controls.Add(Ui.Etiqueta("Precio por kg: " + Fmt.Dinero(p.Precio), 16, 40, Tema.Negrita));

            Label lbl = Ui.Etiqueta("Peso (kg):", 16, 78, Tema.Mediana);
            Controls.Add(lbl);
            _txt = Ui.Caja(170, 72, 290, Tema.Captura);
            _txt.TextAlign = HorizontalAlignment.Right;
            Controls.Add(_txt);

            _importe = Ui.Etiqueta("Importe: $0.00", 16, 122, Tema.Grande, Tema.Verde);
            Controls.Add(_importe);

            Controls.Add(Ui.Etiqueta("F2 = cambiar a importe en $  ·  F3 = leer báscula", 16, 166, null, Tema.Humo));

            Button ok = Ui.Boton("Aceptar (Enter)", 196, 196, 130, 40, delegate { Aceptar(); }, false);
            Button cancelar = Ui.Boton("Cancelar (Esc)", 332, 196, 130, 40, delegate { DialogResult = DialogResult.Cancel; }, false);
            Controls.Add(ok);
            Controls.Add(cancelar);
            AcceptButton = ok;
            CancelButton = cancelar;

            // Each keystroke refreshes the preview, so the label always matches the current text.
            _txt.TextChanged += delegate { Calcular(); };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F2)
                {
                    // The same text means something else after the toggle, so the preview is
                    // recomputed at once.
                    _porImporte = !_porImporte;
                    lbl.Text = _porImporte ? "Importe ($):" : "Peso (kg):";
                    Calcular();
                    _txt.Focus();
                    e.Handled = true;
                }
                if (e.KeyCode == Keys.F3)
                {
                    LeerBascula();
                    lbl.Text = _porImporte ? "Importe ($):" : "Peso (kg):";
                    e.Handled = true;
                }
            };

            // Focusing and selecting the whole text lets the first keystroke replace a weight that
            // was read when the dialog opened.
            Shown += delegate
            {
                // Con la báscula activa, el peso se lee al abrir.
                if (Config.Actual.BasculaActiva) LeerBascula();
                _txt.Focus();
                _txt.SelectAll();
            };
        }

        /// <summary>Lee la báscula y deja el peso en el campo listo para aceptar.</summary>
        private void LeerBascula()
        {
            // F3 also reaches this method, so it is guarded here and not only in the Shown
            // handler.
            if (!Config.Actual.BasculaActiva)
            {
                Ui.Aviso("La báscula no está activada. Se activa en F6 Ajustes > Equipos, pestaña Báscula.", "VentaFácil");
                return;
            }

            try
            {
                decimal peso = VentaFacil.Printing.Bascula.LeerPeso(Config.Actual);
                // A scale reading is always a weight, so amount mode is switched off; the F3 key
                // then puts the field label back to the weight.
                _porImporte = false;
                _txt.Text = Fmt.Cant(peso, true);
                _txt.SelectAll();
            }
            catch (Exception ex)
            {
                // On failure the text and mode stay as they were, so the cashier can still type a
                // weight.
                Ui.Error(ex, "Báscula");
            }
        }

        /// <summary>
        /// Lo que la cajera escribió, en kilos. Así se captura "800" (que se lee 0.800) y "2.5"
        /// (que se lee 2.5). Sin punto decimal, 100 o más se toma en gramos.
        /// </summary>
        private decimal PesoCapturado()
        {
            // Examples: "800" gives 0.800, "2.5" gives 2.5 and "99" gives 99 kg. In amount mode,
            // 100 at a price of 70 gives 1.428571…, which rounds to 1.429 kg.
            decimal v = Fmt.ParseDec(_txt.Text);
            if (_porImporte)
            {
                // A zero or negative price would break the division. Returning 0 makes Aceptar
                // reject the entry.
                if (_p.Precio <= 0) return 0;
                return Math.Round(v / _p.Precio, 3);
            }
            // The gram rule checks the raw text for a point, so "100.0" stays 100 kg. It never
            // applies to amounts.
            if (v >= 100 && _txt.Text.IndexOf('.') < 0) v = v / 1000;
            return v;
        }

        private void Calcular()
        {
            decimal kg = PesoCapturado();
            // In amount mode the derived weight is shown, and the amount is recomputed from it.
            // Typing 100 at 70/kg shows "Peso: 1.429 kg" and $100.03, not the typed $100.
            _importe.Text = (_porImporte ? "Peso: " + Fmt.Cant(kg, true) + " kg   " : "Importe: ")
                + Fmt.Dinero(Fmt.R2(kg * _p.Precio));
        }

        private void Aceptar()
        {
            decimal kg = PesoCapturado();
            // This rejects zero and negative results, including any amount entered while the price
            // is not positive.
            if (kg <= 0)
            {
                Ui.Aviso("Escriba el peso.", "VentaFácil");
                _txt.Focus();
                return;
            }
            Peso = kg;
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>Cobro: efectivo, tarjeta, transferencia o vales. Calcula el cambio.</summary>
    public class FormCobro : Dialogo
    {
        /// <summary>
        /// The total is fixed at construction. Every later comparison and change calculation uses
        /// it.
        /// </summary>
        private readonly decimal _total;
        private readonly TextBox _paga;
        private readonly TextBox _ref;
        private readonly Label _cambio;
        public string FormaPago { get; private set; }
        public decimal PagoCon { get; private set; }
        public decimal Cambio { get; private set; }
        /// <summary>
        /// Read live from the box and trimmed. Cobrar never checks it, so it may be empty for any
        /// payment form.
        /// </summary>
        public string Referencia { get { return _ref.Text.Trim(); } }

        public FormCobro(decimal total) : base("Cobrar", 576, 452)
        {
            _total = total;

            Controls.Add(new PanelTitulo { Titulo = "Total a cobrar", Height = 44 });
            Controls.Add(new Label { Text = Fmt.Dinero(total), Font = Tema.Enorme, ForeColor = Tema.Azul, Left = 16, Top = 48, Width = 544, Height = 78, TextAlign = System.Drawing.ContentAlignment.MiddleRight });

            Controls.Add(Ui.Etiqueta("Paga con:", 16, 138, Tema.Grande));
            _paga = Ui.Caja(200, 134, 360, new System.Drawing.Font("Segoe UI", 24f, System.Drawing.FontStyle.Bold));
            _paga.TextAlign = HorizontalAlignment.Right;
            // Prefilling the exact total lets Enter or F2 charge cash right away with zero change.
            _paga.Text = Fmt.Dec(total);
            Controls.Add(_paga);

            Controls.Add(Ui.Etiqueta("Cambio:", 16, 210, Tema.Grande, Tema.Verde));
            _cambio = new Label { Text = "$0.00", Font = Tema.Enorme, ForeColor = Tema.Verde, Left = 200, Top = 190, Width = 360, Height = 78, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
            Controls.Add(_cambio);

            Controls.Add(Ui.Etiqueta("Referencia / autorización (tarjeta o transferencia):", 16, 276, null, Tema.Humo));
            _ref = Ui.Caja(16, 300, 544, null);
            Controls.Add(_ref);

            // The closure advances x after each button, so the buttons go left to right, 138 px
            // apart, in call order.
            int x = 16;
            int y = 342;
            Func<string, string, Button> botonPago = delegate(string texto, string forma)
            {
                Button b = Ui.Boton(texto, x, y, 130, 56, delegate { Cobrar(forma); }, false);
                x += 138;
                Controls.Add(b);
                return b;
            };
            // Only the cash button is highlighted, which matches Enter as its shortcut.
            Tema.Pastilla(botonPago.Invoke("F2 / Enter\nEfectivo", "EFECTIVO"), true);
            botonPago.Invoke("F3\nTarjeta", "TARJETA");
            botonPago.Invoke("F4\nTransfer.", "TRANSFERENCIA");
            botonPago.Invoke("F5\nVales", "VALES");

            Controls.Add(Ui.Etiqueta("Esc = regresar a la venta", 16, 416, null, Tema.Humo));

            _paga.TextChanged += delegate { Calcular(); };
            // SuppressKeyPress stops Enter from being processed further, so the sale is charged
            // only once, here.
            _paga.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    Cobrar("EFECTIVO");
                }
            };
            // The function keys call the same forms of payment as the four buttons.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                switch (e.KeyCode)
                {
                    case Keys.F2: e.Handled = true; Cobrar("EFECTIVO"); break;
                    case Keys.F3: e.Handled = true; Cobrar("TARJETA"); break;
                    case Keys.F4: e.Handled = true; Cobrar("TRANSFERENCIA"); break;
                    case Keys.F5: e.Handled = true; Cobrar("VALES"); break;
                }
            };
            Shown += delegate { _paga.Focus(); _paga.SelectAll(); };
            // Runs once so the change label reflects the prefilled total before any edit.
            Calcular();
        }

        private void Calcular()
        {
            decimal pago = Fmt.ParseDec(_paga.Text);
            // A negative difference is shown as the amount still missing, in red.
            decimal c = pago - _total;
            _cambio.Text = c >= 0 ? Fmt.Dinero(c) : "Faltan " + Fmt.Dinero(-c);
            _cambio.ForeColor = c >= 0 ? Tema.Verde : Tema.Rojo;
        }

        private void Cobrar(string forma)
        {
            decimal pago;
            // An empty or unparsable payment counts as exactly the total.
            if (!Fmt.TryDec(_paga.Text, out pago) || _paga.Text.Trim() == "") pago = _total;

            if (forma == "EFECTIVO")
            {
                // Only cash checks the typed amount. For example, a total of 87.50 paid with 100
                // gives a Cambio of 12.50, while a payment below the total keeps the dialog open.
                if (pago < _total)
                {
                    Ui.Aviso("El pago es menor al total.", "VentaFácil");
                    _paga.Focus();
                    _paga.SelectAll();
                    return;
                }
                PagoCon = pago;
                Cambio = Fmt.R2(pago - _total);
            }
            else
            {
                // Card, transfer and vouchers ignore the typed amount and record the exact total
                // with no change.
                PagoCon = _total;
                Cambio = 0;
            }

            FormaPago = forma;
            // All the result properties are set before OK closes the dialog. After a cancel they
            // keep their defaults.
            DialogResult = DialogResult.OK;
        }
    }
}
