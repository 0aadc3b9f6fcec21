using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Forms.Admin;
using VentaFacil.Forms.Licenciamiento;
using VentaFacil.Forms.Pos;
using VentaFacil.Forms.Reparar;
using VentaFacil.UI;

namespace VentaFacil
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // El acceso "Reparar VentaFácil" abre el programa con /reparar.
            if (args.Any(a => a.Equals("/reparar", StringComparison.OrdinalIgnoreCase))) { FormReparar.Ejecutar(); return; }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string archivo = AbrirArchivo.De(args);

            bool unico;
            // El mismo nombre que busca 'Reparar VentaFácil' para no tocar la base mientras se vende.
            using (new Mutex(true, "VentaFacil_PDV_Unico", out unico))
            {
                // Ya hay un VentaFácil abierto: se le pasa el archivo y ésta termina.
                if (!unico) { if (archivo != null) AbrirArchivo.Mandar(archivo); return; }
                AbrirArchivo.Escuchar();
                if (archivo != null) AbrirArchivo.Llego(archivo);

                if (!PrepararDatos()) return;
                if (!FormLicencia.Comprobar()) return;

                Version v = typeof(Program).Assembly.GetName().Version;
                string version = v.Major + "." + v.Minor;
                if (PrimeraVez.EsInstalacionNueva())
                {
                    Sesion.Usuario = UsuarioRepo.Validar("admin", "admin");
                    using (var f = new FormAsistente(true))
                    {
                        f.ShowDialog();
                        if (f.Restaurado) return;
                    }
                    // Una instalación nueva no es una actualización.
                    PrimeraVez.MarcarVista(version);
                }
                else
                {
                    using (var f = new FormLogin(false, null))
                    {
                        if (f.ShowDialog() != DialogResult.OK) return;
                        Sesion.Usuario = f.UsuarioValido;
                    }
                    if (PrimeraVez.HayQuePreguntar(version, Sesion.Usuario))
                    {
                        using (var f = new FormActualizado(version))
                            if (f.ShowDialog() == DialogResult.Yes)
                                using (var a = new FormAsistente(false)) a.ShowDialog();
                        PrimeraVez.MarcarVista(version);
                    }
                }

                Application.Run(new FormVenta());
                Respaldo.Final();
            }
        }

        /// <summary>
        /// Abre (o crea) la base, carga la configuración, arranca el respaldo continuo y hace el
        /// respaldo del día. False si la base está dañada y no se restauró.
        /// </summary>
        internal static bool PrepararDatos()
        {
            while (true)
            {
                try { Db.Inicializar(); break; }
                catch (BaseDanadaException ex) { if (!FormReparar.RecuperarBase(ex.Message)) return false; }
            }
            Config.Cargar();
            Respaldo.Iniciar();
            RespaldoDelDia();
            return true;
        }

        /// <summary>El primer arranque de cada día deja un respaldo en la carpeta "respaldos".</summary>
        internal static void RespaldoDelDia()
        {
            try
            {
                string carpeta = Path.Combine(Db.Carpeta, "respaldos");
                if (!Directory.Exists(carpeta) ||
                    Directory.GetFiles(carpeta, "ventafacil_" + DateTime.Now.ToString("yyyyMMdd") + "_*.db").Length == 0)
                    Db.Respaldar();
            }
            catch (Exception ex) { Log.Error(ex, "Respaldo del día"); }
        }
    }
}
