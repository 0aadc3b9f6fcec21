/*
 * Shows the catalog differences that ReporteTienda.Diferencias reports between the office and the
 * store, and lets the user apply one of two actions to the selected rows. Each row keeps its
 * DiferenciaTienda in Tag. Hacer runs the chosen ReporteTienda function on each selected item,
 * gathers the messages it returns, and reloads the list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>Lo que no coincide entre la oficina y la tienda: en los renglones elegidos
    /// se toma lo de la tienda o se manda lo de la oficina.</summary>
    public class SeccionTiendaDiferencias : UserControl
    {
        private readonly DataGridView _grid;
        private readonly Label _resumen;

        public SeccionTiendaDiferencias()
        {
            BackColor = Tema.Crema;

            _grid = AdminUtil.Grid();
            _grid.MultiSelect = true;
            _grid.Columns.Add(Ui.Columna("t", "Qué pasa", 18, false));
            _grid.Columns.Add(Ui.Columna("c", "Código", 12, false));
            _grid.Columns.Add(Ui.Columna("p", "Producto", 36, false));
            _grid.Columns.Add(Ui.Columna("d", "Dato", 18, false));
            _grid.Columns.Add(Ui.Columna("o", "En la oficina", 14, true));
            _grid.Columns.Add(Ui.Columna("s", "En la tienda", 14, true));
            Controls.Add(_grid);

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Tema.AzulFondo };
            _resumen = Ui.Etiqueta("", 10, 8, Tema.Negrita, Tema.Azul);
            pie.Controls.Add(_resumen);
            Controls.Add(pie);

            var barra = AdminUtil.Barra();
            barra.Controls.Add(AdminUtil.BotonBarra("Usar lo de la tienda", (s, e) => Hacer(ReporteTienda.TomarDeTienda,
                "La oficina se quedará con lo de la tienda (los productos que solo existen allá se agregan aquí)"), 190));
            barra.Controls.Add(AdminUtil.BotonBarra("Mandar lo de la oficina", (s, e) => Hacer(ReporteTienda.MandarDeOficina,
                "El próximo envío llevará lo de la oficina"), 205));
            barra.Controls.Add(AdminUtil.BotonBarra("Marcar todo", (s, e) => _grid.SelectAll(), 120));
            barra.Controls.Add(AdminUtil.BotonBarra("Actualizar", (s, e) => Cargar(), 110));
            Controls.Add(barra);
            Controls.Add(TiendaUtil.Titulo("Diferencias de catálogo"));
            Load += (s, e) => Cargar();
        }

        private void Cargar()
        {
            try
            {
                List<DiferenciaTienda> lista = ReporteTienda.Diferencias();
                _grid.Rows.Clear();
                foreach (DiferenciaTienda d in lista)
                {
                    // Envios.TituloCampo gives the field title, and Envios.Bonito formats the
                    // office and store values according to that field.
                    int i = _grid.Rows.Add(d.Tipo, d.Codigo, d.Producto,
                        Envios.TituloCampo(d.Campo), Envios.Bonito(d.Campo, d.Oficina), Envios.Bonito(d.Campo, d.Tienda));
                    _grid.Rows[i].Tag = d;
                }
                // An empty Fecha means no store report has arrived yet, so an empty list is then
                // not presented as everything matching.
                _resumen.Text = ReporteTienda.Fecha == ""
                    ? "Cuando la tienda mande su reporte, aquí saldrá lo que no coincida."
                    : (lista.Count == 0 ? "Todo coincide (sin contar lo que está por enviarse)." :
                       lista.Count + " diferencias. Elija renglones (Ctrl o Mayús + clic) y qué hacer con ellos.");
            }
            catch (Exception ex) { Ui.Error(ex, "Diferencias"); }
        }

        /// <summary>
        /// accion returns null on success, or a message describing why that row failed.
        /// </summary>
        private void Hacer(Func<DiferenciaTienda, string> accion, string que)
        {
            List<DiferenciaTienda> elegidos = _grid.SelectedRows.Cast<DataGridViewRow>()
                .OrderBy(r => r.Index).Select(r => r.Tag as DiferenciaTienda).Where(d => d != null).ToList();
            if (elegidos.Count == 0) { Ui.Aviso("Elija al menos un renglón."); return; }
            if (!Ui.Confirmar(que + ".\n\nRenglones elegidos: " + elegidos.Count + ".\n¿Continuar?")) return;

            var fallos = new List<string>();
            try
            {
                Cursor = Cursors.WaitCursor;
                // An exception stops the loop. Rows already handled keep their changes, and the
                // failures gathered so far are still reported below.
                foreach (DiferenciaTienda d in elegidos)
                {
                    string m = accion(d);
                    if (m != null) fallos.Add(m);
                }
            }
            catch (Exception ex) { Ui.Error(ex, "Diferencias"); }
            finally { Cursor = Cursors.Default; }

            if (fallos.Count > 0)
                Ui.Aviso("No se pudo con " + fallos.Count + ":\n\n" + string.Join("\n", fallos.Take(10)) +
                         (fallos.Count > 10 ? "\n…" : ""));
            // The list reloads even after an error, so the grid shows the current state.
            Cargar();
        }
    }
}
