using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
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
        static readonly string Salida = Environment.GetEnvironmentVariable("VF_IMPRESORA_SALIDA");
        static List<string> _avisos;

        // ------------------------------------------------------------ la caja y sus teclas

        /// <summary>Datos nuevos con la ticketera POS80; cada aviso o pregunta queda anotado (y se contesta que sí).</summary>
        static Config Caja(bool pedirFondo = false)
        {
            Datos.Nueva();
            Config c = Config.Actual.Copia();
            c.Impresora = "POS80"; c.ModoImpresion = "ESCPOS"; c.PedirFondoAlAbrir = pedirFondo;
            c.Guardar();
            _avisos = new List<string>();
            FormMensaje.Interceptar = (texto, titulo) => { _avisos.Add(texto); return true; };
            return c;
        }

        /// <summary>Abre la caja (contestando lo que pregunte al abrir), hace la prueba y la cierra.</summary>
        static void EnLaCaja(Action<FormVenta> prueba, params Action<Form>[] alAbrir)
        {
            var f = new FormVenta();
            try
            {
                Pantalla.Responder(() => { f.Show(); Activar(f); Esperar(); }, alAbrir);
                prueba(f);
            }
            finally
            {
                FormMensaje.Interceptar = null;
                // Como cuando no hay turno: se va sin preguntar ni hacer el respaldo de cierre.
                if (!f.IsDisposed) { Campo(f, "_forzarSalida", true); f.Close(); }
            }
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr nombre);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr d, string nombre, bool soloSiExiste);
        [DllImport("libX11.so.6")] static extern int XChangeProperty(IntPtr d, IntPtr w, IntPtr prop, IntPtr tipo, int formato, int modo, ref IntPtr datos, int n);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);

        /// <summary>
        /// Lo que haría el gestor de ventanas (xvfb-run no trae uno): marca la ventana como la
        /// activa en _NET_ACTIVE_WINDOW. FormVenta solo atiende sus atajos siendo Form.ActiveForm.
        /// </summary>
        static void Activar(Form f)
        {
            IntPtr d = XOpenDisplay(IntPtr.Zero), w = f.Handle;
            XChangeProperty(d, XDefaultRootWindow(d), XInternAtom(d, "_NET_ACTIVE_WINDOW", false), (IntPtr)33 /* XA_WINDOW */, 32, 0, ref w, 1);
            XCloseDisplay(d);
            for (int i = 0; i < 200 && Form.ActiveForm != f; i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.Same(f, Form.ActiveForm);
        }

        static void Esperar() { for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(20); } }

        static object Llamar(Control c, string metodo, params object[] args)
        {
            return c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(m => m.Name == metodo && m.GetParameters().Length == args.Length).Invoke(c, args);
        }

        static Control Enfocado(Form f) { return Pantalla.Todos(f).FirstOrDefault(c => c.Focused) ?? f; }

        /// <summary>
        /// Una tecla como la reparte WinForms: los atajos (ProcessCmdKey, del control con el foco
        /// hacia su ventana), las teclas de diálogo, y si nadie la tomó, el KeyDown (la ventana
        /// primero, con KeyPreview).
        /// </summary>
        static void Tecla(Form f, Keys k)
        {
            Control c = Enfocado(f);
            Message m = Message.Create(c.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)(int)(k & Keys.KeyCode), IntPtr.Zero);
            if ((bool)Llamar(c, "ProcessCmdKey", m, k)) return;
            if (!(bool)Llamar(c, "IsInputKey", k) && (bool)Llamar(c, "ProcessDialogKey", k)) return;
            var e = new KeyEventArgs(k);
            if (f.KeyPreview) Llamar(f, "OnKeyDown", e);
            if (!e.Handled) Llamar(c, "OnKeyDown", e);
        }

        /// <summary>Lo que se teclea (o lee el escáner) en el control con el foco, letra por letra.</summary>
        static void Escribir(Form f, string texto)
        {
            var caja = (TextBox)Enfocado(f);
            foreach (char ch in texto)
            {
                var e = new KeyPressEventArgs(ch);
                Llamar(caja, "OnKeyPress", e);
                if (!e.Handled) caja.SelectedText = ch.ToString();
            }
        }

        /// <summary>Código + Enter, como lo manda el escáner.</summary>
        static void Escanear(Form f, string codigo) { Escribir(f, codigo); Tecla(f, Keys.Return); }

        static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        static void Campo(object o, string nombre, object valor)
        {
            o.GetType().GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, valor);
        }

        static string Total(FormVenta f) { return Campo<Label>(f, "_lblTotal").Text; }
        static string Mensaje(FormVenta f) { return Campo<Label>(f, "_lblMensaje").Text; }

        /// <summary>Las líneas como las ve la cajera: código, cantidad, precio e importe.</summary>
        static string[] Lineas(FormVenta f)
        {
            return Campo<DataGridView>(f, "_grid").Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join(" ", r.Cells["codigo"].Value, r.Cells["cantidad"].Value, r.Cells["precio"].Value, r.Cells["importe"].Value))
                .ToArray();
        }

        static void Numero(Form d, string valor) { Pantalla.Caja(d, 0).Text = valor; Pantalla.Oprimir(d, "Aceptar"); }

        static void Entrar(Form d, string usuario, string clave)
        {
            Pantalla.Caja(d, 0).Text = usuario; Pantalla.Caja(d, 1).Text = clave;
            Pantalla.Oprimir(d, "Entrar");
        }

        /// <summary>Lo que imprime <paramref name="imprimir"/>: el trabajo nuevo que deja la cola POS80.</summary>
        static byte[] Trabajo(Action imprimir)
        {
            var antes = new HashSet<string>(Directory.GetFiles(Salida));
            imprimir();
            for (int i = 0; i < 100; i++)
            {
                string nuevo = Directory.GetFiles(Salida).FirstOrDefault(x => !antes.Contains(x) && x.EndsWith(".prn"));
                if (nuevo != null) return File.ReadAllBytes(nuevo);
                Thread.Sleep(100);
            }
            throw new TimeoutException("La impresora no recibió el trabajo.");
        }

        static string Texto(byte[] trabajo) { return Encoding.GetEncoding(850).GetString(trabajo); }
        static bool ConPulso(byte[] trabajo) { return Texto(trabajo).Contains("\x1Bp\0"); }

        static Producto Jabon(decimal existencia = 10)
        {
            return Datos.Producto("77", "JABÓN ZOTE", 12.5m, existencia: existencia);
        }

        // ------------------------------------------------------------ arranque y sesión

        [Fact]
        public void AlEntrarSeAbreElTurnoConElFondoQueSeDice()
        {
            Config c = Caja(pedirFondo: true);
            EnLaCaja(f =>
            {
                Turno t = TurnoRepo.Abierto(c.Caja);
                Assert.Equal(500m, t.Fondo);
                Assert.Equal(t.Id, Sesion.Turno.Id);
                Assert.Equal("Caja " + c.Caja + "  ·  Turno " + t.Id, Campo<PanelTitulo>(f, "_titulo").Subtitulo);
            }, d =>
            {
                Assert.Equal("Abrir caja", d.Text);
                Numero(d, "500");
            });
        }

        [Fact]
        public void F10CambiaDeCajeroYLoQueElCajeroNoPuedeLoAutorizaUnSupervisor()
        {
            Caja();
            Jabon();
            UsuarioRepo.Guardar(new Usuario { Login = "ana", Nombre = "Ana", Rol = "CAJERO" }, "1234");
            EnLaCaja(f =>
            {
                Pantalla.Responder(() => Tecla(f, Keys.F10), d => Entrar(d, "ana", "1234"));
                Assert.Equal("ana", Sesion.Usuario.Login);
                Assert.Equal("Cajero: Ana", Campo<Label>(f, "_lblUsuario").Text);
                Assert.Equal("Bienvenido(a), Ana", Mensaje(f));

                // Descuentos no es de cajero: se pide la clave de alguien que sí pueda.
                Escanear(f, "77");
                Pantalla.Responder(() => Tecla(f, Keys.Control | Keys.F6), d =>
                {
                    Assert.Equal("Autorización", d.Text);
                    Entrar(d, "admin", "admin");
                }, d =>
                {
                    Pantalla.Caja(d, 2).Text = "10";
                    Pantalla.Oprimir(d, "Aceptar");
                });
                Assert.Equal(new[] { "77 1 $10.00 $10.00" }, Lineas(f));
                Assert.Equal("ana", Sesion.Usuario.Login);
            });
        }

        [Fact]
        public void SalirConUnaVentaEnPantallaAvisaYNoSalirLaDejaAbierta()
        {
            Caja();
            Jabon();
            string respaldos = Path.Combine(Db.Carpeta, "respaldos");
            EnLaCaja(f =>
            {
                Escanear(f, "77");
                Pantalla.Responder(() => f.Close(), d =>
                {
                    Assert.Contains(Pantalla.Todos(d).OfType<Label>(), l => l.Text == "• Hay una venta sin cobrar: se perdería.");
                    Pantalla.Oprimir(d, "No salir");
                });
                Assert.True(f.Visible);
                Assert.Equal(new[] { "77 1 $12.50 $12.50" }, Lineas(f));

                var antes = Directory.Exists(respaldos) ? Directory.GetFiles(respaldos) : new string[0];
                Pantalla.Responder(() => f.Close(), d => Pantalla.Oprimir(d, "Salir de todos modos"));
                Assert.True(f.IsDisposed);
                Assert.Contains(Directory.GetFiles(respaldos), r => !antes.Contains(r) && r.EndsWith(".db"));
            });
        }

        // ------------------------------------------------------------ F1 Caja

        [Fact]
        public void SeVendePorCodigoYCodigoDeBarrasConMultiplicadorYPreciosPorCantidad()
        {
            Caja();
            var p = new Producto { Codigo = "77", Descripcion = "JABÓN ZOTE", Precio = 12.5m, Costo = 8m, Existencia = 50,
                PrecioMedio = 11m, MedioDesde = 6, PrecioMayoreo = 10m, MayoreoDesde = 12 };
            ProductoRepo.Guardar(p, Sesion.Usuario.Id);
            Datos.Producto("7501055300075", "REFRESCO 600ML", 15.5m);
            EnLaCaja(f =>
            {
                Escanear(f, "7501055300075");
                Assert.Equal("$15.50", Total(f));

                Escribir(f, "3*");
                Assert.Equal("Cantidad: 3", Campo<Label>(f, "_lblCantidad").Text);
                Escanear(f, "77");
                Assert.Equal("77 3 $12.50 $37.50", Lineas(f).Last());
                Escanear(f, "3*77");
                Assert.Equal("77 6 $11.00 $66.00", Lineas(f).Last());
                Escanear(f, "6*77");
                Assert.Equal(new[] { "7501055300075 1 $15.50 $15.50", "77 12 $10.00 $120.00" }, Lineas(f));
                Assert.Equal("$135.50", Total(f));
                Assert.Equal("Cantidad: 1", Campo<Label>(f, "_lblCantidad").Text);
            });
        }

        [Fact]
        public void GranelConLaBasculaYConLaEtiquetaDeLaBascula()
        {
            Config c = Caja();
            c.BasculaActiva = true;
            c.BasculaPuerto = Environment.GetEnvironmentVariable("VF_BASCULA_PUERTO");
            c.Guardar();
            File.WriteAllText(Environment.GetEnvironmentVariable("VF_BASCULA_PESO"), "0.750");
            Datos.Producto("2001", "FRIJOL NEGRO", 20m, granel: true);
            EnLaCaja(f =>
            {
                // FormPeso lee la báscula al abrirse.
                Pantalla.Responder(() => Escanear(f, "2001"), d =>
                {
                    Assert.Equal("0.750", Pantalla.Caja(d, 0).Text);
                    Pantalla.Oprimir(d, "Aceptar");
                });
                // Etiqueta impresa por la báscula: 2, PLU 002001, importe 012.50 y verificador.
                Escanear(f, "2002001012504");
                Assert.Equal(new[] { "2001 0.750 $20.00 $15.00", "2001 0.625 $20.00 $12.50" }, Lineas(f));
                Assert.Equal("$27.50", Total(f));
                Assert.Equal("Artículos: 2", Campo<Label>(f, "_lblArticulos").Text);
            });
        }

        [Fact]
        public void UnNombreAbreElBuscadorYSeVendeElQueSeElige()
        {
            Caja();
            Jabon();
            Datos.Producto("78", "JABÓN ROMA", 9m);
            Datos.Producto("79", "ARROZ 1KG", 20m);
            EnLaCaja(f =>
            {
                object elegido = null;
                Pantalla.Responder(() => Escanear(f, "jab"), d =>
                {
                    Assert.Equal("jab", Pantalla.Caja(d, 0).Text);
                    DataGridView lista = Pantalla.Todos(d).OfType<DataGridView>().Single();
                    Assert.Equal(new object[] { "78", "77" }, lista.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["codigo"].Value));
                    // ↑↓ = moverse · Enter = vender
                    Tecla(d, Keys.Down);
                    elegido = lista.CurrentRow.Cells["codigo"].Value;
                    Tecla(d, Keys.Return);
                });
                Assert.Equal("77", elegido);
                Assert.Equal(new[] { "77 1 $12.50 $12.50" }, Lineas(f));
            });
        }

        [Fact]
        public void CtrlF4DaElPrecioSinVender()
        {
            Caja();
            ProductoRepo.Guardar(new Producto { Codigo = "77", Descripcion = "JABÓN ZOTE", Precio = 12.5m, Existencia = 10,
                PrecioMayoreo = 10m, MayoreoDesde = 12 }, Sesion.Usuario.Id);
            EnLaCaja(f =>
            {
                Pantalla.Responder(() => Tecla(f, Keys.Control | Keys.F4), d =>
                {
                    Assert.Equal("Consultar precio", d.Text);
                    Pantalla.Caja(d, 0).Text = "77";
                    Tecla(d, Keys.Return);
                    Assert.Contains(Pantalla.Todos(d).OfType<Label>(), l => l.Text == "JABÓN ZOTE\nMenudeo: $12.50   Mayoreo: $10.00 (12 pz+)");
                    Tecla(d, Keys.Escape);
                });
                Assert.Empty(Lineas(f));
            });
        }

        [Fact]
        public void SeQuitanAlgunasPiezasOUnArticuloEntero()
        {
            Caja();
            Jabon();
            Datos.Producto("750", "REFRESCO 600ML", 15.5m);
            EnLaCaja(f =>
            {
                Escanear(f, "5*77");
                Escanear(f, "750");
                Tecla(f, Keys.Up);
                Pantalla.Responder(() => Tecla(f, Keys.Delete), d => Numero(d, "2"));
                Assert.Equal(new[] { "77 3 $12.50 $37.50", "750 1 $15.50 $15.50" }, Lineas(f));
                Tecla(f, Keys.Down);
                Tecla(f, Keys.Delete);
                Assert.Equal(new[] { "77 3 $12.50 $37.50" }, Lineas(f));
                Assert.Equal("Se quitó: REFRESCO 600ML", Mensaje(f));
                Assert.Equal("$37.50", Total(f));
            });
        }

        [Fact]
        public void CtrlSuprCancelaLaVentaSinCobrar()
        {
            Config c = Caja();
            Jabon();
            EnLaCaja(f =>
            {
                Escanear(f, "2*77");
                Tecla(f, Keys.Control | Keys.Delete);
                Assert.Equal("¿Cancelar toda la venta actual?", _avisos.Single());
                Assert.Empty(Lineas(f));
                Assert.Equal("$0.00", Total(f));
                Assert.Equal("Venta cancelada.", Mensaje(f));
                Assert.Equal(0, VentaRepo.UltimoTicket(c.Caja));
                Assert.Equal(10m, ProductoRepo.PorCodigo("77").Existencia);
            });
        }

        [Fact]
        public void CobrarEnEfectivoDaCambioYAbreElCajonYConTarjetaNo()
        {
            Config c = Caja();
            Jabon();
            EnLaCaja(f =>
            {
                Escanear(f, "2*77");
                byte[] ticket = Trabajo(() => Pantalla.Responder(() => Escribir(f, "+"), d =>
                {
                    Pantalla.Caja(d, 0).Text = "50";
                    Pantalla.Oprimir(d, "F2 / Enter");
                }));
                Assert.Equal("Cambio: $25.00", Campo<Label>(f, "_lblUltimo").Text);
                Assert.Empty(Lineas(f));
                Assert.Equal("$0.00", Total(f));
                Venta v = VentaRepo.Obtener(VentaRepo.UltimoTicket(c.Caja));
                Assert.Equal(new object[] { "EFECTIVO", 25m, 50m, 25m }, new object[] { v.FormaPago, v.Total, v.PagoCon, v.Cambio });
                Assert.Equal(8m, ProductoRepo.PorCodigo("77").Existencia);
                Assert.Matches(@"Su cambio:\s+\$25\.00", Texto(ticket));
                Assert.True(ConPulso(ticket));

                Escanear(f, "77");
                ticket = Trabajo(() => Pantalla.Responder(() => Tecla(f, Keys.Control | Keys.F1), d =>
                {
                    Pantalla.Caja(d, 1).Text = "AUT-4411";
                    Pantalla.Oprimir(d, "F3");
                }));
                v = VentaRepo.Obtener(VentaRepo.UltimoTicket(c.Caja));
                Assert.Equal(new object[] { "TARJETA", 12.5m, 12.5m, 0m, "AUT-4411" }, new object[] { v.FormaPago, v.Total, v.PagoCon, v.Cambio, v.Referencia });
                Assert.Equal("Ticket " + v.Id, Campo<Label>(f, "_lblUltimo").Text);
                Assert.False(ConPulso(ticket));
            });
        }

        [Fact]
        public void CtrlF8CancelaUnTicketCobradoYRegresaLaMercancia()
        {
            Config c = Caja();
            Producto jabon = Jabon();
            EnLaCaja(f =>
            {
                var v = new Venta { TurnoId = Sesion.Turno.Id, Caja = c.Caja, UsuarioId = Sesion.Usuario.Id, Lineas = new List<LineaVenta> { Datos.Linea(jabon, 2) },
                    Articulos = 2, Subtotal = 25m, Total = 25m, FormaPago = "EFECTIVO", PagoCon = 25m };
                long id = VentaRepo.Guardar(v, Sesion.Usuario.Id);
                Assert.Equal(8m, ProductoRepo.PorCodigo("77").Existencia);

                byte[] comprobante = Trabajo(() => Pantalla.Responder(() => Tecla(f, Keys.Control | Keys.F8), d =>
                {
                    Assert.Equal(id.ToString(), Pantalla.Caja(d, 0).Text);
                    Pantalla.Oprimir(d, "Aceptar");
                }));
                Assert.StartsWith("Ticket " + id + "  del ", _avisos.Single());
                Assert.Equal("CANCELADA", VentaRepo.Obtener(id).Estado);
                Assert.Equal(10m, ProductoRepo.PorCodigo("77").Existencia);
                Assert.Equal("Ticket " + id + " cancelado. Devuelva $25.00", Mensaje(f));
                Assert.Contains("CANCELACION DE TICKET", Texto(comprobante));
                Assert.True(ConPulso(comprobante));
            });
        }

        [Fact]
        public void CtrlDMandaElPulsoDelCajonALaImpresora()
        {
            Config c = Caja();
            EnLaCaja(f =>
            {
                byte[] trabajo = Trabajo(() => Tecla(f, Keys.Control | Keys.D));
                Assert.Equal(Cajon.Pulso(c), trabajo);
                Assert.Equal("Cajón abierto.", Mensaje(f));
            });
        }

        // ------------------------------------------------------------ F2 Turno

        [Fact]
        public void ResumenDelTurnoCortesXYCorteZQueCierraElTurnoYAbreOtro()
        {
            Config c = Caja(pedirFondo: true);
            Producto jabon = Jabon();
            EnLaCaja(f =>
            {
                Turno t = Sesion.Turno;
                VentaRepo.Guardar(new Venta { TurnoId = t.Id, Caja = c.Caja, UsuarioId = Sesion.Usuario.Id, Lineas = new List<LineaVenta> { Datos.Linea(jabon, 8) },
                    Articulos = 8, Subtotal = 100m, Total = 100m, FormaPago = "EFECTIVO", PagoCon = 100m }, Sesion.Usuario.Id);

                Tecla(f, Keys.F2);
                var tarjetas = Pantalla.Todos(f).OfType<Tarjeta>().Select(x => x.Text).ToArray();
                Assert.Contains("Turno: " + t.Id, tarjetas);
                Assert.Contains("Fondo inicial: $300.00", tarjetas);

                Pantalla.Responder(() => Tecla(f, Keys.Control | Keys.F3), d =>
                {
                    TextBox vista = Pantalla.Todos(d).OfType<TextBox>().Single(x => x.Multiline);
                    Assert.Contains("CORTE X DE CAJA (PARCIAL)", vista.Text);
                    Assert.Matches(@"DEBE HABER:\s+\$400\.00", vista.Text);
                    Pantalla.Oprimir(d, "F3 Corte cajero");
                    Assert.Contains("CORTE X DE CAJERO (PARCIAL)", vista.Text);
                    Assert.Contains("CORTE X DE CAJERO (PARCIAL)", Texto(Trabajo(() => Pantalla.Oprimir(d, "Imprimir"))));
                    Pantalla.Responder(() => Pantalla.Oprimir(d, "F2 Corte Z"), p => Numero(p, "400"));
                }, d => Numero(d, "250"));

                Assert.Contains("Corte Z terminado.\n\nDebe haber: $400.00\nContado: $400.00\n\nLa caja cuadra exacto.", _avisos);
                Turno cerrado = TurnoRepo.Obtener(t.Id);
                Assert.Equal(new object[] { "CERRADO", 400m }, new object[] { cerrado.Estado, cerrado.EfectivoDeclarado });
                Turno nuevo = TurnoRepo.Abierto(c.Caja);
                Assert.NotEqual(t.Id, nuevo.Id);
                Assert.Equal(250m, nuevo.Fondo);
                Assert.Equal(nuevo.Id, Sesion.Turno.Id);
                Assert.EndsWith("Turno " + nuevo.Id, Campo<PanelTitulo>(f, "_titulo").Subtitulo);
            }, d => Numero(d, "300"));
        }

        // ------------------------------------------------------------ F6 Ajustes

        [Fact]
        public void LasTeclasRapidasYAcercaDeConLosDiasDePrueba()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\VentaFacil"))
            {
                k.DeleteValue("Activacion", false);
                k.SetValue("PrimerDia", DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"));
            }
            Caja();
            EnLaCaja(f =>
            {
                Tecla(f, Keys.F6);
                Pantalla.Responder(() => Tecla(f, Keys.Control | Keys.F7), d =>
                {
                    Assert.Equal("Teclas rápidas", d.Text);
                    Assert.Contains("Ctrl+F4 .......... consultar precio", Pantalla.Todos(d).OfType<TextBox>().Single().Text);
                    Pantalla.Oprimir(d, "Cerrar");
                });
                Tecla(f, Keys.Control | Keys.F8);
                Assert.Contains("\nLicencia: Prueba: 28 días\n", _avisos.Single());
            });
        }

        // ------------------------------------------------------------ fuera de los menús

        [Fact]
        public void UnEnvioConElQueSeAbrioElProgramaLoTomaLaCajaAlMostrarse()
        {
            Caja();
            string carpeta = Path.Combine(Path.GetTempPath(), "vf-pruebas", "abrir");
            if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
            Directory.CreateDirectory(carpeta);
            Envios.CrearEnlace(Path.Combine(carpeta, "enlace.vfenlace"), "secreto123", "ABARROTES");
            string falso = Path.Combine(carpeta, "de la oficina.vfenvio");
            File.WriteAllText(falso, "esto no es un envío");

            // Program.Main: el archivo llega antes de que haya ventana.
            AbrirArchivo.Listo(null);
            AbrirArchivo.Llego(falso);
            EnLaCaja(f => { }, d =>
            {
                Assert.Equal("Recibir envío de la oficina", d.Text);
                Assert.Contains(Pantalla.Todos(d).OfType<Label>(), l => l.Text == "Ese archivo no es un envío de VentaFácil o está incompleto.");
                Pantalla.Oprimir(d, "Cerrar");
            });
        }
    }
}
