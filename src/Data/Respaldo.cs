using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using System.Threading;

namespace VentaFacil.Data
{
    /// <summary>
    /// Respaldos automáticos de la base de datos.
    ///
    /// Porqué es delicado: la base está en modo WAL, así que los datos más recientes
    /// están en el archivo -wal y NO se ven copiando solo el archivo .db (eso daría un
    /// respaldo viejo o, peor, incompleto). Para una copia segura se usa la "Online
    /// Backup API" de SQLite (BackupDatabase), que copia todo bien aunque se esté
    /// escribiendo.
    ///
    /// Qué se hace:
    ///   · Cuando se pide, un hilo de fondo hace una copia con la API y la deja en la
    ///     carpeta "respaldos" de los datos (<see cref="NombreUltimo"/>). Si hay una
    ///     carpeta de respaldo configurada, también la copia ahí.
    ///   · Nunca se apila. Lo más reciente siempre se guarda sobre el mismo archivo.
    ///   · Al cerrar (<see cref="AlCerrar"/>) se hace un respaldo comprobado y en la
    ///     carpeta de respaldo queda uno por día (VentaFacil_AAAA-MM-DD.db, máximo 60).
    /// </summary>
    public static class Respaldo
    {
        /// <summary>
        /// Set by Pedir and cleared by the worker before it writes, so a request that arrives
        /// during a copy sets it again and causes one more pass. Volatile so the worker reads the
        /// latest value without a lock.
        /// </summary>
        private static volatile bool _pendiente;
        private static Thread        _hilo;
        private static readonly object _cerrojo = new object();
        /// <summary>
        /// Auto-reset: several Set calls before one WaitOne wake the worker once, which is how a
        /// burst of requests becomes a single copy.
        /// </summary>
        private static readonly AutoResetEvent _senal = new AutoResetEvent(false);

        /// <summary>Nombre de la copia automática del momento. Va siempre sobre el mismo
        /// archivo y se actualiza solo.</summary>
        public const string NombreUltimo = "ultimo.db";

        /// <summary>Arranca (una sola vez) el hilo que respalda. Es un hilo de fondo: corre
        /// sin que nadie lo espere; si una copia falla, se anota y sigue esperando.</summary>
        public static void Iniciar()
        {
            // The check and the assignment are not locked, so two threads calling this at the same
            // moment could each start a thread. It is meant to be called from a single place.
            if (_hilo != null) return;
            _hilo = new Thread(Bucle) { IsBackground = true, Name = "VentaFacil-respaldo" };
            _hilo.Start();
        }

        /// <summary>Le pide al hilo que respalde lo antes posible. No bloquea. Si varios
        /// cambios llegan juntos, igual se hace UNA sola copia.</summary>
        public static void Pedir() { _pendiente = true; _senal.Set(); }

        /// <summary>Al cerrar: si quedó una copia pedida sin hacer, se hace ahora.</summary>
        public static void Final()
        {
            try
            {
                if (_pendiente)
                {
                    // It is cleared before writing, so if Escribir throws the request is not
                    // retried. It is logged and dropped.
                    _pendiente = false;
                    Escribir();
                }
            }
            catch (Exception ex) { Log.Error(ex, "Respaldo al cerrar"); }
        }

        private static void Bucle()
        {
            while (true)
            {
                _senal.WaitOne();          // duerme hasta que lo pidan...
                // Requests that arrive during these 250 ms only set the flag again; the copy below
                // covers them, and the event may wake the loop once more, where the flag check
                // skips it.
                Thread.Sleep(250);         // ...y deja que se junten varios cambios seguidos
                // The event can be left signalled with the flag already cleared, for example by a
                // Pedir that landed before the previous copy. Without this check that wake-up
                // would make a pointless extra copy.
                if (!_pendiente) continue;
                _pendiente = false;
                try { Escribir(); }
                catch (Exception ex) { Log.Error(ex, "Respaldo automático"); }
            }
        }

        private static void Escribir()
        {
            // The same lock as in AlCerrar's copy to NombreUltimo, so the worker and the close
            // never delete, move or overwrite ultimo.db at the same moment.
            lock (_cerrojo)
            {
                string carpeta = Path.Combine(Db.Carpeta, "respaldos");
                Directory.CreateDirectory(carpeta);
                // Se escribe primero a un temporal y luego se pone en su lugar, para que
                // nunca quede a medias la copia buena anterior.
                string tmp = Path.Combine(carpeta, "ultimo.tmp");
                string fin = Path.Combine(carpeta, NombreUltimo);
                // A tmp left behind by an interrupted run would be an old or half-written
                // database. BackupDatabase must start from a new, empty file.
                if (File.Exists(tmp)) File.Delete(tmp);
                using (var origen = Db.Abrir())
                using (var destino = new SQLiteConnection("Data Source=" + tmp + ";Version=3;"))
                {
                    destino.Open();
                    // Page count -1 copies every page in one step, and a null callback means no
                    // progress reporting. The copy includes what is still in the origin's WAL.
                    origen.BackupDatabase(destino, "main", "main", -1, null, 0);
                }
                // File.Move fails if the target exists, hence the delete first. Between the delete
                // and the move there is a short gap where only ultimo.tmp exists.
                if (File.Exists(fin)) File.Delete(fin);
                File.Move(tmp, fin);
                // The export result is ignored here. A failed copy to the owner's folder is
                // already logged inside Exportar.
                Exportar(fin, "VentaFacil_ultimo.db");
            }
        }

