/*
 * Keeps the SQLite file location and connection string as static state that PrepararRutas sets, so
 * it must run before Abrir or any helper that opens a connection; Inicializar does this first.
 * Inicializar picks a writable folder, rejects an existing file that fails its health check, then
 * creates the schema, seeds data only for a new file, and migrates. The Exec, Scalar and Lista
 * helpers each have an overload that opens and disposes its own connection and one that reuses a
 * caller's connection and transaction. Readers map NULL to defaults, and Respaldar makes hot
 * copies and prunes old automatic ones.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace VentaFacil.Data
{
    /// <summary>
    /// Conexión y comandos a SQLite. Cada operación abre su propia
    /// conexión.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Stays null until PrepararRutas runs, so Abrir must not be called before it.
        /// </summary>
        static string _cadena;
        public static string Carpeta { get; private set; }
        public static string Archivo { get; private set; }

        public static void PrepararRutas()
        {
            Carpeta = ElegirCarpetaDatos();
            Archivo = Path.Combine(Carpeta, "ventafacil.db");
            // Foreign Keys=True turns on reference checks for every connection opened from this
            // string, WAL lets readers work alongside a writer, and BusyTimeout waits up to 5000
            // ms on a locked file instead of failing at once.
            _cadena = "Data Source=" + Archivo + ";Version=3;" +
                      "Foreign Keys=True;Journal Mode=WAL;Synchronous=Full;BusyTimeout=5000";
        }

        public static void Inicializar()
        {
            PrepararRutas();
            Directory.CreateDirectory(Carpeta);

            // Checked before Abrir, because opening the connection creates the file and it would
            // then always exist.
            bool nueva = !File.Exists(Archivo);
            if (!nueva)
            {
                // Revisa la integridad antes de tocar nada.
                string salud = Salud.Revisar(Archivo);
                // Any answer other than the exact text "ok" stops start-up before the schema is
                // touched.
                if (salud != "ok") throw new BaseDanadaException(salud);
            }

            using (SQLiteConnection cn = Abrir())
            {
                Esquema.Crear(cn);
                // Seed data goes only into a newly created file, while Crear and Migrar run on
                // every start and so must be safe to repeat.
                if (nueva) Esquema.DatosIniciales(cn);
                Esquema.Migrar(cn);
            }
        }

        static string ElegirCarpetaDatos()
        {
            // Junto al programa; si ahí no se puede escribir, queda en
            // datos compartidos.
            string junto = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos");
            try
            {
                // Writing and deleting a probe file proves the folder is writable; an existing
                // folder may still be read-only.
                Directory.CreateDirectory(junto);
                string prueba = Path.Combine(junto, ".prueba");
                File.WriteAllText(prueba, "ok");
                File.Delete(prueba);
                return junto;
            }
            catch
            {
                // Any failure falls back to the shared application data folder, which is not
                // probed; Inicializar creates it.
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), "VentaFacil");
            }
        }

        public static SQLiteConnection Abrir()
        {
            // The caller owns the open connection and must dispose it.
            var cn = new SQLiteConnection(_cadena);
            cn.Open();
            return cn;
        }

        // ------------------------------------------------- ejecución

        static void Parametros(SQLiteCommand cmd, object[] args)
        {
            // Arguments bind by position, so Exec("UPDATE t SET a=@p0 WHERE id=@p1", "x", 5) sets
            // @p0 to "x" and @p1 to 5; a null element is stored as SQL NULL.
            if (args == null) return;
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        }

        public static int Exec(string sql, params object[] args)
        {
            // The connection closes on return, so work that must share a transaction needs the
            // overload taking cn and tx.
            using (SQLiteConnection cn = Abrir()) return Exec(cn, null, sql, args);
        }

        public static int Exec(SQLiteConnection cn, SQLiteTransaction tx,
                               string sql, params object[] args)
        {
            using (var cmd = new SQLiteCommand(sql, cn, tx))
            {
                Parametros(cmd, args);
                return cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (SQLiteConnection cn = Abrir()) return Scalar(cn, null, sql, args);
        }

        public static object Scalar(SQLiteConnection cn, SQLiteTransaction tx,
                                    string sql, params object[] args)
        {
            using (var cmd = new SQLiteCommand(sql, cn, tx))
            {
                Parametros(cmd, args);
                object v = cmd.ExecuteScalar();
                // Both a NULL value and an empty result come back as null.
                return v == DBNull.Value ? null : v;
            }
        }

        /// <summary>Inserta y devuelve el id autoincremental.</summary>
        public static long InsertId(SQLiteConnection cn, SQLiteTransaction tx,
                                    string sql, params object[] args)
        {
            Exec(cn, tx, sql, args);
            // last_insert_rowid is per connection, so it has to run on the same cn right after the
            // insert; a fresh connection would report 0.
            return Convert.ToInt64(Scalar(cn, tx, "SELECT last_insert_rowid()"));
        }

        // ------------------------------------------------- lectura

        public static DataTable Tabla(string sql, params object[] args)
        {
            using (SQLiteConnection cn = Abrir())
            using (var cmd = new SQLiteCommand(sql, cn))
            {
                Parametros(cmd, args);
                var dt = new DataTable();
                // The adapter loads every row into memory, so the table stays usable after the
                // connection closes.
                using (var da = new SQLiteDataAdapter(cmd)) da.Fill(dt);
                return dt;
            }
        }

        public static System.Collections.Generic.List<T> Lista<T>(
            string sql, Func<IDataRecord, T> mapear, params object[] args)
        {
            using (SQLiteConnection cn = Abrir())
                return Lista(cn, null, sql, mapear, args);
        }

        public static System.Collections.Generic.List<T> Lista<T>(
            SQLiteConnection cn, SQLiteTransaction tx, string sql,
            Func<IDataRecord, T> mapear, params object[] args)
        {
            var resultado = new System.Collections.Generic.List<T>();
            using (var cmd = new SQLiteCommand(sql, cn, tx))
            {
                Parametros(cmd, args);
                // mapear runs once per row while the reader is open, so it must copy values out
                // rather than keep the record.
                using (SQLiteDataReader r = cmd.ExecuteReader())
                    while (r.Read()) resultado.Add(mapear(r));
            }
            return resultado;
        }

        // ------------------------------------------------- lectura segura

        public static string S(IDataRecord r, string col)
        { object v = r[col]; return v == DBNull.Value ? "" : Convert.ToString(v); }

        /// <summary>
        /// NULL reads as 0 here, as "" in S and MinValue in F, so a missing value looks like zero
        /// or empty.
        /// </summary>
        public static long L(IDataRecord r, string col)
        { object v = r[col]; return v == DBNull.Value ? 0 : Convert.ToInt64(v); }

        public static decimal D(IDataRecord r, string col)
        { return VentaFacil.Core.Dinero.Leer(r[col]); }

        public static decimal Dec(object v) { return VentaFacil.Core.Dinero.Leer(v); }

        /// <summary>
        /// True only for a non-NULL value that converts to a non-zero integer.
        /// </summary>
        public static bool B(IDataRecord r, string col)
        { object v = r[col]; return v != DBNull.Value && Convert.ToInt64(v) != 0; }

        /// <summary>
        /// NULL and text not matching FormatoFecha both yield DateTime.MinValue.
        /// </summary>
        public static DateTime F(IDataRecord r, string col)
        { object v = r[col]; return v == DBNull.Value ? DateTime.MinValue : Fecha(Convert.ToString(v)); }

        /// <summary>
        /// Fixed-width, largest unit first, so comparing stored dates as text orders them in time.
        /// </summary>
        public const string FormatoFecha = "yyyy-MM-dd HH:mm:ss";

        public static string Fecha(DateTime d)
        { return d.ToString(FormatoFecha, System.Globalization.CultureInfo.InvariantCulture); }

        public static DateTime Fecha(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s, FormatoFecha,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        /// <summary>
        /// Local time; no offset is stored.
        /// </summary>
        public static string Ahora() { return Fecha(DateTime.Now); }

        // ------------------------------------------------- respaldo

        /// <summary>Copia sin cerrar la base gracias al backup en caliente.
        /// Con <paramref name="destino"/> manda el archivo a la carpeta que
        /// pida el usuario y no toca los respaldos automáticos.</summary>
        public static string Respaldar(string destino = null)
        {
            // Automatic backups go under Carpeta, so PrepararRutas must have run.
            string carpeta = destino ?? Path.Combine(Carpeta, "respaldos");
            Directory.CreateDirectory(carpeta);
            string archivo = Path.Combine(carpeta,
                "ventafacil_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db");

            using (SQLiteConnection origen = Abrir())
            using (var copia = new SQLiteConnection("Data Source=" + archivo + ";Version=3;"))
            {
                copia.Open();
                // A page count of -1 copies the whole "main" database in one step while other
                // connections can stay open.
                origen.BackupDatabase(copia, "main", "main", -1, null, 0);
            }
            // Pruning applies only to the automatic folder, so files in a user-chosen folder are
            // never deleted.
            if (destino == null)
            {
                string[] archivos = Directory.GetFiles(carpeta, "ventafacil_*.db");
                // A file that cannot be deleted is skipped and offered again on the next automatic
                // backup.
                foreach (string viejo in Sobrantes(new System.Collections.Generic.List<string>(archivos)))
                    try { File.Delete(viejo); } catch { /* en uso: se limpia en otra pasada */ }
            }
            return archivo;
        }

        /// <summary>
        /// Decide qué respaldos se borran, a partir de los nombres
        /// (ventafacil_yyyyMMdd_HHmmss.db, nunca de fechas de archivo).
        /// Conserva los 30 más recientes y, de lo demás, el más reciente
        /// de cada uno de los 30 días más recientes.
        /// </summary>
        public static System.Collections.Generic.List<string> Sobrantes(
            System.Collections.Generic.IEnumerable<string> archivos)
        {
            var lista = new System.Collections.Generic.List<string>(archivos);
            // Sorting names descending puts the newest first because the timestamp part is
            // fixed-width.
            lista.Sort((a, b) =>
                string.CompareOrdinal(Path.GetFileName(b), Path.GetFileName(a)));
            var sobrantes = new System.Collections.Generic.List<string>();
            var dias = new System.Collections.Generic.HashSet<string>();
            for (int i = 0; i < lista.Count; i++)
            {
                string nombre = Path.GetFileName(lista[i]);
                // The first 19 characters are "ventafacil_" (11) plus the 8-digit date, so all
                // copies from one day share this key.
                string dia = nombre.Length >= 19 ? nombre.Substring(0, 19) : nombre;
                // Once 30 days are recorded, no file counts as a day's first; Add also returns
                // false for a day already seen, including days of the 30 newest files.
                bool primeroDelDia = dias.Count < 30 && dias.Add(dia);
                // Example: with 35 files where the newest 30 cover days A and B and the rest are
                // two of B then three of C, both B files go, the first C file stays, and the other
                // two C files go.
                if (i >= 30 && !primeroDelDia) sobrantes.Add(lista[i]);
            }
            return sobrantes;
        }
    }
}
