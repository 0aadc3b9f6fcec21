/*
 * Three admin dialogs: one shows a stored sale ticket, one shows a stored shift cut, and one
 * searches for a product. The ticket dialog loads the sale once in its constructor and shows its
 * printed text. It lets the user reprint it, and for paid sales it can cancel the sale and then
 * print a voucher, which requires an open cash shift. The cut dialog builds its ticket once and
 * uses that same object for display and reprint. The product picker fills a grid on Enter or Down,
 * and Pedir tries an exact code match before opening the picker.
 */
using System;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Printing;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>Ticket de venta con reimpresión y cancelación. Cancelar exige turno abierto.</summary>
    public class FormDetalleTicket : Dialogo
    {
        readonly Venta _v;

        public FormDetalleTicket(long folio) : base("Ticket " + folio, 480, 600)
        {
            _v = VentaRepo.Obtener(folio);
            // Throws instead of showing an empty dialog, so callers must be ready for an exception
            // when the folio does not exist.
            if (_v == null) throw new InvalidOperationException("No existe el ticket " + folio + ".");

            var txt = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = Tema.Mono, BackColor = Tema.Crema, Left = 12, Top = 12, Width = 456, Height = 520,
                Text = Printing.Tickets.Venta(_v, Config.Actual, false).ComoTexto(),
            };
            Controls.Add(txt);

            Controls.Add(Ui.Boton("Reimprimir", 12, 546, 130, 40, (s, e) => Reimprimir()));
            // The cancel button is only added for sales in state "PAGADA", so sales in any other
            // state can only be reprinted here.
            if (_v.Estado == "PAGADA")
            {
                var c = Ui.Boton("Cancelar ticket", 150, 546, 150, 40, (s, e) => Cancelar());
                Tema.BotonPeligro(c); Controls.Add(c);
            }
            var salir = Ui.Boton("Cerrar (Esc)", 338, 546, 130, 40, (s, e) => DialogResult = DialogResult.Cancel);
            Controls.Add(salir); CancelButton = salir;
            // Focusing the close button and clearing the selection keeps the ticket text from
            // opening highlighted.
            Shown += (s, e) => { salir.Focus(); txt.SelectionLength = 0; };
        }

        void Reimprimir()
        {
            try
            {
                // Copias is set to 1 on the object Copia returns rather than on Config.Actual, so
                // a reprint produces a single copy whatever the configured count.
                var cfg = Config.Actual.Copia();
                cfg.Copias = 1;
                Printing.Impresora.Imprimir(Printing.Tickets.Venta(_v, cfg, reimpresion: true), cfg);
            }
            catch (Exception ex) { Ui.Error(ex, "Reimprimir"); }
        }

        void Cancelar()
        {
            // The session's shift is preferred; otherwise the open shift of the configured
            // register is looked up. The state is still checked, because Sesion.Turno may hold a
            // shift that is not "ABIERTO".
            var turno = Sesion.Turno ?? TurnoRepo.Abierto(Config.Actual.Caja);
            if (turno == null || turno.Estado != "ABIERTO")
            {
                Ui.Aviso("No hay un turno de caja abierto.\nAbra la caja en la pantalla de ventas para poder cancelar (el dinero devuelto sale del turno actual).", "VentaFácil");
                return;
            }
            if (!Ui.Confirmar("¿Cancelar el ticket " + _v.Id + " por " + Fmt.Dinero(_v.Total) + "?\n\nSe regresa la mercancía al inventario y el importe se descuenta del corte actual.\nEsta acción no se puede deshacer.", "VentaFácil")) return;
            try
            {
                // The cancellation is recorded first. Printing is wrapped in its own try so that a
                // printer failure is reported separately, and the dialog still closes with OK once
                // the sale is cancelled.
                VentaRepo.Cancelar(_v.Id, turno.Id, Sesion.Usuario.Id);
                try
                {
                    var cfg = Config.Actual.Copia(); cfg.Copias = 1;
                    Printing.Impresora.Imprimir(Printing.Tickets.Cancelacion(_v, cfg), cfg);
                }
                catch (Exception ex) { Ui.Error(ex, "El ticket se canceló, pero no se pudo imprimir el comprobante"); }
                Ui.Listo("Ticket " + _v.Id + " cancelado");
                // OK tells the caller that the ticket changed. Closing without cancelling returns
                // Cancel.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { Ui.Error(ex, "Cancelar ticket"); }
        }
    }

    /// <summary>Detalle de un corte ya hecho (reimpresión). Si el turno sigue abierto es un corte parcial X.</summary>
    public class FormDetalleCorte : Dialogo
    {
        readonly Printing.Ticket _ticket;

        public FormDetalleCorte(long turnoId) : base("Corte del turno " + turnoId, 480, 640)
        {
            var t = TurnoRepo.Obtener(turnoId);
            if (t == null) throw new InvalidOperationException("No existe el turno " + turnoId + ".");
            var r = TurnoRepo.Resumen(turnoId, 0L);
            // Only "CERRADO" gives the Z title; every other state is labelled as a partial X cut.
            r.Titulo = t.Estado == "CERRADO" ? "CORTE DE CAJA (Z)" : "CORTE PARCIAL (X) - TURNO ABIERTO";
            // Built once here, so a reprint sends exactly the ticket shown in the text box.
            _ticket = Printing.Tickets.Corte(r, Config.Actual, t.EfectivoDeclarado);

            var txt = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = Tema.Mono, BackColor = Tema.Crema, Left = 12, Top = 12, Width = 456, Height = 560,
                Text = _ticket.ComoTexto(),
            };
            Controls.Add(txt);

            Controls.Add(Ui.Boton("Reimprimir", 12, 586, 130, 40, (s, e) =>
            {
                try
                {
                    var cfg = Config.Actual.Copia(); cfg.Copias = 1;
                    Printing.Impresora.Imprimir(_ticket, cfg);
                }
                catch (Exception ex) { Ui.Error(ex, "Reimprimir corte"); }
            }));
            var salir = Ui.Boton("Cerrar (Esc)", 338, 586, 130, 40, (s, e) => DialogResult = DialogResult.Cancel);
            Controls.Add(salir); CancelButton = salir;
            Shown += (s, e) => salir.Focus();
        }
    }

    /// <summary>Buscador de productos por descripción o código.</summary>
    public class FormElegirProducto : Dialogo
    {
        readonly TextBox _buscar;
        readonly DataGridView _grid;
        public Data.Producto Elegido { get; private set; }

        public FormElegirProducto(string texto = "") : base("Buscar producto", 760, 480)
        {
            Controls.Add(Ui.Etiqueta("Escriba parte de la descripción o el código y presione Enter:", 12, 10, Tema.Negrita));
            _buscar = Ui.Caja(12, 36, 734, Tema.Mediana);
            _buscar.Text = texto;
            Controls.Add(_buscar);

            _grid = new DataGridView { Left = 12, Top = 76, Width = 734, Height = 392 };
            Ui.EstiloGrid(_grid, "No hay nada que mostrar");
            _grid.Columns.Add(Ui.Columna("codigo", "Código", 22));
            _grid.Columns.Add(Ui.Columna("descripcion", "Descripción", 50));
            _grid.Columns.Add(Ui.Columna("precio", "Precio", 14, true));
            _grid.Columns.Add(Ui.Columna("existencia", "Existencia", 14, true));
            // When Envios.EsOficina is true, the stock column stays in the grid but is hidden.
            if (Envios.EsOficina) _grid.Columns["existencia"].Visible = false;
            Controls.Add(_grid);

            _buscar.KeyDown += (s, e) =>
            {
                // Enter and Down both run a search. If Enter yields exactly one row, that product
                // is chosen at once. If Down yields one row, focus only moves to the grid. With
                // several rows, either key moves focus to the grid; with none, focus stays in the
                // box.
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Down)
                {
                    // Suppressing the key stops the text box from also handling Enter or Down
                    // after the search.
                    e.SuppressKeyPress = true;
                    Buscar();
                    if (_grid.Rows.Count == 1 && e.KeyCode == Keys.Return) Elegir();
                    else if (_grid.Rows.Count > 0) _grid.Focus();
                }
            };
            _grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Elegir(); }
            };
            // A row index of -1 is the header, so double-clicking a column title chooses nothing.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Elegir(); };
            Shown += (s, e) =>
            {
                // Prefilled text from Pedir is searched as soon as the dialog appears, so the user
                // sees results without pressing Enter.
                if (texto != "") Buscar();
                _buscar.Focus(); _buscar.SelectAll();
            };
        }

        void Buscar()
        {
            try
            {
                _grid.Rows.Clear();
                // At most 300 matches are listed.
                foreach (var p in ProductoRepo.Buscar(_buscar.Text, false, 300))
                {
                    // Products that do not use inventory show "-" instead of a stock quantity.
                    int i = _grid.Rows.Add(p.Codigo, p.Descripcion, Fmt.Dinero(p.Precio), p.UsaInventario ? Fmt.Cant(p.Existencia, p.Granel) : "-");
                    // The product is kept in the row's Tag, which is where Elegir reads it from.
                    _grid.Rows[i].Tag = p;
                }
            }
            catch (Exception ex) { Ui.Error(ex, "Buscar"); }
        }

        void Elegir()
        {
            if (_grid.CurrentRow == null) return;
            Elegido = _grid.CurrentRow.Tag as Data.Producto;
            // The dialog only closes with OK when the current row carries a product, so Elegido is
            // non-null whenever the result is OK.
            if (Elegido != null) DialogResult = DialogResult.OK;
        }

        /// <summary>Si el texto es el código de un producto existente, regresa ese producto; si no, abre el buscador con el texto.</summary>
        public static Data.Producto Pedir(IWin32Window dueño, string codigoOTexto)
        {
            // Null input is treated like empty input, which skips the code lookup and opens the
            // picker with an empty search box.
            codigoOTexto = (codigoOTexto ?? "").Trim();
            if (codigoOTexto != "")
            {
                // An exact code match returns the product without showing any dialog. A lookup
                // error returns null without opening the picker.
                try { var directo = ProductoRepo.PorCodigo(codigoOTexto); if (directo != null) return directo; }
                catch (Exception ex) { Ui.Error(ex, "Buscar producto"); return null; }
            }
            using (var f = new FormElegirProducto(codigoOTexto))
                return f.ShowDialog(dueño) == DialogResult.OK ? f.Elegido : null;
        }
    }
}