        /// <summary>Copia un archivo de respaldo a la carpeta elegida por la dueña, para que
        /// viaje con el resto de sus respaldos (por ejemplo, la carpeta de copias en la
        /// nube). Si la carpeta no se puede, no estorba: el respaldo ya está hecho en
        /// la carpeta de datos y eso es lo importante.</summary>
        public static bool Exportar(string archivo, string nombreDestino)
        {
            // A null Config or an empty folder both mean "no folder chosen", which counts as
            // success, so callers only see false on a real copy failure.
            string carpeta = VentaFacil.Core.Config.Actual == null ? "" :
                             VentaFacil.Core.Config.Actual.CarpetaRespaldo;
            if (string.IsNullOrEmpty(carpeta)) return true;    // no eligió carpeta: todo bien
            try
            {
                Directory.CreateDirectory(carpeta);
                // Overwrite keeps one file per destination name. VentaFacil_ultimo.db is always
                // replaced, and the daily file is replaced within the same day.
                File.Copy(archivo, Path.Combine(carpeta, nombreDestino), overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Copia a carpeta de respaldo " + carpeta);
                return false;
            }
        }

        /// <summary>Nombre del respaldo de HOY. Un solo archivo por día, para que un
        /// cajero que entra y sale no llene la carpeta.</summary>
        public static string NombreDelDia =>
            "VentaFacil_" + DateTime.Now.ToString("yyyy-MM-dd") + ".db";

        /// <summary>Se pone en True cuando el TPV termino de cerrar la caja y guardo el
        /// respaldo.</summary>
        public static bool CierreHecho { get; private set; }

        /// <summary>
        /// Runs the close backup: write it, check it with quick_check, make it ultimo.db and export
        /// it. It throws IOException if the check fails, and CierreHecho stays false. The paso
        /// callback only receives status texts for the window.
        /// </summary>
        public static Cierre AlCerrar(Action<string> paso)
        {
            // A null callback becomes an empty delegate so the paso(...) calls below never need a
            // check.
            if (paso == null) paso = delegate { };
            // Lo que quedo pedido en segundo plano ya no hace falta: el respaldo del
            // cierre lo cubre.
            _pendiente = false;
            var info = new Cierre { Carpeta = VentaFacil.Core.Config.Actual == null ? "" :
                                              VentaFacil.Core.Config.Actual.CarpetaRespaldo };

            paso("Haciendo respaldo…");
            // The file comes from Db.Respaldar, and the check below is run on that same file
            // before it replaces anything.
            info.Archivo = Db.Respaldar(null);

            paso("Comprobando el respaldo…");
            // Anything other than the exact "ok" from Salud.Revisar is the error text itself, and
            // it goes into the exception message.
            string prueba = Salud.Revisar(info.Archivo);
            if (prueba != "ok")
            {
                // Uno malo no sirve para nada: mejor no cerrar que guardar humo. Se quita
                // para que no quede una copia inservible dando una falsa sensación de
                // seguridad, y se le avisa con claridad.
                try { File.Delete(info.Archivo); } catch (IOException) { }
                // A copy that fails the check never reaches ultimo.db or the owner's folder,
                // because it is thrown before those steps.
                throw new IOException("El respaldo no se pudo comprobar: " + prueba);
            }

            // El respaldo comprobado pasa a ser también la copia automática más reciente.
            lock (_cerrojo)
                File.Copy(info.Archivo,
                    Path.Combine(Db.Carpeta, "respaldos", NombreUltimo), overwrite: true);
            // With no folder configured, CopiaBien stays at its default true, so the window only
            // warns when a folder exists and the copy failed.
            if (!string.IsNullOrEmpty(info.Carpeta))
            {
                paso("Copiando a la carpeta de respaldos…");
                // La copia a la carpeta del dueño (OneDrive, red, etc.) es extra y
                // opcional.
                info.CopiaBien = Exportar(info.Archivo, "VentaFacil_ultimo.db");
                // Un archivo por día. Si hoy ya había salido, este lo REEMPLAZA
                // (es el mismo "último de hoy" de siempre). Si no, se añade uno
                // nuevo para ese día.
                if (info.CopiaBien) info.CopiaBien = Exportar(info.Archivo, NombreDelDia);
                // La carpeta de respaldos del dueño no crece sola sin límite: se
                // conservan los últimos 60 archivos por día (solo los diarios, no
                // el "ultimo"). El orden por nombre es el orden por fecha.
                if (info.CopiaBien) try
                {
                    // The mask matches only the daily names. VentaFacil_ultimo.db and other files
                    // are never deleted here.
                    var viejos = new List<string>(
                        Directory.GetFiles(info.Carpeta, "VentaFacil_????-??-??.db"));
                    // With yyyy-MM-dd names, ordinal order is date order, so the oldest come
                    // first. For example, with 63 files the first 3 are deleted.
                    viejos.Sort(StringComparer.Ordinal);
                    // With 60 files or fewer, Count - 60 is zero or negative and nothing is
                    // deleted.
                    for (int i = 0; i < viejos.Count - 60; i++)
                        File.Delete(viejos[i]);
                }
                catch (Exception ex) { Log.Error(ex, "Limpiar respaldos viejos"); }
            }

            CierreHecho = true;
            return info;
        }

        /// <summary>Resultado del respaldo de cierre.</summary>
        public class Cierre
        {
            /// <summary>Archivo del respaldo comprobado.</summary>
            public string Archivo = "";
            /// <summary>Si también SE pudo copiar a la carpeta del dueño. Es solo un lujo;
            /// si no, el respaldo sigue bien guardado.</summary>
            public bool CopiaBien = true;
            /// <summary>Carpeta de respaldo del dueño, para que la ventana lo avise solo si
            /// de verdad hay una y no se pudo usar.</summary>
            public string Carpeta = "";
        }
    }
}
