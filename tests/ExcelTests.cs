/*
 * Tests the Excel round trips of the back office. A physical count sheet is exported, its counted
 * column filled in, and the sheet imported as stock adjustments. A cost list and a report table
 * are exported and read back, and a file that is not really Excel is refused. Pantalla.Responder
 * runs a UI action and answers its file dialog with the path to save or open. Each test clears
 * FormMensaje.Interceptar in a finally block, so message capture ends even when an assertion
 * fails.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Forms.Admin;
using VentaFacil.UI;
using Xunit;

namespace VentaFacil.Tests
{
    public class ExcelTests
    {

        // JOBS.md 43
        [Fact]
        public void ConteoFisicoConExcelAjustaFaltantesYSobrantes()
        {
            Datos.Nueva();
            var avisos = Pantalla.Avisos(false);
            try
            {
                Datos.Con(Datos.Producto("0012", "MAÍZ POZOLERO", 30m, granel: true, existencia: 10.5m), p => p.Proveedor = "SEMILLAS DEL NORTE");
                Datos.Con(Datos.Producto("7501234567890", "ARROZ 1KG", 25m, existencia: 4), p => p.Proveedor = "ABARROTES SUR");
                Datos.Con(Datos.Producto("33", "LENTEJA", 28m, existencia: 7), p => p.Proveedor = "ABARROTES SUR");
                string hoja = Datos.Ruta("conteo.xlsx");
                Pantalla.Responder(() => ConteoFisico.Exportar(null, null), Pantalla.Archivo(hoja));

                // La encargada llena CONTADO: menos maíz, más arroz, la lenteja sin contar.
                List<Xlsx.Hoja> leidas = Xlsx.Leer(hoja);
                // Data rows start at the fifth row of the exported sheet. The quantity in the
                // system comes back as a boxed double, so it is unboxed as a double first; casting
                // the object straight to decimal would throw.
                var filas = leidas[0].Filas.Skip(4).Select(f => new FilaConteo
                    { Codigo = (string)f[0], Producto = (string)f[1], Grupo = (string)f[2], EnSistema = (decimal)(double)f[3] }).ToList();
                // Rows are grouped by supplier in alphabetical order, so the maize, created first,
                // comes last.
                Assert.Equal(new[] { "ABARROTES SUR", "ABARROTES SUR", "SEMILLAS DEL NORTE" }, filas.Select(f => f.Grupo));
                // Null means not counted: the lentil row must keep its stock of 7 and not be set
                // to zero.
                var contado = new Dictionary<string, decimal?> { { "0012", 9.25m }, { "7501234567890", 6m }, { "33", null } };
                Xlsx.Escribir(hoja, new List<Xlsx.HojaSalida> { ConteoExcel.ArmarHoja("CONTEO", filas, f => contado[f.Codigo]) });

                // Only the two changed products produce adjustments, which the button text
                // reflects. Maize goes from 10.5 to 9.25, a shortfall of 1.25, and rice goes from
                // 4 to 6, a surplus of 2.
                Pantalla.Responder(() => ConteoFisico.Importar(null), Pantalla.Archivo(hoja), f => Pantalla.Oprimir(f, "Aplicar 2 ajustes"));
                Assert.Equal(9.25m, ProductoRepo.PorCodigo("0012").Existencia);
                Assert.Equal(6m, ProductoRepo.PorCodigo("7501234567890").Existencia);
                Assert.Equal(7m, ProductoRepo.PorCodigo("33").Existencia);
                Assert.Contains(avisos, a => a.StartsWith("Conteo aplicado: 2 productos ajustados."));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 36
        [Fact]
        public void ListaDeCostosExportadaSeLeeConLosMismosCostos()
        {
            Datos.Nueva();
            Pantalla.Avisos(false);
            try
            {
                // Costo por bulto: la hoja lleva la fórmula BTO/CANT con su valor guardado.
                Datos.Con(Datos.Producto("1", "FRIJOL PERUANO", 38m, granel: true), p => { p.Proveedor = "SEMILLERA"; p.CostoBulto = 750m; p.CantBulto = 25m; p.Costo = 30m; p.PrecioMayoreo = 34m; p.MayoreoDesde = 5m; });
                Datos.Con(Datos.Producto("2", "CHÍA 250GRS", 22m), p => { p.Proveedor = "SEMILLERA"; p.Costo = 15.5m; });
                string lista = Datos.Ruta("costos.xlsx");
                Pantalla.Responder(() => ExcelSemillera.ExportarLista(null), Pantalla.Archivo(lista));

                List<string> problemas;
                var renglones = ListaCostos.Leer(lista, out problemas).Where(r => r.Hoja == "COSTOS").ToList();
                Assert.Equal(new[] { "FRIJOL PERUANO", "CHÍA 250GRS" }, renglones.Select(r => r.Producto));
                // The bean's cost of 30 equals 750 per bundle divided by 25 per bundle, so the
                // formula's stored value and the plain cost must agree.
                Assert.Equal(new decimal?[] { 30m, 15.5m }, renglones.Select(r => r.Costo));
                Assert.Equal(750m, renglones[0].Bulto);
                Assert.Equal(34m, renglones[0].Mayoreo);
                Assert.Equal(new decimal?[] { 38m, 22m }, renglones.Select(r => r.Menudeo));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 53
        [Fact]
        public void ReporteExportadoSeLeeComoTablaConSuTotal()
        {
            Datos.Nueva();
            Pantalla.Avisos(false);
            try
            {
                var dt = new DataTable();
                dt.Columns.Add("Codigo", typeof(string)); dt.Columns.Add("Producto", typeof(string)); dt.Columns.Add("Total", typeof(decimal));
                dt.Rows.Add("0012", "MAÍZ", 120.5m);
                dt.Rows.Add("33", "LENTEJA", 80m);
                string reporte = Datos.Ruta("reporte.xlsx");
                Pantalla.Responder(() => ExcelSemillera.ExportarTabla(dt, "Ventas"), Pantalla.Archivo(reporte));

                DataTable leida = TablaArchivo.Leer(reporte);
                // Column names come back in upper case, while cell text keeps leading zeros such
                // as "0012".
                Assert.Equal(new[] { "CODIGO", "PRODUCTO", "TOTAL" }, leida.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal("0012", leida.Rows[0][0]);
                Assert.Equal("LENTEJA", leida.Rows[1][1]);
                // 200.5 is 120.5 plus 80. The test only requires that some cell holds it, read as
                // a double.
                Assert.Contains(leida.Rows.Cast<DataRow>(), r => r.ItemArray.Any(v => v is double && (double)v == 200.5));
            }
            finally { FormMensaje.Interceptar = null; }
        }

        // JOBS.md 43
        [Fact]
        public void UnArchivoQueNoEsExcelSeRechaza()
        {
            Datos.Nueva();
            var avisos = Pantalla.Avisos(false);
            try
            {
                string falso = Datos.Ruta("no-es.xlsx");
                // CSV text is saved under an .xlsx name. The import must show exactly one notice,
                // and it must begin with the read error.
                File.WriteAllText(falso, "CÓDIGO,CONTADO\n0012,5\n");
                Pantalla.Responder(() => ConteoFisico.Importar(null), Pantalla.Archivo(falso));
                Assert.Single(avisos);
                Assert.StartsWith("No se pudo leer el Excel", avisos[0]);
            }
            finally { FormMensaje.Interceptar = null; }
        }
    }
}
