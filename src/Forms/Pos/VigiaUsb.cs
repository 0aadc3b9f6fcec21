using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using VentaFacil.Data;

namespace VentaFacil.Forms.Pos
{
    /// <summary>Lo que la vigilancia encontró en la memoria USB.</summary>
    internal class HallazgoUsb
    {
        public string Ruta;          // el .vfenvio o el .vfacuse
        public string Texto;         // lo que se le dice a quien atienda
        public bool EsAcuse;
        public long Hasta;           // el envío más nuevo que trae
    }

    /// <summary>
    /// Vigilancia de la memoria USB. El cajero trae la USB en la mano: no es lógico que además tenga
    /// que ir al Respaldo a buscar si la USB trae algo. Esto revisa la USB solo, en segundo plano, y
    /// le avisa a quien esté usando el programa: "la USB trae el envío del viernes en la noche", y el
    /// botón para aplicarlo.
    ///
    /// En vez de vigilar un directorio, se revisa al llegar el aviso de Windows de que se conectó
    /// una unidad.
    /// </summary>
    internal static class VigiaUsb
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int Llego = 0x8000;      // se conectó una unidad
        private const int SeFue = 0x8004;      // se desconectó una unidad

        private static int _buscando;

        /// <summary>
        /// ¿El mensaje del sistema es "se conectó una USB / se desconectó una USB"?
        /// Windows avisa de muchas cosas con este mensaje; interesan solo las unidades.
        /// </summary>
        private static bool EsUnidad(ref Message m, int evento)
        {
            // Only the device-change message is handled; every other window message falls through
            // as not ours.
            if (m.Msg != WM_DEVICECHANGE) { return false; }
            // The event code is compared as a 64-bit number so the check holds in both 32- and
            // 64-bit processes.
            if (m.WParam.ToInt64() != evento) { return false; }
            // Some device-change events carry no header; reading from a zero pointer would fault.
            if (m.LParam == IntPtr.Zero) { return false; }
            // DEV_BROADCAST_HDR.dbch_devicetype: 2 = unidades (volúmenes). No leemos todo el registro,
            // bastan los primeros 8 bytes: tamaño (4) y este tipo (4).
            int tipo = Marshal.ReadInt32(m.LParam, 4);
            // Type 2 is the volume header; ports and other device classes share this message and
            // are ignored.
            return tipo == 2;
        }

        /// <summary>
        /// True only for a volume arrival; the caller decides when to start Buscar.
        /// </summary>
        public static bool Conectaron(ref Message m) { return EsUnidad(ref m, Llego); }
        public static bool Quitaron(ref Message m) { return EsUnidad(ref m, SeFue); }

        /// <summary>
        /// Busca en las USB: un .vfenvio (si esto es una tienda) o un .vfacuse (si esto es la Oficina).
        /// Espera un poco porque apenas conectado Windows todavía no monta la unidad — y va en un hilo
        /// aparte, porque revisar la USB no puede trabarle al cajero lo que está cobrando.
        /// </summary>
        public static void Buscar(Control ventana, int esperaMs, Action<HallazgoUsb> avisar)
        {
            // Solo una vigilancia a la vez. Windows avisa varias veces seguidas cuando se conecta (uno
            // por unidad o por partición), y sin esto se prendían varios hilos que se pisaban.
            if (Interlocked.Exchange(ref _buscando, 1) == 1) { return; }
            // The flag is already 1 here, and only this thread's finally resets it, so an early
            // failure must not skip that reset.
            var hilo = new Thread(delegate ()
            {
                HallazgoUsb h = null;
                try
                {
                    // The delay gives Windows time to mount the volume before it is searched; too
                    // short a wait finds no files.
                    Thread.Sleep(esperaMs);
                    h = Mirar();
                }
                catch (Exception ex) { Log.Error(ex, "Buscar envíos en la USB"); }
                finally { Interlocked.Exchange(ref _buscando, 0); }
                if (h == null) { return; }
                try
                {
                    // The worker may outlive the window; BeginInvoke needs a live handle, and the
                    // window can still close between this check and the call.
                    if (ventana.IsHandleCreated && !ventana.IsDisposed)
                    {
                        // avisar always runs on the window's UI thread, never on this worker.
                        ventana.BeginInvoke(new Action(() => avisar(h)));
                    }
                }
                catch (InvalidOperationException) { /* se cerró la ventana mientras tanto */ }
            });
            // A background thread does not keep the program alive on exit while a search is
            // sleeping or reading.
            hilo.IsBackground = true;
            hilo.Name = "VentaFacil-usb";
            hilo.Start();
        }

        private static HallazgoUsb Mirar()
        {
            if (Envios.EsTienda)
            {
                // El más nuevo de lo que traiga la USB.
                NovedadEnvio nov = null;
                string dondeNov = null;
                // At most 20 files are opened, so a stick full of old sends stays quick to check.
                foreach (string f in Forms.Admin.EnvioUtil.BuscarEnUsb("*.vfenvio").Take(20))
                {
                    NovedadEnvio n = Envios.Novedad(f);
                    // Files that Envios.Novedad rejects give null and are skipped, so one bad file
                    // does not hide the rest.
                    if (n == null) { continue; }
                    // Strictly greater keeps the first file found when two share the same Hasta.
                    if (nov == null || n.Hasta > nov.Hasta) { nov = n; dondeNov = f; }
                }
                if (nov != null)
                {
                    return new HallazgoUsb
                    {
                        Ruta = dondeNov,
                        Texto = "La USB trae el envío " + nov.Num + " de la oficina (" + nov.Cambios
                                + (nov.Cambios == 1 ? " cambio)" : " cambios)")
                    };
                }
                // A store only looks for sends; it never reports store receipts.
                return null;
            }
            if (Envios.EsOficina)
            {
                foreach (string f in Forms.Admin.EnvioUtil.BuscarEnUsb("*.vfacuse").Take(20))
                {
                    // The office stops at the first receipt AcuseNuevo accepts, not the newest
                    // one.
                    if (Envios.AcuseNuevo(f))
                    {
                        return new HallazgoUsb { Ruta = f, EsAcuse = true,
                                                 Texto = "La USB trae un reporte nuevo de la tienda" };
                    }
                }
            }
            return null;
        }
    }
}
