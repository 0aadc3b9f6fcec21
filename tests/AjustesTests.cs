/*
 * Drives the F4 office warehouse, F5 Resultados, F6 Ajustes and the first-run screens through
 * their real windows, as xUnit facts. Each test first builds data with the Datos helpers. It then
 * hosts a section in a modal form through Hospedar or Modulo and acts inside a responder that
 * Pantalla.Responder hands the opened form, with nested dialogs answered by further responders in
 * the order they appear. Messages are collected through Pantalla.Avisos, and printed tickets are
 * captured as bytes and read back as text. Assertions then check the screen, the captured messages
 * and what the repositories and Config stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Forms.Admin;
using VentaFacil.Forms.Pos;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>F5 Resultados, F6 Ajustes, el almacén de la oficina y el arranque (asistente, aviso de
    /// versión): cada sección en una ventana, como la pone FormVenta, manejada con sus botones.</summary>
    public class AjustesTests
    {
        /// <summary>La sección en una ventana propia mientras corre <paramref name="accion"/>.</summary>
        static void Hospedar(Control seccion, Action<Form> accion)
        {
            // A fixed 1200 × 760 window gives the docked section a real size, so layout code that
            // skips tiny widths still runs. The using block disposes the form, and with it the
            // hosted section, once the dialog returns.
            using (var f = new Form { Width = 1200, Height = 760 })
            {
                seccion.Dock = DockStyle.Fill;
                f.Controls.Add(seccion);
                // ShowDialog blocks until the responder's final Close. DoEvents first lets pending
                // load and layout messages run, so the controls the action looks for are already
                // filled in.
                Pantalla.Responder(() => f.ShowDialog(), d => { Application.DoEvents(); accion(d); d.Close(); });
            }
        }

        /// <summary>Un módulo con sus vistas, como FormVenta.IrAModulo lo arma; muestra la vista <paramref name="vista"/> (Ctrl+F1 = 1).</summary>
        static void Modulo(ModuloVista m, int vista, Action<Form> accion)
        {
            // Construir runs inside the responder, once the window is shown and the button bar has
            // its width; called earlier, the button layout would be skipped for a bar narrower
            // than 50 px. Construir already shows the first view, so Atajo(1) builds it a second
            // time and any other number replaces it.
            Hospedar(m, f => { m.Construir(); m.Atajo(vista); Application.DoEvents(); accion(f); });
        }

        /// <summary>La tabla que muestra la sección.</summary>
        static DataTable Ver(Control seccion)
        {
            // Captured by the lambda and returned after the window closes; the cast fails if the
            // grid is bound to anything other than a DataTable.
            DataTable t = null;
            Hospedar(seccion, f => t = (DataTable)Pantalla.Todos(f).OfType<DataGridView>().First().DataSource);
            return t;
        }

        /// <summary>
        /// Exact whole-text match, so a label with extra text around the phrase does not count.
        /// </summary>
        static bool Se(Form f, string etiqueta) { return Pantalla.Todos(f).OfType<Label>().Any(l => l.Text == etiqueta); }

        /// <summary>
        /// Matched by prefix, so callers pass only the start of long captions; First throws when
        /// nothing matches, failing the test at once.
        /// </summary>
        static CheckBox Casilla(Form f, string texto) { return Pantalla.Todos(f).OfType<CheckBox>().First(c => c.Text.StartsWith(texto)); }

        static Action<Form> Escribir(string texto)
        {
            // Answers a one-box prompt by filling its first text box and pressing Aceptar; used
            // for passwords and typed confirmations such as RESTAURAR.
            return d => { Pantalla.Caja(d, 0).Text = texto; Pantalla.Oprimir(d, "Aceptar"); };
        }

        /// <summary>El diálogo de elegir carpeta de Mono (un árbol, sin caja de texto): la deja elegida y acepta.</summary>
        static Action<Form> ElegirCarpeta(string ruta)
        {
            return f =>
            {
                // Single fails the test if the dialog shows no tree or more than one.
                TreeView arbol = Pantalla.Todos(f).OfType<TreeView>().Single();
                // The tree keeps the dialog object in a non-public field; if that field is not
                // found, GetField returns null and the call throws.
                object dialogo = arbol.GetType().GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(arbol);
                // Writing the dialog's non-public selected path skips browsing the tree; clicking
                // the form's AcceptButton then closes it as accepted with that path.
                typeof(FolderBrowserDialog).GetField("selectedPath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(dialogo, ruta);
                ((Button)f.AcceptButton).PerformClick();
            };
        }

        static void DobleClic(DataGridView g, int fila)
        {
            // Setting CurrentCell first makes the current row the one double-clicked, for handlers
            // that read the current row rather than the event's row index.
            g.CurrentCell = g.Rows[fila].Cells[0];
            // OnCellDoubleClick is protected, so it is invoked by reflection to raise
            // CellDoubleClick on column 0 of the given row without a real mouse.
            typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(g, new object[] { new DataGridViewCellEventArgs(0, fila) });
        }

        /// <summary>Lo que imprime <paramref name="imprimir"/> en la cola POS80 (stubs/impresora), como texto.</summary>
        static string Impreso(Action imprimir) { return Encoding.GetEncoding(850).GetString(Datos.Trabajo(imprimir)); }

        /// <summary>La tienda (A1, A2) crea el enlace, la oficina lo toma y cambia el precio de A1.</summary>
        static void Enlazar(string usb)
        {
            // Each caller passes its own folder name, so link files from different tests do not
            // mix.
            Datos.Enlazar(usb);
            SeccionMercancia.Olvidar();
            Datos.NuevoPrecioA1();
        }

        // ------------------------------------------------------------------ arranque

        /// <summary>Como Program.Main después de entrar, cuando PrimeraVez.HayQuePreguntar: el aviso,
        /// el asistente si se pide configurar, y la versión queda vista.</summary>
        static void Avisar(string version, params Action<Form>[] respuestas)
        {
            // Both dialogs open inside one Responder call, so the responders answer
            // FormActualizado first and then the assistant, which only opens on Yes.
            Pantalla.Responder(() =>
            {
                using (var f = new FormActualizado(version))
                    if (f.ShowDialog() == DialogResult.Yes)
                        using (var a = new FormAsistente(false)) a.ShowDialog();
            }, respuestas);
            // Marked seen after the dialogs whatever the answer, which is why HayQuePreguntar
            // turns false for that version even when configuration is declined.
            PrimeraVez.MarcarVista(version);
        }

        // JOBS.md 6
        [Fact]
        public void ElAvisoDeActualizadoSaleUnaVezPorVersionYSoloAlAdministrador()
        {
            // A product in the database means this is not a new installation, checked just below,
            // so only the update notice path applies.
            Datos.Nueva();
            Datos.Producto("1", "ARROZ", 20m);
            // Messages are captured instead of shown; the finally block clears the interceptor
            // even when an assertion fails.
            var avisos = Pantalla.Avisos(true);
            try
            {
                Assert.False(PrimeraVez.EsInstalacionNueva());
                Assert.True(PrimeraVez.HayQuePreguntar("2.5", Sesion.Usuario));
                Avisar("2.5", f =>
                {
                    // The notice lists pending setup items; with only the default admin, the
                    // missing cashier account is one of them.
                    Assert.Contains(Pantalla.Todos(f).OfType<FilaRevision>(), r => r.Text == "Falta crear el usuario de la cajera");
                    Pantalla.Oprimir(f, "No configurar, entrar");
                });
                // Once marked, the same version does not ask again.
                Assert.False(PrimeraVez.HayQuePreguntar("2.5", Sesion.Usuario));

                UsuarioRepo.Guardar(new Usuario { Login = "ana", Nombre = "Ana", Rol = "CAJERO", Activo = true }, "1234");
                // A cashier is not asked about 2.6 while the administrator still is.
                Assert.False(PrimeraVez.HayQuePreguntar("2.6", UsuarioRepo.Validar("ana", "1234")));
                Assert.True(PrimeraVez.HayQuePreguntar("2.6", Sesion.Usuario));
                // «Configurar» abre el asistente; cerrarlo pregunta si se deja para después.
                Avisar("2.6", f => Pantalla.Oprimir(f, "Configurar"), f => Pantalla.Oprimir(f, "Cerrar, seguir después"));
                // Closing the assistant early raises one confirmation, the only message captured
                // in this test.
                Assert.StartsWith("¿Dejar la configuración para después?", avisos.Single());
                Assert.False(PrimeraVez.HayQuePreguntar("2.6", Sesion.Usuario));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 7
        [Fact]
        public void ElAsistenteDeLaPrimeraVezGuardaCuentaNegocioCajeraYRespaldos()
        {
            // An empty database makes this a new installation, checked just below.
            Datos.Nueva();
            var avisos = Pantalla.Avisos(true);
            // Backups folder the assistant will be pointed at through the folder picker.
            string respaldos = Datos.Carpeta("ajustes-respaldos-asistente");
            try
            {
                Assert.True(PrimeraVez.EsInstalacionNueva());
                using (var asistente = new FormAsistente(true))
                {
                    Pantalla.Responder(() => asistente.ShowDialog(), f =>
                    {
                        Application.DoEvents();
                        // The first Siguiente moves past the opening page before any field is
                        // filled.
                        Pantalla.Oprimir(f, "Siguiente");
                        // Account page: login, full name, then the password typed twice in boxes 2
                        // and 3.
                        Pantalla.Caja(f, 0).Text = "dueña";
                        Pantalla.Caja(f, 1).Text = "Rosa Pérez";
                        Pantalla.Caja(f, 2).Text = Pantalla.Caja(f, 3).Text = "Rosa.2026";
                        Pantalla.Oprimir(f, "Siguiente");
                        // Business page: box 0 is the business name.
                        Pantalla.Caja(f, 0).Text = "ABARROTES ÑU";
                        Pantalla.Oprimir(f, "Siguiente");
                        // Nuevo opens the user dialog as a nested modal, answered by its own
                        // responder before the assistant continues.
                        Pantalla.Responder(() => Pantalla.Oprimir(f, "Nuevo"), u =>
                        {
                            Pantalla.Caja(u, 0).Text = "ana";
                            Pantalla.Caja(u, 1).Text = "Ana López";
                            Pantalla.Caja(u, 2).Text = Pantalla.Caja(u, 3).Text = "1234";
                            Pantalla.Oprimir(u, "Guardar");
                        });
                        Pantalla.Oprimir(f, "Siguiente");
                        // Cambiar opens the folder picker for backups, answered by ElegirCarpeta.
                        Pantalla.Responder(() => Pantalla.Oprimir(f, "Cambiar"), ElegirCarpeta(respaldos));
                        // Lo demás se puede dejar como está, hasta «Terminar».
                        for (int i = 0; i < 10 && asistente.Visible; i++)
                            Pantalla.Todos(f).OfType<Button>().First(b => b.Text == "Siguiente" || b.Text == "Terminar").PerformClick();
                    });
                    // Terminado is read after ShowDialog returns, from the assistant still alive
                    // inside the using block.
                    Assert.True(asistente.Terminado);
                }
                // No message at all, so every page accepted its input.
                Assert.Empty(avisos);
                Assert.Equal("ABARROTES ÑU", Config.Actual.NegocioNombre);
                Assert.Equal(respaldos, Config.Actual.CarpetaRespaldo);
                // The default admin/admin login no longer works once the owner account exists.
                Assert.Null(UsuarioRepo.Validar("admin", "admin"));
                Assert.True(UsuarioRepo.Validar("dueña", "Rosa.2026").EsAdmin);
                Usuario ana = UsuarioRepo.Validar("ana", "1234");
                // ana was saved with the default cashier role, so her profile reads as Cajero
                // under the current cancel setting.
                Assert.Equal("Cajero", Permisos.PerfilDe(ana, Config.Actual.CajeroPuedeCancelar));
                // After finishing, the database no longer counts as a new installation.
                Assert.False(PrimeraVez.EsInstalacionNueva());
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 21
        [Fact]
        public void LaImpresoraPOS80SeDetectaYQuedaGuardadaAlAceptar()
        {
            Datos.Nueva();
            // Configurar returns whether the dialog was accepted, and Responder passes that result
            // back.
            bool aceptada = Pantalla.Responder(() => FormImpresoras.Configurar(null, false), f =>
            {
                Application.DoEvents();
                DataGridView lista = Pantalla.Todos(f).OfType<DataGridView>().Single();
                // The POS80 queue is detected and is already the current row.
                Assert.Equal("POS80", lista.CurrentRow.Cells[0].Value);
                Pantalla.Oprimir(f, "Aceptar");
            });
            Assert.True(aceptada);
            // Reloaded from storage, so the asserts check what was saved, not the in-memory copy.
            Config.Cargar();
            Assert.Equal("POS80", Config.Actual.Impresora);
            Assert.True(Config.Actual.ImpresoraRevisada);
            // Accepting POS80 also sets the ticket width to 80.
            Assert.Equal(80, Config.Actual.AnchoTicket);
        }

        // ------------------------------------------------------------------ F4 Almacén de la oficina

        // JOBS.md 49
        [Fact]
        public void LaMercanciaQueLlegaSeCapturaSeCargaDeUnCsvYQuedaParaElEnvio()
        {
            Enlazar(Datos.Carpeta("ajustes-enlace-mercancia"));
            string csv = Path.Combine(Datos.Carpeta("ajustes-mercancia"), "factura.csv");
            // Two data rows: A2 with 12 at cost 14.50, and ZZ9 with an empty cost, which is
            // skipped because that product does not exist.
            File.WriteAllText(csv, "CÓDIGO,CANTIDAD,COSTO\nA2,12,14.50\nZZ9,3,\n");
            var avisos = Pantalla.Avisos(true);
            try
            {
                Hospedar(new SeccionMercancia(), f =>
                {
                    // Cajas: factura, código, cantidad, costo.
                    Pantalla.Caja(f, 1).Text = "A1";
                    // Five units of A1 are typed in by hand, then the CSV adds A2.
                    Pantalla.Caja(f, 2).Text = "5";
                    Pantalla.Oprimir(f, "Agregar");
                    // Pantalla.Archivo answers the file dialog with the CSV path.
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Cargar Excel"), Pantalla.Archivo(csv));
                    DataGridView g = Pantalla.Todos(f).OfType<DataGridView>().Single();
                    // Quantities show signed, as entries: +5 from the form, +12 from the file.
                    Assert.Equal(new[] { "+5", "+12" }, g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["cantidad"].Value));
                    Pantalla.Caja(f, 0).Text = "FACTURA 881";
                    // Saving moves the captured lines into the pending envío and empties the grid.
                    Pantalla.Oprimir(f, "Guardar para el envío");
                    Assert.Equal(0, g.Rows.Count);
                });
                // The load summary counts 1 loaded row and names the skipped code with its reason.
                Assert.Equal("1 renglones cargados. Revíselos y presione «Guardar para el envío».\n\nNo se cargaron 1:\nZZ9 (no existe)", avisos[0]);
                List<LineaEnvio> entradas = Envios.VistaPendientes().Lineas.Where(l => l.Tipo == "Entrada").ToList();
                Assert.Equal(new[] { "A1", "A2" }, entradas.Select(l => l.Codigo).OrderBy(c => c));
                // 5 + 12 = 17 units in total.
                Assert.Equal(17m, entradas.Sum(l => l.Cantidad));
                // The invoice text goes into each line's note.
                Assert.All(entradas, l => Assert.Contains("FACTURA 881", l.Nota));
                // The cost from the CSV is also written to A2 itself.
                Assert.Equal(14.5m, ProductoRepo.PorCodigo("A2").Costo);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 52
        [Fact]
        public void ElHistorialDeEnviosVuelveAEnviarYGuardaEnUsb()
        {
            // Setup runs one full round: the office sends, the store applies and acknowledges, and
            // the office reads the acknowledgement, leaving a history entry marked applied.
            Enlazar(Datos.Carpeta("ajustes-enlace-historial"));
            bool enviado;
            // enviado tells whether the internet send went through; the file path is kept to
            // compare bytes later.
            string archivo = Buzon.MandarEnvio("Administrador", out enviado);
            Assert.True(enviado);
            Datos.Maquina("tienda");
            // Of the files downloaded, only the one Envios.Novedad accepts is applied.
            Envios.Aplicar(Buzon.Bajar().Single(x => Envios.Novedad(x) != null), Sesion.Usuario.Id, "Administrador");
            Assert.True(Buzon.MandarAcuse());
            Datos.Maquina("oficina");
            // The first downloaded file that is a new acknowledgement.
            string acuse = Buzon.Bajar().First(Envios.AcuseNuevo);
            Envios.LeerAcuse(acuse);

            string usb = Datos.Carpeta("ajustes-usb-historial");
            var avisos = Pantalla.Avisos(true);
            try
            {
                Hospedar(new SeccionEnviosOficina(), f =>
                {
                    // With the acknowledgement read, nothing is pending.
                    Assert.True(Se(f, "No hay nada por enviar."));
                    // Tab 1 holds the history; Last picks the history grid among the section's
                    // grids.
                    Pantalla.Todos(f).OfType<TabControl>().Single().SelectedIndex = 1;
                    DataGridView historial = Pantalla.Todos(f).OfType<DataGridView>().Last();
                    Assert.StartsWith("Aplicado ", (string)historial.Rows[0].Cells["e"].Value);
                    historial.CurrentCell = historial.Rows[0].Cells[0];
                    // Resending marks everything from that envío as pending again, so the
                    // empty-state label goes away.
                    Pantalla.Oprimir(f, "Volver a enviar desde este");
                    Assert.False(Se(f, "No hay nada por enviar."));
                    // The copy written to the USB must be byte-identical to the file sent earlier.
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Guardar en USB"), ElegirCarpeta(usb));
                    // Por USB, con el acuse ya leído que se quedó en ella: no deshace lo de arriba.
                    File.Copy(acuse, Path.Combine(usb, Path.GetFileName(acuse)));
                    // Internet sending is switched off through a saved copy of the config, so
                    // Mandar envío asks for a folder and writes to the USB.
                    Config c = Config.Actual.Copia();
                    c.EnviosInternet = false;
                    c.Guardar();
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Mandar envío"), ElegirCarpeta(usb));
                });
                // Three messages in order: the resend confirmation, the USB save, then the new
                // envío.
                Assert.StartsWith("Se volverá a incluir en el próximo envío todo desde el envío 1.", avisos[0]);
                Assert.Equal("Envío 1 guardado en la USB", avisos[1]);
                Assert.Equal(File.ReadAllBytes(archivo), File.ReadAllBytes(Path.Combine(usb, Path.GetFileName(archivo))));
                Assert.StartsWith("Envío guardado:", avisos[2]);
                long pendientes, yaEnviados;
                Envios.ContarPendientes(out pendientes, out yaEnviados);
                // One envío still counts as pending afterwards.
                Assert.Equal(1, pendientes);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // ------------------------------------------------------------------ F5 Resultados

        /// <summary>Dos ventas en el turno abierto; los tickets salen por la cola POS80.</summary>
        static Turno Vendido()
        {
            // Each call starts from a fresh database.
            Datos.Nueva();
            Config c = Config.Actual.Copia();
            // POS80 in ESCPOS mode routes tickets to the queue that Datos.Trabajo captures.
            c.Impresora = "POS80"; c.ModoImpresion = "ESCPOS";
            c.Guardar();
            // The shift opens with a fund of 100.
            Turno t = TurnoRepo.Abrir(c.Caja, Sesion.Usuario.Id, 100m);
            // Sales: 2 × 15.50 = 31 and 1 × 22 = 22, a total of 53 over two tickets.
            Datos.Vender(t, Datos.Producto("77", "JABÓN ZOTE", 15.5m), 2);
            Datos.Vender(t, Datos.Producto("A1", "ARROZ 1KG", 22m), 1);
            return t;
        }

        static ModuloVista Resultados()
        {
            // AgregarVistas fills the module, so view numbers follow the order it adds them.
            var m = new ModuloVista("Resultados", "ventas y reportes");
            SeccionReportes.AgregarVistas(m);
            return m;
        }

        // JOBS.md 53
        [Fact]
        public void ElReporteDeVentasPorDiaMuestraElDiaYSeImprime()
        {
            Vendido();
            Modulo(Resultados(), 1, f =>
            {
                DataGridView g = Pantalla.Todos(f).OfType<DataGridView>().Single();
                // Both tickets fall on the single day row.
                Assert.Equal(2L, g.Rows[0].Cells["Tickets"].Value);
                Assert.Equal(53m, Db.Dec(g.Rows[0].Cells["Total"].Value));
                // The totals label sums that row: 53 sold, 26.50 cost, 26.50 profit.
                Assert.True(Se(f, "1 renglones   ·   Total: $53.00   ·   Costo: $26.50   ·   Ganancia: $26.50"));
                // The Imprimir output is captured from the queue while the button runs.
                string ticket = Impreso(() => Pantalla.Oprimir(f, "Imprimir"));
                Assert.Contains("VENTAS POR DÍA", ticket);
                Assert.Matches(@"Total Total:\s+\$53\.00", ticket);
            });
        }

        static string[] Columna(DataTable t, string columna)
        {
            // Invariant culture keeps the number text independent of the machine's locale.
            return t.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[columna], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        // JOBS.md 53: las ocho vistas por fechas; el ticket cancelado no cuenta como venta.
        [Fact]
        public void LasOchoVistasPorFechasDejanFueraElTicketCancelado()
        {
            Turno t = Vendido();
            // The last ticket, the 22 one, is cancelled, leaving 31 in sales.
            VentaRepo.Cancelar(VentaRepo.UltimoTicket(t.Caja), t.Id, Sesion.Usuario.Id);
            // A cash entry of 50, which only the movements view shows.
            TurnoRepo.Movimiento(t.Id, Sesion.Usuario.Id, "ENTRADA", 50m, "cambio");
            var vistas = new List<DataTable>();
            string tickets = null;
            // The lambda runs during each Modulo call, so reading the shared loop variable i there
            // gives the current view number.
            for (int i = 1; i <= 8; i++)
                Modulo(Resultados(), i, f =>
                {
                    vistas.Add((DataTable)Pantalla.Todos(f).OfType<DataGridView>().Single().DataSource);
                    if (i == 2) tickets = Pantalla.Todos(f).OfType<Label>().First(l => l.Text.Contains("renglones")).Text;
                });
            // Day view: 1 ticket worth 31, with the cancelled one left out.
            Assert.Equal(new[] { "1", "31" }, Columna(vistas[0], "Tickets").Concat(Columna(vistas[0], "Total")));
            // The tickets view still lists the cancelled ticket, but its total label counts only
            // the 31 paid.
            Assert.Equal(new[] { "CANCELADA", "PAGADA" }, Columna(vistas[1], "Estado"));
            Assert.Equal("2 renglones   ·   Total: $31.00", tickets);
            // Only the product of the paid ticket appears.
            Assert.Equal(new[] { "77" }, Columna(vistas[2], "Codigo"));
            Assert.Equal(new[] { "31" }, Columna(vistas[3], "Total"));
            Assert.Equal(new[] { "31" }, Columna(vistas[4], "Total"));
            Assert.Equal(new[] { "31" }, Columna(vistas[5], "Importe"));
            // View 7 lists the open shift and view 8 the 50 entry.
            Assert.Equal(new[] { t.Id.ToString() }, Columna(vistas[6], "Turno"));
            Assert.Equal(new[] { "50" }, Columna(vistas[7], "Monto"));
        }

        // JOBS.md 54
        [Fact]
        public void ElDetalleDeUnTicketLoReimprimeYLoCancela()
        {
            Vendido();
            var avisos = Pantalla.Avisos(true);
            try
            {
                Modulo(Resultados(), 2, f =>
                {
                    DataGridView g = Pantalla.Todos(f).OfType<DataGridView>().Single();
                    // The jabón ticket is found by its total of 31, not by row position.
                    int fila = g.Rows.Cast<DataGridViewRow>().Single(r => Db.Dec(r.Cells["Total"].Value) == 31m).Index;
                    string reimpreso = null, comprobante = null;
                    // A double click opens the detail dialog; each button's printing is captured
                    // on its own.
                    Pantalla.Responder(() => DobleClic(g, fila), d =>
                    {
                        Assert.Contains("JABÓN ZOTE", Pantalla.Caja(d, 0).Text);
                        reimpreso = Impreso(() => Pantalla.Oprimir(d, "Reimprimir"));
                        // Cancelling asks for confirmation first, which lands in the messages
                        // list.
                        comprobante = Impreso(() => Pantalla.Oprimir(d, "Cancelar ticket"));
                    });
                    Assert.Contains("*** REIMPRESION ***", reimpreso);
                    Assert.Contains("JABÓN ZOTE", reimpreso);
                    Assert.Contains("CANCELACION DE TICKET", comprobante);
                    // The grid refreshes with the ticket now CANCELADA.
                    Assert.Equal("CANCELADA", g.Rows.Cast<DataGridViewRow>().Single(r => Db.Dec(r.Cells["Total"].Value) == 31m).Cells["Estado"].Value);
                });
                Assert.StartsWith("¿Cancelar el ticket ", avisos[0]);
                // Stock of 77 is 10 after the cancel, with the 2 units of that ticket counted
                // back.
                Assert.Equal(10m, ProductoRepo.PorCodigo("77").Existencia);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 55
        [Fact]
        public void ElDetalleDeUnCorteZSeReimprimeIgualQueEnPantalla()
        {
            Turno t = Vendido();
            // Declared cash 153 = fund 100 + sales 53.
            TurnoRepo.Cerrar(t.Id, Sesion.Usuario.Id, 153m);
            // View 7 is the cuts list; the only closed shift is row 0.
            Modulo(Resultados(), 7, f =>
            {
                DataGridView g = Pantalla.Todos(f).OfType<DataGridView>().Single();
                Assert.Equal(t.Id, Convert.ToInt64(g.Rows[0].Cells["Turno"].Value));
                Pantalla.Responder(() => DobleClic(g, 0), d =>
                {
                    string pantalla = Pantalla.Caja(d, 0).Text;
                    Assert.Contains("CORTE DE CAJA (Z)", pantalla);
                    // The screen text and the printed text must carry the same net sales, 53.
                    Assert.Matches(@"VENTAS NETAS:\s+\$53\.00", pantalla);
                    string impreso = Impreso(() => Pantalla.Oprimir(d, "Reimprimir"));
                    Assert.Contains("CORTE DE CAJA (Z)", impreso);
                    Assert.Matches(@"VENTAS NETAS:\s+\$53\.00", impreso);
                    // Cerrar ends the detail dialog so the module window can close.
                    Pantalla.Oprimir(d, "Cerrar");
                });
            });
        }

        // ------------------------------------------------------------------ F5 Resultados de la oficina

        /// <summary>La tienda recibe el envío, vende 3 de A2, hace su corte Z, sube el precio de A2 por su
        /// cuenta y manda el acuse con su reporte, que la oficina lee.</summary>
        static void TiendaReporto()
        {
            string usb = Datos.Carpeta("ajustes-usb-reporte");
            Enlazar(usb);
            // The envío is written to the USB folder, then the test switches to the store machine
            // to apply it.
            string envio = Envios.Crear(usb, "Administrador");
            Datos.Maquina("tienda");
            Envios.Aplicar(envio, Sesion.Usuario.Id, "Administrador");
            // Fund 0, so the store's expected cash equals its sales.
            Turno t = TurnoRepo.Abrir(Config.Actual.Caja, Sesion.Usuario.Id, 0);
            Producto a2 = ProductoRepo.PorCodigo("A2");
            // 3 units of A2 at the office price of 30 make 90 in sales; closing with 90 declared
            // leaves no difference.
            Datos.Vender(t, a2, 3);
            TurnoRepo.Cerrar(t.Id, Sesion.Usuario.Id, 90m);
            // Price and cost change only at the store, creating the differences the office sees
            // later.
            a2.Precio = 32m;
            a2.Costo = 20m;
            ProductoRepo.Guardar(a2, Sesion.Usuario.Id);
            // The acknowledgement written to the USB carries the store's report, read by the
            // office below.
            string acuse = Envios.EscribirAcuse(usb);
            Datos.Maquina("oficina");
            Envios.LeerAcuse(acuse);
        }

        // JOBS.md 56
        [Fact]
        public void LaOficinaVeLasVentasLoMasVendidoYLosCortesDeLaTienda()
        {
            TiendaReporto();
            // Las vistas como FormVenta las pone en F5 en la oficina.
            DataTable dias = Ver(new SeccionTiendaRango("Ventas de la tienda por día", "tienda_ventas", ReporteTienda.VentasPorDia, "Total", "Total", "Costo", "Ganancia", "Efectivo", "Descuentos"));
            // One ticket for 90, from the store's report.
            Assert.Equal(1L, dias.Rows[0]["Tickets"]);
            Assert.Equal(90m, Db.Dec(dias.Rows[0]["Total"]));
            // Each Ver call hosts its section in a new window.
            DataTable vendidos = Ver(new SeccionTiendaRango("Productos vendidos en la tienda", "tienda_vendidos", ReporteTienda.ProductosVendidos, "Importe", "Importe", "Ganancia"));
            Assert.Equal("A2", vendidos.Rows.Cast<DataRow>().Single()["Codigo"]);
            Assert.Equal(3m, Db.Dec(vendidos.Rows[0]["Cantidad"]));
            DataTable cortes = Ver(new SeccionTiendaRango("Cortes de la tienda", "tienda_cortes", ReporteTienda.Cortes, "Ventas", "Ventas", "Esperado", "Declarado", "Diferencia"));
            Assert.Equal(90m, Db.Dec(cortes.Rows.Cast<DataRow>().Single()["Ventas"]));
            // Declared 90 against expected 90.
            Assert.Equal(0m, Db.Dec(cortes.Rows[0]["Diferencia"]));
        }

        // JOBS.md 57
        [Fact]
        public void LaOficinaVeLasExistenciasDeLaTienda()
        {
            TiendaReporto();
            DataTable existencias = Ver(new SeccionTiendaExistencias());
            var porCodigo = existencias.Rows.Cast<DataRow>().ToDictionary(r => (string)r["Codigo"], r => Db.Dec(r["Existencia"]));
            // A1 was not sold and keeps 10; A2 shows 7 after the 3 sold.
            Assert.Equal(10m, porCodigo["A1"]);
            Assert.Equal(7m, porCodigo["A2"]);
        }

        // JOBS.md 58: lo de la tienda se toma (el precio) o lo de la oficina se manda (el costo).
        [Fact]
        public void UnaDiferenciaConLaTiendaSeCorrigeConLoDeLaTiendaOConLoDeLaOficina()
        {
            TiendaReporto();
            var avisos = Pantalla.Avisos(true);
            try
            {
                Hospedar(new SeccionTiendaDiferencias(), f =>
                {
                    DataGridView g = Pantalla.Todos(f).OfType<DataGridView>().Single();
                    // Each row carries its DiferenciaTienda in Tag; SingleOrDefault returns null
                    // once a difference is resolved and its row disappears.
                    Func<string, DataGridViewRow> deA2 = campo => g.Rows.Cast<DataGridViewRow>()
                        .SingleOrDefault(r => ((DiferenciaTienda)r.Tag).Codigo == "A2" && ((DiferenciaTienda)r.Tag).Campo == campo);
                    DataGridViewRow fila = deA2("precio");
                    // Column o holds the office value and s the store's: 30 against 32.
                    Assert.Equal(new object[] { "$30.00", "$32.00" }, new[] { fila.Cells["o"].Value, fila.Cells["s"].Value });
                    // Selection is cleared first so the button acts on exactly one row.
                    g.ClearSelection();
                    fila.Selected = true;
                    // Taking the store's price makes the office price 32.
                    Pantalla.Oprimir(f, "Usar lo de la tienda");
                    Assert.Null(deA2("precio"));
                    g.ClearSelection();
                    deA2("costo").Selected = true;
                    // Sending the office's cost queues a change as the newest row in the cambios
                    // table.
                    Pantalla.Oprimir(f, "Mandar lo de la oficina");
                    Assert.Null(deA2("costo"));
                });
                Assert.StartsWith("La oficina se quedará con lo de la tienda", avisos[0]);
                Assert.StartsWith("El próximo envío llevará lo de la oficina", avisos[1]);
                Assert.Equal(32m, ProductoRepo.PorCodigo("A2").Precio);
                // seq orders the queued changes, so the last one is the cost just sent.
                Assert.Equal("costo", Db.Scalar("SELECT campo FROM cambios ORDER BY seq DESC LIMIT 1"));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // ------------------------------------------------------------------ F6 Ajustes

        // JOBS.md 59
        [Fact]
        public void LosDatosDelNegocioYLaFormaDeTrabajarSeGuardan()
        {
            Datos.Nueva();
            var avisos = Pantalla.Avisos(true);
            try
            {
                Hospedar(new SeccionConfig(false), f =>
                {
                    // A name of only spaces is refused with one message.
                    Pantalla.Caja(f, 0).Text = "  ";
                    Pantalla.Oprimir(f, "Guardar cambios");
                    Assert.Equal("Escriba el nombre del negocio (pestaña Negocio).", avisos.Single());
                    // Cajas de la pestaña Negocio: nombre, dirección, teléfono, RFC, encabezado, pie.
                    Pantalla.Caja(f, 0).Text = "ABARROTES ÑU ";
                    Pantalla.Caja(f, 2).Text = "555-0101";
                    Pantalla.Caja(f, 5).Text = "¡Gracias por su compra!";
                    // Checkboxes are found by the start of their captions.
                    Casilla(f, "Pedir fondo de caja").Checked = false;
                    Casilla(f, "Los cajeros pueden cancelar").Checked = true;
                    Pantalla.Oprimir(f, "Guardar cambios");
                });
                // The last message confirms the save after the earlier refusal.
                Assert.Equal("Configuración guardada", avisos.Last());
                Config.Cargar();
                // The trailing space in the name is trimmed on save.
                Assert.Equal("ABARROTES ÑU", Config.Actual.NegocioNombre);
                Assert.Equal("555-0101", Config.Actual.NegocioTelefono);
                Assert.Equal("¡Gracias por su compra!", Config.Actual.TicketPie);
                Assert.False(Config.Actual.PedirFondoAlAbrir);
                Assert.True(Config.Actual.CajeroPuedeCancelar);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        static bool PuedeEntrar(int modulo)
        {
            // PuedeEntrar is private and static on FormVenta, so it is invoked by reflection; a
            // rename makes GetMethod return null and the test throw.
            return (bool)typeof(FormVenta).GetMethod("PuedeEntrar", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { modulo });
        }

        // JOBS.md 61
        [Fact]
        public void UnaCajeraNuevaNoEntraAAjustesYElAdministradorCambiaSuContrasena()
        {
            Datos.Nueva();
            var avisos = Pantalla.Avisos(true);
            try
            {
                Hospedar(new SeccionUsuarios(), f =>
                {
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Nuevo"), u =>
                    {
                        // A new user starts with the Cajero role.
                        Assert.Equal("Cajero", Pantalla.Todos(u).OfType<ComboBox>().Single().SelectedItem);
                        Pantalla.Caja(u, 0).Text = "ana";
                        Pantalla.Caja(u, 1).Text = "Ana López";
                        Pantalla.Caja(u, 2).Text = Pantalla.Caja(u, 3).Text = "1234";
                        Pantalla.Oprimir(u, "Guardar");
                    });
                    DataGridViewRow fila = Pantalla.Todos(f).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["usuario"].Value == "ana");
                    Assert.Equal("Cajero", fila.Cells["rol"].Value);
                    // El único administrador activo no se desactiva.
                    DataGridView g = Pantalla.Todos(f).OfType<DataGridView>().Single();
                    // The admin row is made current so Modificar edits it.
                    g.CurrentCell = g.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["usuario"].Value == "admin").Cells["usuario"];
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Modificar"), u =>
                    {
                        Casilla(u, "Activo").Checked = false;
                        Pantalla.Oprimir(u, "Guardar");
                        // Saving is refused, so the dialog stays open until Cancelar closes it.
                        Assert.True(u.Visible);
                        Pantalla.Oprimir(u, "Cancelar");
                    });
                    // Three prompts in order: current password, the new one and its confirmation.
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Mi contraseña"), Escribir("admin"), Escribir("Nueva.2026"), Escribir("Nueva.2026"));
                });
                // Exactly two messages: the refusal and the password change.
                Assert.Equal(new[] { "Este es el único administrador activo.\nNo se puede desactivar ni cambiar a otro perfil.", "Contraseña cambiada" }, avisos);
                Assert.True(UsuarioRepo.Validar("admin", "Nueva.2026").Activo);
                // The old password no longer works.
                Assert.Null(UsuarioRepo.Validar("admin", "admin"));

                // Switching the session to ana lets the private check read her permissions.
                Sesion.Usuario = UsuarioRepo.Validar("ana", "1234");
                Assert.True(PuedeEntrar(1));
                // ana may enter module 1 but not module 5.
                Assert.False(PuedeEntrar(5));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 61: el cajero de fábrica sigue «Los cajeros pueden cancelar»; el marcado a mano, no;
        // el encargado no pasa a lo que es solo del administrador.
        [Fact]
        public void LosPermisosDeFabricaSiguenLaConfiguracionYLosMarcadosAManoNo()
        {
            var fabrica = new Usuario { Permisos = Permisos.Guardar(Permisos.DePerfil(Permisos.PerfilCajero, false), false) };
            var aMano = new Usuario { Permisos = Permisos.Guardar(new[] { Permisos.Cancelar, Permisos.Turno }, false) };
            var encargado = new Usuario { Permisos = Permisos.Guardar(Permisos.DePerfil(Permisos.PerfilEncargado, false), false) };
            // Stored forms: the factory cashier profile saves as an empty string, a hand-picked
            // list with a leading = sign, and the manager as *.
            Assert.Equal(new[] { "", "=turno,cancelar", "*" }, new[] { fabrica.Permisos, aMano.Permisos, encargado.Permisos });
            // The factory cashier can cancel only when the setting allows it; the hand-marked user
            // can cancel either way but gains no discounts from the setting.
            Assert.Equal(new[] { false, true, true, false }, new[] { Permisos.Tiene(fabrica, Permisos.Cancelar, false), Permisos.Tiene(fabrica, Permisos.Cancelar, true),
                Permisos.Tiene(aMano, Permisos.Cancelar, false), Permisos.Tiene(aMano, Permisos.Descuentos, true) });
            // A hand-picked list reads back as the personalised profile.
            Assert.Equal(Permisos.PerfilPersonalizado, Permisos.PerfilDe(aMano, false));
            Assert.True(Permisos.Tiene(encargado, Permisos.Ajustes, false));
            // The manager holds Ajustes but not what is reserved for the administrator.
            Assert.False(Permisos.Tiene(encargado, Permisos.SoloAdmin, false));
            encargado.Activo = false;
            // Deactivating a user removes even a permission the profile grants.
            Assert.False(Permisos.Tiene(encargado, Permisos.Turno, false));
        }

        static string Producto(string archivo)
        {
            // Opens a backup file directly through SQLite, apart from the program's own database,
            // to read what it holds.
            using (var cn = new System.Data.SQLite.SQLiteConnection("Data Source=" + archivo + ";Version=3;"))
            {
                cn.Open();
                // group_concat joins all product descriptions with commas into one string.
                using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT group_concat(descripcion, ',') FROM productos", cn))
                    return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        // JOBS.md 62
        [Fact]
        public void RespaldarAhoraYAUnaUsbDejaCopiasBuenas()
        {
            Datos.Nueva();
            Datos.Producto("1", "ARROZ", 20m);
            string usb = Datos.Carpeta("ajustes-usb-respaldo");
            var avisos = Pantalla.Avisos(true);
            try
            {
                Hospedar(new SeccionRespaldos(), f =>
                {
                    // Respaldar ahora writes into the data folder's respaldos; Respaldar a USB
                    // goes through the folder picker.
                    Pantalla.Oprimir(f, "Respaldar ahora");
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Respaldar a USB"), ElegirCarpeta(usb));
                    // El Explorador (stubs/escritorio, en el PATH de tests/correr) anota la carpeta que abrió.
                    Pantalla.Oprimir(f, "Carpeta de datos");
                });
                // The Explorador writes its log under HOME.
                string escritorio = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "escritorio.log");
                // The Explorador runs as its own process, so the log is polled up to 50 × 100 ms =
                // 5 s.
                for (int i = 0; i < 50 && !File.Exists(escritorio); i++) System.Threading.Thread.Sleep(100);
                Assert.StartsWith("abrir " + Db.Carpeta + ": ", File.ReadAllLines(escritorio).Last());
                Assert.Equal(2, avisos.Count);
                Assert.All(avisos, a => Assert.StartsWith("Respaldo creado:\n", a));
                // Each message ends with the backup's path after the fixed prefix.
                string[] copias = avisos.Select(a => a.Substring("Respaldo creado:\n".Length)).ToArray();
                Assert.Equal(Path.Combine(Db.Carpeta, "respaldos"), Path.GetDirectoryName(copias[0]));
                Assert.Equal(usb, Path.GetDirectoryName(copias[1]));
                // Each copy passes the health check and still holds ARROZ.
                Assert.All(copias, c => Assert.Equal("ok", Salud.Revisar(c)));
                Assert.All(copias, c => Assert.Equal("ARROZ", Producto(c)));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 63
        [Fact]
        public void RestaurarUnRespaldoDevuelveSusDatosYPideCerrarElPrograma()
        {
            Datos.Nueva();
            Datos.Producto("1", "ANTES", 10m);
            // The backup holds only ANTES; DESPUÉS is added after it.
            string respaldo = Db.Respaldar(Datos.Carpeta("ajustes-respaldo-restaurar"));
            Datos.Producto("2", "DESPUÉS", 10m);
            var avisos = Pantalla.Avisos(true);
            var salidas = new List<CloseReason>();
            try
            {
                Hospedar(new SeccionRespaldos(), f =>
                {
                    // Application.Exit pregunta primero a cada ventana: ésta lo anota y no deja salir.
                    f.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.ApplicationExitCall) { salidas.Add(e.CloseReason); e.Cancel = true; } };
                    // Pantalla.Archivo picks the backup file and Escribir types RESTAURAR to
                    // confirm.
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "Restaurar respaldo"), Pantalla.Archivo(respaldo), Escribir("RESTAURAR"));
                });
                // Exactly one exit request reached the window.
                Assert.Single(salidas);
                Assert.Equal("Respaldo restaurado.\n\nEl programa se cerrará. Vuelva a abrirlo.", avisos.Last());
                // The restored data has product 1 and not product 2.
                Assert.NotNull(ProductoRepo.PorCodigo("1"));
                Assert.Null(ProductoRepo.PorCodigo("2"));
                // Lo de antes de restaurar quedó en la carpeta de respaldos.
                string copia = Directory.GetFiles(Path.Combine(Db.Carpeta, "respaldos"), "ventafacil_*.db").OrderBy(x => x).Last();
                // The newest ventafacil_*.db by name holds both products, the state before
                // restoring.
                Assert.Equal("ANTES,DESPUÉS", Producto(copia));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        /// <summary>F6 Ajustes → Envíos, como FormVenta la pone para un administrador.</summary>
        static void Enlace(Action<Form> accion)
        {
            var m = new ModuloVista("Ajustes", "configuración del sistema");
            m.AgregarVista("Envíos", () => new SeccionEnlace());
            Modulo(m, 1, accion);
        }

        // JOBS.md 64
        [Fact]
        public void ElEnlaceSeCreaEnLaCajaLaOficinaLoTomaPruebaElBuzonYLoQuita()
        {
            Datos.Nueva();
            // The first part runs as the store machine.
            Datos.Maquina("tienda");
            Datos.Producto("A1", "ARROZ 1KG", 20m);
            Config c = Config.Actual.Copia();
            c.NegocioNombre = "ABARROTES ÑU";
            c.Guardar();
            string usb = Datos.Carpeta("ajustes-usb-enlace");
            var avisos = Pantalla.Avisos(true);
            try
            {
                Enlace(f =>
                {
                    // Three prompts: password, its confirmation, then the folder for the link
                    // file.
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "1. Crear archivo de enlace"), Escribir("secreto123"), Escribir("secreto123"), ElegirCarpeta(usb));
                    // DoEvents lets the section refresh its status label.
                    Application.DoEvents();
                    Assert.True(Se(f, "Esta caja ya sacó su archivo de enlace. Falta recibir el primer envío."));
                });
                Assert.True(Envios.EsTienda);
                // Exactly one link file in the folder.
                string enlace = Directory.GetFiles(usb, "*.vfenlace").Single();
                // The message counts the products in the link: 1.
                Assert.StartsWith("Archivo de enlace guardado con 1 productos:\n" + enlace, avisos.Last());

                // Switches to the office machine, which takes the link with the same password.
                Datos.Maquina("oficina");
                Enlace(f =>
                {
                    Pantalla.Responder(() => Pantalla.Oprimir(f, "2. Convertir este equipo en la oficina"), Pantalla.Archivo(enlace), Escribir("secreto123"));
                    Application.DoEvents();
                    Assert.True(Se(f, "Este equipo es la OFICINA de: ABARROTES ÑU"));
                    // Taking the link copies the store's business name into the office config.
                    Assert.Equal("ABARROTES ÑU", Config.Actual.NegocioNombre);

                    Casilla(f, "Mandar y recibir también por internet").Checked = false;
                    Assert.True(Se(f, "Apagado: los envíos van solo en la USB."));
                    // With internet off, the probe refuses with a message.
                    Pantalla.Oprimir(f, "Probar conexión");
                    Assert.Equal("Primero active «Mandar y recibir también por internet».", avisos.Last());
                    Casilla(f, "Mandar y recibir también por internet").Checked = true;
                    Pantalla.Oprimir(f, "Probar conexión");
                    Assert.Equal("Conexión con el buzón: correcta", avisos.Last());
                    // A successful probe also updates the status label.
                    Assert.Contains(Pantalla.Todos(f).OfType<Label>(), l => l.Text.StartsWith("Conectado. Última revisión: "));

                    Pantalla.Oprimir(f, "Quitar el enlace");
                    Application.DoEvents();
                    // Removing the link returns the machine to a plain cash register.
                    Assert.True(Se(f, "Este equipo es una caja normal (sin enlazar)."));
                });
                Assert.False(Envios.EsOficina);
                // The internet setting stays on after removal, and the product data is kept.
                Assert.True(Config.Actual.EnviosInternet);
                Assert.Equal("ARROZ 1KG", ProductoRepo.PorCodigo("A1").Descripcion);
            }
            finally { FormMensaje.Interceptar = null; }
        }
    }
}
