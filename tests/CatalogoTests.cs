/*
 * Exercises the catalog and warehouse screens end to end. Each test starts from a fresh database
 * with Datos.Nueva and seeds products. It then hosts one section control in a real window and
 * drives it through its own buttons, text boxes and grids. Finally it checks both what the grid
 * shows and what the repositories hold. Dialogs opened by a button are handled inside
 * Pantalla.Responder callbacks, and message boxes are captured by Avisos through the static
 * FormMensaje.Interceptar hook, which each test that sets it clears again in a finally block; the
 * kardex checks confirm that stock changes leave a movement with its type, quantity and reference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Forms.Admin;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>F3 Catálogo y F4 Almacén: cada vista como FormVenta la pone en su módulo, manejada con sus propios botones.</summary>
    public class CatalogoTests
    {
        /// <summary>Anota cada aviso; a las preguntas dice que sí, menos a abrir el Excel recién guardado.</summary>
        static List<string> Avisos()
        {
            // The list is captured by the lambda, so messages the screens show later keep landing
            // in the same list this method returned.
            var avisos = new List<string>();
            // Returning true answers yes to every confirmation, so deletions, imports and entries
            // go ahead, while the single false keeps a just-saved spreadsheet from being opened.
            // The hook is static, which is why callers reset it to null in finally before the next
            // test runs.
            FormMensaje.Interceptar = (texto, titulo) => { avisos.Add(texto); return !texto.Contains("¿Abrirlo ahora?"); };
            return avisos;
        }

        /// <summary>La vista en una ventana, como ModuloVista la pone en la de la caja: a todo lo que da, ya cargada.</summary>
        static Form Ventana(Control vista)
        {
            // A fixed 1280×720 client area gives the docked view room for its whole layout.
            var f = new Form { ClientSize = new Size(1280, 720) };
            vista.Dock = DockStyle.Fill;
            f.Controls.Add(vista);
            // Show followed by DoEvents lets the view's load handlers run, so the grid is already
            // filled when the test first reads it.
            f.Show();
            Application.DoEvents();
            return f;
        }

        /// <summary>
        /// Takes the first grid found under the control, which in the single-grid sections is the
        /// main table; the envíos test picks its two grids by column instead.
        /// </summary>
        static DataGridView Tabla(Control c) { return Pantalla.Todos(c).OfType<DataGridView>().First(); }

        static List<string> Columna(DataGridView g, string columna)
        {
            // Reads the cells as strings, so expectations are written in the formatted text the
            // grid shows, such as "$25.00" or "25.500".
            return g.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[columna].Value)).ToList();
        }

        static void Elegir(DataGridView g, string columna, string valor)
        {
            // Moving CurrentCell makes that row current for buttons such as Modificar and
            // Eliminar; First throws when no row has the value, failing the test at that point.
            g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[columna].Value) == valor).Cells[columna];
        }

        /// <summary>
        /// Used both to fetch a label and, with the result ignored, as a check that some label
        /// starting with that text exists.
        /// </summary>
        static Label Etiqueta(Control c, string empieza) { return Pantalla.Todos(c).OfType<Label>().First(l => l.Text.StartsWith(empieza)); }

        /// <summary>Una tecla en la caja de texto, como la manda el teclado o el lector (su KeyDown).</summary>
        static void Tecla(Control c, Keys k) { Pantalla.Llamar(c, "OnKeyDown", new KeyEventArgs(k)); }

        /// <summary>Deja correr los relojes de la pantalla (la búsqueda espera a que se deje de escribir).</summary>
        static void Esperar(Func<bool> listo)
        {
            // Polls for up to five seconds, pumping messages every 20 ms so timers can fire; the
            // final Assert reports a timeout instead of letting a later assertion fail on stale
            // data.
            var reloj = Stopwatch.StartNew();
            while (!listo() && reloj.ElapsedMilliseconds < 5000) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Assert.True(listo(), "La pantalla no llegó a mostrarlo");
        }

        /// <summary>
        /// «Importar ▾» y «Exportar ▾» abren un menú: se oprime el botón y se elige la opción en el menú
        /// que quedó abierto (Mono lleva sus menús en ToolStripManager.toolstrips).
        /// </summary>
        static void Menu(Form f, string boton, string opcion)
        {
            // Oprimir opens the drop-down; the open menu is then located through Mono's private
            // static list of tool strips, which holds them as weak references.
            Pantalla.Oprimir(f, boton);
            var menus = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // OfType drops collected references whose Target is null, and Single with Visible
            // picks the one menu just opened.
            ContextMenuStrip menu = menus.Select(w => w.Target).OfType<ContextMenuStrip>().Single(m => m.Visible);
            ToolStripItem item = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == opcion);
            // Closing before PerformClick leaves no menu open while the option's handler runs, for
            // example while it shows a file dialog.
            menu.Close();
            item.PerformClick();
        }

        /// <summary>«Exportar a Excel» de la vista: la hoja que deja, leída como tabla.</summary>
        static DataTable Exportado(Form f, string nombre)
        {
            // Pantalla.Archivo answers the save dialog with this path, and TablaArchivo reads the
            // written sheet back as rows.
            string ruta = Datos.Ruta(nombre);
            Pantalla.Responder(() => Pantalla.Oprimir(f, "Exportar a Excel"), Pantalla.Archivo(ruta));
            return TablaArchivo.Leer(ruta);
        }

        static void Vender(Producto p, decimal cantidad)
        {
            // Sales need an open shift on the configured till: the open one is reused, otherwise
            // one is opened for the session user.
            Datos.Vender(TurnoRepo.Abierto(Config.Actual.Caja) ?? TurnoRepo.Abrir(Config.Actual.Caja, Sesion.Usuario.Id, 0), p, cantidad);
        }

        // ---------------- F3 Catálogo ----------------

        // JOBS.md 28
        [Fact]
        public void ProductosSeVenYSeBuscanPorNombreYCodigoDeBarras()
        {
            // Three products: one sold in bulk, one with a barcode in Codigo2, and one inactive
            // that the list must hide until asked.
            Datos.Nueva();
            Datos.Producto("1", "FRIJOL NEGRO", 32m, granel: true);
            Datos.Con(Datos.Producto("2", "ARROZ 1KG", 25m), p => p.Codigo2 = "7501234567890");
            Datos.Con(Datos.Producto("3", "JABÓN ZOTE", 18m), p => p.Activo = false);
            using (Form f = Ventana(new SeccionProductos()))
            {
                DataGridView g = Tabla(f);
                // Only active products appear, in description order; ARROZ, not sold in bulk,
                // carries the "  (pz)" suffix while FRIJOL NEGRO has none.
                Assert.Equal(new[] { "ARROZ 1KG  (pz)", "FRIJOL NEGRO" }, Columna(g, "descripcion"));
                Assert.Equal(new[] { "$25.00", "$32.00" }, Columna(g, "precio"));
                // The count label found here is kept and checked again after filtering, since its
                // text changes.
                Label conteo = Etiqueta(f, "2 productos");

                TextBox buscar = Pantalla.Caja(f, 0);
                // Setting Text starts the delayed search, so Esperar pumps until the grid shows
                // the single match.
                buscar.Text = "frijol";
                Esperar(() => g.Rows.Count == 1);
                Assert.Equal("FRIJOL NEGRO", g.Rows[0].Cells["descripcion"].Value);
                Assert.Equal("1 productos", conteo.Text);
                // A full barcode matches through Codigo2, leaving only code 2.
                buscar.Text = "7501234567890";
                Esperar(() => Columna(g, "codigo").SequenceEqual(new[] { "2" }));

                buscar.Text = "";
                Esperar(() => g.Rows.Count == 2);
                // With inactive products shown, JABÓN ZOTE joins in description order, giving
                // codes 2, 1, 3.
                Pantalla.Todos(f).OfType<CheckBox>().Single(c => c.Text == "Ver desactivados").Checked = true;
                Assert.Equal(new[] { "2", "1", "3" }, Columna(g, "codigo"));
            }
        }

        // JOBS.md 29
        [Fact]
        public void ProductoNuevoConSuFichaQuedaElegidoYConSuExistenciaInicial()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                // Code 41 is taken, so the form suggests 42 and the first save can be made to
                // collide.
                Datos.Producto("41", "ARROZ 1KG", 25m);
                using (Form f = Ventana(new SeccionProductos()))
                {
                    // Responder clicks Nuevo and runs the lambda against the product dialog d it
                    // opens; its boxes are addressed by position.
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Nuevo"), d =>
                    {
                        Assert.Equal("42", Pantalla.Caja(d, 0).Text);
                        // Typing the taken code 41 over the suggestion makes the first Guardar
                        // fail with one aviso and keep the dialog open.
                        Pantalla.Caja(d, 0).Text = "41";
                        Pantalla.Caja(d, 2).Text = "LENTEJA";
                        Pantalla.Caja(d, 5).Text = "20";
                        Pantalla.Caja(d, 6).Text = "28";
                        Pantalla.Caja(d, 11).Text = "25";
                        Pantalla.Caja(d, 13).Text = "10";
                        Pantalla.Caja(d, 14).Text = "15";
                        Pantalla.Caja(d, 15).Text = "3";
                        Pantalla.Oprimir(d, "Guardar");
                        Assert.Equal("Ya existe otro producto con el código \"41\".", avisos.Single());
                        // With the free code 42 the second Guardar saves and closes the dialog.
                        Pantalla.Caja(d, 0).Text = "42";
                        Pantalla.Oprimir(d, "Guardar");
                    });
                    Producto p = ProductoRepo.PorCodigo("42");
                    Assert.Equal("LENTEJA", p.Descripcion);
                    // Box order maps to cost 20, price 28, wholesale price 25 from 10 units,
                    // initial stock 15 and minimum 3.
                    Assert.Equal(new[] { 20m, 28m, 25m, 10m, 15m, 3m }, new[] { p.Costo, p.Precio, p.PrecioMayoreo, p.MayoreoDesde, p.Existencia, p.Minimo });
                    Assert.True(p.Granel);
                    // The initial stock is recorded as exactly one ENTRADA movement referenced as
                    // the product's creation.
                    DataRow alta = AdminConsultas.Kardex(p.Id).Rows.Cast<DataRow>().Single();
                    Assert.Equal("ENTRADA", alta["Tipo"]);
                    Assert.Equal("Alta de producto", alta["Referencia"]);
                    // After saving, the new product is the grid's current row.
                    Assert.Equal("42", Tabla(f).CurrentRow.Cells["codigo"].Value);
                    // Still one aviso: the successful save shows no message.
                    Assert.Single(avisos);
                }
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 30
        [Fact]
        public void ModificarCambiaNombreYPrecioPeroNoLaExistencia()
        {
            Datos.Nueva();
            Avisos();
            try
            {
                // FRIJOL starts at stock 8, which the edit must leave unchanged.
                Datos.Producto("1", "FRIJOL NEGRO", 32m, granel: true, existencia: 8);
                // Vendido sin tenerlo: la existencia quedó negativa.
                Datos.Producto("2", "ARROZ 1KG", 25m, existencia: -3);
                using (Form f = Ventana(new SeccionProductos()))
                {
                    DataGridView g = Tabla(f);
                    Elegir(g, "codigo", "1");
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Modificar"), d =>
                    {
                        Assert.Equal("FRIJOL NEGRO", Pantalla.Caja(d, 2).Text);
                        // The stock box is read-only when editing; the 99 typed into it below is
                        // ignored on save, leaving 8.
                        Assert.True(Pantalla.Caja(d, 14).ReadOnly);
                        Pantalla.Caja(d, 2).Text = "FRIJOL NEGRO QUERÉTARO";
                        // Typed as 34.50, the price is stored as 34.5 and shown as "$34.50" in the
                        // refreshed row.
                        Pantalla.Caja(d, 6).Text = "34.50";
                        Pantalla.Caja(d, 14).Text = "99";
                        Pantalla.Oprimir(d, "Guardar");
                    });
                    Producto p = ProductoRepo.PorCodigo("1");
                    Assert.Equal("FRIJOL NEGRO QUERÉTARO", p.Descripcion);
                    Assert.Equal(34.5m, p.Precio);
                    Assert.Equal(8m, p.Existencia);
                    // The grid row is updated in place and stays current after the dialog closes.
                    Assert.Equal("$34.50", g.CurrentRow.Cells["precio"].Value);
                    Assert.Equal("FRIJOL NEGRO QUERÉTARO", g.CurrentRow.Cells["descripcion"].Value);
                    // Los precios por cantidad de uno que se vende por pieza van en piezas.
                    Elegir(g, "codigo", "2");
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Modificar"), d =>
                    {
                        // The second unit label reads "pz" because ARROZ is not sold in bulk.
                        Assert.Equal("pz", Pantalla.Campo<Label[]>(d, "_unidad")[1].Text);
                        Pantalla.Caja(d, 6).Text = "26";
                        Pantalla.Oprimir(d, "Guardar");
                        // DialogResult.OK shows that an existing negative stock of -3 does not
                        // block saving.
                        Assert.Equal(DialogResult.OK, d.DialogResult);
                    });
                    // The price changes to 26 while the stock stays at -3.
                    Assert.Equal(new[] { 26m, -3m }, new[] { ProductoRepo.PorCodigo("2").Precio, ProductoRepo.PorCodigo("2").Existencia });
                }
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 31
        [Fact]
        public void EliminarBorraElProductoSinVentasYDesactivaElQueLasTiene()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                Producto arroz = Datos.Producto("1", "ARROZ 1KG", 25m);
                Producto frijol = Datos.Producto("2", "FRIJOL NEGRO", 32m, granel: true);
                // Selling 1.5 of FRIJOL gives it sales history, so Eliminar can only deactivate
                // it.
                Vender(frijol, 1.5m);
                using (Form f = Ventana(new SeccionProductos()))
                {
                    DataGridView g = Tabla(f);
                    // Each Eliminar asks for confirmation, which Avisos answers yes.
                    foreach (string codigo in new[] { "1", "2" })
                    {
                        Elegir(g, "codigo", codigo);
                        Pantalla.Oprimir(f, "Eliminar");
                    }
                    // Exactly two messages, one confirmation per product; the second warns that a
                    // product with sales is only deactivated.
                    Assert.Equal(2, avisos.Count);
                    Assert.EndsWith("Si ya tiene ventas, solo se desactivará.", avisos[1]);
                    // The grid hides inactive products, so both rows disappear even though only
                    // ARROZ is gone from the database.
                    Assert.Equal(0, g.Rows.Count);
                    Assert.Null(ProductoRepo.Obtener(arroz.Id));
                    Assert.False(ProductoRepo.Obtener(frijol.Id).Activo);

                    // Single works because this view has just one check box, the one that shows
                    // deactivated products.
                    Pantalla.Todos(f).OfType<CheckBox>().Single().Checked = true;
                    Assert.Equal(new[] { "2" }, Columna(g, "codigo"));
                }
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 33
        [Fact]
        public void ImportarCsvCreaYActualizaProductosConSuExistencia()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                Producto frijol = Datos.Producto("1", "FRIJOL NEGRO", 32m, granel: true, existencia: 10);
                // Como lo guarda Excel de un sistema viejo: con punto y coma y en ANSI.
                string csv = Datos.Ruta("productos.csv");
                // Semicolon-separated Windows-1252 text with Spanish headers: row 1 updates
                // FRIJOL, 77 is new, and 78 has an empty name, so it is rejected as row 4,
                // counting the header as row 1.
                File.WriteAllText(csv, "Código;Nombre;Depto;Precio de venta;Costo;Stock;Granel\r\n" +
                                       "1;Frijol negro;SEMILLAS;34;17;7;si\r\n" +
                                       "77;CAFÉ 250G;ABARROTES;55.50;40;12;no\r\n" +
                                       "78;;ABARROTES;10;5;1;no\r\n", Encoding.GetEncoding(1252));
                using (Form f = Ventana(new SeccionProductos()))
                {
                    // The import first asks for confirmation (avisos[0]) and then reports its
                    // counts (avisos[1]).
                    Pantalla.Responder(() => Menu(f, "Importar", "Archivo CSV…"), Pantalla.Archivo(csv));
                    Assert.StartsWith("Se importarán los productos del archivo.", avisos[0]);
                    Assert.StartsWith("Importación terminada.\n\nNuevos: 1\nActualizados: 1\nCon error: 1", avisos[1]);
                    Assert.Contains("Renglón 4: sin descripción", avisos[1]);
                    // The updated product takes the name exactly as written in the file, "Frijol
                    // negro".
                    Assert.Equal(new[] { "CAFÉ 250G  (pz)", "Frijol negro" }, Columna(Tabla(f), "descripcion"));
                    // Un encabezado solo con otros nombres de las columnas.
                    File.WriteAllText(csv, "Clave;Nombre;Precio de venta\r\n79;ARROZ 1KG;25\r\n");
                    // The second import adds its own question and report, so its result is
                    // avisos[3].
                    Pantalla.Responder(() => Menu(f, "Importar", "Archivo CSV…"), Pantalla.Archivo(csv));
                    Assert.StartsWith("Importación terminada.\n\nNuevos: 1\nActualizados: 0\nCon error: 0", avisos[3]);
                }
                Assert.Equal(25m, ProductoRepo.PorCodigo("79").Precio);
                Producto cafe = ProductoRepo.PorCodigo("77");
                Assert.Equal(new[] { 55.5m, 40m, 12m }, new[] { cafe.Precio, cafe.Costo, cafe.Existencia });
                Assert.Equal("ABARROTES", cafe.Departamento);
                Assert.False(cafe.Granel);
                frijol = ProductoRepo.PorCodigo("1");
                // Stock is set to the file's 7, not added to the previous 10.
                Assert.Equal(new[] { 34m, 17m, 7m }, new[] { frijol.Precio, frijol.Costo, frijol.Existencia });
                Assert.Equal("SEMILLAS", frijol.Departamento);
                // Row 0 of the kardex is the latest movement, an AJUSTE of 7 − 10 = −3.
                DataRow ajuste = AdminConsultas.Kardex(frijol.Id).Rows[0];
                Assert.Equal("AJUSTE", ajuste["Tipo"]);
                Assert.Equal(-3m, Db.Dec(ajuste["Cantidad"]));
                Assert.Equal("Importación CSV", ajuste["Referencia"]);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 34
        [Fact]
        public void ExportarCsvDejaLosActivosEnLasColumnasDeLaImportacion()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                Datos.Con(Datos.Producto("1", "FRIJOL NEGRO", 32.5m, granel: true), p => p.Minimo = 2.5m);
                Datos.Con(Datos.Producto("2", "GALLETAS MARÍAS, 170G", 18m, existencia: 24), p => p.Codigo2 = "7501000111");
                // The inactive product must be left out of the export.
                Datos.Con(Datos.Producto("3", "JABÓN ZOTE", 18m), p => p.Activo = false);
                string csv = Datos.Ruta("exportados.csv");
                using (Form f = Ventana(new SeccionProductos()))
                    Pantalla.Responder(() => Menu(f, "Exportar", "Archivo CSV…"), Pantalla.Archivo(csv));

                // The only message is the notice with the saved path.
                Assert.Equal("Archivo guardado:\n" + csv, avisos.Single());
                byte[] bytes = File.ReadAllBytes(csv);
                // The file begins with the UTF-8 byte order mark EF BB BF.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
                // Header names are the ones the import reads; the description containing a comma
                // is quoted, granel is written as 1 or 0, and the expected costs 16.25 and 9 are
                // half of each price.
                Assert.Equal(new[]
                {
                    "codigo,descripcion,departamento,precio,costo,existencia,minimo,granel,codigo2",
                    "1,FRIJOL NEGRO,,32.5,16.25,10,2.5,1,",
                    "2,\"GALLETAS MARÍAS, 170G\",,18,9,24,0,0,7501000111",
                }, File.ReadAllLines(csv, Encoding.UTF8));

                // La importación lo lee de vuelta tal cual, en otra computadora.
                Datos.Nueva();
                // Reimporting into a fresh database calls ImportarCsv directly, without the
                // screen, and creates both products with no errors.
                ImportarCsv.Resultado r = ImportarCsv.Importar(csv, Sesion.Usuario.Id);
                Assert.Equal(new[] { 2, 0, 0 }, new[] { r.Nuevos, r.Actualizados, r.Errores.Count });
                // Galletas is found by its barcode 7501000111, so PorCodigo also matches Codigo2.
                Producto frijol = ProductoRepo.PorCodigo("1"), galletas = ProductoRepo.PorCodigo("7501000111");
                Assert.Equal(new object[] { true, 2.5m, 32.5m }, new object[] { frijol.Granel, frijol.Minimo, frijol.Precio });
                Assert.Equal(new object[] { "GALLETAS MARÍAS, 170G", 24m, 9m }, new object[] { galletas.Descripcion, galletas.Existencia, galletas.Costo });
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 35
        [Fact]
        public void ListaDeCostosDeLaSemilleraSeVeAntesYSeAplicaAlCatalogo()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                // Ya estaba, escrito a mano con minúsculas y acento: es el mismo producto.
                Producto azucar = Datos.Producto("1", "Azúcar morena", 20m, granel: true, existencia: 4);
                // La hoja del proveedor: su nombre arriba, el encabezado y un renglón por producto.
                Func<object, Xlsx.Celda> c = v => new Xlsx.Celda { Valor = v };
                // Row 1 holds the supplier name, row 2 the headers, and each following row one
                // product.
                var hoja = new Xlsx.HojaSalida { Nombre = "NORTE" };
                hoja.Filas.Add(new List<Xlsx.Celda> { c("SEMILLAS DEL NORTE") });
                hoja.Filas.Add(new[] { "NO", "STOCK", "PRODUCTO", "BTO", "CANT", "COSTO", "MAYOREO", "CANT", "MED. MAY.", "CANT", "MENUDEO" }.Select(c).ToList());
                // FRIJOL has a bulk cost of 750 for 25 units and no COSTO cell, three price tiers
                // with their quantity labels, and a lowercase name with a double space.
                hoja.Filas.Add(new object[] { 1, 12, "frijol  peruano", 750, 25, null, 34, "5KG", 36, "3KG", 38 }.Select(c).ToList());
                // AZÚCAR MORENA matches the existing product despite the different case; its sheet
                // values are cost 14, price 22 and stock 9.
                hoja.Filas.Add(new object[] { 2, 9, "AZÚCAR MORENA", null, null, 14, null, null, null, null, 22 }.Select(c).ToList());
                // CHÍA has a cost but no price, so it is skipped.
                hoja.Filas.Add(new object[] { 3, null, "CHÍA 250GRS", null, null, 15.5, null, null, null, null, null }.Select(c).ToList());
                string lista = Datos.Ruta("semillera.xlsx");
                Xlsx.Escribir(lista, new List<Xlsx.HojaSalida> { hoja });

                using (Form f = Ventana(new SeccionProductos()))
                {
                    // Responder takes several answers in turn: the file dialog receives the path,
                    // then the preview dialog d is checked and confirmed.
                    Pantalla.Responder(() => Menu(f, "Importar", "Lista de costos de la semillera (Excel)…"), Pantalla.Archivo(lista), d =>
                    {
                        Assert.IsType<FormVistaImportacion>(d);
                        Etiqueta(d, "Se encontraron 3 productos en 1 proveedores/grupos   (NORTE: 3)");
                        DataGridView vista = Tabla(d);
                        // Names are normalized to uppercase with single spaces.
                        Assert.Equal(new[] { "FRIJOL PERUANO", "AZÚCAR MORENA", "CHÍA 250GRS" }, Columna(vista, "Producto"));
                        // The cost shown is 750 / 25 = 30, worked out from the bulk columns.
                        Assert.Equal("$30.00", vista.Rows[0].Cells["Costo"].Value);
                        // The row without a price is drawn in Tema.Humo to mark it as not
                        // importable.
                        Assert.Equal(Tema.Humo, vista.Rows[2].DefaultCellStyle.ForeColor);
                        // This option sets existing products' stock to the sheet's value, which
                        // yields the +5 adjustment on AZÚCAR checked below.
                        Pantalla.Todos(d).OfType<RadioButton>().Single(r => r.Text.StartsWith("Existencia actual")).Checked = true;
                        Pantalla.Oprimir(d, "Importar 3 productos");
                    });
                    // One new product (FRIJOL), one updated (AZÚCAR) and one omitted (CHÍA).
                    Assert.StartsWith("Importación terminada.\n\nProductos nuevos: 1\nActualizados: 1\nOmitidos (sin precio o ya existían): 1", avisos.Single());
                    Assert.Equal(new[] { "AZÚCAR MORENA", "FRIJOL PERUANO" }, Columna(Tabla(f), "descripcion"));
                }
                // The new product got code 2, the next one after the existing 1.
                Producto frijol = ProductoRepo.PorCodigo("2");
                Assert.Equal("FRIJOL PERUANO", frijol.Descripcion);
                Assert.Equal("SEMILLAS DEL NORTE", frijol.Proveedor);
                // MENUDEO 38 becomes Precio, MED. MAY. 36 from 3KG becomes PrecioMedio with
                // MedioDesde 3, MAYOREO 34 from 5KG becomes PrecioMayoreo with MayoreoDesde 5, and
                // STOCK 12 becomes Existencia.
                Assert.Equal(new[] { 750m, 25m, 30m, 38m, 36m, 3m, 34m, 5m, 12m },
                    new[] { frijol.CostoBulto, frijol.CantBulto, frijol.Costo, frijol.Precio, frijol.PrecioMedio, frijol.MedioDesde, frijol.PrecioMayoreo, frijol.MayoreoDesde, frijol.Existencia });
                azucar = ProductoRepo.PorCodigo("1");
                Assert.Equal(new[] { 14m, 22m, 9m }, new[] { azucar.Costo, azucar.Precio, azucar.Existencia });
                DataRow ajuste = AdminConsultas.Kardex(azucar.Id).Rows[0];
                // Stock went from 4 to 9, so the latest kardex row is +5 with the import
                // reference.
                Assert.Equal(5m, Db.Dec(ajuste["Cantidad"]));
                Assert.Equal("Importación lista de costos", ajuste["Referencia"]);
                // Searching for CHÍA returns nothing, so the omitted row created no product.
                Assert.Empty(ProductoRepo.Buscar("CHÍA", true));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 39
        [Fact]
        public void ListaDeExcelDeOtroSistemaConSuPerfilDeColumnas()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                // El perfil que el dueño dejó en la carpeta de perfiles (se edita con el Bloc de notas).
                string perfiles = Path.Combine(Db.Carpeta, "perfiles");
                Directory.CreateDirectory(perfiles);
                // The profile maps each field to the header the other system uses; it is written
                // as UTF-8 with a byte order mark.
                File.WriteAllText(Path.Combine(perfiles, "Mi otro sistema.json"),
                    "{ \"nombre\": \"Mi otro sistema\",\n  \"columnas\": { \"Codigo\": [\"Clave interna\"], \"Descripcion\": [\"Texto\"], \"Grupo\": [\"Sección\"],\n" +
                    "    \"Menudeo\": [\"PVP\"], \"Costo\": [\"Compra\"], \"Existencia\": [\"Hay\"] } }\n", new UTF8Encoding(true));
                Func<object, Xlsx.Celda> c = v => new Xlsx.Celda { Valor = v };
                var hoja = new Xlsx.HojaSalida { Nombre = "Inventario" };
                // A title row and an empty row come before the header row, which the profile's
                // names must locate.
                hoja.Filas.Add(new List<Xlsx.Celda> { c("REPORTE DE INVENTARIO") });
                hoja.Filas.Add(new List<Xlsx.Celda>());
                hoja.Filas.Add(new[] { "Clave interna", "Texto", "Sección", "PVP", "Compra", "Hay" }.Select(c).ToList());
                hoja.Filas.Add(new object[] { "A-100", "ACEITE 1L", "ABARROTES", 42.5, 35, 6 }.Select(c).ToList());
                hoja.Filas.Add(new object[] { "A-101", "ATÚN EN AGUA", "ENLATADOS", 19, 14.2, 24 }.Select(c).ToList());
                string lista = Datos.Ruta("otro sistema.xlsx");
                Xlsx.Escribir(lista, new List<Xlsx.HojaSalida> { hoja });

                // The import form is shown modally inside Responder, and the lambda drives it as
                // dialog d.
                Pantalla.Responder(() => { using (var f = new FormImportarEldatro()) f.ShowDialog(); }, d =>
                {
                    // The profile combo is the one whose items are PerfilImportacion objects;
                    // choosing by Nombre picks the file written above.
                    ComboBox combo = Pantalla.Todos(d).OfType<ComboBox>().First(x => x.Items.OfType<PerfilImportacion>().Any());
                    combo.SelectedItem = combo.Items.OfType<PerfilImportacion>().Single(p => p.Nombre == "Mi otro sistema");
                    Pantalla.Todos(d).OfType<TabControl>().Single().SelectedIndex = 2;
                    Pantalla.Responder(() => Pantalla.Oprimir(d, "Elegir archivo…"), Pantalla.Archivo(lista));
                    Button importar = Pantalla.Todos(d).OfType<Button>().Single(b => b.Text.StartsWith("Importar"));
                    // Polls until the Importar button is enabled, after the file is loaded; its
                    // text then carries the row count.
                    Esperar(() => importar.Enabled);
                    Assert.Equal("Importar 2 productos", importar.Text);
                    DataGridView vista = Tabla(d);
                    Assert.Equal(new[] { "A-100", "A-101" }, Columna(vista, "codigo"));
                    Assert.Equal(new[] { "ABARROTES", "ENLATADOS" }, Columna(vista, "grupo"));
                    // Clicking brings a confirmation (avisos[0]) and then the result summary
                    // (avisos[1]).
                    importar.PerformClick();
                });
                Assert.StartsWith("Se van a importar 2 productos", avisos[0]);
                Assert.StartsWith("Productos nuevos: 2", avisos[1]);
                Producto atun = ProductoRepo.PorCodigo("A-101");
                Assert.Equal("ATÚN EN AGUA", atun.Descripcion);
                // The mapped columns PVP, Compra and Hay land in Precio, Costo and Existencia.
                Assert.Equal(new[] { 19m, 14.2m, 24m }, new[] { atun.Precio, atun.Costo, atun.Existencia });
                Assert.Equal(42.5m, ProductoRepo.PorCodigo("A-100").Precio);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 40
        [Fact]
        public void GruposSeCreanRenombranYSeBorranSoloSiNoTienenProductos()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                // A new database already holds a department named General.
                long general = DepartamentoRepo.Todos().Single(x => x.Nombre == "General").Id;
                // ARROZ, assigned to General, is what later blocks deleting that group.
                Datos.Con(Datos.Producto("1", "ARROZ 1KG", 25m), p => p.DepartamentoId = general);
                using (Form f = Ventana(new SeccionDepartamentos()))
                {
                    DataGridView g = Tabla(f);
                    // Nuevo opens a name dialog; Aceptar creates the group, listed after General.
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Nuevo"), d => { Pantalla.Caja(d, 0).Text = "Semillas"; Pantalla.Oprimir(d, "Aceptar"); });
                    Assert.Equal(new[] { "General", "Semillas" }, Columna(g, "nombre"));

                    Elegir(g, "nombre", "Semillas");
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Renombrar"), d =>
                    {
                        Assert.Equal("Semillas", Pantalla.Caja(d, 0).Text);
                        Pantalla.Caja(d, 0).Text = "SEMILLAS Y CEREALES";
                        Pantalla.Oprimir(d, "Aceptar");
                    });
                    Assert.Equal(new[] { "General", "SEMILLAS Y CEREALES" }, Columna(g, "nombre"));
                    // Un nombre que ya tiene otro grupo se rechaza y el renglón sigue con el suyo.
                    Elegir(g, "nombre", "SEMILLAS Y CEREALES");
                    // Renaming to the existing name General is rejected; the rows' Tag objects
                    // still carry their current names.
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Renombrar"), d => { Pantalla.Caja(d, 0).Text = "General"; Pantalla.Oprimir(d, "Aceptar"); });
                    Assert.Equal(new[] { "General", "SEMILLAS Y CEREALES" }, g.Rows.Cast<DataGridViewRow>().Select(r => ((Departamento)r.Tag).Nombre));

                    // Deleting General fails because of ARROZ, while the empty group is removed.
                    foreach (string grupo in new[] { "General", "SEMILLAS Y CEREALES" })
                    {
                        Elegir(g, "nombre", grupo);
                        Pantalla.Oprimir(f, "Eliminar");
                    }
                    Assert.Equal(new[] { "General" }, Columna(g, "nombre"));
                    Assert.Contains("No se puede eliminar: tiene productos asignados.\nCámbielos de departamento primero.", avisos);
                }
                // The database agrees with the grid.
                Assert.Equal(new[] { "General" }, DepartamentoRepo.Todos().Select(x => x.Nombre));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 41
        [Fact]
        public void CodigoDeBarrasEscaneadoSeGuardaYPasaAlSiguientePendiente()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                Datos.Producto("1", "ARROZ 1KG", 25m);
                Datos.Producto("2", "FRIJOL NEGRO", 32m, granel: true);
                Datos.Producto("3", "SAL 1KG", 12m);
                using (Form f = Ventana(new SeccionCodigos()))
                {
                    DataGridView g = Tabla(f);
                    // The scanner box is told apart from the other text boxes by its MaxLength of
                    // 40.
                    TextBox escaner = Pantalla.Todos(f).OfType<TextBox>().Single(t => t.MaxLength == 40);
                    // The first pending product is current when the view opens.
                    Assert.Equal("ARROZ 1KG", g.CurrentRow.Cells["producto"].Value);
                    escaner.Text = "7501234567890";
                    // Return, as a scanner sends it, saves the code to the current row, marks it
                    // Listo and moves to the next pending product.
                    Tecla(escaner, Keys.Return);
                    Assert.Equal("Listo", g.Rows[0].Cells["estado"].Value);
                    Assert.Equal("FRIJOL NEGRO", g.CurrentRow.Cells["producto"].Value);

                    // El código corto de otro producto no se puede usar como código de barras.
                    escaner.Text = "3";
                    // The short code 3 belongs to SAL 1KG, so it is refused with one aviso and
                    // FRIJOL stays pending.
                    Tecla(escaner, Keys.Return);
                    Assert.StartsWith("Ese código ya es el CÓDIGO CORTO de «SAL 1KG»", avisos.Single());
                    Assert.Equal("Pendiente", g.CurrentRow.Cells["estado"].Value);

                    // El código de barras de otro producto se le quita a ese y pasa a este.
                    escaner.Text = "7501234567890";
                    // Reusing ARROZ's barcode asks first; answered yes, the code moves to FRIJOL
                    // and ARROZ goes back to Pendiente.
                    Tecla(escaner, Keys.Return);
                    Assert.StartsWith("El código 7501234567890 ya es de:\n\n   «ARROZ 1KG»", avisos.Last());
                    Assert.Equal(new[] { "Pendiente", "Listo" }, Columna(g, "estado").Take(2));
                    // After the move: one product with a code (FRIJOL) and two pending (ARROZ,
                    // SAL).
                    Etiqueta(f, "Con código: 1   ·   Pendientes: 2   ·   Sin código: 0");
                }
                Assert.Equal("FRIJOL NEGRO", ProductoRepo.PorCodigo("7501234567890").Descripcion);
                // The barcode is cleared from ARROZ to an empty string, not null.
                Assert.Equal("", ProductoRepo.PorCodigo("1").Codigo2);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // ---------------- F4 Almacén ----------------

        // JOBS.md 42
        [Fact]
        public void EntradaDeMercanciaSumaExistenciaYCambiaElCosto()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                Producto arroz = Datos.Producto("1", "ARROZ 1KG", 25m, existencia: 4);
                Producto frijol = Datos.Producto("2", "FRIJOL NEGRO", 32m, granel: true, existencia: 10.5m);
                using (Form f = Ventana(SeccionInventario.Entrada()))
                {
                    // Rows of code, quantity and cost: ARROZ 12 at 13.20, FRIJOL 25.5 with a blank
                    // cost, then ARROZ again, 6 with a blank cost.
                    foreach (var r in new[] { new[] { "1", "12", "13.20" }, new[] { "2", "25.5", "" }, new[] { "1", "6", "" } })
                    {
                        Pantalla.Caja(f, 0).Text = r[0];
                        Pantalla.Caja(f, 1).Text = r[1];
                        Pantalla.Caja(f, 2).Text = r[2];
                        Pantalla.Oprimir(f, "Agregar");
                    }
                    DataGridView g = Tabla(f);
                    // The second ARROZ line merges into the first, giving 18; FRIJOL, sold in
                    // bulk, shows three decimals.
                    Assert.Equal(new[] { "18", "25.500" }, Columna(g, "cantidad"));
                    // A blank cost keeps the line's existing 13.20 for ARROZ and uses FRIJOL's
                    // current cost of 16.
                    Assert.Equal(new[] { "$13.20", "$16.00" }, Columna(g, "costo"));
                    // Total: 18 × 13.20 + 25.5 × 16 = 237.60 + 408 = 645.60.
                    Etiqueta(f, "2 productos · $645.60");

                    // The reference typed here becomes the kardex reference, prefixed with
                    // "Entrada: ".
                    Pantalla.Caja(f, 3).Text = "Factura 881";
                    Pantalla.Oprimir(f, "Aplicar entrada");
                    Assert.Equal(new[] { "¿Aplicar la entrada de 2 productos al inventario?", "Entrada aplicada" }, avisos);
                    // The grid is emptied once the entry is applied.
                    Assert.Equal(0, g.Rows.Count);
                }
                arroz = ProductoRepo.PorCodigo("1");
                // ARROZ: 4 + 18 = 22, with cost 13.20; FRIJOL below: 10.5 + 25.5 = 36, at 16.
                Assert.Equal(new[] { 22m, 13.2m }, new[] { arroz.Existencia, arroz.Costo });
                frijol = ProductoRepo.PorCodigo("2");
                Assert.Equal(new[] { 36m, 16m }, new[] { frijol.Existencia, frijol.Costo });
                DataRow entrada = AdminConsultas.Kardex(arroz.Id).Rows[0];
                Assert.Equal("ENTRADA", entrada["Tipo"]);
                // One movement per product, carrying the merged quantity 18.
                Assert.Equal(18m, Db.Dec(entrada["Cantidad"]));
                Assert.Equal("Entrada: Factura 881", entrada["Referencia"]);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 44
        [Fact]
        public void AjusteDeUnProductoQuedaEnSuKardex()
        {
            Datos.Nueva();
            var avisos = Avisos();
            try
            {
                Producto frijol = Datos.Producto("2", "FRIJOL NEGRO", 32m, granel: true, existencia: 10.5m);
                using (Form f = Ventana(SeccionInventario.Ajuste()))
                {
                    Pantalla.Caja(f, 0).Text = "2";
                    // Return on the code box looks up the product and shows its current stock.
                    Tecla(Pantalla.Caja(f, 0), Keys.Return);
                    Etiqueta(f, "FRIJOL NEGRO\nExistencia en sistema: 10.500");
                    // This box takes the counted stock, not a difference.
                    Pantalla.Caja(f, 1).Text = "9.75";
                    Pantalla.Caja(f, 2).Text = "Merma por humedad";
                    Pantalla.Oprimir(f, "Guardar ajuste");
                }
                Assert.Equal("Existencia ajustada: FRIJOL NEGRO\nAntes: 10.5   Ahora: 9.75", avisos.Single());
                Assert.Equal(9.75m, ProductoRepo.PorCodigo("2").Existencia);
                DataRow ajuste = AdminConsultas.Kardex(frijol.Id).Rows[0];
                Assert.Equal("AJUSTE", ajuste["Tipo"]);
                // The quantity recorded is the difference 9.75 − 10.5 = −0.75.
                Assert.Equal(-0.75m, Db.Dec(ajuste["Cantidad"]));
                Assert.Equal("Merma por humedad", ajuste["Referencia"]);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 45
        [Fact]
        public void FaltantesSonLosQueLleganAlMinimo()
        {
            Datos.Nueva();
            Avisos();
            try
            {
                // Stock 2 is under the minimum of 5, so ARROZ is listed.
                Producto arroz = Datos.Con(Datos.Producto("1", "ARROZ 1KG", 25m, existencia: 2), p => p.Minimo = 5);
                Datos.Con(Datos.Producto("2", "FRIJOL NEGRO", 32m, existencia: 10), p => p.Minimo = 3);
                // SAL at 3 with a minimum of 3 is listed, so reaching the minimum counts; FRIJOL
                // at 10 over 3 is not.
                Datos.Con(Datos.Producto("3", "SAL 1KG", 12m, existencia: 3), p => p.Minimo = 3);
                // BOLSA is below its minimum but does not use inventory, so it is left out.
                Datos.Con(Datos.Producto("4", "BOLSA", 1m, existencia: 0), p => { p.Minimo = 5; p.UsaInventario = false; });
                using (Form f = Ventana(SeccionInventario.Faltantes()))
                {
                    DataGridView g = Tabla(f);
                    Assert.Equal(new[] { "ARROZ 1KG", "SAL 1KG" }, Columna(g, "Descripcion"));
                    Etiqueta(f, "2 renglones");

                    // Entering 12 takes ARROZ to 14, above 5; the list changes only after
                    // Actualizar.
                    ProductoRepo.MoverExistencia(arroz.Id, 12, "ENTRADA", "Factura 9", Sesion.Usuario.Id);
                    Pantalla.Oprimir(f, "Actualizar");
                    Assert.Equal(new[] { "SAL 1KG" }, Columna(g, "Descripcion"));
                    DataTable hoja = Exportado(f, "faltantes.xlsx");
                    // The exported sheet has only the remaining row, starting with code and
                    // description.
                    Assert.Equal(new object[] { "3", "SAL 1KG" }, hoja.Rows.Cast<DataRow>().Single().ItemArray.Take(2));
                }
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 46
        [Fact]
        public void KardexDelProductoElegidoDeLoMasNuevoALoMasViejo()
        {
            Datos.Nueva();
            Avisos();
            try
            {
                Datos.Producto("1", "ARROZ 1KG", 25m);
                Producto frijol = Datos.Producto("2", "FRIJOL NEGRO", 32m, granel: true, existencia: 10);
                // Movements: initial stock 10, a 1.5 sale leaving 8.5, then a physical count
                // setting it to 8.
                Vender(frijol, 1.5m);
                ProductoRepo.AjustarExistencia(frijol.Id, 8m, "Conteo físico", Sesion.Usuario.Id);
                using (Form f = Ventana(SeccionInventario.Kardex()))
                {
                    // The picker dialog searches by name, and Return on its box picks the match.
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Elegir producto"), d =>
                    {
                        Pantalla.Caja(d, 0).Text = "frijol";
                        Tecla(Pantalla.Caja(d, 0), Keys.Return);
                    });
                    DataGridView g = Tabla(f);
                    Assert.Equal(new[] { "AJUSTE", "VENTA", "ENTRADA" }, Columna(g, "Tipo"));
                    // Existencia is the running stock after each movement, newest first.
                    Assert.Equal(new[] { 8m, 8.5m, 10m }, g.Rows.Cast<DataGridViewRow>().Select(r => Db.Dec(r.Cells["Existencia"].Value)));
                    Etiqueta(f, "2  FRIJOL NEGRO   ·   Existencia: 8.000");
                    DataTable hoja = Exportado(f, "kardex.xlsx");
                    // The export keeps the same order, under the uppercase header TIPO.
                    Assert.Equal(new[] { "AJUSTE", "VENTA", "ENTRADA" }, hoja.Rows.Cast<DataRow>().Select(r => r["TIPO"]));
                }
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 47
        [Fact]
        public void ValorDelInventarioPorGrupoACostoYAPrecio()
        {
            Datos.Nueva();
            Avisos();
            try
            {
                long semillas;
                // ObtenerOCrear returns the Id of SEMILLAS, which both products are assigned to.
                using (var cn = Db.Abrir()) semillas = DepartamentoRepo.ObtenerOCrear(cn, null, "SEMILLAS");
                Datos.Con(Datos.Producto("1", "FRIJOL NEGRO", 32m, existencia: 10), p => p.DepartamentoId = semillas);
                Datos.Con(Datos.Producto("2", "LENTEJA", 28m, existencia: 4), p => p.DepartamentoId = semillas);
                Datos.Producto("3", "ARROZ 1KG", 25m, existencia: 6);
                // BOLSA does not use inventory, so it is left out of the valuation.
                Datos.Con(Datos.Producto("4", "BOLSA", 1m, existencia: 100), p => p.UsaInventario = false);
                using (Form f = Ventana(SeccionInventario.Valor()))
                {
                    DataGridView g = Tabla(f);
                    Assert.Equal(new[] { "SEMILLAS", "Sin departamento" }, Columna(g, "Departamento"));
                    // SEMILLAS: 10 × 16 + 4 × 14 = 216; ARROZ, with no department: 6 × 12.50 = 75;
                    // each cost is half of the price.
                    Assert.Equal(new[] { 216m, 75m }, g.Rows.Cast<DataGridViewRow>().Select(r => Db.Dec(r.Cells["ValorCosto"].Value)));
                    // At sale price: 320 + 112 + 150 = 582, against a cost total of 291.
                    Etiqueta(f, "2 renglones   ·   Valor a costo: $291.00   ·   Valor a precio de venta: $582.00");
                    DataTable hoja = Exportado(f, "valor.xlsx");
                    // The export adds a TOTAL row after the groups.
                    Assert.Equal(new[] { "SEMILLAS", "Sin departamento", "TOTAL" }, hoja.Rows.Cast<DataRow>().Select(r => r[0]));
                }
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 48
        [Fact]
        public void EnviosRecibidosEnLaTiendaYDeshacerElUltimo()
        {
            // La tienda y su oficina enlazadas (como en EnviosTests); la oficina sube un precio y da de alta un producto.
            string usb = Datos.Carpeta("catalogo-envios");
            // Everything up to Envios.Crear runs on the office side of the link.
            Datos.Enlazar(usb);
            Datos.Producto("B1", "CAFÉ 250 G", 55.5m, existencia: 10);
            Datos.NuevoPrecioA1();
            // Crear writes the shipment into the linked folder and returns its path.
            string envio = Envios.Crear(usb, "Administrador");

            // On the store machine the shipment is applied as shipment 1 before the view opens.
            Datos.Maquina("tienda");
            Envios.Aplicar(envio, Sesion.Usuario.Id, "Administrador");
            // Avisos is set only now, so the list holds just the messages from the view.
            var avisos = Avisos();
            try
            {
                using (Form f = Ventana(new SeccionEnviosTienda()))
                {
                    // The shipment list is the grid with column e, its state; the other grid lists
                    // that shipment's products in column p.
                    DataGridView lista = Pantalla.Todos(f).OfType<DataGridView>().Single(g => g.Columns.Contains("e"));
                    DataGridView detalle = Pantalla.Todos(f).OfType<DataGridView>().Single(g => g != lista);
                    Assert.Equal(new[] { "1" }, Columna(lista, "n"));
                    Assert.Equal(new[] { "Aplicado" }, Columna(lista, "e"));
                    Assert.Contains("CAFÉ 250 G", Columna(detalle, "p"));
                    Assert.Contains("ARROZ 1KG", Columna(detalle, "p"));

                    // Undo asks first and then reports, and the list shows Deshecho afterwards.
                    Pantalla.Oprimir(f, "Deshacer el último");
                    Assert.StartsWith("Se revertirá el envío 1:", avisos[0]);
                    Assert.StartsWith("Envío 1 deshecho.\n\nGuarde el reporte", avisos[1]);
                    Assert.Equal(new[] { "Deshecho" }, Columna(lista, "e"));
                    // A second undo finds nothing left to revert.
                    Pantalla.Oprimir(f, "Deshacer el último");
                    Assert.Equal("No hay envíos por deshacer.", avisos[2]);
                }
                // After undoing, A1's price is back to 20 and the product B1 brought by the
                // shipment no longer exists.
                Assert.Equal(20m, ProductoRepo.PorCodigo("A1").Precio);
                Assert.Null(ProductoRepo.PorCodigo("B1"));
                Assert.Equal("DESHECHO", Envios.Recibidos().Single().Estado);
            }
            finally { FormMensaje.Interceptar = null; }
        }
    }
}
