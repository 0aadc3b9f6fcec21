using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Forms.Pos;
using VentaFacil.Printing;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>
    /// La tienda y la oficina desde sus pantallas: FormVenta a la vista (F2 Turno, F4 Almacén,
    /// F6 Ajustes, el aviso de arriba y el buzón que revisa solo), con la carpeta de cada
    /// computadora (Datos.Maquina), el buzón de stubs/buzon, la cola POS80 y la báscula del pty.
    /// </summary>
    public class TiendaTests
    {
        static List<string> _avisos;

        // ------------------------------------------------------------ las dos computadoras



        // ------------------------------------------------------------ la caja y sus teclas

        /// <summary>La caja de esta computadora, con la ticketera POS80; cada aviso queda anotado (y se contesta que sí).</summary>
        static Config Caja(bool internet = true)
        {
            Config c = Config.Actual.Copia();
            c.Impresora = "POS80"; c.ModoImpresion = "ESCPOS"; c.PedirFondoAlAbrir = false; c.EnviosInternet = internet;
            c.Guardar();
            _avisos = Pantalla.Avisos(true);
            return c;
        }

        /// <summary>El aviso de arriba de la caja (el de la USB y el del buzón): su texto, o null si no se ve.</summary>
        static string Aviso(FormVenta f)
        {
            return Pantalla.Campo<Panel>(f, "_avisoUsb").Visible ? Pantalla.Campo<Label>(f, "_avisoTexto").Text : null;
        }

        /// <summary>El diálogo de elegir carpeta (el de Mono): se va a la carpeta en su árbol y acepta.</summary>
        static Action<Form> ACarpeta(string ruta)
        {
            return d =>
            {
                TreeView arbol = Pantalla.Todos(d).OfType<TreeView>().Single();
                arbol.GetType().GetProperty("SelectedPath").SetValue(arbol, ruta);
                ((Button)d.AcceptButton).PerformClick();
            };
        }

        // ------------------------------------------------------------ F2 Turno

        // JOBS.md 26
        [Fact]
        public void F2RecibirEnvioConOtroArchivoLoAplicaYDejaElAcuseEnLaUsb()
        {
            string usb = Datos.Carpeta("tienda-usb");
            Datos.EnlazarConCambios(usb);
            string envio = Envios.Crear(usb, "Administrador");
            string envio2 = Envios.Crear(Datos.Carpeta("tienda-usb2"), "Administrador");

            Datos.Maquina("tienda");
            Caja(internet: false);
            Pantalla.EnLaCaja(f =>
            {
                Pantalla.Tecla(f, Keys.F2);
                Pantalla.Responder(() => Pantalla.Tecla(f, Keys.Control | Keys.F6), d =>
                {
                    Assert.Equal("Recibir envío de la oficina", d.Text);
                    Label resumen = Pantalla.Campo<Label>(d, "_resumen");
                    Assert.True(Pantalla.Hasta(() => resumen.Text != ""));
                    Assert.Equal("No encontré envíos en ninguna USB. Conéctela y presione «Buscar en USB», o elija «Otro archivo».", resumen.Text);
                    // Con otro envío ya en la lista, se revisa y se aplica el que se eligió.
                    Pantalla.Responder(() => Pantalla.Oprimir(d, "Otro archivo"), Pantalla.Archivo(envio2));
                    Assert.StartsWith("Envío 2  ·  ", Pantalla.Campo<Label>(d, "_datos").Text);
                    Pantalla.Responder(() => Pantalla.Oprimir(d, "Otro archivo"), Pantalla.Archivo(envio));
                    Assert.StartsWith("Envío 1  ·  ", Pantalla.Campo<Label>(d, "_datos").Text);
                    Assert.Contains(Pantalla.Campo<DataGridView>(d, "_grid").Rows.Cast<DataGridViewRow>(), r => (string)r.Cells["c"].Value == "B1");
                    Pantalla.Oprimir(d, "Aplicar");
                });
                Assert.StartsWith("Es el primer envío de la oficina", _avisos[0]);
                Assert.StartsWith("Envío 1 aplicado:", _avisos[1]);
                Assert.EndsWith("Se dejó el acuse en la USB, con las ventas y existencias. Regrésela a la oficina.", _avisos[1]);
                Datos.Recibido();
            });
            string acuse = Directory.GetFiles(usb, "*.vfacuse").Single();

            Datos.Maquina("oficina");
            Assert.True(Envios.AcuseNuevo(acuse));
        }

        // ------------------------------------------------------------ F4 Almacén (tienda)

        // JOBS.md 27
        [Fact]
        public void ElReporteALaOficinaSeGuardaEnLaCarpetaQueSeElige()
        {
            string usb = Datos.Carpeta("tienda-reporte");
            Datos.EnlazarConCambios(usb);
            string envio = Envios.Crear(usb, "Administrador");

            Datos.Maquina("tienda");
            Envios.Aplicar(envio, Sesion.Usuario.Id, "Administrador");
            Config c = Caja(internet: false);
            Turno t = TurnoRepo.Abrir(c.Caja, Sesion.Usuario.Id, 0);
            Datos.Vender(t, ProductoRepo.PorCodigo("B1"), 2);
            // El árbol del diálogo de Mono parte del escritorio: la carpeta va dentro de la personal.
            string destino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "USB");
            if (Directory.Exists(destino)) Directory.Delete(destino, true);
            Directory.CreateDirectory(destino);
            Pantalla.EnLaCaja(f =>
            {
                Pantalla.Tecla(f, Keys.F4);
                Pantalla.Tecla(f, Keys.Control | Keys.F7);
                Assert.IsType<Forms.Admin.SeccionEnviosTienda>(Pantalla.Campo<ModuloVista>(f, "_modulo").Actual);
                Pantalla.Responder(() => Pantalla.Oprimir(f, "Guardar reporte"), ACarpeta(destino));
                Pantalla.Tecla(f, Keys.F1); // y de vuelta a la caja
            });
            string acuse = Directory.GetFiles(destino, "*.vfacuse").Single();
            Assert.Equal("Reporte guardado:\n" + acuse + "\n\nLleve la USB a la oficina.", _avisos.Single());

            Datos.Maquina("oficina");
            Envios.LeerAcuse(acuse);
            Assert.Equal("APLICADO", Envios.Hechos().Single().Estado);
            Assert.Equal(8m, ReporteTienda.Existencia(ProductoRepo.PorCodigo("B1").Id));
            Assert.Equal(111m, Db.Dec(ReporteTienda.VentasPorDia(DateTime.Today, DateTime.Today).Rows[0]["total"]));
        }

        // ------------------------------------------------------------ F6 Ajustes

        // JOBS.md 60
        [Fact]
        public void EquiposImprimeLaPruebaAbreElCajonYLeeLaBascula()
        {
            Datos.Nueva();
            Config c = Caja();
            File.WriteAllText(Environment.GetEnvironmentVariable("VF_BASCULA_PESO"), "1.250");
            Pantalla.EnLaCaja(f =>
            {
                Pantalla.Tecla(f, Keys.F6);
                Pantalla.Tecla(f, Keys.Control | Keys.F2);
                Control equipos = Pantalla.Campo<ModuloVista>(f, "_modulo").Actual;
                Assert.IsType<Forms.Admin.SeccionConfig>(equipos);

                string prueba = System.Text.Encoding.GetEncoding(850).GetString(Datos.Trabajo(() => Pantalla.Oprimir(f, "Imprimir prueba")));
                Assert.StartsWith("\x1B@", prueba);
                Assert.Contains("TICKET DE PRUEBA", prueba);
                Assert.Contains("Impresora: POS80", prueba);
                Assert.Equal(Cajon.Pulso(c), Datos.Trabajo(() => Pantalla.Oprimir(f, "Probar cajón")));

                TabControl pestanas = Pantalla.Todos(equipos).OfType<TabControl>().Single();
                pestanas.SelectedTab = pestanas.TabPages.Cast<TabPage>().Single(p => p.Text == "Báscula");
                Pantalla.Todos(pestanas.SelectedTab).OfType<ComboBox>().First().Text = Environment.GetEnvironmentVariable("VF_BASCULA_PUERTO");
                Pantalla.Oprimir(f, "Leer peso");
                Assert.Contains(Pantalla.Todos(pestanas.SelectedTab).OfType<Label>(), l => l.Text == "1.250 kg");
                Assert.Empty(_avisos);
            });
        }

        // ------------------------------------------------------------ fuera de los menús

        /// <summary>El aviso de Windows de que se conectó (0x8000) o se sacó (0x8004) una unidad (DEV_BROADCAST_HDR de tipo volumen).</summary>
        static void Unidad(FormVenta f, int evento)
        {
            IntPtr hdr = Marshal.AllocHGlobal(12);
            try
            {
                Marshal.WriteInt32(hdr, 0, 12); Marshal.WriteInt32(hdr, 4, 2); Marshal.WriteInt32(hdr, 8, 0);
                object[] m = { Message.Create(f.Handle, 0x0219 /* WM_DEVICECHANGE */, (IntPtr)evento, hdr) };
                typeof(FormVenta).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, m);
            }
            finally { Marshal.FreeHGlobal(hdr); }
        }

        /// <summary>
        /// En Mono DriveInfo nunca da una unidad Removable: la búsqueda que arranca el aviso de
        /// Windows no encuentra USB. Corre lo demás: el aviso lanza la búsqueda, el hallazgo que
        /// ella entregaría abre el envío con «Ver envío», y sacar la USB quita el aviso.
        /// </summary>
        // JOBS.md 66
        [Fact]
        public void ElAvisoDeLaUsbAbreSuEnvioYSeVaAlSacarla()
        {
            string usb = Datos.Carpeta("tienda-vigia");
            Datos.EnlazarConCambios(usb);
            string envio = Envios.Crear(usb, "Administrador");

            Datos.Maquina("tienda");
            Caja(internet: false);
            Pantalla.EnLaCaja(f =>
            {
                Assert.True(Pantalla.Hasta(() => Pantalla.Buscando == 0)); // la del arranque
                Unidad(f, 0x8000);
                Assert.Equal(1, Pantalla.Buscando);
                Assert.True(Pantalla.Hasta(() => Pantalla.Buscando == 0));
                Assert.Null(Aviso(f));

                Pantalla.Llamar(f, "AvisarUsb", new HallazgoUsb { Ruta = envio, Texto = "La USB trae el envío 1 de la oficina (3 cambios)" });
                Assert.Equal("La USB trae el envío 1 de la oficina (3 cambios)", Aviso(f));
                Pantalla.Responder(() => Pantalla.Oprimir(f, "Ver envío"), d =>
                {
                    Assert.Equal("Recibir envío de la oficina", d.Text);
                    Assert.True(Pantalla.Hasta(() => Pantalla.Campo<Label>(d, "_datos").Text != ""));
                    Assert.StartsWith("Envío 1  ·  ", Pantalla.Campo<Label>(d, "_datos").Text);
                    Pantalla.Oprimir(d, "Cerrar");
                });
                Assert.Null(Aviso(f));

                Pantalla.Llamar(f, "AvisarUsb", new HallazgoUsb { Ruta = envio, Texto = "La USB trae el envío 1 de la oficina (3 cambios)" });
                Unidad(f, 0x8004);
                Assert.NotNull(Aviso(f)); // sigue ahí: el archivo también
                File.Delete(envio);
                Unidad(f, 0x8004);
                Assert.Null(Aviso(f));
            });
        }

        /// <summary>El reloj del buzón (IniciarBuzon) llega a su hora y revisa; se espera lo que pone en pantalla.</summary>
        static void RevisaElBuzon(FormVenta f, Func<bool> hasta)
        {
            Pantalla.Campo<System.Windows.Forms.Timer>(f, "_buzonReloj").Interval = 10;
            Assert.True(Pantalla.Hasta(hasta));
        }

        // JOBS.md 67
        [Fact]
        public void ElBuzonTraeElEnvioALaTiendaYElAcuseALaOficina()
        {
            Datos.EnlazarConCambios(Datos.Carpeta("tienda-buzon"));
            bool enviado;
            Buzon.MandarEnvio("Administrador", out enviado);
            Assert.True(enviado);

            Datos.Maquina("tienda");
            Caja();
            Pantalla.EnLaCaja(f =>
            {
                RevisaElBuzon(f, () => Aviso(f) != null);
                Assert.StartsWith("Llegó por internet el envío 1 de la oficina (", Aviso(f));
                Pantalla.Responder(() => Pantalla.Oprimir(f, "Ver envío"), d =>
                {
                    Assert.True(Pantalla.Hasta(() => Pantalla.Campo<Button>(d, "_aplicar").Enabled));
                    Pantalla.Oprimir(d, "Aplicar");
                });
                Assert.EndsWith("La oficina ya tiene el aviso por internet, con las ventas y existencias.", _avisos.Last());
                Datos.Recibido();
            });

            Datos.Maquina("oficina");
            Caja();
            Pantalla.EnLaCaja(f =>
            {
                RevisaElBuzon(f, () => _avisos.Contains("La tienda mandó su reporte por internet"));
                Assert.Equal("APLICADO", Envios.Hechos().Single().Estado);
            });
        }
    }
}
