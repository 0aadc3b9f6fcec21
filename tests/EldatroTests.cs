/*
 * Tests the import from the older system's SQL Server, from listing its databases to turning the
 * articles table into new products. Importar is the shared pipeline: it reads the table, lets the
 * suggested column mapping transform it, and applies the result. The backup test adds a step
 * before that: it inspects the .BK file through master, restores it under a temporary name,
 * imports from that copy, then drops it and checks that it is no longer listed as orphaned. The
 * failure tests check the SqlException number and the explanation text built from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using VentaFacil.Core;
using VentaFacil.Data;
using Xunit;

namespace VentaFacil.Tests
{
    /// <summary>La importación desde el SQL Server del sistema anterior, contra el sustituto stubs/sqlserver
    /// que tests/correr arranca (VF_SQL_*).</summary>
    public class EldatroTests
    {
        /// <summary>
        /// All four values are read once, from the runner's environment, so these tests depend on
        /// the runner that sets them.
        /// </summary>
        static readonly string Servidor = Environment.GetEnvironmentVariable("VF_SQL_SERVIDOR");
        static readonly string Usuario = Environment.GetEnvironmentVariable("VF_SQL_USUARIO");
        static readonly string Clave = Environment.GetEnvironmentVariable("VF_SQL_CLAVE");
        static readonly string Carpeta = Environment.GetEnvironmentVariable("VF_SQL_DATOS");

        static ResultadoAplicarZ Importar(string cadena, TablaSql tabla)
        {
            // Como FormImportarEldatro: leer, mapeo sugerido, vista previa, importar.
            DataTable dt = EldatroSql.Leer(cadena, tabla);
            // The transform must come out valid before anything is written. Aplicar then adds the
            // rows under the session user's id and reports the new rows, the errors and the path
            // of a backup file.
            ResultadoZ r = EldatroMapeo.Transformar(dt, EldatroMapeo.Sugerir(dt), new OpcionesZ());
            Assert.True(r.Valido);
            return ImportarProductosZ.Aplicar(r, new OpcionesAplicarZ(), Sesion.Usuario.Id);
        }

        // JOBS.md 37
        [Fact]
        public void ImportaLosProductosDeLaBaseDeEldatro()
        {
            Datos.Nueva();
            Assert.Contains("smartdatabase", EldatroSql.Bases(Servidor, Usuario, Clave));
            string cadena = EldatroSql.Cadena(Servidor, "smartdatabase", Usuario, Clave);
            TablaSql articulos = EldatroSql.Tablas(cadena).Single(t => t.Nombre == "ZFRADMARTICULOS");
            // The source table must hold exactly 6 rows, so the 6 new products asserted below mean
            // every row was imported.
            Assert.Equal(6, articulos.Filas);

            ResultadoAplicarZ res = Importar(cadena, articulos);
            Assert.Empty(res.Errores);
            Assert.Equal(6, res.Nuevos);
            Producto cafe = ProductoRepo.PorCodigo("1001");
            // The description is compared in upper case, so the check ignores how the import cases
            // it. Price, cost and stock must arrive as exact decimals.
            Assert.Equal("CAFÉ MOLIDO 500 G", cafe.Descripcion.ToUpperInvariant());
            Assert.Equal(74.90m, cafe.Precio);
            Assert.Equal(52.30m, cafe.Costo);
            Assert.Equal(24m, cafe.Existencia);
            Assert.True(File.Exists(res.Respaldo));
        }

        // JOBS.md 37
        [Fact]
        public void UnaClaveEquivocadaSeExplica()
        {
            var ex = Assert.Throws<SqlException>(() => EldatroSql.Bases(Servidor, Usuario, "otra"));
            // 18456 is SQL Server's login-failure number, and Explicar must turn it into text that
            // mentions the password.
            Assert.Equal(18456, ex.Number);
            Assert.Contains("contraseña", EldatroSql.Explicar(ex));
        }

        // JOBS.md 38
        [Fact]
        public void ImportaDesdeUnRespaldoBkYBorraLaBaseTemporal()
        {
            Datos.Nueva();
            string master = EldatroSql.Cadena(Servidor, "master", Usuario, Clave);
            string bk = Path.Combine(Carpeta, "smartdatabase.BK");
            InfoRespaldo info = EldatroBk.Inspeccionar(master, bk);
            Assert.Equal("smartdatabase", info.Base);
            Assert.False(info.Imposible);

            // NombreTemporal gives the name used for the restored copy. Until Eliminar runs,
            // Huerfanas lists that name among the leftover databases on the server.
            string tmp = EldatroBk.NombreTemporal();
            var avance = new List<int>();
            // The callback receives a progress number and a text; the test only needs at least one
            // report.
            EldatroBk.Restaurar(master, bk, info, tmp, (p, texto) => avance.Add(p));
            Assert.NotEmpty(avance);
            Assert.Contains(tmp, EldatroBk.Huerfanas(master));

            string cadena = EldatroSql.Cadena(Servidor, tmp, Usuario, Clave);
            Assert.Equal(6, Importar(cadena, EldatroSql.Tablas(cadena).Single(t => t.Nombre == "ZFRADMARTICULOS")).Nuevos);

            EldatroBk.Eliminar(master, tmp);
            Assert.DoesNotContain(tmp, EldatroBk.Huerfanas(master));
        }

        // JOBS.md 38
        [Fact]
        public void UnRespaldoQueNoExisteDaElError3201()
        {
            string master = EldatroSql.Cadena(Servidor, "master", Usuario, Clave);
            var ex = Assert.Throws<SqlException>(() => EldatroBk.Inspeccionar(master, Path.Combine(Carpeta, "no-esta.BK")));
            // 3201 is the number SQL Server raises when it cannot open the backup file, and
            // Explicar must return some non-empty text for it.
            Assert.Equal(3201, ex.Number);
            Assert.NotEqual("", EldatroBk.Explicar(ex));
        }
    }
}
