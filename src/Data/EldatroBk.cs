using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

namespace VentaFacil.Data
{
    /// <summary>Un archivo (datos o log) que trae el .bak.</summary>
    public class ArchivoRespaldo
    {
        /// <summary>
        /// Size as reported by RESTORE FILELISTONLY, read in Inspeccionar. It is 0 if the column is
        /// missing.
        /// </summary>
        public long Tamano;        // bytes reales del archivo
        public string Logico = ""; // nombre dentro de SQL Server (lo que pide MOVE)
        public string Fisico = ""; // dónde estaba en la máquina de origen (solo para mostrar)
        /// <summary>
        /// Only "D" and "L" reach Archivos, because Inspeccionar discards other types.
        /// </summary>
        public string Tipo = "";   // D = datos, L = transacciones
    }

    /// <summary>Qué trae el archivo .bak antes de restaurarlo: de dónde vino, qué versión
    /// de SQL Server lo hizo y qué archivos contiene.</summary>
    public class InfoRespaldo
    {
        public string Base = "";
        public string Servidor = "";
        public string Fecha = "";
        /// <summary>
        /// The backup set inside the .bak that is used in WITH FILE. It is never below 1.
        /// </summary>
        public int Posicion = 1;
        public int VersionMayor;
        public int VersionMenor;
        public int VersionBase;
        public int Compatibilidad;
        public long TamanoBytes;
        public List<ArchivoRespaldo> Archivos = new List<ArchivoRespaldo>();
        public string Aviso = "";
        /// <summary>
        /// True only when Compatible decides the server cannot restore the backup. A warning alone
        /// leaves it false.
        /// </summary>
        public bool Imposible;

