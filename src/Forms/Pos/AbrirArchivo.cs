using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace VentaFacil.Forms.Pos
{
    /// <summary>
    /// Abrir un archivo con doble clic desde el Explorador.
    ///
    /// Si llega un .vfenvio o un .vfacuse por correo o por la USB, la persona no tiene por qué buscarlo
    /// dentro de VentaFácil: le da doble clic y el programa le pregunta. Así funcionan los archivos
    /// de todo el mundo, y no se inventa nada.
    /// </summary>
    internal static class AbrirArchivo
    {
        /// <summary>
        /// The user name is part of the pipe name, so each Windows session on the PC has its own
        /// channel.
        /// </summary>
        private static readonly string Canal = "VentaFacil_Abrir_" + Environment.UserName;
        private static readonly object _cerrojo = new object();
        private static string _pendiente;
        private static Action<string> _alRecibir;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int proceso);

        /// <summary>El archivo con el que se abrió, si lo hubo.</summary>
        public static string De(System.Collections.Generic.IEnumerable<string> args)
        {
            // Only the first argument ending in a known extension is taken; the rest are ignored.
            return args.FirstOrDefault(EsEnvioOAcuse);
        }

        private static bool EsEnvioOAcuse(string a)
        {
            // The extension is checked without regard to case, so ".VFENVIO" from some mail
            // clients also opens.
            return a != null && (a.EndsWith(".vfenvio",
                                StringComparison.OrdinalIgnoreCase)
                              || a.EndsWith(".vfacuse",
                                StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Manda la ruta a la ventana que ya está abierta, para no abrir una segunda.
        /// Devuelve false si no había nadie escuchando.
        /// </summary>
        public static bool Mandar(string ruta)
        {
            try
            {
                // Se autoriza a la instancia abierta a pasar a primer plano, para que muestre el archivo.
                AllowSetForegroundWindow(-1);   // ASFW_ANY
                using (var p = new NamedPipeClientStream(".", Canal, PipeDirection.Out))
                {
                    // Waits at most 3 seconds; if no copy is listening, the exception leads to
                    // false and the caller can open a window itself.
                    p.Connect(3000);
                    byte[] b = Encoding.UTF8.GetBytes(ruta);
                    p.Write(b, 0, b.Length);
                    p.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                Data.Log.Error(ex, "Pasar el archivo a VentaFácil abierto");
                return false;
            }
        }

        /// <summary>Espera archivos que lleguen mientras el programa está abierto.</summary>
        public static void Escuchar()
        {
            var hilo = new Thread(delegate ()
            {
                int seguidas = 0;       // que un error de Windows no lo deje girando para siempre
                // After 20 failures in a row the listener stops for good; one success resets the
                // count.
                while (seguidas < 20)
                {
                    try
                    {
                        // A new server is made for each message, so senders are served one at a
                        // time, each with its own connection.
                        using (var p = new NamedPipeServerStream(Canal, PipeDirection.In))
                        {
                            p.WaitForConnection();
                            using (var m = new MemoryStream())
                            {
                                byte[] b = new byte[1024];
                                int n;
                                // Reading stops once about 8 KB has arrived; a longer message is
                                // cut short and will likely fail the extension check in Llego.
                                while ((n = p.Read(b, 0, b.Length)) > 0 && m.Length < 8192)
                                {
                                    m.Write(b, 0, n);
                                }
                                Llego(Encoding.UTF8.GetString(m.ToArray()));
                            }
                        }
                        seguidas = 0;
                    }
                    catch (Exception ex)
                    {
                        seguidas++;
                        // Only the first error of a run is logged, so a repeating fault does not
                        // fill the log.
                        if (seguidas == 1) { Data.Log.Error(ex, "Escuchar archivos"); }
                        Thread.Sleep(1000);
                    }
                }
            });
            hilo.IsBackground = true;
            hilo.Name = "VentaFacil-abrir";
            hilo.Start();
        }

        /// <summary>Llegó un archivo. Si nadie atendió todavía, se guarda para después.</summary>
        public static void Llego(string ruta)
        {
            // Text that is not a .vfenvio or .vfacuse path is dropped here, whatever its source.
            if (!EsEnvioOAcuse(ruta)) { return; }
            Action<string> a;
            lock (_cerrojo)
            {
                a = _alRecibir;
                // Only the last file that arrives before the window is ready is kept; earlier ones
                // are replaced.
                if (a == null) { _pendiente = ruta; return; }
            }
            // The callback runs outside the lock and on the calling thread, often the pipe thread,
            // so it must move to the UI itself.
            a(ruta);
        }

        /// <summary>
        /// La ventana principal se anuncia. Devuelve el archivo que quedó esperando porque todavía
        /// no había ventana, para que ella lo atienda apenas termine de cargar.
        /// </summary>
        public static string Listo(Action<string> alRecibir)
        {
            lock (_cerrojo)
            {
                // Setting the callback and taking the pending file under one lock means a file
                // that arrives at the same moment is neither lost nor handled twice.
                _alRecibir = alRecibir;
                string p = _pendiente;
                _pendiente = null;
                return p;
            }
        }
    }
}
