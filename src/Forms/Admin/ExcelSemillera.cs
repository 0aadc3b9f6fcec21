/*
 * Imports a supplier cost workbook into the product catalogue and exports product data to .xlsx.
 * Importar picks a file, reads it with ListaCostos.Leer, shows FormVistaImportacion so the user
 * can decide how the stock column is used and whether existing products are updated, then hands
 * the rows to Aplicar, which writes them all inside one transaction. ExportarLista builds two
 * sheets from the active products, and ExportarTabla turns any DataTable into one sheet with money
 * totals. Both exports write through Xlsx.Escribir and then offer to open the file through Abrir.
 * Read and write errors are caught and shown through Ui, and the wait cursor is always restored in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;
using Renglon = VentaFacil.Core.ListaCostos.Renglon;
using Celda = VentaFacil.Core.Xlsx.Celda;
using Estilo = VentaFacil.Core.Xlsx.Estilo;
using HojaSalida = VentaFacil.Core.Xlsx.HojaSalida;

namespace VentaFacil.Forms.Admin
{
    /// <summary>Exportar / importar la lista de costos (.xlsx propietario).</summary>
    public static class ExcelSemillera
    {
        /// <summary>Lee un .xlsx y abre la vista previa. Devuelve true si se importó algo.</summary>
        public static bool Importar(IWin32Window dueno)
        {
            string ruta;
            // The path is copied out inside the using so the dialog is disposed before the slow
            // reading starts.
            using (var dlg = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", Title = "Lista de costos de la semillera" })
            {
                if (dlg.ShowDialog(dueno) != DialogResult.OK) return false;
                ruta = dlg.FileName;
            }
            List<Renglon> datos;
            List<string> avisos;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // Leer also fills avisos with warnings. If it throws, the catch shows the message
                // and returns false before datos is used.
                datos = ListaCostos.Leer(ruta, out avisos);
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo leer el archivo. ¿Es un .xlsx de Excel?"); return false; }
            finally { Cursor.Current = Cursors.Default; }

            if (datos.Count == 0)
            {
                // An empty result still shows any warnings Leer collected, one per line, under the
                // message.
                Ui.Aviso("No se encontraron productos en el archivo." + (avisos.Count > 0 ? "\n\n" + string.Join("\n", avisos) : ""));
                return false;
            }
            using (var vista = new FormVistaImportacion(datos, avisos))
            {
                // Only OK continues. The two options are read while the form is still alive,
                // inside the using.
                if (vista.ShowDialog(dueno) != DialogResult.OK) return false;
                return Aplicar(datos, vista.StockEsExistencia, vista.ActualizarExistentes);
            }
        }

        /// <summary>
        /// Saves every row, or fails as a whole. A row that throws is recorded in errores and
        /// skipped while the loop goes on. Anything failing outside that per-row catch, such as
        /// opening the connection or the commit, skips Commit and returns false. Otherwise the
        /// result is true, even if every row was omitted.
        /// </summary>
        private static bool Aplicar(List<Renglon> datos, bool stockEsExistencia, bool actualizar)
        {
            int nuevos = 0, actualizados = 0, omitidos = 0;
            var errores = new List<string>();
            // With no user in session, changes are attributed to id 0.
            long usuario = Sesion.Usuario != null ? Sesion.Usuario.Id : 0;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                using (var conn = Db.Abrir())
                using (var tx = conn.BeginTransaction())
                {
                    // Siguiente código numérico corto libre (los barras largos no cuentan).
                    object mx = Db.Scalar(conn, tx, "SELECT MAX(CAST(codigo AS INTEGER)) FROM productos WHERE codigo GLOB '[0-9]*' AND LENGTH(codigo) <= 6");
                    // Worked example: existing codes "1", "15" and "7501234567890" give MAX = 15,
                    // because the long barcode fails the length filter, so new products start at
                    // 16. A null result starts the sequence at 1.
                    long siguiente = (mx == null ? 0 : Convert.ToInt64(mx)) + 1;
                    // The cache is case-insensitive, so each group name is looked up or created at
                    // most once per import, however it is spelled.
                    var cacheDepto = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

                    foreach (var d in datos)
                    {
                        try
                        {
                            // Falls back from menudeo to medio to mayoreo. For example, an empty
                            // menudeo and a medio of 45 give a selling price of 45. A zero or
                            // negative result is counted as omitted.
                            decimal precio = d.Menudeo ?? d.Medio ?? d.Mayoreo ?? 0;
                            // Un producto sin precio no sirve en caja: lo omitimos.
                            if (precio <= 0) { omitidos++; continue; }

                            // The uppercased group becomes both the supplier and the department
                            // name of the product. An empty group maps to GENERAL.
                            string grupo = d.Grupo == "" ? "GENERAL" : d.Grupo.ToUpperInvariant();

                            // ¿Ya existe? (mismo nombre; primero el del proveedor)
                            object encon = Db.Scalar(conn, tx,
                                @"SELECT id FROM productos WHERE descripcion=@p0 COLLATE NOCASE
                                   AND (proveedor=@p1 COLLATE NOCASE OR proveedor='') ORDER BY proveedor DESC LIMIT 1",
                                d.Producto, grupo);
                            // NOCASE de SQLite solo iguala letras ASCII: un nombre con acento o ñ
                            // ("CAFÉ" y "Café") se compara aquí, con la misma preferencia.
                            if (encon == null)
                                encon = Db.Lista(conn, tx, "SELECT id, descripcion, proveedor FROM productos WHERE LENGTH(descripcion)=LENGTH(@p0) ORDER BY proveedor DESC",
                                        r => new { Id = Db.L(r, "id"), Nombre = Db.S(r, "descripcion"), Proveedor = Db.S(r, "proveedor") }, d.Producto)
                                    .Where(x => string.Equals(x.Nombre, d.Producto, StringComparison.OrdinalIgnoreCase)
                                             && (x.Proveedor == "" || string.Equals(x.Proveedor, grupo, StringComparison.OrdinalIgnoreCase)))
                                    .Select(x => (object)x.Id).FirstOrDefault();

                            Producto p;
                            // encon holds the id from whichever lookup matched. ORDER BY proveedor
                            // DESC puts a row whose supplier equals the group ahead of one with an
                            // empty supplier, because any non-empty text sorts after ''.
                            if (encon != null)
                            {
                                // An existing product is counted as omitted when updates are off,
                                // which shares the counter and the summary label with the rows
                                // that have no price.
                                if (!actualizar) { omitidos++; continue; }
                                // Reloads the full stored row so fields this import does not set
                                // keep their values. The empty departamento column stands in for
                                // the joined name the export query supplies.
                                p = Db.Lista(conn, tx, "SELECT p.*, '' AS departamento FROM productos p WHERE p.id=@p0", Producto.De, Convert.ToInt64(encon)).First();
                            }
                            else
                            {
                                // The post-increment gives each new product in this run its own
                                // code. The Id is left at its default, which is how the code below
                                // tells a new product from an existing one.
                                p = new Producto { Codigo = (siguiente++).ToString(), UsaInventario = true, Activo = true };
                            }

                            string depto = grupo;
                            long departamentoId;
                            if (!cacheDepto.TryGetValue(depto, out departamentoId))
                            {
                                departamentoId = DepartamentoRepo.ObtenerOCrear(conn, tx, depto);
                                cacheDepto[depto] = departamentoId;
                            }

                            p.Descripcion = d.Producto;
                            p.DepartamentoId = departamentoId;
                            p.Proveedor = depto;
                            // Missing bulk cost, units per bulk or unit cost become 0, and
                            // overwrite any earlier value on existing products.
                            p.CostoBulto = d.Bulto ?? 0;
                            p.CantBulto = d.Trae ?? 0;
                            p.Costo = d.Costo ?? 0;
                            p.Precio = precio;
                            // The half-wholesale tier is kept only with a positive price, a
                            // threshold and a menudeo price. Example: medio 40, from 3, no menudeo
                            // gives medio = false, so 40 became the main Precio above and no tier
                            // is stored.
                            bool medio = d.Medio.HasValue && d.Medio.Value > 0 && d.MedioDesde.HasValue && d.Menudeo.HasValue;
                            p.PrecioMedio = medio ? d.Medio.Value : 0;
                            p.MedioDesde = medio ? d.MedioDesde.Value : 0;
                            // Unlike the half-wholesale tier, wholesale does not need a menudeo
                            // price.
                            bool mayoreo = d.Mayoreo.HasValue && d.Mayoreo.Value > 0 && d.MayoreoDesde.HasValue;
                            p.PrecioMayoreo = mayoreo ? d.Mayoreo.Value : 0;
                            p.MayoreoDesde = mayoreo ? d.MayoreoDesde.Value : 0;
                            // A row not sold by the piece is stored as bulk.
                            p.Granel = !d.PorPieza;
                            p.Orden = d.Orden;
                            // In minimum mode a row without stock keeps the product's existing
                            // minimum.
                            if (!stockEsExistencia && d.Stock.HasValue) p.Minimo = d.Stock.Value;

                            // Taken before Guardar, so this still reflects whether the product was
                            // new before it was saved.
                            bool nuevo = p.Id == 0;
                            // New products get the file stock directly as their starting quantity.
                            // Existing products are moved to that quantity by an adjustment after
                            // saving.
                            if (nuevo && stockEsExistencia) p.Existencia = d.Stock ?? 0;

                            ProductoRepo.Guardar(conn, tx, p, usuario);

                            if (!nuevo && stockEsExistencia && d.Stock.HasValue)
                            {
                                // Reads the quantity stored after the save. Example: file 12,
                                // stored 8 gives dif = 4, recorded as an AJUSTE movement. A
                                // difference of 0 records nothing, and an empty file stock leaves
                                // the quantity unchanged.
                                decimal actual = Db.Dec(Db.Scalar(conn, tx, "SELECT existencia FROM productos WHERE id=@p0", p.Id));
                                decimal dif = d.Stock.Value - actual;
                                if (dif != 0) ProductoRepo.MoverExistencia(conn, tx, p.Id, dif, "AJUSTE", "Importación lista de costos", usuario);
                            }

                            if (nuevo) nuevos++; else actualizados++;
                        }
                        catch (Exception ex) { errores.Add(d.Producto + ": " + ex.Message); }
                    }
                    // Commit runs only once, after every row has been tried.
                    tx.Commit();
                }
            }
            catch (Exception ex) { Ui.Error(ex, "Importación"); return false; }
            finally { Cursor.Current = Cursors.Default; }

            // Lists at most the first 10 row errors, while the total error count is shown above
            // them.
            Ui.Info("Importación terminada.\n\n" +
                "Productos nuevos: " + nuevos + "\n" +
                "Actualizados: " + actualizados + "\n" +
                "Omitidos (sin precio o ya existían): " + omitidos +
                (errores.Count > 0 ? "\nCon error: " + errores.Count + "\n\n" + string.Join("\n", errores.Take(10)) : "") +
                "\n\nA los productos nuevos se les dio un código corto (1, 2, 3…) para teclearlo en caja. Puede cambiarlo o ponerles código de barras.");
            return true;
        }

        // --------- Exportar ---------

        private static Celda C(object v, Estilo e = Estilo.Normal, string formula = null)
        {
            // Shorthand used for every cell below; a null formula means a plain value.
            return new Celda { Valor = v, Estilo = e, Formula = formula };
        }

        // Cantidad de la celda (3 k / 6 k / 5 pz). Vacía si es 0.
        private static string CantTexto(decimal desde, bool granel)
        {
            return desde > 0 ? Fmt.Dec(desde) + (granel ? "KG" : "PZ") : "";
        }

        /// <summary>
        /// Exports only active products, ordered by orden and then id, so groups and rows follow
        /// that order.
        /// </summary>
        public static void ExportarLista(IWin32Window dueno)
        {
            string ruta;
            using (var sfd = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "COSTOS " + Config.Actual.NegocioNombre + " " + DateTime.Now.ToString("dd-MM-yyyy") + ".xlsx"
            })
            {
                if (sfd.ShowDialog(dueno) != DialogResult.OK) return;
                ruta = sfd.FileName;
            }

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // The LEFT JOIN keeps products without a department, with an empty departamento.
                var productos = Db.Lista("SELECT p.*, IFNULL(d.nombre,'') AS departamento FROM productos p LEFT JOIN departamentos d ON d.id=p.departamento_id WHERE p.activo=1 ORDER BY p.orden, p.id", Producto.De);
                // Groups by supplier, then by department, then by "SIN PROVEEDOR". GroupBy keeps
                // first-appearance order, so a group appears where its first product falls in the
                // orden sequence.
                var grupos = productos.GroupBy(p => p.Proveedor != "" ? p.Proveedor : (p.Departamento != "" ? p.Departamento : "SIN PROVEEDOR"));

                // ---- Hoja 1: COSTOS (la lista de la semillera completa) ----
                var h1 = new HojaSalida { Nombre = "COSTOS", FilasCongeladas = 3 };
                // Eleven widths for the data columns, plus fourteen narrow ones for the two weeks
                // of L–D marks, give the 25 header columns.
                h1.AnchosColumna.AddRange(new[] { 6.0, 8.0, 34.0, 11.0, 7.0, 11.0, 11.0, 7.0, 11.0, 7.0, 11.0 });
                for (int i = 0; i < 14; i++) h1.AnchosColumna.Add(3.5);

                h1.Filas.Add(new List<Celda> { C(Config.Actual.NegocioNombre + " — LISTA DE COSTOS Y PRECIOS  " + DateTime.Now.ToString("dd/MM/yyyy"), Estilo.Titulo) });
                // The title row, the blank row and the header row make the three frozen rows.
                h1.Filas.Add(new List<Celda>()); // espacio que ocupaba el título en dos filas
                var enc = new List<Celda>();
                foreach (var t in new[] { "NO", "STOCK", "PRODUCTO", "BTO", "CANT", "COSTO", "MAYOREO", "CANT", "MED. MAY.", "CANT", "MENUDEO", "L", "M", "M", "J", "V", "S", "D", "L", "M", "M", "J", "V", "S", "D" })
                    enc.Add(C(t, Estilo.Encabezado));
                h1.Filas.Add(enc);

                foreach (var g in grupos)
                {
                    h1.Filas.Add(new List<Celda> { C(g.Key, Estilo.Grupo), C(null, Estilo.Grupo), C(null, Estilo.Grupo) });
                    // Numbering restarts at 1 in each group.
                    int num = 0;
                    foreach (var p in g)
                    {
                        // The 1-based sheet row this product is about to take. Example: after the
                        // title, the blank row, the header and one group row, Count is 4, so fila
                        // = 5 and the cost formula is D5/E5.
                        int fila = h1.Filas.Count + 1;
                        // The formula is used only when both bulk cost and units are positive,
                        // which avoids a division by zero. Otherwise the stored Costo is written
                        // as a value.
                        bool tieneCosto = p.CostoBulto > 0 && p.CantBulto > 0;
                        h1.Filas.Add(new List<Celda>
                        {
                            C(++num, Estilo.Numero),
                            C(p.UsaInventario ? (object)p.Existencia : null, Estilo.Numero),
                            C(p.Descripcion),
                            C(p.CostoBulto > 0 ? (object)p.CostoBulto : null, Estilo.Dinero),
                            C(p.CantBulto > 0 ? (object)p.CantBulto : null, Estilo.Numero),
                            C(p.Costo, Estilo.Dinero, tieneCosto ? "D" + fila + "/E" + fila : null),
                            C(p.PrecioMayoreo > 0 ? (object)p.PrecioMayoreo : null, Estilo.Dinero),
                            C(CantTexto(p.MayoreoDesde, p.Granel)),
                            C(p.PrecioMedio > 0 ? (object)p.PrecioMedio : null, Estilo.Dinero),
                            C(CantTexto(p.MedioDesde, p.Granel)),
                            C(p.Precio, Estilo.DineroNegrita),
                        });
                    }
                }

                // ---- Hoja 2: PRECIOS MOSTRADOR (rotulillo para pegar en el estante) ----
                var h2 = new HojaSalida { Nombre = "PRECIOS MOSTRADOR", FilasCongeladas = 2 };
                // The counter sheet has a title and a header, so two rows are frozen. It lists the
                // same products sorted by description, and pieces are marked " (pz)".
                h2.AnchosColumna.AddRange(new[] { 8.0, 36.0, 13.0, 13.0, 13.0 });
                h2.Filas.Add(new List<Celda> { C(Config.Actual.NegocioNombre + " — PRECIOS " + DateTime.Now.ToString("dd/MM/yyyy"), Estilo.Titulo) });
                h2.Filas.Add(new List<Celda> { C("CÓDIGO", Estilo.Encabezado), C("PRODUCTO", Estilo.Encabezado), C("MENUDEO", Estilo.Encabezado), C("MED. MAY.", Estilo.Encabezado), C("MAYOREO", Estilo.Encabezado) });
                foreach (var p in productos.OrderBy(x => x.Descripcion))
                    h2.Filas.Add(new List<Celda>
                    {
                        C(p.Codigo),
                        C(p.Descripcion + (p.Granel ? "" : " (pz)")),
                        C(p.Precio, Estilo.DineroNegrita),
                        C(p.PrecioMedio > 0 ? Fmt.Dinero(p.PrecioMedio) + " (" + CantTexto(p.MedioDesde, p.Granel) + ")" : ""),
                        C(p.PrecioMayoreo > 0 ? Fmt.Dinero(p.PrecioMayoreo) + " (" + CantTexto(p.MayoreoDesde, p.Granel) + ")" : "")
                    });

                // Both sheets go into one file; if the file is locked or invalid, the catch
                // reports it and returns before Abrir.
                Xlsx.Escribir(ruta, new List<HojaSalida> { h1, h2 });
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo crear el archivo (¿está abierto en Excel?)"); return; }
            finally { Cursor.Current = Cursors.Default; }

            Abrir(ruta);
        }

        private static void Abrir(string ruta)
        {
            // Opening is optional. A failure to launch is shown, not thrown.
            if (Ui.Confirmar("Archivo guardado:\n" + ruta + "\n\n¿Abrirlo ahora?", "Excel"))
            {
                try { Process.Start(ruta); } catch (Exception ex) { Ui.Error(ex, "Abrir archivo"); }
            }
        }

        // Palabras que, en cualquier columna, indican que es un importe. Compara en mayúsculas.
        private static readonly string[] PalabrasDinero = { "TOTAL", "IMPORTE", "COSTO", "PRECIO", "GANANCIA", "VALOR", "FONDO", "MONTO", "EFECTIVO", "DECLARADO", "VENTA", "DESCUENTO", "UTILIDAD", "CAMBIO", "PAGO" };

        /// <summary>Exporta cualquier DataTable a Excel, normalizando columnas de dinero y sumando totales.</summary>
        public static void ExportarTabla(DataTable dt, string nombre, string titulo = null)
        {
            // A null or empty table only warns, and no dialog is shown.
            if (dt == null || dt.Rows.Count == 0) { Ui.Aviso("No hay datos para exportar."); return; }
            string ruta;
            using (var sfd = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = nombre + " " + DateTime.Now.ToString("dd-MM-yyyy") + ".xlsx" })
            {
                // Unlike the other dialogs, this one is shown without an owner window.
                if (sfd.ShowDialog() != DialogResult.OK) return;
                ruta = sfd.FileName;
            }

            try
            {
                var h = new HojaSalida { Nombre = nombre.ToUpperInvariant(), FilasCongeladas = 3 };
                h.Filas.Add(new List<Celda> { C(Config.Actual.NegocioNombre + " — " + (titulo ?? nombre).ToUpperInvariant(), Estilo.Titulo) });
                // The title, the generation time and the header give the three frozen rows, so
                // data starts on row 4.
                h.Filas.Add(new List<Celda> { C("Generado: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm")) });

                var enc = new List<Celda>();
                // Columnas de dinero: las numéricas cuyo nombre lleva una palabra de importe.
                var esDinero = new bool[dt.Columns.Count];
                var esNum = new bool[dt.Columns.Count];
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    var col = dt.Columns[c];
                    string nom = col.ColumnName.ToUpperInvariant();
                    Type tipo = col.DataType;
                    // Only these five types count as numbers. Other numeric types are written in
                    // Normal style and not totalled.
                    esNum[c] = tipo == typeof(double) || tipo == typeof(decimal) || tipo == typeof(long) || tipo == typeof(int) || tipo == typeof(float);
                    // Matching is by substring, so a numeric "TOTAL_VENTA" or "PAGOS" is money,
                    // while a numeric "CANTIDAD" stays Numero. A text column is never money.
                    esDinero[c] = esNum[c] && PalabrasDinero.Any(p => nom.Contains(p));
                    enc.Add(C(col.ColumnName.ToUpperInvariant(), Estilo.Encabezado));
                    // Header length plus 4, clamped to 10–40. For example, "ID" gets 10 and a
                    // 50-character name gets 40.
                    h.AnchosColumna.Add(Math.Max(10, Math.Min(40, col.ColumnName.Length + 4)));
                }
                h.Filas.Add(enc);

                var totales = new decimal[dt.Columns.Count];
                foreach (DataRow r in dt.Rows)
                {
                    var fila = new List<Celda>();
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        object v = r[c] == DBNull.Value ? null : r[c];
                        // Sums every numeric column, but only the money columns are written in the
                        // TOTAL row.
                        if (esNum[c] && v != null) totales[c] += Db.Dec(v);
                        // Widths only grow to fit longer text, capped at 50.
                        if (v is string && ((string)v).Length + 2 > h.AnchosColumna[c]) h.AnchosColumna[c] = Math.Min(50, ((string)v).Length + 2);
                        fila.Add(C(v, esDinero[c] ? Estilo.Dinero : (esNum[c] ? Estilo.Numero : Estilo.Normal)));
                    }
                    h.Filas.Add(fila);
                }

                // La fila TOTAL lleva la suma (SUM de Excel) en las columnas de dinero.
                if (esDinero.Any(x => x))
                {
                    var tot = new List<Celda>();
                    int dIni = 4;            // fila del primer dato
                    // Count here is the number of the last data row. Example: 5 data rows give
                    // Count 8, so the sums are SUM(x4:x8) and the TOTAL row lands on row 9.
                    int dFin = h.Filas.Count; // última fila
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        string letra = Letra(c);
                        if (esDinero[c])
                            tot.Add(C(totales[c], Estilo.DineroNegrita, "SUM(" + letra + dIni + ":" + letra + dFin + ")"));
                        else
                            tot.Add(C(c == 0 ? "TOTAL" : null, Estilo.Negrita));
                    }
                    h.Filas.Add(tot);
                }

                Xlsx.Escribir(ruta, new List<HojaSalida> { h });
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo crear el archivo (¿está abierto en Excel?)"); return; }

            Abrir(ruta);
        }

        /// <summary>
        /// Turns a 0-based column index into Excel letters using base 26 with no zero digit.
        /// Example: index 27 gives n = 28, so (27 % 26) = 1 gives 'B'. Then n = 27 / 26 = 1 gives
        /// 'A', so the result is "AB". Index 0 gives "A" and 25 gives "Z".
        /// </summary>
        private static string Letra(int i)
        {
            string s = "";
            for (int n = i + 1; n > 0; n = (n - 1) / 26)
                s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }
    }
}
