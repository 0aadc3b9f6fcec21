using System.IO;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Forms.Pos;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>La salida: FormCerrando hace el respaldo de cierre.</summary>
    public class CajaTests
    {
        // JOBS.md 4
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
