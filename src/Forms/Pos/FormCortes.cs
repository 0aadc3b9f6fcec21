/*
 * Shows cash-register cut reports for the current shift: a partial report for one cashier, a
 * partial report for the whole register, and a closing report that closes the shift. Each report
 * action gets a summary from TurnoRepo.Resumen, sets its title, builds a Ticket through
 * Tickets.Corte and passes it to Mostrar. Mostrar keeps the ticket in _ticket for Imprimir and
 * writes its text into the read-only view. The buttons, the F-key shortcuts and the Shown handler
 * all call the same three actions. After a successful closing, the form sets TurnoCerrado and
 * closes itself.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Printing;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    /// <summary>
    /// Corte de caja. Tres formas:
    ///  - X de cajero (parcial, de lo que lleva cada cajero)
    ///  - X de caja (todo el turno; requiere permiso aparte, para supervisores)
    ///  - Z (cierre de turno; pide contar el efectivo y ABRE UN TURNO NUEVO)
    /// </summary>
    public class FormCortes : Dialogo
    {
        /// <summary>
        /// Becomes true only after TurnoRepo.Cerrar succeeds and the closing ticket is shown. It
        /// stays false if authorization, the cash count or a confirmation is cancelled, or if an
        /// exception occurs before that point.
        /// </summary>
        public bool TurnoCerrado { get; private set; }
        private readonly ComboBox _cajeros;
        private readonly TextBox _vista;
        /// <summary>
        /// Holds the last ticket passed to Mostrar. It stays null until a report has been
        /// generated, and while it is null Imprimir does nothing.
        /// </summary>
        private Ticket _ticket;

        public FormCortes() : base("Cortes de caja", 760, 600)
        {
            var turno = Sesion.Turno;
            Controls.Add(Ui.Etiqueta("Turno " + turno.Id + "  ·  abierto el " + turno.Apertura.ToString("dd/MM/yyyy HH:mm") +
                                     "  ·  fondo " + Fmt.Dinero(turno.Fondo), 16, 12, Tema.Negrita, Tema.Azul));
            Controls.Add(Ui.Etiqueta("Cajero:", 16, 48, Tema.Negrita));
            _cajeros = new ComboBox { Left = 90, Top = 44, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal };
            // Only a user with the corte_caja permission gets every cashier of the shift in the
            // list; other users see only themselves.
            if (Permisos.Tiene(Sesion.Usuario, "corte_caja"))
            {
                foreach (Usuario u in TurnoRepo.CajerosDelTurno(turno.Id))
                    _cajeros.Items.Add(new ItemUsuario(u));
            }
            // Adds the current user if they are not already listed, so the First call below always
            // finds a match and does not throw.
            if (!_cajeros.Items.Cast<ItemUsuario>().Any(i => i.U.Id == Sesion.Usuario.Id))
                _cajeros.Items.Add(new ItemUsuario(Sesion.Usuario));
            _cajeros.SelectedItem = _cajeros.Items.Cast<ItemUsuario>().First(i => i.U.Id == Sesion.Usuario.Id);
            Controls.Add(_cajeros);

            Controls.Add(Ui.Boton("F3 Corte cajero", 300, 38, 136, 42, (s, e) => CorteXCajero()));
            Controls.Add(Ui.Boton("F4 Corte de caja", 444, 38, 136, 42, (s, e) => CorteXCaja()));
            var btnCorteZ = Ui.Boton("F2 Corte Z (cierre)", 588, 38, 154, 42, (s, e) => CorteZ());
            Tema.BotonPeligro(btnCorteZ);
            Controls.Add(btnCorteZ);

            _vista = new TextBox { Left = 16, Top = 92, Width = 726, Height = 440, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, Font = new Font("Courier New", 10F), BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(_vista);
            var btnImprimir = Ui.Boton("Imprimir (Ctrl+P)", 466, 546, 140, 38, (s, e) => Imprimir());
            Tema.Pastilla(btnImprimir, true);
            Controls.Add(btnImprimir);
            Controls.Add(Ui.Boton("Salir (Esc)", 614, 546, 128, 38, (s, e) => Close()));
            Controls.Add(Ui.Etiqueta("Los cortes X son informativos. El corte Z cierra el turno.", 16, 556, null, Tema.Humo));

            // These shortcuts mirror the buttons. Setting Handled marks the key as consumed by the
            // form.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F3) { e.Handled = true; CorteXCajero(); }
                else if (e.KeyCode == Keys.F4) { e.Handled = true; CorteXCaja(); }
                else if (e.KeyCode == Keys.F2) { e.Handled = true; CorteZ(); }
                else if (e.KeyData == (Keys.Control | Keys.P)) { e.Handled = true; Imprimir(); }
            };
            // On first show, a user holding corte_caja sees the register report, which still goes
            // through Ui.Autorizar; other users get their own cashier report.
            Shown += (s, e) => { if (Permisos.Tiene(Sesion.Usuario, "corte_caja")) CorteXCaja(); else CorteXCajero(); };
        }

        private void Mostrar(Ticket t)
        {
            _ticket = t;
            _vista.Text = t.ComoTexto();
        }

        private void CorteXCajero()
        {
            var it = _cajeros.SelectedItem as ItemUsuario;
            if (it == null) return;
            // Reporting on another cashier requires authorization, and a null from Ui.Autorizar
            // stops the method. A user viewing their own report needs none.
            if (it.U.Id != Sesion.Usuario.Id && Ui.Autorizar("corte_caja", "Corte de otro cajero: se requiere autorización") == null) return;
            try
            {
                // The summary is filtered by the selected cashier's Id. The title and cashier name
                // are set on the result before the ticket is built.
                var r = TurnoRepo.Resumen(Sesion.Turno.Id, it.U.Id);
                r.Titulo = "CORTE X DE CAJERO (PARCIAL)";
                r.Cajero = it.U.Nombre;
                Mostrar(Tickets.Corte(r, Config.Actual));
            }
            catch (Exception ex) { Ui.Error(ex, "Corte de cajero"); }
        }

        private void CorteXCaja()
        {
            if (Ui.Autorizar("corte_caja", "Corte de caja: se requiere autorización") == null) return;
            try
            {
                // Passes cashier Id 0 here for the whole-register summary, unlike the per-cashier
                // call.
                var r = TurnoRepo.Resumen(Sesion.Turno.Id, 0);
                r.Titulo = "CORTE X DE CAJA (PARCIAL)";
                Mostrar(Tickets.Corte(r, Config.Actual));
            }
            catch (Exception ex) { Ui.Error(ex, "Corte de caja"); }
        }

        private void CorteZ()
        {
            // The authorizing user is kept because its Id is recorded when the shift is closed.
            var autoriza = Ui.Autorizar("corte_z", "Corte Z: se requiere autorización");
            if (autoriza == null) return;
            // Avisar si hay ventas en espera sin cobrar
            if (SuspendidaRepo.Todas().Count > 0 &&
                !Ui.Confirmar("Hay ventas en espera sin cobrar. Seguirán guardadas para el siguiente turno.\n¿Continuar con el corte Z?", "VentaFácil")) return;
            try
            {
                var r = TurnoRepo.Resumen(Sesion.Turno.Id, 0);
                // Stays null when the configuration does not ask for a cash declaration, and then
                // no difference is computed at the end. Cancelling the prompt returns before
                // anything is closed.
                decimal? contado = null;
                if (Config.Actual.DeclararEfectivoEnCorte)
                {
                    contado = Ui.PedirNumero("Corte Z - Declaración de efectivo",
                        "Cuente el dinero del cajón. ¿Cuánto efectivo hay? (incluya el fondo)", null);
                    if (contado == null) return;
                }
                // This last confirmation comes after the count, so nothing is changed until the
                // user accepts.
                if (!Ui.Confirmar("Se cerrará el turno " + Sesion.Turno.Id + ". Después se abrirá uno nuevo.\n¿Hacer el corte Z?", "VentaFácil")) return;
                TurnoRepo.Cerrar(Sesion.Turno.Id, autoriza.Id, contado);
                // The summary is read again after Cerrar so the ticket shows the closed shift's
                // figures rather than those read before closing.
                r = TurnoRepo.Resumen(Sesion.Turno.Id, 0);  // cifras finales ya cerradas
                r.Titulo = "CORTE Z - CIERRE DE TURNO";
                var t = Tickets.Corte(r, Config.Actual, contado);
                Mostrar(t);
                // Set before the backup and printing steps. Their failures are caught separately,
                // so they cannot reach the outer catch as a closing error.
                TurnoCerrado = true;
                // Respaldar la BD tras el corte Z
                try { Db.Respaldar(null); } catch (Exception ex) { Log.Error(ex, "Respaldo tras corte Z"); }
                try { Impresora.Imprimir(t, null); } catch (Exception ex) { Ui.Error(ex, "El corte se hizo, pero no se pudo imprimir. Puede verlo en F5 Resultados > Cortes de caja"); }
                if (contado != null)
                {
                    // Example: counted 1,250 against an expected 1,200 gives dif 50, reported as a
                    // surplus of 50. Counted 1,180 gives -20, reported as a shortage of 20 through
                    // Math.Abs.
                    var dif = contado.Value - r.EfectivoEsperado;
                    var msg = dif == 0 ? "La caja cuadra exacto." : (dif > 0 ? "SOBRANTE de " : "FALTANTE de ") + Fmt.Dinero(Math.Abs(dif));
                    Ui.Info("Corte Z terminado.\n\nDebe haber: " + Fmt.Dinero(r.EfectivoEsperado) + "\nContado: " + Fmt.Dinero(contado.Value) + "\n\n" + msg, "VentaFácil");
                }
                else Ui.Info("Corte Z terminado.", "VentaFácil");
                // Closes the dialog only on the success path. On an exception, the outer catch
                // shows the error and the form stays open.
                Close();
            }
            catch (Exception ex) { Ui.Error(ex, "Corte Z"); }
        }

        private void Imprimir()
        {
            if (_ticket == null) return;
            try { Impresora.Imprimir(_ticket, null); } catch (Exception ex) { Ui.Error(ex, "Imprimir corte"); }
        }

        /// <summary>
        /// Wraps a Usuario for the combo box. ToString supplies the displayed name, while lookups
        /// compare U.Id.
        /// </summary>
        private class ItemUsuario
        {
            public readonly Usuario U;
            public ItemUsuario(Usuario u) { U = u; }
            public override string ToString() { return U.Nombre; }
        }
    }
}
