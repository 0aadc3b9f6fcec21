using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Forms.Pos;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>Lo que los diálogos de la caja le dan a FormVenta, y lo que FormVenta hace con ello.</summary>
    public class CajaTests
    {
        [Fact]
        public void LaVentaElegidaEnEsperaVuelveConSusLineas()
        {
            Datos.Nueva();
            Producto frijol = Datos.Producto("2001", "FRIJOL NEGRO", 20m, granel: true);
            Producto jabon = Datos.Producto("77", "JABÓN", 12.5m);
            SuspendidaRepo.Guardar(new List<LineaVenta> { Datos.Linea(jabon, 1) }, "primera", Sesion.Usuario.Id);
            long segunda = SuspendidaRepo.Guardar(new List<LineaVenta> { Datos.Linea(frijol, 0.75m), Datos.Linea(jabon, 2) }, "señora Ruiz", Sesion.Usuario.Id);

            long elegida = Pantalla.Responder(() =>
            {
                using (var f = new FormEspera(false)) return f.ShowDialog() == DialogResult.OK ? f.Elegida : 0;
            }, f =>
            {
                var grid = Pantalla.Todos(f).OfType<DataGridView>().Single();
                Assert.Equal("señora Ruiz", grid.Rows[1].Cells["nota"].Value);
                grid.CurrentCell = grid.Rows[1].Cells[0];
                Pantalla.Oprimir(f, "Recuperar");
            });
            Assert.Equal(segunda, elegida);
            List<LineaVenta> lineas = SuspendidaRepo.Recuperar(elegida);
            Assert.Equal(new[] { "2001", "77" }, lineas.Select(l => l.Codigo));
            Assert.Equal(new[] { 0.75m, 2m }, lineas.Select(l => l.Cantidad));
            Assert.Equal("primera", SuspendidaRepo.Todas().Single().Nota);
        }

        static FormMovimiento Movimiento(string tipo, string monto, List<string> avisos)
        {
            var f = new FormMovimiento();
            DialogResult r = Pantalla.Responder(() => f.ShowDialog(), d =>
            {
                Pantalla.Todos(d).OfType<RadioButton>().First(b => b.Text.StartsWith(tipo)).Checked = true;
                Pantalla.Caja(d, 0).Text = "0";
                Pantalla.Oprimir(d, "Aceptar");
                Assert.Equal("Escriba un monto mayor que cero.", avisos.Last());
                Pantalla.Caja(d, 0).Text = monto;
                Pantalla.Caja(d, 1).Text = "cambio del banco";
                Pantalla.Oprimir(d, "Aceptar");
            });
            Assert.Equal(DialogResult.OK, r);
            return f;
        }

        [Fact]
        public void EntradasYSalidasDeEfectivoCuentanEnElCorte()
        {
            Datos.Nueva();
            var avisos = Pantalla.Avisos(false);
            try
            {
                Turno t = TurnoRepo.Abrir(Config.Actual.Caja, Sesion.Usuario.Id, 300m);
                foreach (var m in new[] { Movimiento("F2", "500", avisos), Movimiento("F3", "120", avisos) })
                    TurnoRepo.Movimiento(t.Id, Sesion.Usuario.Id, m.Tipo, m.Monto, m.Concepto);

                ResumenCorte r = TurnoRepo.Resumen(t.Id);
                Assert.Equal(500m, r.Entradas);
                Assert.Equal(120m, r.Salidas);
                Assert.Equal(680m, r.EfectivoEsperado);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        [Fact]
        public void DescuentoDeMasDeCienYArticuloSinPrecioSeRechazan()
        {
            var avisos = Pantalla.Avisos(false);
            try
            {
                var linea = new LineaVenta { Descripcion = "JABÓN", Cantidad = 2, Precio = 15.5m };
                decimal? precio = Pantalla.Responder(() =>
                {
                    using (var f = new FormDescuento(linea, 31m)) return f.ShowDialog() == DialogResult.OK ? f.NuevoPrecio : null;
                }, d =>
                {
                    Pantalla.Caja(d, 0).Text = "150";
                    Pantalla.Oprimir(d, "Aceptar");
                    Assert.True(d.Visible);
                    Pantalla.Caja(d, 2).Text = "14";
                    Pantalla.Oprimir(d, "Aceptar");
                });
                Assert.Equal(14m, precio);
                Assert.Equal("Escriba un porcentaje mayor que 0 y hasta 100.", avisos.Single());

                decimal comun = Pantalla.Responder(() =>
                {
                    using (var f = new FormArticuloComun(2)) return f.ShowDialog() == DialogResult.OK ? f.Cantidad * f.Precio : 0;
                }, d =>
                {
                    Pantalla.Oprimir(d, "Aceptar");
                    Assert.True(d.Visible);
                    Pantalla.Caja(d, 2).Text = "15.50";
                    Pantalla.Oprimir(d, "Aceptar");
                });
                Assert.Equal(31m, comun);
                Assert.Equal(2, avisos.Count);
            }
            finally { FormMensaje.Interceptar = null; }
        }

        [Fact]
        public void AlSalirQuedaElRespaldoDeCierreAquiYEnLaCarpetaDeRespaldos()
        {
            Datos.Nueva();
            var avisos = Pantalla.Avisos(false);
            try
            {
                string carpeta = Datos.Carpeta("respaldo-dueno");
                Config c = Config.Actual.Copia();
                c.CarpetaRespaldo = carpeta;
                c.Guardar();
                Datos.Producto("1", "ARROZ", 20m);

                FormCerrando.Ejecutar(null);
                Assert.Empty(avisos);
                Assert.True(Respaldo.CierreHecho);
                string ultimo = Path.Combine(Db.Carpeta, "respaldos", Respaldo.NombreUltimo);
                Assert.Equal("ok", Salud.Revisar(ultimo));
                Assert.True(File.Exists(Path.Combine(carpeta, "VentaFacil_ultimo.db")));
                Assert.True(File.Exists(Path.Combine(carpeta, Respaldo.NombreDelDia)));
            }
            finally { FormMensaje.Interceptar = null; }
        }
    }
}
