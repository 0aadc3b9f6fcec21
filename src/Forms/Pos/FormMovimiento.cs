/*
 * Collects one cash movement for the till: whether cash goes in or out, the amount and a concept.
 * The type is chosen with the radio buttons, or with F2/F3, which also move focus to the amount.
 * Aceptar checks the input and only then sets Tipo, Monto and Concepto and closes with OK. After
 * Cancel, those properties keep their defaults, null and 0.
 */
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    /// <summary>Entrada o salida de efectivo de la caja: tipo, monto y concepto.</summary>
    public class FormMovimiento : Dialogo
    {
        /// <summary>
        /// Both radios are on the same form, so checking one unchecks the other.
        /// </summary>
        private readonly RadioButton _entrada, _salida;
        private readonly TextBox _monto, _concepto;
        /// <summary>"ENTRADA" o "SALIDA", tal cual lo compara el corte.</summary>
        public string Tipo { get; private set; }
        /// <summary>
        /// Only set by Aceptar, and then always above zero.
        /// </summary>
        public decimal Monto { get; private set; }
        /// <summary>
        /// Trimmed; it may be empty, because Aceptar does not require it.
        /// </summary>
        public string Concepto { get; private set; }

        public FormMovimiento() : base("Entrada / salida de efectivo", 480, 292)
        {
            // Neither type starts checked, so the cashier always says which one it is.
            _entrada = new RadioButton { Text = "F2  Entrada (se mete efectivo)", Left = 16, Top = 14, Width = 440, Height = 30, Font = Tema.Mediana, ForeColor = Tema.Verde };
            _salida = new RadioButton { Text = "F3  Salida (se saca efectivo)", Left = 16, Top = 48, Width = 440, Height = 30, Font = Tema.Mediana, ForeColor = Tema.Rojo };
            Controls.Add(_entrada);
            Controls.Add(_salida);

            Controls.Add(Ui.Etiqueta("Monto:", 16, 100, Tema.Mediana));
            _monto = Ui.Caja(150, 92, 310, Tema.Captura);
            _monto.TextAlign = HorizontalAlignment.Right;
            Controls.Add(_monto);

            Controls.Add(Ui.Etiqueta("Concepto:", 16, 152, Tema.Negrita));
            _concepto = Ui.Caja(16, 176, 444);
            Controls.Add(_concepto);

            Button ok = Ui.Boton("Aceptar (Enter)", 176, 232, 148, 44, delegate { Aceptar(); }, true);
            Button no = Ui.Boton("Cancelar (Esc)", 332, 232, 128, 44, delegate { DialogResult = DialogResult.Cancel; });
            Controls.Add(ok);
            Controls.Add(no);
            AcceptButton = ok;
            CancelButton = no;

            KeyDown += delegate(object s, KeyEventArgs e)
            {
                // F2 and F3 pick the type and move the cursor to the amount, so the cashier can
                // type it at once.
                if (e.KeyCode == Keys.F2) { e.Handled = true; _entrada.Checked = true; _monto.Focus(); }
                if (e.KeyCode == Keys.F3) { e.Handled = true; _salida.Checked = true; _monto.Focus(); }
            };
            // The amount gets focus even though no type is chosen yet; Aceptar asks for the type
            // if it is still missing.
            Shown += delegate { _monto.Focus(); };
        }

        private void Aceptar()
        {
            // The type is checked before the amount, so a wrong amount is only reported once a
            // type is chosen.
            if (!_entrada.Checked && !_salida.Checked)
            {
                Ui.Aviso("Elija si es entrada (F2) o salida (F3).", "VentaFácil");
                return;
            }
            decimal monto;
            // Money is kept to cents, so 0.004 counts as zero and is refused.
            if (!Fmt.TryDec(_monto.Text, out monto) || (monto = Fmt.R2(monto)) <= 0)
            {
                Ui.Aviso("Escriba un monto mayor que cero.", "VentaFácil");
                // Focusing and selecting the text means the next keystrokes replace the bad
                // amount.
                _monto.Focus();
                _monto.SelectAll();
                return;
            }
            // Only the first radio is tested; the check above guarantees one of the two is
            // checked.
            Tipo = _entrada.Checked ? "ENTRADA" : "SALIDA";
            Monto = monto;
            Concepto = _concepto.Text.Trim();
            // OK is reached only after all three properties are set.
            DialogResult = DialogResult.OK;
        }
    }
}
