using System;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Printing;

namespace VentaFacil.UI
{
    /// <summary>
    /// Elegir o detectar la impresora de tickets: lista las instaladas, marca la recomendada,
    /// imprime una prueba y prueba el cajón con lo elegido, y al aceptar lo guarda.
    /// </summary>
    public class FormImpresoras : Dialogo
    {
        private readonly DataGridView _grid;
        private readonly ComboBox _modo, _pin;
        private readonly Label _resumen;
        // Everything is tried on this copy; Config.Actual changes only on Aceptar.
        private readonly Config _c = Config.Actual.Copia();

        /// <summary>true solo si el usuario aceptó (la configuración ya quedó guardada).</summary>
        public static bool Configurar(IWin32Window dueno, bool asistente)
        {
            using (var f = new FormImpresoras(asistente))
                return f.ShowDialog(dueno) == DialogResult.OK;
        }

        private FormImpresoras(bool asistente) : base("Impresora de tickets", 800, 470)
        {
            // In the wizard the words say the choice can wait; the buttons are the same.
            Controls.Add(Ui.Etiqueta(asistente
                ? "Elija la impresora de tickets. Si todavía no la tiene, presione Esc: se elige después con Ctrl+I."
                : "Elija la impresora de tickets; la recomendada ya está marcada.", 12, 10, Tema.Negrita));

            _grid = new DataGridView { Left = 12, Top = 40, Width = 776, Height = 220 };
            Ui.EstiloGrid(_grid, "No hay impresoras instaladas");
            _grid.Columns.Add(Ui.Columna("nombre", "Impresora", 40));
            _grid.Columns.Add(Ui.Columna("tipo", "Tipo", 26));
            _grid.Columns.Add(Ui.Columna("estado", "Estado", 22));
            _grid.Columns.Add(Ui.Columna("conexion", "Conexión", 12));
            Controls.Add(_grid);

            Controls.Add(Ui.Etiqueta("Forma de imprimir:", 12, 276));
            _modo = new ComboBox { Left = 180, Top = 272, Width = 460, DropDownStyle = ComboBoxStyle.DropDownList };
            _modo.Items.Add("Usar controlador de Windows (cualquier impresora)");
            _modo.Items.Add("Directo ESC/POS (térmicas, más rápido)");
            _modo.SelectedIndex = _c.ModoImpresion == "ESCPOS" ? 1 : 0;
            Controls.Add(_modo);
            Controls.Add(Ui.Etiqueta("Pin del cajón:", 12, 314));
            _pin = new ComboBox { Left = 180, Top = 310, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            _pin.Items.Add("Pin 2 (normal)"); _pin.Items.Add("Pin 5");
            _pin.SelectedIndex = _c.CajonPin == 1 ? 1 : 0;
            Controls.Add(_pin);
            _resumen = Ui.Etiqueta("", 12, 352, null, Tema.Humo);
            Controls.Add(_resumen);

            Controls.Add(Ui.Boton("Detectar de nuevo", 12, 410, 170, 44, delegate { Llenar(); }));
            Controls.Add(Ui.Boton("Imprimir prueba", 190, 410, 150, 44, delegate { Prueba(); }));
            Controls.Add(Ui.Boton("Probar cajón", 348, 410, 130, 44, delegate { ProbarCajon(); }));
            Button ok = Ui.Boton("Aceptar (Enter)", 486, 410, 150, 44, delegate { Aceptar(); }, true);
            Button no = Ui.Boton(asistente ? "Después (Esc)" : "Cancelar (Esc)", 644, 410, 144, 44,
                                 delegate { DialogResult = DialogResult.Cancel; });
            Controls.Add(ok); Controls.Add(no);
            AcceptButton = ok; CancelButton = no;

            // Choosing a row applies the detected settings for it; the combos then only adjust
            // mode and pin on top of them.
            _grid.SelectionChanged += delegate
            {
                var i = Elegida();
                if (i == null) return;
                Detector.Aplicar(i, _c, true);
                _modo.SelectedIndex = _c.ModoImpresion == "ESCPOS" ? 1 : 0;
                Pintar();
            };
            _modo.SelectedIndexChanged += delegate { _c.ModoImpresion = _modo.SelectedIndex == 1 ? "ESCPOS" : "WINDOWS"; Pintar(); };
            _pin.SelectedIndexChanged += delegate { _c.CajonPin = _pin.SelectedIndex; };
            // The grid would take Enter to move down a row; here Enter accepts.
            _grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Aceptar(); } };
            Shown += delegate { Llenar(); _grid.Focus(); };
        }

