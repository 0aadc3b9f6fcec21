using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace VentaFacil.Data
{
    /// <summary>
    /// Acceso puntual y recién abierto a SQL Server para importar el maestro de
    /// Eldatro. NO cambia cómo trabaja VentaFacil: solo lee, bajo demanda, mientras
    /// el usuario está importando. No guarda conexiones abiertas.
    /// </summary>
    public static class EldatroSql
    {
        /// <summary>Encierra un nombre entre corchetes como pide SQL Server. Sin esto,
        /// una tabla llamada «Group» o «Order» no se puede leer.</summary>
        public static string Cita(string identificador)
        {
            return "[" + (identificador ?? "").Replace("]", "]]") + "]";
        }

        /// <param name="servidor">Por ejemplo «.\SQLEXPRESS», «(local)» o una IP. En una red
        /// grande se puede poner «MAQUINA\INSTANCIA» o un alias que apunte a ella.</param>
        /// <param name="baseDatos">Dejar en blanco para que SQL Server use la suya por defecto.</param>
        public static string Cadena(string servidor, string baseDatos, string usuario, string clave)
        {
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder();
            b.DataSource = servidor;
            b.ConnectTimeout = 6;   // que una computadora apagada no parezca que se colgó
            b.ApplicationName = "VentaFacil (importar)";
            b.Pooling = false;      // nada se queda abierto en nuestro proceso
            if (!string.IsNullOrEmpty(baseDatos)) b.InitialCatalog = baseDatos;

            if (string.IsNullOrEmpty(usuario))
            {
                b.IntegratedSecurity = true;
            }
            else
            {
                b.UserID = usuario;
                b.Password = clave ?? "";
            }
            return b.ConnectionString;
        }

        /// <summary>Nombres de servidor que conviene probar primero: la instancia local,
        /// SQL Express y el nombre de esta computadora.</summary>
        public static string[] ServidoresProbables()
        {
            return new[] { "(local)", ".\\SQLEXPRESS", "localhost", Environment.MachineName, Environment.MachineName + "\\SQLEXPRESS" }
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>Bases de datos del servidor a las que este usuario tiene acceso.</summary>
        public static List<string> Bases(string servidor, string usuario, string clave)
        {
            List<string> bases = new List<string>();
            using (SqlConnection c = new SqlConnection(Cadena(servidor, null, usuario, clave)))
            {
                c.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND HAS_DBACCESS(name) = 1 ORDER BY name", c))
                {
                    cmd.CommandTimeout = 20;
                    using (SqlDataReader r = cmd.ExecuteReader()) while (r.Read()) bases.Add(Convert.ToString(r[0]));
                }
            }
            return bases;
        }

        /// <summary>Le pregunta a SQL Server las tablas y vistas de la base con su cuantía.</summary>
        public static List<TablaSql> Tablas(string cadena)
        {
            List<TablaSql> lista = new List<TablaSql>();
            using (SqlConnection c = new SqlConnection(cadena))
            {
                c.Open();
                string sql =
                    "SELECT s.name AS esquema, o.name AS nombre, " +
                    "CASE o.type WHEN 'U' THEN 'Tabla' ELSE 'Vista' END AS tipo, " +
                    "ISNULL((SELECT SUM(p.rows) FROM sys.partitions p WHERE p.object_id = o.object_id AND p.index_id IN (0, 1)), 0) AS filas " +
                    "FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id " +
                    "WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0 ORDER BY o.name";

                // Con la cuenta de filas de cada tabla (sys.partitions).
                try
                {
                    using (SqlCommand cmd = new SqlCommand(sql, c))
                    {
                        cmd.CommandTimeout = 30;
                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                lista.Add(new TablaSql
                                {
                                    Esquema = Convert.ToString(r[0]),
                                    Nombre = Convert.ToString(r[1]),
                                    Tipo = Convert.ToString(r[2]),
                                    Filas = Convert.ToInt64(r[3])
                                });
                            }
                        }
                    }
                    return lista;
                }
                catch (SqlException)
                {
                    // Respaldo: otra forma de ver la misma lista, sin la cuenta de filas.
                    lista.Clear();
                    string sqlSinFilas = "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME";
                    using (SqlCommand cmd = new SqlCommand(sqlSinFilas, c))
                    {
                        cmd.CommandTimeout = 30;
                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                lista.Add(new TablaSql
                                {
                                    Esquema = Convert.ToString(r[0]),
                                    Nombre = Convert.ToString(r[1]),
                                    Tipo = Convert.ToString(r[2]) == "VIEW" ? "Vista" : "Tabla"
                                });
                            }
                        }
                    }
                }
            }
            return lista;
        }

        /// <summary>Lee una tabla a memoria para poder elegir sus columnas y previsualizar.</summary>
        public static DataTable Leer(string cadena, TablaSql tabla, int limite = 200000)
        {
            DataTable t = new DataTable();
            using (SqlConnection c = new SqlConnection(cadena))
            {
                c.Open();
                // Leída «sucia» (sin candados): no interfiere con la operación del punto de venta.
                string sql = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED; SELECT TOP " + Math.Max(1, limite) + " * FROM " + tabla.Completo;
                using (SqlCommand cmd = new SqlCommand(sql, c))
                {
                    cmd.CommandTimeout = 120;
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd)) da.Fill(t);
                }
            }
            return t;
        }

        /// <summary>Si el número de SQL Server tiene un texto propio en español. Se revisa el
        /// NÚMERO y no la frase, porque la cultura de SQL Server cambia el idioma.</summary>
        public static string ExplicarNumero(int numero, string mensaje)
        {
            switch (numero)
            {
                case -1:
                case 2:
                case 53:
                case 10060:
                case 10061:
                case 11001:
                    return "No se encontró el servidor de SQL Server. Revise que esté encendido y que el nombre sea correcto (si Eldatro está en otra computadora, escriba el nombre de esa computadora; si es SQL Express, suele ser «.\\SQLEXPRESS»).";
                case 18456:
                    return "SQL Server rechazó el usuario o la contraseña. Si Eldatro entra con el usuario de Windows, deje «Usuario de Windows»; si no, escriba el usuario y la contraseña de SQL (la persona que instaló Eldatro los sabe).";
                case 4060:
                    return "Ese usuario no tiene permiso para abrir esa base de datos.";
                case 229:
                case 230:
                case 262:
                    return "Ese usuario no tiene permiso para esto. Pida a quien administra SQL Server un usuario con el permiso necesario.";
                default:
                    return null;
            }
        }

        public static string Explicar(Exception ex)
        {
            SqlException se = ex as SqlException;
            if (se != null)
            {
                string explicacion = ExplicarNumero(se.Number, se.Message);
                if (explicacion != null) return explicacion;
                return "SQL Server dijo: " + se.Message;
            }
            return ex.Message;
        }
    }
}
