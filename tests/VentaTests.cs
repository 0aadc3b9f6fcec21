/*
 * Drives the point-of-sale window as a cashier would. Each test rebuilds the data with Caja and
 * opens FormVenta through Pantalla.EnLaCaja. It then types or presses keys and answers each
 * dialog, in the order the dialogs open, with the callbacks passed to Pantalla.Responder or
 * EnLaCaja. Results are checked on the grid and labels, in the repositories, and in the printer
 * bytes that Datos.Trabajo captures and Texto decodes with code page 850. The static _avisos list
 * is reset by every Caja call and collects each message box, so a test reads it only after the
 * action that raises the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Forms.Pos;
using VentaFacil.Printing;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>
    /// La caja (F1) como la abre Program.Main: FormVenta a la vista, con las teclas que oprime la
    /// cajera (los atajos de ProcessCmdKey y lo que escribe en la caja de captura) y los diálogos
    /// que abre contestados como ella. Imprime en la cola POS80 de stubs/impresora.
    /// </summary>
    public class VentaTests
    {
        /// <summary>
        /// Replaced by each Caja call, so after that call it holds only the messages of the current
        /// test, in the order they appeared.
        /// </summary>
        static List<string> _avisos;

        // ------------------------------------------------------------ la caja y sus teclas

        /// <summary>Datos nuevos con la ticketera POS80; cada aviso o pregunta queda anotado (y se contesta que sí).</summary>
        static Config Caja(bool pedirFondo = false)
        {
            // The data is rebuilt first. The settings are then changed on a copy and stored with
            // Guardar before the window opens.
            Datos.Nueva();
            Config c = Config.Actual.Copia();
            c.Impresora = "POS80"; c.ModoImpresion = "ESCPOS"; c.PedirFondoAlAbrir = pedirFondo;
            c.Guardar();
            _avisos = Pantalla.Avisos(true);
            return c;
        }

        /// <summary>Lo que se teclea (o lee el escáner) en el control con el foco, letra por letra.</summary>
        static void Escribir(Form f, string texto)
        {
            // The cast assumes the focused control is a TextBox, and it throws otherwise.
            var caja = (TextBox)Pantalla.Enfocado(f);
            foreach (char ch in texto)
            {
                // Each character goes through OnKeyPress first, so the window's handlers can take
                // it: "+" opens payment, and "*" after digits sets the multiplier. Only characters
                // left unhandled are inserted at the caret.
                var e = new KeyPressEventArgs(ch);
                Pantalla.Llamar(caja, "OnKeyPress", e);
                if (!e.Handled) caja.SelectedText = ch.ToString();
            }
        }

        /// <summary>Código + Enter, como lo manda el escáner.</summary>
        static void Escanear(Form f, string codigo) { Escribir(f, codigo); Pantalla.Tecla(f, Keys.Return); }

        static string Total(FormVenta f) { return Pantalla.Campo<Label>(f, "_lblTotal").Text; }
        static string Mensaje(FormVenta f) { return Pantalla.Campo<Label>(f, "_lblMensaje").Text; }

        /// <summary>Las líneas como las ve la cajera: código, cantidad, precio e importe.</summary>
        static string[] Lineas(FormVenta f)
        {
            // Joins four cells with spaces, for example "77 3 $12.50 $37.50", so a whole line can
            // be compared as one string.
            return Pantalla.Campo<DataGridView>(f, "_grid").Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join(" ", r.Cells["codigo"].Value, r.Cells["cantidad"].Value, r.Cells["precio"].Value, r.Cells["importe"].Value))
                .ToArray();
        }

        /// <summary>
        /// Used for dialogs that ask for a single number: the opening cash, pieces to remove or the
        /// cash counted.
        /// </summary>
        static void Numero(Form d, string valor) { Pantalla.Caja(d, 0).Text = valor; Pantalla.Oprimir(d, "Aceptar"); }

        /// <summary>
        /// Fills the user and password boxes (0 and 1) of a login or authorisation dialog.
        /// </summary>
        static void Entrar(Form d, string usuario, string clave)
        {
            Pantalla.Caja(d, 0).Text = usuario; Pantalla.Caja(d, 1).Text = clave;
            Pantalla.Oprimir(d, "Entrar");
        }

        /// <summary>
        /// Code page 850 is how the ESC/POS jobs are decoded here, so accented text such as "JABÓN"
        /// reads back intact.
        /// </summary>
        static string Texto(byte[] trabajo) { return Encoding.GetEncoding(850).GetString(trabajo); }
        /// <summary>
        /// Looks for the ESC p drawer pulse with drawer 0 anywhere in the job.
        /// </summary>
        static bool ConPulso(byte[] trabajo) { return Texto(trabajo).Contains("\x1Bp\0"); }

        static Producto Jabon(decimal existencia = 10)
        {
            // Product 77 at $12.50, with 10 in stock unless the caller gives another amount.
            return Datos.Producto("77", "JABÓN ZOTE", 12.5m, existencia: existencia);
        }

        // ------------------------------------------------------------ arranque y sesión

        // JOBS.md 2
        [Fact]
        public void AlEntrarSeAbreElTurnoConElFondoQueSeDice()
        {
            // pedirFondo makes the window open an "Abrir caja" dialog at start, which the second
            // callback answers with 500. That becomes the fund of the open shift shown in the
            // title.
            Config c = Caja(pedirFondo: true);
            Pantalla.EnLaCaja(f =>
            {
                Turno t = TurnoRepo.Abierto(c.Caja);
                Assert.Equal(500m, t.Fondo);
                Assert.Equal(t.Id, Sesion.Turno.Id);
                Assert.Equal("Caja " + c.Caja + "  ·  Turno " + t.Id, Pantalla.Campo<PanelTitulo>(f, "_titulo").Subtitulo);
            }, d =>
            {
                Assert.Equal("Abrir caja", d.Text);
                Numero(d, "500");
            });
        }

        // JOBS.md 3 y 14
        [Fact]
        public void F10CambiaDeCajeroYLoQueElCajeroNoPuedeLoAutorizaUnSupervisor()
        {
            Caja();
            Jabon();
            // ana has the CAJERO role, which the discount below requires a supervisor for.
            UsuarioRepo.Guardar(new Usuario { Login = "ana", Nombre = "Ana", Rol = "CAJERO" }, "1234");
            Pantalla.EnLaCaja(f =>
            {
                // F10 opens the login dialog, and the new user replaces the session user.
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.F10), d => Entrar(d, "ana", "1234"));
                Assert.Equal("ana", Sesion.Usuario.Login);
                Assert.Equal("Cajero: Ana", Pantalla.Campo<Label>(f, "_lblUsuario").Text);
                Assert.Equal("Bienvenido(a), Ana", Mensaje(f));

                // Descuentos no es de cajero: se pide la clave de alguien que sí pueda.
                Escanear(f, "77");
                // Two dialogs open in order: the authorisation, answered with an admin login, and
                // then the discount dialog.
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F6), d =>
                {
                    Assert.Equal("Autorización", d.Text);
                    Entrar(d, "admin", "admin");
                }, d =>
                {
                    // Entering 10 in the third box leaves the single piece at $10.00.
                    Pantalla.Caja(d, 2).Text = "10";
                    Pantalla.Oprimir(d, "Aceptar");
                });
                Assert.Equal(new[] { "77 1 $10.00 $10.00" }, Lineas(f));
                // The authorisation covers only the discount, and ana stays logged in.
                Assert.Equal("ana", Sesion.Usuario.Login);
            });
        }

        // JOBS.md 4
        [Fact]
        public void SalirConUnaVentaEnPantallaAvisaYNoSalirLaDejaAbierta()
        {
            Caja();
            Jabon();
            string respaldos = Path.Combine(Db.Carpeta, "respaldos");
            Pantalla.EnLaCaja(f =>
            {
                Escanear(f, "77");
                // Closing with an unpaid line opens a warning. "No salir" keeps the window and the
                // sale as they were.
                Pantalla.Responder(() => f.Close(), d =>
                {
                    Assert.Contains(Pantalla.Todos(d).OfType<Label>(), l => l.Text == "• Hay una venta sin cobrar: se perdería.");
                    Pantalla.Oprimir(d, "No salir");
                });
                Assert.True(f.Visible);
                Assert.Equal(new[] { "77 1 $12.50 $12.50" }, Lineas(f));

                // Files already in respaldos are noted before closing, so the check below finds
                // only a backup made by this close.
                var antes = Directory.Exists(respaldos) ? Directory.GetFiles(respaldos) : new string[0];
                Pantalla.Responder(() => f.Close(), d => Pantalla.Oprimir(d, "Salir de todos modos"));
                Assert.True(f.IsDisposed);
                Assert.Contains(Directory.GetFiles(respaldos), r => !antes.Contains(r) && r.EndsWith(".db"));
            });
        }

        // ------------------------------------------------------------ F1 Caja

        // JOBS.md 8
        [Fact]
        public void SeVendePorCodigoYCodigoDeBarrasConMultiplicadorYPreciosPorCantidad()
        {
            Caja();
            // Price tiers: $12.50 each, $11 from 6 pieces and $10 from 12.
            var p = new Producto { Codigo = "77", Descripcion = "JABÓN ZOTE", Precio = 12.5m, Costo = 8m, Existencia = 50,
                PrecioMedio = 11m, MedioDesde = 6, PrecioMayoreo = 10m, MayoreoDesde = 12 };
            ProductoRepo.Guardar(p, Sesion.Usuario.Id);
            Datos.Producto("7501055300075", "REFRESCO 600ML", 15.5m);
            Pantalla.EnLaCaja(f =>
            {
                Escanear(f, "7501055300075");
                Assert.Equal("$15.50", Total(f));

                // "3*" typed alone sets a pending multiplier, shown in the label, for the next
                // scan.
                Escribir(f, "3*");
                Assert.Equal("Cantidad: 3", Pantalla.Campo<Label>(f, "_lblCantidad").Text);
                Escanear(f, "77");
                Assert.Equal("77 3 $12.50 $37.50", Lineas(f).Last());
                // "3*77" in one entry adds 3 more to the same line. Six pieces reach the $11 tier:
                // 6 × 11 = $66.00.
                Escanear(f, "3*77");
                Assert.Equal("77 6 $11.00 $66.00", Lineas(f).Last());
                // Six more makes 12 pieces at $10 = $120.00. The total is 15.50 + 120 = $135.50,
                // and the multiplier is back to 1.
                Escanear(f, "6*77");
                Assert.Equal(new[] { "7501055300075 1 $15.50 $15.50", "77 12 $10.00 $120.00" }, Lineas(f));
                Assert.Equal("$135.50", Total(f));
                Assert.Equal("Cantidad: 1", Pantalla.Campo<Label>(f, "_lblCantidad").Text);
            });
        }

        // JOBS.md 9
        [Fact]
        public void GranelConLaBasculaYConLaEtiquetaDeLaBascula()
        {
            Config c = Caja();
            c.BasculaActiva = true;
            c.BasculaPuerto = Environment.GetEnvironmentVariable("VF_BASCULA_PUERTO");
            c.Guardar();
            // The fake scale reads its weight from the file named by VF_BASCULA_PESO, and the test
            // sets it to 0.750 kg.
            File.WriteAllText(Environment.GetEnvironmentVariable("VF_BASCULA_PESO"), "0.750");
            Datos.Producto("2001", "FRIJOL NEGRO", 20m, granel: true);
            Pantalla.EnLaCaja(f =>
            {
                // FormPeso lee la báscula al abrirse.
                Pantalla.Responder(() => Escanear(f, "2001"), d =>
                {
                    Assert.Equal("0.750", Pantalla.Caja(d, 0).Text);
                    // F2 pide el importe en $; F3 vuelve a leer la báscula, que da kilos.
                    Pantalla.Tecla(d, Keys.F2);
                    Pantalla.Caja(d, 0).Text = "15";
                    Pantalla.Tecla(d, Keys.F3);
                    Assert.Equal("0.750", Pantalla.Caja(d, 0).Text);
                    Assert.Equal(new[] { "Peso (kg):", "Importe: $15.00" }, Pantalla.Todos(d).OfType<Label>().Select(l => l.Text).Where(t => t.StartsWith("Peso") || t.StartsWith("Importe")));
                    Pantalla.Oprimir(d, "Aceptar");
                });
                // Etiqueta impresa por la báscula: 2, PLU 002001, importe 012.50 y verificador.
                Escanear(f, "2002001012504");
                Assert.Equal(new[] { "2001 0.750 $20.00 $15.00", "2001 0.625 $20.00 $12.50" }, Lineas(f));
                Assert.Equal("$27.50", Total(f));
                Assert.Equal("Artículos: 2", Pantalla.Campo<Label>(f, "_lblArticulos").Text);
            });
        }

        // JOBS.md 10
        [Fact]
        public void UnNombreAbreElBuscadorYSeVendeElQueSeElige()
        {
            Caja();
            Jabon();
            Datos.Producto("78", "JABÓN ROMA", 9m);
            Datos.Producto("79", "ARROZ 1KG", 20m);
            Pantalla.EnLaCaja(f =>
            {
                object elegido = null;
                // "jab" matches no code, so the search opens with that text filled in.
                Pantalla.Responder(() => Escanear(f, "jab"), d =>
                {
                    Assert.Equal("jab", Pantalla.Caja(d, 0).Text);
                    DataGridView lista = Pantalla.Todos(d).OfType<DataGridView>().Single();
                    // Only the two soaps match, listed 78 then 77. Down moves to 77, and Enter
                    // sells it.
                    Assert.Equal(new object[] { "78", "77" }, lista.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["codigo"].Value));
                    // ↑↓ = moverse · Enter = vender
                    Pantalla.Tecla(d, Keys.Down);
                    elegido = lista.CurrentRow.Cells["codigo"].Value;
                    Pantalla.Tecla(d, Keys.Return);
                });
                Assert.Equal("77", elegido);
                Assert.Equal(new[] { "77 1 $12.50 $12.50" }, Lineas(f));
            });
        }

        // JOBS.md 11
        [Fact]
        public void CtrlF4DaElPrecioSinVender()
        {
            Caja();
            ProductoRepo.Guardar(new Producto { Codigo = "77", Descripcion = "JABÓN ZOTE", Precio = 12.5m, Existencia = 10,
                PrecioMayoreo = 10m, MayoreoDesde = 12 }, Sesion.Usuario.Id);
            Pantalla.EnLaCaja(f =>
            {
                // Ctrl+F4 shows the retail and wholesale prices and closes with Escape. Nothing is
                // added to the sale.
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F4), d =>
                {
                    Assert.Equal("Consultar precio", d.Text);
                    Pantalla.Caja(d, 0).Text = "77";
                    Pantalla.Tecla(d, Keys.Return);
                    Assert.Contains(Pantalla.Todos(d).OfType<Label>(), l => l.Text == "JABÓN ZOTE\nMenudeo: $12.50   Mayoreo: $10.00 (12 pz+)");
                    Pantalla.Tecla(d, Keys.Escape);
                });
                Assert.Empty(Lineas(f));
            });
        }

        // JOBS.md 12
        [Fact]
        public void SeQuitanAlgunasPiezasOUnArticuloEntero()
        {
            Caja();
            Jabon();
            Datos.Producto("750", "REFRESCO 600ML", 15.5m);
            Pantalla.EnLaCaja(f =>
            {
                Escanear(f, "5*77");
                Escanear(f, "750");
                // Up moves the selection from the last line (750) to the 77 line.
                Pantalla.Tecla(f, Keys.Up);
                // On a line with more than one piece, Delete asks how many to remove: 5 - 2 = 3
                // left, or $37.50.
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Delete), d => Numero(d, "2"));
                Assert.Equal(new[] { "77 3 $12.50 $37.50", "750 1 $15.50 $15.50" }, Lineas(f));
                Pantalla.Tecla(f, Keys.Down);
                // A line with one piece is removed without asking.
                Pantalla.Tecla(f, Keys.Delete);
                Assert.Equal(new[] { "77 3 $12.50 $37.50" }, Lineas(f));
                Assert.Equal("Se quitó: REFRESCO 600ML", Mensaje(f));
                Assert.Equal("$37.50", Total(f));
            });
        }

        // JOBS.md 13
        [Fact]
        public void CtrlSuprCancelaLaVentaSinCobrar()
        {
            Config c = Caja();
            Jabon();
            Pantalla.EnLaCaja(f =>
            {
                Escanear(f, "2*77");
                // The confirmation is answered yes through _avisos.
                Pantalla.Tecla(f, Keys.Control | Keys.Delete);
                Assert.Equal("¿Cancelar toda la venta actual?", _avisos.Single());
                Assert.Empty(Lineas(f));
                Assert.Equal("$0.00", Total(f));
                Assert.Equal("Venta cancelada.", Mensaje(f));
                // No ticket number was used and stock is still 10, so nothing was saved.
                Assert.Equal(0, VentaRepo.UltimoTicket(c.Caja));
                Assert.Equal(10m, ProductoRepo.PorCodigo("77").Existencia);
            });
        }

        // JOBS.md 17
        [Fact]
        public void CobrarEnEfectivoDaCambioYAbreElCajonYConTarjetaNo()
        {
            Config c = Caja();
            Jabon();
            Pantalla.EnLaCaja(f =>
            {
                Escanear(f, "2*77");
                // 2 × 12.50 = $25. "+" opens payment, and paying 50 leaves $25 change. Stock drops
                // to 10 - 2 = 8, and the ticket shows the change and opens the drawer.
                byte[] ticket = Datos.Trabajo(() => Pantalla.Responder(() => Escribir(f, "+"), d =>
                {
                    Pantalla.Caja(d, 0).Text = "50";
                    Pantalla.Oprimir(d, "F2 / Enter");
                }));
                Assert.Equal("Cambio: $25.00", Pantalla.Campo<Label>(f, "_lblUltimo").Text);
                Assert.Empty(Lineas(f));
                Assert.Equal("$0.00", Total(f));
                Venta v = VentaRepo.Obtener(VentaRepo.UltimoTicket(c.Caja));
                Assert.Equal(new object[] { "EFECTIVO", 25m, 50m, 25m }, new object[] { v.FormaPago, v.Total, v.PagoCon, v.Cambio });
                Assert.Equal(8m, ProductoRepo.PorCodigo("77").Existencia);
                Assert.Matches(@"Su cambio:\s+\$25\.00", Texto(ticket));
                Assert.True(ConPulso(ticket));

                Escanear(f, "77");
                // Ctrl+F1 pays by card with the reference in the second box. The amount paid
                // equals the total, there is no change and there is no drawer pulse.
                ticket = Datos.Trabajo(() => Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F1), d =>
                {
                    Pantalla.Caja(d, 1).Text = "AUT-4411";
                    Pantalla.Oprimir(d, "F3");
                }));
                v = VentaRepo.Obtener(VentaRepo.UltimoTicket(c.Caja));
                Assert.Equal(new object[] { "TARJETA", 12.5m, 12.5m, 0m, "AUT-4411" }, new object[] { v.FormaPago, v.Total, v.PagoCon, v.Cambio, v.Referencia });
                Assert.Equal("Ticket " + v.Id, Pantalla.Campo<Label>(f, "_lblUltimo").Text);
                Assert.False(ConPulso(ticket));
            });
        }

        // JOBS.md 18
        [Fact]
        public void CtrlF8CancelaUnTicketCobradoYRegresaLaMercancia()
        {
            Config c = Caja();
            Producto jabon = Jabon();
            Pantalla.EnLaCaja(f =>
            {
                // The sale is recorded directly in the session's shift, not typed into the window.
                long id = Datos.Vender(Sesion.Turno, jabon, 2);
                Assert.Equal(8m, ProductoRepo.PorCodigo("77").Existencia);

                // The cancel dialog starts with the last ticket number. Its confirmation is the
                // single message in _avisos.
                byte[] comprobante = Datos.Trabajo(() => Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F8), d =>
                {
                    Assert.Equal(id.ToString(), Pantalla.Caja(d, 0).Text);
                    Pantalla.Oprimir(d, "Aceptar");
                }));
                Assert.StartsWith("Ticket " + id + "  del ", _avisos.Single());
                Assert.Equal("CANCELADA", VentaRepo.Obtener(id).Estado);
                Assert.Equal(10m, ProductoRepo.PorCodigo("77").Existencia);
                // The refund is the 2 × 12.50 = $25 sold. The receipt prints and opens the drawer.
                Assert.Equal("Ticket " + id + " cancelado. Devuelva $25.00", Mensaje(f));
                Assert.Contains("CANCELACION DE TICKET", Texto(comprobante));
                Assert.True(ConPulso(comprobante));
                // La devolución sale del efectivo del turno en que se cancela.
                ResumenCorte r = TurnoRepo.Resumen(Sesion.Turno.Id);
                // The $25 sale and the $25 refund cancel out, so net sales and cash are both 0.
                Assert.Equal(new[] { 1m, 25m, 0m, 0m }, new[] { r.NumCanceladas, r.Canceladas, r.VentasNetas, r.VentasEfectivo });
                // Otra vez no: la mercancía ya regresó.
                Assert.Equal("El ticket no existe o ya estaba cancelado.", Assert.Throws<InvalidOperationException>(() => VentaRepo.Cancelar(id, Sesion.Turno.Id, Sesion.Usuario.Id)).Message);
                Assert.Equal(10m, ProductoRepo.PorCodigo("77").Existencia);
            });
        }

        // JOBS.md 19 y 20
        [Fact]
        public void CtrlPReimprimeElUltimoTicketYCtrlDMandaElPulsoDelCajon()
        {
            Config c = Caja();
            Producto jabon = Jabon();
            Pantalla.EnLaCaja(f =>
            {
                // Before any sale, Ctrl+P only shows a message.
                Pantalla.Tecla(f, Keys.Control | Keys.P);
                Assert.Equal("Todavía no hay tickets.", Mensaje(f));
                long id = Datos.Vender(Sesion.Turno, jabon, 1);
                string copia = Texto(Datos.Trabajo(() => Pantalla.Tecla(f, Keys.Control | Keys.P)));
                Assert.Contains("*** REIMPRESION ***", copia);
                Assert.Contains("JABÓN ZOTE", copia);
                Assert.Equal("Se reimprimió el ticket " + id + ".", Mensaje(f));

                byte[] trabajo = Datos.Trabajo(() => Pantalla.Tecla(f, Keys.Control | Keys.D));
                // The Ctrl+D job is exactly the pulse bytes from Cajon.Pulso, with nothing else.
                Assert.Equal(Cajon.Pulso(c), trabajo);
                Assert.Equal("Cajón abierto.", Mensaje(f));
            });
        }

        // JOBS.md 14 y 15
        [Fact]
        public void DescuentoYArticuloComunEntranALaVentaYLoQueNoValeSeRechaza()
        {
            Caja();
            Jabon();
            Pantalla.EnLaCaja(f =>
            {
                Escanear(f, "2*77");
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F6), d =>
                {
                    // 150% is rejected and the dialog stays open. 10% then turns 25 into $22.50.
                    Pantalla.Caja(d, 0).Text = "150";
                    Pantalla.Oprimir(d, "Aceptar");
                    Assert.True(d.Visible);
                    Pantalla.Caja(d, 0).Text = "10";
                    Pantalla.Oprimir(d, "Aceptar");
                });
                // The pending "3*" applies to the common item from Ctrl+F7.
                Escribir(f, "3*");
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F7), d =>
                {
                    // With no description or price the dialog refuses and stays open. BOLSA at
                    // 1.50 × 3 = $4.50 is then added under VARIOS.
                    Pantalla.Oprimir(d, "Aceptar");
                    Assert.True(d.Visible);
                    Pantalla.Caja(d, 0).Text = "BOLSA";
                    Pantalla.Caja(d, 2).Text = "1.50";
                    Pantalla.Oprimir(d, "Aceptar");
                });
                // The two rejections are recorded in _avisos in order. The total is 22.50 + 4.50 =
                // $27.00.
                Assert.Equal(new[] { "Escriba un porcentaje mayor que 0 y hasta 100.", "Escriba el precio (mayor que cero)." }, _avisos);
                Assert.Equal(new[] { "77 2 $12.50 $22.50", "VARIOS 3 $1.50 $4.50" }, Lineas(f));
                Assert.Equal("$27.00", Total(f));
            });
        }

        // JOBS.md 16
        [Fact]
        public void CtrlF5PoneLaVentaEnEsperaYLaDevuelveConSusLineas()
        {
            Caja();
            Producto jabon = Jabon();
            // A held sale noted "primera" already exists before the window opens.
            SuspendidaRepo.Guardar(new List<LineaVenta> { Datos.Linea(jabon, 1) }, "primera", Sesion.Usuario.Id);
            Pantalla.EnLaCaja(f =>
            {
                Escanear(f, "2*77");
                // Con una venta en pantalla no se recupera otra: se mezclarían.
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F5), d => Pantalla.Oprimir(d, "Recuperar"));
                Assert.Equal("Termine o ponga en espera la venta actual antes de recuperar otra.", _avisos.Single());
                // Holding the sale with a note empties the screen.
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F5), d =>
                {
                    Pantalla.Caja(d, 0).Text = "señora Ruiz";
                    Pantalla.Oprimir(d, "Poner en espera");
                });
                Assert.Empty(Lineas(f));
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F5), d =>
                {
                    DataGridView lista = Pantalla.Todos(d).OfType<DataGridView>().Single();
                    // The new hold is the second row of the list, after "primera". Recovering it
                    // brings back the 2 pieces and removes it from the held sales.
                    Assert.Equal("señora Ruiz", lista.Rows[1].Cells["nota"].Value);
                    lista.CurrentCell = lista.Rows[1].Cells[0];
                    Pantalla.Oprimir(d, "Recuperar");
                });
                Assert.Equal(new[] { "77 2 $12.50 $25.00" }, Lineas(f));
                Assert.Equal("primera", SuspendidaRepo.Todas().Single().Nota);
            });
        }

        // ------------------------------------------------------------ F2 Turno

        // JOBS.md 23
        [Fact]
        public void EntradasYSalidasDeEfectivoCuentanEnElCorteYSaleSuComprobante()
        {
            Caja();
            Pantalla.EnLaCaja(f =>
            {
                Pantalla.Tecla(f, Keys.F2);
                byte[] comprobante = null;
                // The F2 radio records a cash entry of 500, and the F3 radio a cash exit of 120.
                // In each, 0 is rejected first. Only the last receipt, for the exit, is kept.
                foreach (string[] m in new[] { new[] { "F2", "500" }, new[] { "F3", "120" } })
                    comprobante = Datos.Trabajo(() => Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F2), d =>
                    {
                        Pantalla.Todos(d).OfType<RadioButton>().First(b => b.Text.StartsWith(m[0])).Checked = true;
                        Pantalla.Caja(d, 0).Text = "0";
                        Pantalla.Oprimir(d, "Aceptar");
                        Assert.Equal("Escriba un monto mayor que cero.", _avisos.Last());
                        Pantalla.Caja(d, 0).Text = m[1];
                        Pantalla.Caja(d, 1).Text = "cambio del banco";
                        Pantalla.Oprimir(d, "Aceptar");
                    }));
                Assert.Equal("Salida registrada: $120.00", Mensaje(f));
                Assert.Contains("SALIDA DE EFECTIVO", Texto(comprobante));
                Assert.True(ConPulso(comprobante));
                ResumenCorte r = TurnoRepo.Resumen(Sesion.Turno.Id);
                // With no opening cash and no sales, expected cash is 500 - 120 = $380.
                Assert.Equal(new[] { 500m, 120m, 380m }, new[] { r.Entradas, r.Salidas, r.EfectivoEsperado });
            });
        }


        // JOBS.md 22, 24 y 25
        [Fact]
        public void ResumenDelTurnoCortesXYCorteZQueCierraElTurnoYAbreOtro()
        {
            // The opening dialog is answered by the last callback with 300. Selling 8 soaps adds 8
            // × 12.50 = $100, so the cash due is $400.
            Config c = Caja(pedirFondo: true);
            Producto jabon = Jabon();
            Pantalla.EnLaCaja(f =>
            {
                Turno t = Sesion.Turno;
                Datos.Vender(t, jabon, 8);

                Pantalla.Tecla(f, Keys.F2);
                var tarjetas = Pantalla.Todos(f).OfType<Tarjeta>().Select(x => x.Text).ToArray();
                Assert.Contains("Turno: " + t.Id, tarjetas);
                Assert.Contains("Fondo inicial: $300.00", tarjetas);

                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F3), d =>
                {
                    TextBox vista = Pantalla.Todos(d).OfType<TextBox>().Single(x => x.Multiline);
                    Assert.Contains("CORTE X DE CAJA (PARCIAL)", vista.Text);
                    Assert.Matches(@"DEBE HABER:\s+\$400\.00", vista.Text);
                    Pantalla.Oprimir(d, "F3 Corte cajero");
                    Assert.Contains("CORTE X DE CAJERO (PARCIAL)", vista.Text);
                    Assert.Contains("CORTE X DE CAJERO (PARCIAL)", Texto(Datos.Trabajo(() => Pantalla.Oprimir(d, "Imprimir"))));
                    // Corte Z asks for the cash counted, and 400 balances exactly. It then opens
                    // the next shift, whose fund comes from the 250 callback.
                    Pantalla.Responder(() => Pantalla.Oprimir(d, "F2 Corte Z"), p => Numero(p, "400"));
                }, d => Numero(d, "250"));

                Assert.Contains("Corte Z terminado.\n\nDebe haber: $400.00\nContado: $400.00\n\nLa caja cuadra exacto.", _avisos);
                Turno cerrado = TurnoRepo.Obtener(t.Id);
                Assert.Equal(new object[] { "CERRADO", 400m }, new object[] { cerrado.Estado, cerrado.EfectivoDeclarado });
                Turno nuevo = TurnoRepo.Abierto(c.Caja);
                Assert.NotEqual(t.Id, nuevo.Id);
                Assert.Equal(250m, nuevo.Fondo);
                Assert.Equal(nuevo.Id, Sesion.Turno.Id);
                Assert.EndsWith("Turno " + nuevo.Id, Pantalla.Campo<PanelTitulo>(f, "_titulo").Subtitulo);

                // Un ticket del turno cerrado que se cancela ahora sale del efectivo del turno nuevo.
                VentaRepo.Cancelar(VentaRepo.UltimoTicket(c.Caja), nuevo.Id, Sesion.Usuario.Id);
                // The cancellation counts against the new shift's cash, which goes to -$100. The
                // closed shift's cancelled amount stays 0.
                Assert.Equal(new[] { 0m, -100m }, new[] { TurnoRepo.Resumen(t.Id).Canceladas, TurnoRepo.Resumen(nuevo.Id).VentasEfectivo });
            }, d => Numero(d, "300"));
        }

        // ------------------------------------------------------------ F6 Ajustes

        // JOBS.md 65
        [Fact]
        public void LasTeclasRapidasYAcercaDeConLosDiasDePrueba()
        {
            // A first day two days back leaves 30 - 2 = 28 trial days, which the Ctrl+F8 about box
            // shows.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\VentaFacil"))
            {
                k.DeleteValue("Activacion", false);
                k.SetValue("PrimerDia", DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"));
            }
            Caja();
            Pantalla.EnLaCaja(f =>
            {
                Pantalla.Tecla(f, Keys.F6);
                // Ctrl+F7 in Ajustes shows the shortcut list in a single text box.
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F7), d =>
                {
                    Assert.Equal("Teclas rápidas", d.Text);
                    Assert.Contains("Ctrl+F4 .......... consultar precio", Pantalla.Todos(d).OfType<TextBox>().Single().Text);
                    Pantalla.Oprimir(d, "Cerrar");
                });
                Pantalla.Tecla(f, Keys.Control | Keys.F8);
                Assert.Contains("\nLicencia: Prueba: 28 días\n", _avisos.Single());
            });
        }

        // ------------------------------------------------------------ fuera de los menús

        // JOBS.md 68
        [Fact]
        public void UnEnvioConElQueSeAbrioElProgramaLoTomaLaCajaAlMostrarse()
        {
            Caja();
            string carpeta = Datos.Carpeta("abrir");
            Envios.CrearEnlace(Path.Combine(carpeta, "enlace.vfenlace"), "secreto123", "ABARROTES");
            string falso = Path.Combine(carpeta, "de la oficina.vfenvio");
            File.WriteAllText(falso, "esto no es un envío");

            // Program.Main: el archivo llega antes de que haya ventana.
            AbrirArchivo.Listo(null);
            AbrirArchivo.Llego(falso);
            Pantalla.EnLaCaja(f => { }, d =>
            {
                Assert.Equal("Recibir envío de la oficina", d.Text);
                Assert.Contains(Pantalla.Todos(d).OfType<Label>(), l => l.Text == "Ese archivo no es un envío de VentaFácil o está incompleto.");
                Pantalla.Oprimir(d, "Cerrar");
            });
        }
    }
}
