/*
 * Tests the office-to-store exchange. The office links a destination and creates a package file.
 * The store reads and applies it and writes an acknowledgement, and the office reads that back and
 * marks the package applied. Datos.Maquina switches which side the later calls act as, so the
 * steps must run in this order. The round trip runs once through a plain folder and once through
 * the mailbox service. Other tests check that a package is applied only once, that damaged or cut
 * files are refused with separate messages, and that an import profile survives JSON.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VentaFacil.Core;
using VentaFacil.Data;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>Oficina → tienda: el enlace, el envío, su aplicación y el acuse de vuelta, en USB
    /// (una carpeta) y por el buzón (stubs/buzon, que tests/correr arranca).</summary>
    public class EnviosTests
    {


        // JOBS.md 50 y 51
        [Fact]
        public void EnvioYAcuseEnUnaUsb()
        {
            string usb = Datos.Carpeta("usb");
            Datos.EnlazarConCambios(usb);
            string envio = Envios.Crear(usb, "Administrador");

            Datos.Maquina("tienda");
            // The store must see the package as new, numbered 1, before applying it.
            NovedadEnvio n = Envios.Novedad(envio);
            Assert.Equal(1, n.Num);
            ResultadoEnvio r = Envios.Aplicar(envio, Sesion.Usuario.Id, "Administrador");
            Assert.Equal(0, r.Problemas);
            Datos.Recibido();
            // The acknowledgement goes to the same folder the package came from, and the office
            // reads it from there.
            string acuse = Envios.EscribirAcuse(usb);

            Datos.Maquina("oficina");
            Assert.True(Envios.AcuseNuevo(acuse));
            Envios.LeerAcuse(acuse);
            Assert.Equal("APLICADO", Envios.Hechos().Single().Estado);
        }

        // JOBS.md 26: la tienda no aplica dos veces el mismo envío, ni uno alterado o cortado.
        [Fact]
        public void UnEnvioYaAplicadoNoCambiaNadaYUnoAlteradoOCortadoNoSeUsa()
        {
            string usb = Datos.Carpeta("usb-reglas");
            Datos.EnlazarConCambios(usb);
            string envio = Envios.Crear(usb, "Administrador");

            Datos.Maquina("tienda");
            Envios.Aplicar(envio, Sesion.Usuario.Id, "Administrador");
            ProductoRepo.MoverExistencia(ProductoRepo.PorCodigo("B1").Id, -3, "AJUSTE", "merma", Sesion.Usuario.Id);
            // Applying the same file again must report YaAplicado and leave stock alone. B1 stays
            // at 7 after the manual loss of 3 and is not reset to the package's figures.
            Assert.True(Envios.Aplicar(envio, Sesion.Usuario.Id, "Administrador").YaAplicado);
            Assert.Equal(7m, ProductoRepo.PorCodigo("B1").Existencia);

            byte[] bytes = File.ReadAllBytes(envio);
            string alterado = Path.Combine(usb, "alterado.vfenvio"), cortado = Path.Combine(usb, "cortado.vfenvio");
            // XOR with 1 flips the lowest bit of the middle byte and keeps the length, while the
            // cut copy keeps only the first half. Each must get its own message: one for a changed
            // file, one for a short file.
            bytes[bytes.Length / 2] ^= 1;
            File.WriteAllBytes(alterado, bytes);
            File.WriteAllBytes(cortado, bytes.Take(bytes.Length / 2).ToArray());
            Assert.Equal("El archivo fue modificado o está dañado. No se usó.",
                Assert.Throws<EnvioInvalidoException>(() => Envios.Aplicar(alterado, Sesion.Usuario.Id, "Administrador")).Message);
            Assert.Equal("El archivo está incompleto. Vuelva a copiarlo a la USB.",
                Assert.Throws<EnvioInvalidoException>(() => Envios.Aplicar(cortado, Sesion.Usuario.Id, "Administrador")).Message);
        }

        // JOBS.md 50 y 51
        [Fact]
        public void EnvioPorElBuzonYSuAcuseConLasVentasDeLaTienda()
        {
            Datos.EnlazarConCambios(Datos.Carpeta("enlace"));
            Assert.True(Buzon.Activo);
            Assert.True(Buzon.Probar());
            bool enviado;
            Buzon.MandarEnvio("Administrador", out enviado);
            Assert.True(enviado);

            Datos.Maquina("tienda");
            // The mailbox may hold several files. Single picks the only one Envios.Novedad
            // recognises as a new package, and it fails if there are none or two.
            string envio = Buzon.Bajar().Single(x => Envios.Novedad(x) != null);
            Assert.True(Buzon.EsDelBuzon(envio));
            Envios.Aplicar(envio, Sesion.Usuario.Id, "Administrador");
            Datos.Recibido();
            Turno t = TurnoRepo.Abrir(Config.Actual.Caja, Sesion.Usuario.Id, 0);
            // The sale of 2 units of B1 at the store must travel back with the acknowledgement.
            // The office report then shows the store's stock and that day's sales total.
            Datos.Vender(t, ProductoRepo.PorCodigo("B1"), 2);
            Buzon.Pedir();
            Buzon.MandarSiHaceFalta();

            Datos.Maquina("oficina");
            // With AcuseNuevo as the filter, First takes the first downloaded file that is an
            // acknowledgement not yet read.
            string acuse = Buzon.Bajar().First(Envios.AcuseNuevo);
            Envios.LeerAcuse(acuse);
            Assert.Equal("APLICADO", Envios.Hechos().Single().Estado);
            Assert.Equal(8m, ReporteTienda.Existencia(ProductoRepo.PorCodigo("B1").Id));
            Assert.Equal(111m, Db.Dec(ReporteTienda.VentasPorDia(System.DateTime.Today, System.DateTime.Today).Rows[0]["total"]));
        }

        // JOBS.md 39
        [Fact]
        public void PerfilDeImportacionGuardadoYLeidoDeNuevo()
        {
            string carpeta = Datos.Carpeta("perfiles");
            // The column names use guillemets and a newline, and the profile name uses a middle
            // dot. Writing and reading the JSON must keep them intact, and ArchivoPara turns the
            // name into a file name.
            var mapeo = new Dictionary<CampoZ, string> { { CampoZ.Codigo, "Clave «art»" }, { CampoZ.Descripcion, "Descripción\nlarga" } };
            PerfilImportacion p = PerfilImportacion.DesdeMapeo("Mi sistema · 2", mapeo, false);
            File.WriteAllText(Path.Combine(carpeta, PerfilImportacion.ArchivoPara(p.Nombre)), p.ComoJson());
            File.WriteAllText(Path.Combine(carpeta, "roto.json"), "{\n  \"nombre\": \"x\",\n  \"columnas\": {\n  \"Codigo\" [\"a\"]\n}\n}");

            List<string> problemas;
            List<PerfilImportacion> perfiles = PerfilImportacion.Cargar(carpeta, out problemas);
            PerfilImportacion leido = perfiles.Single(x => x.Nombre == "Mi sistema · 2");
            Assert.Equal(new[] { "Clave «art»" }, leido.Columnas[CampoZ.Codigo]);
            Assert.Equal(new[] { "Descripción\nlarga" }, leido.Columnas[CampoZ.Descripcion]);
            Assert.False(leido.SumarAlmacenes);
            Assert.StartsWith("roto.json: ", problemas.Single());
            Assert.Contains("línea 4", problemas.Single());
        }
    }
}
