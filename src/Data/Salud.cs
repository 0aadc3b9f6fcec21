using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace VentaFacil.Data
{
    /// <summary>
    /// Lo que se usa cuando ya pasó lo peor: el archivo de datos del TPV amaneció
    /// malo y hay que volver a una copia buena. Revisa archivos con
    /// <c>PRAGMA quick_check</c>, lista los respaldos que pasan la revisión y
    /// restaura uno de ellos guardando aparte el archivo dañado.
    /// </summary>
    public static class Salud
    {
        /// <summary>Lo que dice SQLite sobre el archivo: "ok" si está bien, o el mensaje
        /// del problema.</summary>
        public static string Revisar(string archivo)
        {
            // Checked first because opening a missing path would create an empty database instead
            // of failing.
            if (!File.Exists(archivo)) return "No existe el archivo de datos.";
            try
            {
                using (var cn = new SQLiteConnection("Data Source=" + archivo + ";Version=3;"))
                {
                    cn.Open();
                    using (var cmd = new SQLiteCommand("PRAGMA quick_check", cn))
                    {
                        // quick_check returns "ok" on its first row when there are no problems.
                        // Otherwise ExecuteScalar only gives the first problem message.
                        string resultado = Convert.ToString(cmd.ExecuteScalar());
                        return string.Equals(resultado, "ok", StringComparison.OrdinalIgnoreCase)
                            ? "ok" : resultado;
                    }
                }
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Las copias que SQLite acepta al revisarlas (<c>quick_check</c> en verde),
        /// de más reciente a más vieja. Así no se le ofrece a la dueña una copia ya dañada.
        /// </summary>
        public static List<string> RespaldosBuenos()
        {
            var lista = new List<string>();
            string carpeta = Path.Combine(Db.Carpeta, "respaldos");
            if (!Directory.Exists(carpeta)) return lista;
            // Includes ultimo.db, the close copies if they are stored here, and any danada_ files,
            // which are skipped below.
            var archivos = new List<string>(Directory.GetFiles(carpeta, "*.db"));
            // Más reciente primero. Se ordena por LastWriteTime y no por el nombre, para
            // que una copia vieja con un nombre que va antes no quede por encima.
            archivos.Sort((a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
            foreach (var a in archivos)
            {
                // Lo que se quita de lado no se ofrece de vuelta.
                if (Path.GetFileName(a).StartsWith("danada_", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Each candidate is opened and checked, so the cost grows with the number and size
                // of the copies.
                if (Revisar(a) != "ok") continue;
                lista.Add(a);
            }
            return lista;
        }

        /// <summary>Cambia el archivo de datos por la copia que se indica y deja copiado el
        /// que estaba, por si acaso.</summary>
        /// <returns>La ruta del archivo que se hizo a un lado.</returns>
        public static string Restaurar(string respaldo)
        {
            // Soltar las conexiones a la base dañada antes de tocar el archivo.
            SQLiteConnection.ClearAllPools();

            string carpeta = Path.Combine(Db.Carpeta, "respaldos");
            Directory.CreateDirectory(carpeta);
            // Timestamped to the second, so two restores in the same second would overwrite each
            // other, because of overwrite: true.
            string hueco = Path.Combine(carpeta, "danada_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db");

            // Lo que se reemplaza no se borra: se guarda aparte por si hiciera falta.
            if (File.Exists(Db.Archivo))
                File.Copy(Db.Archivo, hueco, overwrite: true);
            // Y los cambios que todavía están en el WAL, por si acaso.
            if (File.Exists(Db.Archivo + "-wal"))
                File.Copy(Db.Archivo + "-wal", hueco + "-wal", overwrite: true);

            // El -wal y el -shm tienen que desaparecer junto con la base dañada. Si
            // sobrevivieran junto a la copia buena, SQLite los aplicaría y rehacería la
            // base con los cambios de la dañada.
            foreach (var sufijo in new[] { "", "-wal", "-shm" })
                if (File.Exists(Db.Archivo + sufijo))
                    File.Delete(Db.Archivo + sufijo);

            // At this point the damaged database has already been moved aside and deleted. If this
            // copy fails, Db.Archivo does not exist, and only the danada_ file holds the data.
            File.Copy(respaldo, Db.Archivo, overwrite: true);

            // Checked after replacing, so a backup that went bad after being listed is reported.
            // The danada_ copy remains anyway.
            string comprobacion = Revisar(Db.Archivo);
            if (comprobacion != "ok")
                throw new IOException("El respaldo tampoco se pudo leer: " + comprobacion);
            return hueco;
        }
    }
}
