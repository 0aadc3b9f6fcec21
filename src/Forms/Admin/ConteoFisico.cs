/*
 * Runs a physical stock count as a round trip through an Excel file. Exportar writes active
 * stock-tracked products with their current system quantity, and Importar reads the filled CONTADO
 * column back. Each code is matched to the catalog, and the differences are shown in
 * FormVistaConteo, valued at cost. The dialog only returns OK or Cancel. After OK, Importar sends
 * every differing product to ProductoRepo.AjustarVarios in one call, with the counted quantity as
 * the new stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    // Conteo físico: sacar Excel con lo que el sistema cree, contar en la
    // bodega y volver a subirlo. Lo que difiere se ajusta con kardex; así
    // las diferencias quedan medidas y no se pierden en ajustes a mano.
    public static class ConteoFisico
    {
        // Los que llevan control de existencia. Sin control, lo vendido es la
        // existencia y no hay nada que contar.
        public static List<Producto> ProductosConteo()
        {
            // Only active products with usa_inventario=1 are counted. IFNULL gives products with
            // no department an empty name, which is what Grupo tests for.
            return Db.Lista("SELECT p.*, IFNULL(d.nombre,'') AS departamento FROM productos p " +
                            "LEFT JOIN departamentos d ON d.id=p.departamento_id " +
                            "WHERE p.activo=1 AND p.usa_inventario=1 ORDER BY p.orden, p.id", Producto.De);
        }

        // Por proveedor, o por departamento si no tiene proveedor. Para agrupar
        // la hoja de conteo como se va a contar en la bodega.
        public static string Grupo(Producto p)
        {
            // The supplier wins over the department. A product with supplier "X" and department
            // "Y" goes under "X", and one with both empty goes under "SIN PROVEEDOR".
            return p.Proveedor != "" ? p.Proveedor : (p.Departamento != "" ? p.Departamento : "SIN PROVEEDOR");
        }

        /// <summary>
        /// A null or empty grupo exports every counted product. Otherwise grupo must equal the
        /// exact text that Grupo returns.
        /// </summary>
        public static void Exportar(IWin32Window dueno, string grupo)
        {
            List<Producto> lista = ProductosConteo();
            if (!string.IsNullOrEmpty(grupo)) lista = lista.Where(p => Grupo(p) == grupo).ToList();
            if (lista.Count == 0)
            {
                Ui.Aviso("No hay productos con control de existencia" + (string.IsNullOrEmpty(grupo) ? "."
                    : " en \"" + grupo + "\".") + "\nActive \"Controlar existencia\" en los productos que quiera contar.");
                return;
            }

            string ruta;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "Excel (*.xlsx)|*.xlsx";
                dlg.FileName = "CONTEO " + Config.Actual.NegocioNombre + " " + DateTime.Now.ToString("dd-MM-yyyy") + ".xlsx";
                // Cancelling the dialog returns before any file is written.
                if (dlg.ShowDialog(dueno) != DialogResult.OK) return;
                ruta = dlg.FileName;
            }

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // Rows are sorted by group, then Orden, then description, so each group is
                // contiguous on the sheet. EnSistema is the stock at the moment of export.
                IEnumerable<FilaConteo> filas = lista
                    .OrderBy(x => Grupo(x)).ThenBy(x => x.Orden).ThenBy(x => x.Descripcion)
                    .Select(p => new FilaConteo { Codigo = p.Codigo, Producto = p.Descripcion, Grupo = Grupo(p), EnSistema = p.Existencia });
                Xlsx.HojaSalida hoja = ConteoExcel.ArmarHoja(
                    Config.Actual.NegocioNombre + " — HOJA DE CONTEO  " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), filas);
                Xlsx.Escribir(ruta, new List<Xlsx.HojaSalida> { hoja });
            }
            catch (Exception ex)
            {
                // The return skips the "open now?" prompt, and the finally block still restores
                // the cursor.
                Ui.Error(ex, "No se pudo crear el archivo (¿está abierto en Excel?)");
                return;
            }
            finally { Cursor.Current = Cursors.Default; }

            if (Ui.Confirmar("Hoja de conteo guardada con " + lista.Count + " productos:\n" + ruta + "\n\n¿Abrirla ahora?", "Conteo"))
            {
                // The file opens with whatever program the system associates with .xlsx. A failure
                // here is only reported, because the file is already saved.
                try { System.Diagnostics.Process.Start(ruta); } catch (Exception ex) { Ui.Error(ex, "Abrir archivo"); }
            }
        }

        // Una línea del conteo ya empatada con su producto, lista para previsualizar
        // y aplicar.
        public class Linea
        {
            /// <summary>
            /// The product as read from the catalog during import. Its Costo prices the difference.
            /// </summary>
            public Producto P;
            /// <summary>
            /// The stock at import time, not the EnSistema value written on the sheet. Sales made
            /// between export and import therefore change the difference.
            /// </summary>
            public decimal Sistema;
            public decimal Contado;
            public decimal Dif { get { return Contado - Sistema; } }
            /// <summary>
            /// Example: Sistema 10, Contado 7, Costo 2.50 gives Dif -3 and Valor -7.50, rounded by
            /// Dinero.R2. A negative Dif is a shortage and a positive one a surplus.
            /// </summary>
            public decimal Valor { get { return Dinero.R2(Dif * P.Costo); } }
        }

        public static void Importar(IWin32Window dueno)
        {
            string ruta;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Excel (*.xlsx)|*.xlsx";
                dlg.Title = "Elija la hoja de conteo con la columna CONTADO llena";
                if (dlg.ShowDialog(dueno) != DialogResult.OK) return;
                ruta = dlg.FileName;
            }

            List<Xlsx.Hoja> hojas;
            // Any read error, such as a file that is not real xlsx or is locked, ends the import
            // without changes.
            try { hojas = Xlsx.Leer(ruta); }
            catch (Exception ex) { Ui.Error(ex, "No se pudo leer el Excel (¿es un archivo .xlsx?)"); return; }

            ConteoLeido c = ConteoExcel.Leer(hojas);
            // The sheet has no usable header row, so nothing can be matched.
            if (!c.HalloColumnas)
            {
                Ui.Aviso("No encontré las columnas CÓDIGO y CONTADO.\nUse la hoja que genera \"Exportar hoja de conteo\".");
                return;
            }

            // Cruzar con el catálogo: sólo se ajustan productos que existen y que
            // llevan control de existencia.
            List<Linea> lineas = new List<Linea>();
            List<string> noEncontrados = new List<string>();
            int saltados = 0;
            foreach (KeyValuePair<string, decimal> kv in c.Contados)
            {
                // Codes missing from the catalog are listed in the preview instead of stopping the
                // import.
                Producto p = ProductoRepo.PorCodigo(kv.Key);
                if (p == null) { noEncontrados.Add(kv.Key); continue; }
                if (!p.UsaInventario) { saltados++; continue; } // sin control, lo vendido es la existencia
                lineas.Add(new Linea { P = p, Sistema = p.Existencia, Contado = kv.Value });
            }

            List<string> invalidos = c.Invalidos; int sinContar = c.SinContar; int repetidos = c.Repetidos;
            // The import stops only when there are no lines, unknown codes or invalid quantities.
            // A file whose rows are all uncounted, repeated or untracked stops here too, even
            // though those counts exist.
            if (lineas.Count == 0 && noEncontrados.Count == 0 && invalidos.Count == 0)
            {
                Ui.Aviso("No hay nada contado todavía. Escriba las cantidades en la columna CONTADO y vuelva a importar.");
                return;
            }

            using (FormVistaConteo f = new FormVistaConteo(lineas, sinContar, noEncontrados, invalidos, saltados, repetidos))
            {
                if (f.ShowDialog(dueno) != DialogResult.OK) return;

                // Only non-zero differences are sent. Matching products get no kardex entry.
                List<Linea> aplicar = lineas.Where(l => l.Dif != 0).ToList();
                if (aplicar.Count == 0) { Ui.Info("Todo coincide con el sistema. No hay nada que ajustar."); return; }

                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // Each pair holds the product id and the counted quantity, which becomes the
                    // new stock, not a delta. n is the number the repository reports as adjusted.
                    int n = ProductoRepo.AjustarVarios(aplicar.Select(l => new KeyValuePair<long, decimal>(l.P.Id, l.Contado)).ToList(),
                        "Conteo físico " + DateTime.Now.ToString("dd/MM/yyyy"), Sesion.Usuario.Id);
                    // The cursor is reset by hand in both branches, because this try has no
                    // finally.
                    Cursor.Current = Cursors.Default;
                    Ui.Info("Conteo aplicado: " + n + " productos ajustados.\nQuedó registrado en el kardex de cada producto.", "Conteo");
                }
                catch (Exception ex)
                {
                    Cursor.Current = Cursors.Default;
                    Ui.Error(ex, "No se pudo aplicar el conteo. No se cambió nada.");
                }
            }
        }

        // Tabla de diferencias para llevar en papel / Excel.
        public static System.Data.DataTable TablaDiferencias(IEnumerable<Linea> lineas)
        {
            // Builds the export table of differences, with the same columns the preview grid
            // shows.
            System.Data.DataTable t = new System.Data.DataTable();
            t.Columns.Add("Codigo", typeof(string)); t.Columns.Add("Producto", typeof(string));
            t.Columns.Add("Grupo", typeof(string)); t.Columns.Add("EnSistema", typeof(decimal));
            t.Columns.Add("Contado", typeof(decimal)); t.Columns.Add("Diferencia", typeof(decimal));
            t.Columns.Add("ValorCosto", typeof(decimal));
            // Rows are ordered by Valor ascending, so the costliest shortages come first: -7.50 is
            // listed before +2.00.
            foreach (Linea l in lineas.OrderBy(x => x.Valor))
                t.Rows.Add(l.P.Codigo, l.P.Descripcion, Grupo(l.P), l.Sistema, l.Contado, l.Dif, l.Valor);
            return t;
        }
    }

    public class FormVistaConteo : Dialogo
    {
        public FormVistaConteo(List<ConteoFisico.Linea> lineas, int sinContar, List<string> noEncontrados, List<string> invalidos, int sinControl, int repetidos)
            : base("Conteo físico — diferencias", 1000, 640)
        {
            // The same ordering as TablaDiferencias, so the grid and its export match row for row.
            List<ConteoFisico.Linea> dif = lineas.Where(l => l.Dif != 0).OrderBy(l => l.Valor).ToList();
            // Shortage values are negative, so they are negated to show a positive total. Lines of
            // -7.50 and -1.20 give 8.70.
            decimal faltante = dif.Where(l => l.Dif < 0).Sum(l => -l.Valor);
            decimal sobrante = dif.Where(l => l.Dif > 0).Sum(l => l.Valor);

            Controls.Add(Ui.Etiqueta(lineas.Count + " productos contados:  " + (lineas.Count - dif.Count) + " coinciden,  " + dif.Count + " con diferencia",
                16, 12, Tema.Mediana, Tema.Azul));
            // The totals line turns red when any shortage exists.
            Controls.Add(Ui.Etiqueta("Faltante (a costo): " + Fmt.Dinero(faltante) + "      Sobrante (a costo): " + Fmt.Dinero(sobrante), 16, 46, Tema.Negrita, faltante > 0 ? Tema.Rojo : Tema.Texto));

            DataGridView grid = new DataGridView { Left = 16, Top = 80, Width = 968, Height = 400 };
            Ui.EstiloGrid(grid, "No hay nada que mostrar");
            grid.Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold);
            grid.Columns.Add(Ui.Columna("c", "Código", 14, false));
            grid.Columns.Add(Ui.Columna("p", "Producto", 38, false));
            grid.Columns.Add(Ui.Columna("s", "En sistema", 11, true));
            grid.Columns.Add(Ui.Columna("n", "Contado", 11, true));
            grid.Columns.Add(Ui.Columna("d", "Diferencia", 11, true));
            grid.Columns.Add(Ui.Columna("v", "Valor (costo)", 13, true));
            foreach (ConteoFisico.Linea l in dif)
            {
                int r = grid.Rows.Add(l.P.Codigo, l.P.Descripcion, Fmt.Dec(l.Sistema), Fmt.Dec(l.Contado),
                                      (l.Dif > 0 ? "+" : "") + Fmt.Dec(l.Dif), Fmt.Dinero(l.Valor));
                grid.Rows[r].DefaultCellStyle.ForeColor = l.Dif < 0 ? Tema.Rojo : Tema.Azul; // faltante / sobrante
            }
            Controls.Add(grid);

            StringBuilder obs = new StringBuilder();
            if (sinContar > 0) obs.Append(sinContar + " renglones sin contar (se dejan igual).   ");
            if (sinControl > 0) obs.Append(sinControl + " sin control de existencia (se ignoran).   ");
            if (repetidos > 0) obs.Append(repetidos + " códigos repetidos (se usó el primero).   ");
            // At most five unknown codes are named, and an ellipsis marks that more were found.
            if (noEncontrados.Count > 0) obs.Append("Códigos que no existen: " + string.Join(", ", noEncontrados.Take(5).ToArray()) + (noEncontrados.Count > 5 ? "…" : "") + ".   ");
            // The invalid list comes from ConteoExcel.Leer and is shown the same way, at most five
            // entries.
            if (invalidos.Count > 0) obs.Append("Cantidades no válidas en: " + string.Join(", ", invalidos.Take(5).ToArray()) + (invalidos.Count > 5 ? "…" : "") + ".");
            // The warning label is added only when there is something to report. Trim removes the
            // spacing left after the last note.
            if (obs.Length > 0)
                Controls.Add(new Label { Text = obs.ToString().Trim(), Left = 16, Top = 488, Width = 968, Height = 44, Font = Tema.Normal,
                    ForeColor = Tonos.Tinta(Tono.Cuidado), BackColor = Tonos.Fondo(Tono.Cuidado), Padding = new Padding(10, 0, 10, 0),
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft });

            Controls.Add(Ui.Etiqueta("Al aplicar, la existencia de cada producto queda igual a lo contado. Si hubo ventas después de contar, cuéntelo de nuevo o ajuste a mano.",
                16, 534, null, Tema.Humo));

            Button btn = Ui.Boton("Aplicar " + dif.Count + " ajustes", 440, 580, 220, 44,
                delegate { DialogResult = DialogResult.OK; }, false);
            Tema.Pastilla(btn, true);
            // The apply button is disabled with no differences. Importar also checks for an empty
            // list after OK.
            btn.Enabled = dif.Count > 0;
            Controls.Add(btn);
            Controls.Add(Ui.Boton("Exportar diferencias", 672, 580, 190, 44,
                delegate { ExcelSemillera.ExportarTabla(ConteoFisico.TablaDiferencias(dif), "diferencias_conteo", "Diferencias del conteo físico"); }, false));
            Button cancelar = Ui.Boton("Cancelar", 874, 580, 110, 44, delegate { DialogResult = DialogResult.Cancel; }, false);
            Controls.Add(cancelar);
            // Escape closes the dialog as Cancel, and Importar then leaves all stock unchanged.
            CancelButton = cancelar;
        }
    }
}
