/*
 * Tests the sale counter: the ticket for a cash sale that mixes unit and bulk items, a sale put on
 * hold and taken back, a weight typed with a decimal comma, and the login dialog. The dialog tests
 * drive forms through Pantalla, which fills text boxes by index and presses buttons by caption.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Forms.Pos;
using VentaFacil.Printing;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    public class InicioTests
    {
        // JOBS.md 17
        [Fact]
        public void TicketDeVentaConDineroYGranel()
        {
            Datos.Nueva();
            Producto refresco = Datos.Producto("750", "REFRESCO 600ML", 15.50m);
            Producto frijol = Datos.Producto("2001", "FRIJOL NEGRO", 20m, granel: true);
            Turno turno = TurnoRepo.Abrir(Config.Actual.Caja, Sesion.Usuario.Id, 0);
            var lineas = new List<LineaVenta> { Datos.Linea(refresco, 2), Datos.Linea(frijol, 1.235m) };
            // Como FormVenta.Cobrar arma la venta.
            var v = new Venta
            {
                TurnoId = turno.Id, Caja = Config.Actual.Caja, UsuarioId = Sesion.Usuario.Id, Cajero = Sesion.Usuario.Nombre,
                Lineas = lineas, Articulos = lineas.Sum(l => l.Granel ? 1 : l.Cantidad),
                Subtotal = Fmt.R2(lineas.Sum(l => l.Cantidad * l.Precio)), Total = Fmt.R2(lineas.Sum(l => l.Importe)),
                FormaPago = "EFECTIVO", PagoCon = 100m, Cambio = 44.30m
            };
            long id = VentaRepo.Guardar(v, Sesion.Usuario.Id);

            Config c = Config.Actual.Copia();
            c.ImporteConLetra = true;
            string texto = Tickets.Venta(VentaRepo.Obtener(id), c).ComoTexto();
            // 2 x 15.50 is 31.00 and 1.235 x 20.00 is 24.70, so the total is 55.70 and the change
            // from 100 is 44.30.
            Assert.Contains("2 x $15.50", texto);
            Assert.Contains("1.235 kg x $20.00", texto);
            Assert.Contains("$24.70", texto);
            Assert.Matches(@"TOTAL:\s+\$55\.70", texto);
            Assert.Matches(@"Su cambio:\s+\$44\.30", texto);
            Assert.Contains("CINCUENTA Y CINCO PESOS 70/100 M.N.", texto);
            // Saving the sale takes the 1.235 kg sold off the bean stock, leaving 8.765.
            Assert.Equal(8.765m, ProductoRepo.PorCodigo("2001").Existencia);
        }

        // JOBS.md 16
        [Fact]
        public void VentaEnEsperaGuardaYDevuelveSusLineas()
        {
            Datos.Nueva();
            Producto frijol = Datos.Producto("2001", "FRIJOL NEGRO", 20m, granel: true);
            Producto jabon = Datos.Producto("77", "JABÓN\tDE BARRA", 12.345678m);
            var lineas = new List<LineaVenta> { Datos.Linea(frijol, 1.235m), Datos.Linea(jabon, 3) };
            lineas[1].Descuento = 0.5m;

            long id = SuspendidaRepo.Guardar(lineas, "cliente regresa", Sesion.Usuario.Id);
            SuspendidaRepo.Item item = SuspendidaRepo.Todas().Single();
            Assert.Equal("cliente regresa", item.Nota);
            // The total listed for the held sale must equal the sum of the line amounts, with the
            // 0.5 discount included.
            Assert.Equal(lineas.Sum(l => l.Importe), item.Total);

            List<LineaVenta> vuelta = SuspendidaRepo.Recuperar(id);
            Assert.Equal(new[] { 1.235m, 3m }, vuelta.Select(l => l.Cantidad));
            // The price comes back with all six decimals and is not rounded to cents.
            Assert.Equal(12.345678m, vuelta[1].Precio);
            Assert.Equal(0.5m, vuelta[1].Descuento);
            Assert.True(vuelta[0].Granel);
            // The tab in the description comes back as a space.
            Assert.Equal("JABÓN DE BARRA", vuelta[1].Descripcion);
            // Recuperar takes the sale off hold, so nothing is left in the list.
            Assert.Empty(SuspendidaRepo.Todas());
        }

        // JOBS.md 9
        [Fact]
        public void PesoConComaDecimal()
        {
            Datos.Nueva();
            Producto frijol = Datos.Producto("2001", "FRIJOL NEGRO", 20m, granel: true);
            decimal? peso = Pantalla.Responder(() => FormPeso.Pedir(null, frijol), f =>
            {
                // The first text box gets the weight with a comma, and it must read as 0.250 kg.
                Pantalla.Caja(f, 0).Text = "0,250";
                Pantalla.Oprimir(f, "Aceptar");
            });
            Assert.Equal(0.250m, peso);
        }

        // JOBS.md 3
        [Fact]
        public void EntrarRechazaClaveMalaYAceptaAdminEnBaseNueva()
        {
            Datos.Nueva();
            var avisos = Pantalla.Avisos(true);
            try
            {
                using (var f = new FormLogin(false, null))
                {
                    bool primera = true;
                    DialogResult r = Pantalla.Responder(() => f.ShowDialog(), d =>
                    {
                        Pantalla.Caja(d, 0).Text = "admin";
                        Pantalla.Caja(d, 1).Text = "otra";
                        Pantalla.Oprimir(d, "Entrar");
                        // After a wrong password the dialog must stay open with no valid user.
                        Assert.True(d.Visible);
                        Assert.Null(f.UsuarioValido);
                        // The first pass types the right password. The flag makes any later pass
                        // type an empty one, so only the first attempt can succeed.
                        Pantalla.Caja(d, 1).Text = primera ? "admin" : "";
                        primera = false;
                        Pantalla.Oprimir(d, "Entrar");
                    });
                    Assert.Equal(DialogResult.OK, r);
                    Assert.Equal("admin", f.UsuarioValido.Login);
                    // Exactly one notice must have appeared, for the rejected password.
                    Assert.Equal(new[] { "Usuario o contraseña incorrectos." }, avisos);
                }
            }
            finally { FormMensaje.Interceptar = null; }
        }
    }
}
