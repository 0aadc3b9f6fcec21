using System.Data.SqlClient;

namespace VentaFacil.Data
{
    /// <summary>Una tabla (o vista) de una base de SQL Server.</summary>
    public class TablaSql
    {
        public string Esquema = "dbo";
        public string Nombre = "";
        public string Tipo = "Tabla";
        public long Filas;

        /// <summary>Nombre completo y citado: [esquema].[nombre].</summary>
        public string Completo
        {
            // Both parts go through Cita, so schema and name reach SQL already quoted.
            get { return EldatroSql.Cita(Esquema) + "." + EldatroSql.Cita(Nombre); }
        }

        /// <summary>
        /// Views never show a row count, and a table with 0 rows shows only its name.
        /// </summary>
        public override string ToString() { return Nombre + (Tipo == "Vista" ? "  (vista)" : (Filas > 0 ? "  (" + Filas + " filas)" : "")); }
    }
}
