/*
 * Checks that closing the program through FormCerrando makes its closing backup. The backup is
 * checked in the data folder's respaldos subfolder and copied to the owner's folder set in Config,
 * where dated copies are trimmed to 60. The test points Config at a fresh folder and fills it with
 * 61 dated files. It then runs the close and checks that no message appeared, that the backup
 * passes Salud, and which files remain.
 */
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
            // The list must stay empty through the close; the finally clears the static
            // FormMensaje.Interceptar so it does not carry into later tests.
            var avisos = Pantalla.Avisos(false);
            try
            {
                string carpeta = Datos.Carpeta("respaldo-dueno");
                // The owner's folder goes into a saved copy of the settings, which is how
                // FormCerrando finds where to copy.
                Config c = Config.Actual.Copia();
                c.CarpetaRespaldo = carpeta;
                c.Guardar();
                Datos.Producto("1", "ARROZ", 20m);
                // La carpeta del dueño guarda los últimos 60 días: los más viejos se van.
                for (int i = 0; i < 61; i++)
                    File.WriteAllText(Path.Combine(carpeta, "VentaFacil_" + new System.DateTime(2020, 1, 1).AddDays(i).ToString("yyyy-MM-dd") + ".db"), "");

                // A null argument runs the closing work with no owner form.
                FormCerrando.Ejecutar(null);
                Assert.Empty(avisos);
                Assert.True(Respaldo.CierreHecho);
                string ultimo = Path.Combine(Db.Carpeta, "respaldos", Respaldo.NombreUltimo);
                Assert.Equal("ok", Salud.Revisar(ultimo));
                Assert.True(File.Exists(Path.Combine(carpeta, "VentaFacil_ultimo.db")));
                Assert.True(File.Exists(Path.Combine(carpeta, Respaldo.NombreDelDia)));
                // The 60 count is checked against the name pattern, so only dated copies are
                // counted and the fixed "ultimo" copy is not.
                Assert.Equal(60, Directory.GetFiles(carpeta, "VentaFacil_????-??-??.db").Length);
                // After the trim, the first two of the 61 dated files must be gone and the third
                // must remain.
                Assert.False(File.Exists(Path.Combine(carpeta, "VentaFacil_2020-01-02.db")));
                Assert.True(File.Exists(Path.Combine(carpeta, "VentaFacil_2020-01-03.db")));
            }
            finally { FormMensaje.Interceptar = null; }
        }
    }
}
