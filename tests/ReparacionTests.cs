/*
 * Tests for the startup path and the repair tool. Each test rebuilds or damages the data folder,
 * calls Program.PrepararDatos or the Instalacion helpers, and then checks the database, backups,
 * registry keys or desktop shortcut that they leave. Questions raised during startup go through
 * FormMensaje.Interceptar, which the test resets itself.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>El arranque (Program.PrepararDatos) y la herramienta "Reparar VentaFácil".</summary>
    public class ReparacionTests
    {
        // JOBS.md 5
        [Fact]
        public void ElArranqueCreaLaBaseCargaLaConfiguracionYRespaldaUnaVezAlDia()
        {
            Datos.Nueva();
            // Clears the SQLite connection pools so no pooled connection keeps the database files
            // open while the whole data folder is deleted.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            Directory.Delete(Db.Carpeta, true);

            // Starting with no folder at all, one call has to create the database, load the
            // default configuration, create the admin/admin user and make the day's first backup.
            Assert.True(Program.PrepararDatos());
            Assert.True(File.Exists(Db.Archivo));
            Assert.Equal("MI NEGOCIO", Config.Actual.NegocioNombre);
            Assert.NotNull(UsuarioRepo.Validar("admin", "admin"));
            string hoy = "ventafacil_" + DateTime.Now.ToString("yyyyMMdd") + "_*.db";
            Assert.Single(Directory.GetFiles(Path.Combine(Db.Carpeta, "respaldos"), hoy));

            // A second start on the same day must not add another backup: the file pattern still
            // matches exactly one.
            Assert.True(Program.PrepararDatos());
            Assert.Single(Directory.GetFiles(Path.Combine(Db.Carpeta, "respaldos"), hoy));
        }

        // JOBS.md 62: de los respaldos automáticos quedan los 30 más nuevos y, de los días anteriores, el último de cada día.
        [Fact]
        public void LosRespaldosAutomaticosGuardanLosTreintaMasNuevosYElUltimoDeCadaDia()
        {
            var hoy = Enumerable.Range(0, 40).Select(i => "ventafacil_20261214_" + (100000 + i) + ".db");
            var antes = Enumerable.Range(1, 5).SelectMany(d => new[] { "ventafacil_2026120" + d + "_090000.db", "ventafacil_2026120" + d + "_180000.db" });
            // Worked numbers: 40 backups from one day and two from each of five earlier days. The
            // 30 newest are kept, so the 10 lowest stamps of the newest day are surplus. Each
            // earlier day keeps only its later 180000 copy, so its 090000 copy is surplus.
            var sobran = Db.Sobrantes(hoy.Concat(antes).Select(n => Path.Combine("respaldos", n)));
            Assert.Equal(hoy.Take(10).Concat(antes.Where(n => n.EndsWith("_090000.db"))).OrderBy(n => n),
                sobran.Select(Path.GetFileName).OrderBy(n => n));
        }

        // JOBS.md 5
        [Fact]
        public void UnaBaseDanadaAlArrancarSeCambiaPorElUltimoRespaldoBueno()
        {
            Datos.Nueva();
            Datos.Producto("1", "ANTES DEL RESPALDO", 10m);
            Db.Respaldar();
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            // Removes the database and every file that shares its name prefix, so nothing of the
            // healthy copy is left beside the garbage written next.
            foreach (string f in Directory.GetFiles(Db.Carpeta, "ventafacil.db*")) File.Delete(f);
            File.WriteAllBytes(Db.Archivo, Enumerable.Range(0, 8192).Select(i => (byte)(i * 7)).ToArray());

            // Every question is answered yes, so the restore from backup goes ahead. Avisos does
            // not unhook itself, which is why the finally clears Interceptar.
            var preguntas = Pantalla.Avisos(true);
            try { Assert.True(Program.PrepararDatos()); }
            finally { FormMensaje.Interceptar = null; }

            Assert.StartsWith("La base de datos no se puede leer.", preguntas.Single());
            Assert.Equal("ok", Salud.Revisar(Db.Archivo));
            Assert.NotNull(ProductoRepo.PorCodigo("1"));
            // The unreadable file is not discarded: it stays in the backups folder under a danada_
            // name.
            Assert.Single(Directory.GetFiles(Path.Combine(Db.Carpeta, "respaldos"), "danada_*.db"));
        }

        // JOBS.md 69
        [Fact]
        public void ReinstalarRegistraLosArchivosDeEnvioYRevisaElPrograma()
        {
            Assert.Equal("[OK] Archivos completos. Los archivos .vfenvio y .vfacuse abren con VentaFácil.", Instalacion.Reinstalar());
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.vfenvio"))
                Assert.Equal("VentaFacil.Envio", k.GetValue(""));
            // The open command quotes the running assembly's path and passes the opened file as
            // "%1".
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\VentaFacil.Acuse\shell\open\command"))
                Assert.Equal("\"" + typeof(Instalacion).Assembly.Location + "\" \"%1\"", k.GetValue(""));

            Instalacion.CrearAccesos();
            string escritorio = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The shortcut file is read as text only to find the /reparar argument inside it.
            Assert.Contains("/reparar", File.ReadAllText(Path.Combine(escritorio, "Reparar VentaFácil.lnk")));
        }
    }
}