        private InfoImpresora Elegida()
        {
            return _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as InfoImpresora;
        }

        /// <summary>Vuelve a listar las impresoras y marca la recomendada.</summary>
        private void Llenar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                _grid.Rows.Clear();
                var lista = Detector.Listar();
                var mejor = Detector.Recomendar(lista);
                foreach (var i in lista)
                {
                    int n = _grid.Rows.Add(i.Nombre, i.Tipo, i.Estado, i.Conexion);
                    _grid.Rows[n].Tag = i;
                    if (i == mejor) _grid.CurrentCell = _grid.Rows[n].Cells[0];
                }
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudieron listar las impresoras"); }
            finally { Cursor = Cursors.Default; }
            Pintar();
        }

        private void Pintar()
        {
            _resumen.Text = Elegida() == null ? "Ninguna impresora elegida."
                : "Papel de " + _c.AnchoTicket + " mm, " + _c.Columnas + " letras por renglón" + (_c.Cortar ? ", corta el papel." : ".");
        }

        private void Prueba()
        {
            if (Elegida() == null) { Ui.Aviso("Elija una impresora de la lista.", "VentaFácil"); return; }
            try
            {
                // A single copy, whatever Copias says, and no drawer pulse.
                var c = _c.Copia(); c.Copias = 1;
                var t = new Ticket(c.Columnas);
                t.Centro(c.NegocioNombre, Ticket.Estilo.Negrita);
                t.Centro("TICKET DE PRUEBA", Ticket.Estilo.Grande);
                t.Separador();
                t.Linea("Impresora: " + c.Impresora);
                t.Linea("Modo: " + (c.ModoImpresion == "ESCPOS" ? "ESC/POS directo" : "Controlador de Windows"));
                t.Linea("Ancho: " + c.AnchoTicket + " mm, " + c.Columnas + " letras");
                t.Linea("Acentos: á é í ó ú  Ñ ñ  ¿? ¡!");
                // A full-width ruler: if it wraps or is cut, the column count is wrong.
                t.Linea(string.Concat(Enumerable.Repeat("1234567890", t.Ancho / 10 + 1)).Substring(0, t.Ancho));
                t.Separador();
                t.Linea(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                Impresora.Imprimir(t, c);
                Ui.Listo("Prueba enviada a " + c.Impresora);
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo imprimir la prueba"); }
        }

        private void ProbarCajon()
        {
            if (Elegida() == null) { Ui.Aviso("Elija una impresora de la lista.", "VentaFácil"); return; }
            try
            {
                // The pin only matters for a drawer wired to the printer, so the test always goes
                // through the chosen printer.
                var c = _c.Copia(); c.CajonModo = "IMPRESORA";
                Cajon.Abrir(c);
                Ui.Listo("Pulso enviado al cajón (pin " + (c.CajonPin == 1 ? 5 : 2) + ")");
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo abrir el cajón"); }
        }

        private void Aceptar()
        {
            if (Elegida() == null) { Ui.Aviso("Elija una impresora de la lista.", "VentaFácil"); return; }
            try
            {
                // A copy is saved: Guardar makes it Config.Actual, and this form's _c still changes
                // while it closes (the grid's selection events).
                var c = _c.Copia(); c.ImpresoraRevisada = true;
                c.Guardar();
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo guardar la impresora"); }
        }
    }
}
