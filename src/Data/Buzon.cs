using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    /// <summary>
    /// El buzón por internet: la oficina deja sus envíos en la casilla de la tienda y la tienda
    /// deja ahí sus acuses. El servidor solo guarda los sobres tal como salen de EnvioArchivo
    /// (cifrados y sellados), por tienda y tipo; la clave del enlace no sale de este equipo.
    /// Lo que este equipo manda queda en Local\salida y lo que baja, en Local\entrada.
    /// </summary>
    public static class Buzon
    {
        const int Espera = 8000;        // ms para conectar y tener respuesta
        const int EsperaDatos = 30000;  // ms para subir o bajar un sobre

        public static string UltimoError { get; private set; }
        public static DateTime? UltimaBien { get; private set; }

        static string Servidor { get { return (ConfigurationManager.AppSettings["ServidorBuzon"] ?? "").Trim(); } }

        /// <summary>Solo en un equipo enlazado, con el internet activado y el servidor puesto.</summary>
        public static bool Activo
        {
            get { return Config.Actual.EnviosInternet && Servidor != "" && (Envios.EsOficina || Envios.EsTienda); }
        }

        public static string Local { get { return Path.Combine(Db.Carpeta, "buzon"); } }
        static string Salida { get { return Path.Combine(Local, "salida"); } }
        static string Entrada { get { return Path.Combine(Local, "entrada"); } }
        // Marcas en archivo, para que se recuerden al volver a abrir el programa: "<envío>.pendiente"
        // junto a cada envío que no subió, y esta para el acuse que se pidió.
        const string Pendiente = ".pendiente";
        static string AcusePedido { get { return Path.Combine(Local, "acuse" + Pendiente); } }

        public static bool Probar()
        {
            byte[] r = Pedido("GET", "ping", null);
            if (r == null) return false;
            if (Encoding.UTF8.GetString(r).Trim() == "ok") return true;
            UltimoError = "El buzón respondió algo que no se entiende.";
            return false;
        }

        /// <summary>
        /// Baja a entrada lo que espera a este equipo (la oficina, acuses; la tienda, envíos) y
        /// devuelve sus rutas, lo más nuevo primero. Null si no hubo conexión (ver UltimoError).
        /// </summary>
        public static List<string> Bajar()
        {
            bool oficina = Envios.EsOficina;
            string casilla = Uri.EscapeDataString(Envios.Dato("tienda_id")) + "/" + (oficina ? "acuses" : "envios") + "/";
            byte[] lista = Pedido("GET", casilla, null);
            if (lista == null) return null;
            var rutas = new List<string>();
            try
            {
                Directory.CreateDirectory(Entrada);
                foreach (IDictionary<string, object> a in (List<object>)JsonMini.Leer(Encoding.UTF8.GetString(lista)))
                {
                    string archivo = Path.GetFileName(Envios.T(a, "archivo"));
                    string ruta = Path.Combine(Entrada, archivo);
                    // Un envío se baja una vez: la copia lleva la fecha del buzón y se compara con ella.
                    // El acuse siempre se llama igual y la tienda lo reescribe, así que se baja cada vez.
                    DateTime fecha = DateTime.ParseExact(Envios.T(a, "fecha"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    if (oficina || !File.Exists(ruta) || new FileInfo(ruta).Length.ToString(CultureInfo.InvariantCulture) != Envios.T(a, "bytes") || File.GetLastWriteTime(ruta) != fecha)
                    {
                        byte[] datos = Pedido("GET", casilla + Uri.EscapeDataString(archivo), null);
                        if (datos == null) return null;
                        EnvioArchivo.Guardar(ruta, datos);
                        File.SetLastWriteTime(ruta, fecha);
                    }
                    rutas.Add(ruta);
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException)
            {
                UltimoError = "El buzón respondió algo que no se entiende.";
                return null;
            }
            return rutas;
        }

        /// <summary>Lo que ya se había bajado, sin tocar la red.</summary>
        public static List<string> Locales()
        {
            if (!Directory.Exists(Entrada)) return new List<string>();
            return Directory.GetFiles(Entrada).Where(f => !f.EndsWith(".tmp")).OrderByDescending(File.GetLastWriteTime).ToList();
        }

        public static bool EsDelBuzon(string ruta)
        {
            return Path.GetFullPath(ruta).StartsWith(Path.GetFullPath(Local) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Oficina: crea el envío en salida y lo sube. Devuelve su ruta aunque no haya subido.</summary>
        public static string MandarEnvio(string usuario, out bool enviado)
        {
            Directory.CreateDirectory(Salida);
            string ruta = Envios.Crear(Salida, usuario);
            // La marca va antes de subir: si algo corta a la mitad, se vuelve a intentar.
            File.WriteAllText(ruta + Pendiente, Db.Ahora());
            enviado = Subir(ruta, "envios");
            if (enviado) File.Delete(ruta + Pendiente);
            return ruta;
        }

        /// <summary>Oficina: sube, en orden, los envíos que no subieron.</summary>
        public static void ReintentarEnvios()
        {
            if (!Directory.Exists(Salida)) return;
            foreach (string marca in Directory.GetFiles(Salida, "*.vfenvio" + Pendiente).OrderBy(f => f, StringComparer.Ordinal))
            {
                string ruta = marca.Substring(0, marca.Length - Pendiente.Length);
                if (File.Exists(ruta) && !Subir(ruta, "envios")) return; // sin conexión: será en la otra vuelta
                File.Delete(marca);
            }
        }

        /// <summary>Tienda: escribe el acuse (con su reporte) en salida y lo sube.</summary>
        public static bool MandarAcuse()
        {
            Directory.CreateDirectory(Salida);
            if (!Subir(Envios.EscribirAcuse(Salida), "acuses")) return false;
            File.Delete(AcusePedido);
            return true;
        }

        /// <summary>Tienda: deja dicho que hay que mandar el acuse; MandarSiHaceFalta lo manda.</summary>
        public static void Pedir()
        {
            Directory.CreateDirectory(Local);
            File.WriteAllText(AcusePedido, Db.Ahora());
        }

        public static void MandarSiHaceFalta()
        {
            if (File.Exists(AcusePedido)) MandarAcuse();
        }

        /// <summary>Sube el sobre a la casilla de la tienda que dice su cabecera.</summary>
        static bool Subir(string ruta, string tipo)
        {
            byte[] datos = File.ReadAllBytes(ruta);
            string tienda = EnvioArchivo.TiendaDe(datos, tipo == "envios" ? EnvioArchivo.Envio : EnvioArchivo.Acuse);
            return Pedido("PUT", Uri.EscapeDataString(tienda) + "/" + tipo + "/" + Uri.EscapeDataString(Path.GetFileName(ruta)), datos) != null;
        }

        /// <summary>Una petición al buzón. Devuelve la respuesta, o null con UltimoError puesto.</summary>
        static byte[] Pedido(string metodo, string camino, byte[] cuerpo)
        {
            if (Servidor == "") { UltimoError = "No está puesta la dirección del buzón."; return null; }
            try
            {
                var p = (HttpWebRequest)WebRequest.Create(Servidor.TrimEnd('/') + "/" + camino);
                p.Method = metodo;
                p.Timeout = Espera;
                p.ReadWriteTimeout = EsperaDatos;
                if (cuerpo != null)
                {
                    p.ContentType = "application/octet-stream";
                    p.ContentLength = cuerpo.Length;
                    using (Stream s = p.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);
                }
                using (WebResponse r = p.GetResponse())
                using (MemoryStream ms = new MemoryStream())
                {
                    r.GetResponseStream().CopyTo(ms);
                    UltimoError = null;
                    UltimaBien = DateTime.Now;
                    return ms.ToArray();
                }
            }
            catch (WebException e) { UltimoError = Motivo(e); }
            catch (IOException) { UltimoError = "Se cortó la conexión con el buzón."; }
            catch (UriFormatException) { UltimoError = "La dirección del buzón no es válida."; }
            return null;
        }

        static string Motivo(WebException e)
        {
            var r = e.Response as HttpWebResponse;
            if (r != null) using (r) return "El buzón contestó con error " + (int)r.StatusCode + ".";
            switch (e.Status)
            {
                case WebExceptionStatus.Timeout: return "El buzón no contestó a tiempo.";
                case WebExceptionStatus.NameResolutionFailure: return "No se encontró el buzón (¿hay internet?).";
                case WebExceptionStatus.ConnectFailure: return "No se pudo conectar con el buzón.";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "Falló la conexión segura con el buzón.";
                default: return "Se cortó la conexión con el buzón.";
            }
        }
    }
}