        /// <summary>Una línea para mostrarle a la dueña qué trae el respaldo.</summary>
        public string Resumen()
        {
            var sb = new StringBuilder();
            sb.Append("Base «").Append(Base == "" ? "?" : Base).Append("»");
            if (VersionMayor > 0)
                sb.Append("  ·  hecho con ").Append(EldatroBk.NombreVersion(VersionMayor, VersionMenor));
            if (TamanoBytes > 0)
            {
                // The binary threshold is 1073741824 = 1024³. For example, 1610612736 bytes shows
                // as "1.50 GB" and 524288000 shows as "500.0 MB". InvariantCulture always uses a
                // point as the decimal separator.
                sb.Append("  ·  ").Append(TamanoBytes >= 1073741824L
                    ? (TamanoBytes / 1073741824.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GB"
                    : (TamanoBytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB");
            }
            if (Fecha != "")
                sb.Append("  ·  ").Append(Fecha);
            sb.Append("  ·  ").Append(Archivos.Count).Append(Archivos.Count == 1 ? " archivo" : " archivos");
            return sb.ToString();
        }
    }

    /// <summary>Revisa y restaura respaldos .bak de SQL Server a una base TEMPORAL para
    /// importarlos, sin tocar nunca otra base. Las bases temporales se reconocen por su
    /// prefijo y solo esas se pueden borrar.</summary>
    public static class EldatroBk
    {
        // Prefijo de las bases temporales. Todo lo que lleve este prefijo es de la
        // importación y se puede borrar; todo lo demás no se toca. Es la única puerta por
        // donde puede entrar un nombre que vaya dentro del DROP DATABASE.
        public const string Prefijo = "vf_import_tmp_";
        /// <summary>
        /// Allows only letters, digits and underscore after the prefix, so no name that passes can
        /// hold ], quotes or spaces inside the DROP or RESTORE.
        /// </summary>
        private static readonly Regex NombreTemporalValido =
            new Regex("^vf_import_tmp_[A-Za-z0-9_]+$");

        public static string NombreTemporal()
        {
            // The first 8 hex characters of a GUID. This always passes NombreTemporalValido.
            return Prefijo + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static bool EsTemporal(string nombre)
        {
            return nombre != null && NombreTemporalValido.IsMatch(nombre);
        }

        // Texto Unicode de T-SQL con las comillas escapadas.
        public static string Literal(string s)
        {
            // Doubling ' is the T-SQL escape inside N'...'. Null becomes N''.
            return "N'" + (s ?? "").Replace("'", "''") + "'";
        }

        /// <summary>"SQL Server 2014" para mostrarle a la dueña, no "v12.0".</summary>
        public static string NombreVersion(int mayor, int menor)
        {
            switch (mayor)
            {
                case 8:
                    return "SQL Server 2000";
                case 9:
                    return "SQL Server 2005";
                case 10:
                    // A minor version of 50 or more within major 10 is 2008 R2. For example, 10.50
                    // gives R2 and 10.0 gives 2008.
                    return menor >= 50 ? "SQL Server 2008 R2" : "SQL Server 2008";
                case 11:
                    return "SQL Server 2012";
                case 12:
                    return "SQL Server 2014";
                case 13:
                    return "SQL Server 2016";
                case 14:
                    return "SQL Server 2017";
                case 15:
                    return "SQL Server 2019";
                case 16:
                    return "SQL Server 2022";
                default:
                    return "SQL Server " + mayor + "." + menor;
            }
        }

        /// <summary>¿El SQL Server puede restaurar este respaldo?
        /// El motor de datos solo sabe leer respaldos de SU versión o anteriores, y las
        /// versiones nuevas ya no leen respaldos de SQL Server 2000. Avisarlo antes es
        /// mejor que dejarle a la dueña una restauración que tarda y termina en un error
        /// largo de leer.</summary>
        public static bool Compatible(int mayorRespaldo, int mayorServidor,
                                      out string aviso, out bool imposible)
        {
            aviso = "";
            imposible = false;
            // A version of 0 means it could not be read. The answer is then "compatible" with no
            // warning, and the restore itself decides.
            if (mayorRespaldo <= 0 || mayorServidor <= 0) return true;

            if (mayorRespaldo > mayorServidor)
            {
                aviso = "El respaldo fue hecho con una versión MÁS NUEVA de SQL Server (" +
                        NombreVersion(mayorRespaldo, 0) + ") que la de este servidor (" +
                        NombreVersion(mayorServidor, 0) + "). No se puede restaurar aquí: use " +
                        "un SQL Server igual o más nuevo.";
                imposible = true;
                return false;
            }
            if (mayorRespaldo <= 8 && mayorServidor >= 11)
            {
                aviso = "El respaldo es de " + NombreVersion(mayorRespaldo, 0) + " y este " +
                        "servidor es " + NombreVersion(mayorServidor, 0) + ", que ya no acepta " +
                        "respaldos de SQL Server 2000. Hay que restaurarlo en un SQL Server 2005, " +
                        "2008 o 2008 R2 (Express sirve).";
                imposible = true;
                return false;
            }
            // Returns false but leaves imposible as false. This is a warning only, and the restore
            // can still be attempted.
            if (mayorRespaldo <= 9 && mayorServidor >= 15)
            {
                aviso = "El respaldo es de " + NombreVersion(mayorRespaldo, 0) + " y este " +
                        "servidor es " + NombreVersion(mayorServidor, 0) + ". Puede que no lo " +
                        "acepte; se puede intentar, y si falla use una versión de SQL Server más antigua.";
                return false;
            }
            return true;
        }

        private static string RutaDe(string carpeta, string archivo)
        {
            carpeta = carpeta ?? "";
            // Always joins with a backslash after removing trailing \ or /. For example,
            // "D:\Data\" plus "x.mdf" gives "D:\Data\x.mdf".
            return carpeta.TrimEnd('\\', '/') + @"\" + archivo;
        }

        /// <summary>El script T-SQL de la restauración: a una copia TEMPORAL, NUNCA sobre
        /// la base que usa el programa.</summary>
        /// <remarks>
        /// Hay que mover CADA archivo (.mdf, .ndf y log) a la carpeta de datos del servidor
        /// con un nombre propio de la base temporal; de lo contrario SQL Server intentaría
        /// ponerlos en las rutas de la máquina de origen.
        /// </remarks>
        public static string ComandoRestaurar(string nombreTmp, string rutaBk,
            int posicion, IList<ArchivoRespaldo> archivos, string carpetaDatos)
        {
            // The same check as in Restaurar, so even a direct call cannot produce a RESTORE onto
            // another database.
            if (!EsTemporal(nombreTmp))
                throw new ArgumentException("El nombre de la base temporal debe empezar con " + Prefijo + ".");

            var sb = new StringBuilder();
            sb.Append("RESTORE DATABASE ").Append(EldatroSql.Cita(nombreTmp))
              .Append("\nFROM DISK = ").Append(Literal(rutaBk))
              .Append("\nWITH FILE = ").Append(Math.Max(1, posicion));

            int datos = 0, log = 0;
            foreach (var a in archivos)
            {
                // Cada archivo necesita su propio nombre en el destino.
                string sufijo = a.Tipo == "L"
                    ? (log++ == 0 ? ".ldf" : "_" + log + ".ldf")
                    : (datos++ == 0 ? ".mdf" : "_" + datos + ".ndf");
                sb.Append(",\n     MOVE ").Append(Literal(a.Logico))
                  .Append(" TO ").Append(Literal(RutaDe(carpetaDatos, nombreTmp + sufijo)));
            }

            // REPLACE allows overwriting a temporary database with the same name. STATS = 5
            // produces the progress messages read by Porcentaje.
            sb.Append(",\n     REPLACE, STATS = 5");
            return sb.ToString();
        }

        /// <summary>Para ver que trae el respaldo antes de tocar nada.</summary>
        public static string ComandosRevisar(string rutaBk)
        {
            // The GO lines are batch separators for query tools. SqlCommand does not accept them,
            // so this text is for showing or copying, not for running here.
            return
                "RESTORE HEADERONLY FROM DISK = " + Literal(rutaBk) + "\nGO\n" +
                "RESTORE FILELISTONLY FROM DISK = " + Literal(rutaBk) + "\nGO";
        }

        // "10 percent processed." y sus equivalentes en otros idiomas del servidor.
        private static readonly Regex Porciento =
            new Regex(@"(\d+)\s*(percent|por ciento|%)", RegexOptions.IgnoreCase);

        public static int? Porcentaje(string mensaje)
        {
            Match m = Porciento.Match(mensaje ?? "");
            int n;
            // Only 0 to 100 counts as a percentage. Anything else gives null.
            return m.Success && int.TryParse(m.Groups[1].Value, out n)
                && n >= 0 && n <= 100 ? (int?)n : null;
        }

        public static string ExplicarNumero(int numero, string mensaje)
        {
            switch (numero)
            {
                case 3201:
                    return "SQL Server no pudo abrir el archivo del respaldo. Casi siempre es " +
                           "porque el SERVICIO de SQL Server no tiene permiso para leer esa " +
                           "carpeta (el Escritorio, Documentos o una USB). Copie el archivo a " +
                           @"una carpeta como C:\Users\Public\ y pruebe otra vez.";
                case 3013:
                case 3033:
                case 3183:
                case 3241:
                case 3242:
                case 3243:
                    return "El archivo no parece un respaldo de SQL Server válido, o está " +
                           "dañado o incompleto.";
                case 3169:
                case 3205:
                    return "Este SQL Server no puede restaurar ese respaldo (es de una versión " +
                           "incompatible). Use un SQL Server de la misma versión (o 2005 a 2008 " +
                           "R2 si el respaldo es de SQL Server 2000).";
                case 3156:
                case 3634:
                case 5123:
                case 5133:
                    return "SQL Server no pudo crear los archivos de la base temporal en su " +
                           "carpeta de datos (permiso o carpeta inexistente).";
                case 112:
                case 1105:
                case 3202:
                case 9002:
                    return "No hay espacio suficiente en el disco para restaurar. Se necesita, " +
                           "al menos, el tamaño del respaldo (la base temporal se borra al " +
                           "terminar).";
                case 229:
                case 262:
                case 916:
                case 15247:
                    return "Este usuario no tiene permiso para restaurar bases de datos. Use un " +
                           "usuario con permiso (por ejemplo, el administrador de SQL Server).";
                default:
                    // Numbers not listed here go to EldatroSql.ExplicarNumero. Explicar falls
                    // back to the raw message if that returns null.
                    return EldatroSql.ExplicarNumero(numero, mensaje);
            }
        }

        public static string Explicar(Exception ex)
        {
            var se = ex as SqlException;
            if (se != null)
                return ExplicarNumero(se.Number, se.Message) ?? ("SQL Server dijo: " + se.Message);
            return ex.Message;
        }

        // ---------------------------------------------------------------------

        private static DataTable Consultar(SqlConnection cn, string sql)
        {
            var t = new DataTable();
            using (var cmd = new SqlCommand(sql, cn))
            {
                // Five minutes, because reading the header of a large .bak can take a while.
                cmd.CommandTimeout = 300;
                using (var da = new SqlDataAdapter(cmd)) da.Fill(t);
            }
            return t;
        }

        private static object Col(DataRow r, string nombre)
        {
            // Both a missing column and DBNull give null, since the columns returned by RESTORE
            // vary between server versions.
            return r.Table.Columns.Contains(nombre) && r[nombre] != DBNull.Value ? r[nombre] : null;
        }

        private static int Entero(object o)
        {
            int n;
            // Anything that cannot be read as an integer gives 0, and callers treat 0 as
            // "unknown".
            return o != null && int.TryParse(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture),
                                              out n) ? n : 0;
        }

        private static string Texto(object o)
        {
            return o == null ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>Versión del SQL Server destino (el de la cadena de conexión). Se usa
        /// para avisar cuando el respaldo es de otra versión.</summary>
        public static void VersionServidor(string cadena, out int mayor, out int menor)
        {
            mayor = menor = 0;
            using (var cn = new SqlConnection(cadena))
            {
                cn.Open();
                using (var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(50))", cn))
                {
                    // ProductVersion looks like "15.0.2000.5". The first part is the major version
                    // and the second is the minor.
                    string[] partes = Convert.ToString(cmd.ExecuteScalar()).Split('.');
                    if (partes.Length > 0) int.TryParse(partes[0], out mayor);
                    if (partes.Length > 1) int.TryParse(partes[1], out menor);
                }
            }
        }

        /// <summary>Carpeta donde el SQL Server guarda las bases, calculada a partir del
        /// primer archivo de la base de sistema <c>master</c>.</summary>
        public static string CarpetaDeDatos(string cadena)
        {
            using (var cn = new SqlConnection(cadena))
            {
                cn.Open();
                // The path is taken from master's first file. Trailing spaces are removed in SQL
                // with RTRIM.
                using (var cmd = new SqlCommand("SELECT TOP 1 RTRIM(filename) FROM master.dbo.sysfiles ORDER BY fileid", cn))
                {
                    string ruta    = Convert.ToString(cmd.ExecuteScalar());
                    int ultima     = ruta.LastIndexOf('\\');
                    // Also rejects a path with no backslash, or one whose only backslash is at the
                    // start.
                    if (ultima <= 0) throw new InvalidOperationException("No se pudo saber la carpeta de datos de SQL Server.");
                    return ruta.Substring(0, ultima);
                }
            }
        }

        // ---------------------------------------------------------------------

        public static InfoRespaldo Inspeccionar(string cadena, string rutaBk)
        {
            var info = new InfoRespaldo();

            using (var cn = new SqlConnection(cadena))
            {
                cn.Open();

                // Saber qué hay dentro del .bak SIN restaurarlo. Un .bak puede traer también
                // registros de transacciones o diferenciales: se toma el respaldo completo.
                var hdr = Consultar(cn, "RESTORE HEADERONLY FROM DISK = " + Literal(rutaBk));
                DataRow elegido = null;
                foreach (DataRow fila in hdr.Rows)
                    if (Entero(Col(fila, "BackupType")) == 1) elegido = fila;   // 1 = completo
                if (elegido == null)
                    throw new InvalidOperationException("El archivo no trae un respaldo completo de una base de datos (solo registros de transacciones o diferenciales).");

                info.Base             = Texto(Col(elegido, "DatabaseName"));
                info.Servidor         = Texto(Col(elegido, "ServerName"));
                // The position comes from the chosen set, and FILELISTONLY below is asked for that
                // same set.
                info.Posicion         = Math.Max(1, Entero(Col(elegido, "Position")));
                info.VersionMayor     = Entero(Col(elegido, "SoftwareVersionMajor"));
                info.VersionMenor     = Entero(Col(elegido, "SoftwareVersionMinor"));
                info.VersionBase      = Entero(Col(elegido, "DatabaseVersion"));
                info.Compatibilidad   = Entero(Col(elegido, "CompatibilityLevel"));
                object tamano = Col(elegido, "BackupSize");
                // BackupSize arrives as a numeric type. Going through decimal avoids cast errors.
                if (tamano != null) info.TamanoBytes = Convert.ToInt64(Convert.ToDecimal(tamano, System.Globalization.CultureInfo.InvariantCulture));
                object fecha = Col(elegido, "BackupFinishDate");
                if (fecha is DateTime) info.Fecha = ((DateTime)fecha).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                // Los nombres lógicos son los que exige MOVE: distintos en cada base.
                var files = Consultar(cn, "RESTORE FILELISTONLY FROM DISK = " + Literal(rutaBk) +
                                          " WITH FILE = " + info.Posicion);
                foreach (DataRow f in files.Rows)
                {
                    var a = new ArchivoRespaldo
                    {
                        Logico = Texto(Col(f, "LogicalName")),
                        Fisico = Texto(Col(f, "PhysicalName")),
                        Tipo   = Texto(Col(f, "Type"))
                    };
                    object s = Col(f, "Size");
                    if (s != null) a.Tamano = Convert.ToInt64(Convert.ToDecimal(s, System.Globalization.CultureInfo.InvariantCulture));
                    // Los .ndf también son de datos ("D"); omitirlos hace que el RESTORE
                    // falle por archivo faltante.
                    if (a.Tipo == "D" || a.Tipo == "L") info.Archivos.Add(a);
                }
                if (info.Archivos.Count == 0)
                    throw new InvalidOperationException("El respaldo no trae archivos de datos.");
            }

            int mayorServidor, menorServidor;
            // A second connection, opened after the first one is closed.
            VersionServidor(cadena, out mayorServidor, out menorServidor);

            string aviso; bool imposible;
            Compatible(info.VersionMayor, mayorServidor, out aviso, out imposible);
            info.Aviso    = aviso;
            info.Imposible = imposible;

            return info;
        }

        /// <summary>Restaura el respaldo a la base TEMPORAL indicada. Nunca toca otra base.</summary>
        public static void Restaurar(string cadena, string rutaBk, InfoRespaldo info,
                                      string nombreTmp, Action<int, string> progreso)
        {
            if (!EsTemporal(nombreTmp))
                throw new ArgumentException("Solo se puede restaurar a una base temporal (" + Prefijo + "…).");

            string carpeta = CarpetaDeDatos(cadena);
            string script  = ComandoRestaurar(nombreTmp, rutaBk, info.Posicion, info.Archivos, carpeta);

            using (var cn = new SqlConnection(cadena))
            {
                // Con STATS, SQL Server envía los porcentajes como mensajes de información:
                // así la ventana muestra avance real y no una barra muerta.
                cn.InfoMessage += delegate(object s, SqlInfoMessageEventArgs e)
                {
                    if (progreso == null) return;
                    int? pct = Porcentaje(e.Message);
                    // -1 when the message has no percentage. The text is passed along all the
                    // same.
                    progreso(pct ?? -1, e.Message);
                };
                cn.Open();
                using (var cmd = new SqlCommand(script, cn))
                {
                    // Los respaldos grandes pueden tardar mucho: 0 = sin límite, para no
                    // abortar a medio camino.
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Quita una base temporal (las que el programa creó antes y se quedaron).
        /// NUNCA se borra una base que no sea temporal, aunque alguien le pase el nombre.</summary>
        public static void Eliminar(string cadena, string nombreTmp)
        {
            // The last barrier before a DROP: any name without the exact prefix and character set
            // is rejected.
            if (!EsTemporal(nombreTmp))
                throw new ArgumentException("Solo se pueden borrar las bases temporales de la importación (" + Prefijo + "…), nunca otra base.");

            string b    = EldatroSql.Cita(nombreTmp);
            string script =
                "USE master;\n" +
                    "IF EXISTS (SELECT 1 FROM master.dbo.sysdatabases WHERE name = " + Literal(nombreTmp) + ")\n" +
                "BEGIN\n" +
                "  ALTER DATABASE " + b + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE;\n" +
                "  DROP DATABASE " + b + ";\n" +
                "END";

            using (var cn = new SqlConnection(cadena))
            {
                cn.Open();
                using (var cmd = new SqlCommand(script, cn))
                {
                    cmd.CommandTimeout = 300;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Las bases temporales que quedaron de una importación anterior
        /// (por ejemplo, si la app se cerró a media restauración). Solo las de la importación.</summary>
        public static List<string> Huerfanas(string cadena)
        {
            var lista = new List<string>();
            using (var cn = new SqlConnection(cadena))
            {
                cn.Open();
                // Solo las que lleven el prefijo: se filtra en la consulta y se vuelve a
                // comprobar cada nombre aquí.
                using (var cmd = new SqlCommand(
                    "SELECT name FROM master.dbo.sysdatabases WHERE name LIKE 'vf[_]import[_]tmp[_]%'", cn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string n = Convert.ToString(r[0]);
                        // The filter is applied again with the regex, because LIKE lets through
                        // names with characters that Cita and the DROP must not receive.
                        if (EsTemporal(n)) lista.Add(n);
                    }
            }
            return lista;
        }
    }
}
