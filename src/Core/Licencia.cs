using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VentaFacil.Core
{
    /// <summary>
    /// La licencia de ESTE equipo: su código, la prueba de 30 días y la activación.
    ///
    /// Todo se guarda en el registro del usuario, HKCU\Software\VentaFacil (Mono lleva el suyo en
    /// ~/.mono/registry), no en la carpeta de datos: una carpeta nueva o un respaldo restaurado no
    /// reinician la prueba ni se llevan la activación a otra computadora.
    ///   PrimerDia  = "yyyy-MM-dd", el primer día que corrió el programa; se escribe una sola vez.
    ///   Activacion = lo que se escribió al activar (Base32.Normalizar): la clave de 16 caracteres
    ///                o el código sin internet, que lleva dentro su fecha de vencimiento. Se vuelve
    ///                a verificar cada vez con el código de este equipo.
    ///
    /// «Código sin internet», 32 caracteres (se entrega agrupado de 4 en 4 con Base32.Agrupar):
    ///   CLAVE (16, la de LicenciaNucleo.GenerarClave para el código del equipo)
    ///   + VENCE (8 cifras yyyyMMdd, último día que vale; 00000000 si no vence)
    ///   + FIRMA (8, los primeros de Base32 de HMAC-SHA256(Secreto, "VF1|" + CLAVE + "|" + VENCE)).
    /// </summary>
    public static class Licencia
    {
        // Con él se hacen las claves; el programa del proveedor tiene el mismo.
        const string Secreto = "hDSHAyeFHW6qULe6U1Utvq41Tcf0hMr";
        const string Clave = @"Software\VentaFacil";
        const int DiasPrueba = 30;
        const int LargoSinInternet = 32;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static string _codigo;

        /// <summary>"XXXX-XXXX-XXXX", el mismo en cada llamada y en cada arranque.</summary>
        public static string CodigoInstalacion()
        {
            if (_codigo == null)
                using (SHA256 sha = SHA256.Create())
                {
                    var sb = new StringBuilder();
                    foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(Huella()))) sb.Append(b.ToString("x2"));
                    _codigo = LicenciaNucleo.CodigoInstalacion(sb.ToString());
                }
            return _codigo;
        }

        /// <summary>
        /// Lo que identifica a esta computadora: el MachineGuid de Windows; si no está (Linux),
        /// /etc/machine-id; si tampoco, el nombre del equipo y la menor dirección MAC que no sea
        /// la de loopback (la menor, para que no dependa del orden en que se listan).
        /// </summary>
        static string Huella()
        {
            try
            {
                // La vista de 64 bits: en un proceso de 32 bits la otra no tiene MachineGuid.
                using (RegistryKey raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k?.GetValue("MachineGuid") is string g && g != "") return g;
            }
            catch (Exception) { }
            if (File.Exists("/etc/machine-id"))
            {
                string m = File.ReadAllText("/etc/machine-id").Trim();
                if (m != "") return m;
            }
            string mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Trim('0') != "")
                .OrderBy(a => a, StringComparer.Ordinal).FirstOrDefault();
            return Environment.MachineName + "|" + mac;
        }

        public static InfoLicencia Evaluar()
        {
            var info = new InfoLicencia { Estado = EstadoLicencia.Vencida };
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Clave))
                {
                    string act = k.GetValue("Activacion") as string;
                    if (!string.IsNullOrEmpty(act))
                    {
                        DateTime? vence;
                        string motivo;
                        if (!Vale(CodigoInstalacion(), act, out vence, out motivo))
                            info.Motivo = "La licencia guardada no corresponde a esta computadora. Active VentaFácil con la clave para el código de este equipo.";
                        else if (vence < DateTime.Today)
                        {
                            info.Vence = vence;
                            info.Motivo = "La licencia venció el " + vence.Value.ToString("dd/MM/yyyy") + ". Pida a su proveedor una nueva.";
                        }
                        else { info.Estado = EstadoLicencia.Activa; info.Vence = vence; }
                        return info;
                    }

                    string primero = k.GetValue("PrimerDia") as string;
                    if (primero == null)
                    {
                        primero = DateTime.Today.ToString("yyyy-MM-dd", Inv);
                        k.SetValue("PrimerDia", primero);
                    }
                    // Una fecha que no se entiende, o posterior a hoy (reloj atrasado), no da días de prueba.
                    DateTime dia;
                    if (!DateTime.TryParseExact(primero, "yyyy-MM-dd", Inv, DateTimeStyles.None, out dia) || dia > DateTime.Today) dia = DateTime.MinValue;
                    int quedan = Math.Min(DiasPrueba, DiasPrueba - (DateTime.Today - dia).Days);
                    if (quedan > 0) { info.Estado = EstadoLicencia.Prueba; info.DiasRestantes = quedan; }
                    else info.Motivo = "Terminó el período de prueba de " + DiasPrueba + " días. Para seguir usando VentaFácil, active la licencia con la clave que le dé su proveedor.";
                }
            }
            catch (Exception ex)
            {
                info.Estado = EstadoLicencia.Vencida;
                info.Motivo = "No se pudo leer la licencia de este equipo: " + ex.Message;
            }
            return info;
        }

        /// <summary>Null si quedó activado; si no, el mensaje para el usuario. No lanza excepciones.</summary>
        public static string Activar(string texto)
        {
            try
            {
                string t = Base32.Normalizar(texto);
                if (t == "") return "Escriba la clave de activación (16 letras y números) o pegue el «código sin internet».";
                string codigo = CodigoInstalacion(), motivo;
                DateTime? vence;
                if (!Vale(codigo, t, out vence, out motivo)) return motivo;
                if (vence < DateTime.Today)
                    return "Ese código sin internet venció el " + vence.Value.ToString("dd/MM/yyyy") + ". Pida a su proveedor uno nuevo.";
                // La clave de 16 se confirma con el servidor; el código sin internet ya trae su firma.
                if (t.Length <= 24 && (motivo = ConfirmarPorInternet(codigo, t)) != null) return motivo;
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Clave)) k.SetValue("Activacion", t);
                return null;
            }
            catch (Exception ex) { return "No se pudo activar: " + ex.Message; }
        }

        /// <summary>
        /// La clave o el código sin internet (ya normalizados) valen para este código de equipo.
        /// Vence queda en null si no vence.
        /// </summary>
        static bool Vale(string codigo, string t, out DateTime? vence, out string motivo)
        {
            vence = null;
            if (t.Length <= 24) return LicenciaNucleo.Verificar(codigo, t, Secreto, out motivo);
            if (t.Length != LargoSinInternet)
            {
                motivo = "El código sin internet debe tener " + LargoSinInternet + " letras y números. Revise que lo pegó completo.";
                return false;
            }
            string clave = t.Substring(0, LicenciaNucleo.LongitudClave), fecha = t.Substring(LicenciaNucleo.LongitudClave, 8);
            if (!LicenciaNucleo.Verificar(codigo, clave, Secreto, out motivo)) return false;
            byte[] firma;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secreto)))
                firma = hmac.ComputeHash(Encoding.UTF8.GetBytes(LicenciaNucleo.Version + "|" + clave + "|" + fecha));
            if (Base32.Codificar(firma).Substring(0, 8) != t.Substring(24))
            {
                motivo = "El código sin internet no es válido. Revise que lo pegó completo, tal como se lo dio su proveedor.";
                return false;
            }
            if (fecha != "00000000") vence = DateTime.ParseExact(fecha, "yyyyMMdd", Inv);
            return true;
        }

        /// <summary>
        /// POST {ServidorLicencias}licencia/activar con {"codigo", "clave"}: null si el servidor la
        /// activa ({"activa": true}); si no, su motivo o por qué no se pudo preguntarle.
        /// </summary>
        static string ConfirmarPorInternet(string codigo, string clave)
        {
            string url = (ConfigurationManager.AppSettings["ServidorLicencias"] ?? "").TrimEnd('/') + "/licencia/activar";
            byte[] cuerpo = Encoding.UTF8.GetBytes(JsonMini.Escribir(new Dictionary<string, object>
                { { "codigo", codigo }, { "clave", Base32.Agrupar(clave) } }));
            HttpWebResponse r;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 20000;
                using (Stream s = req.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);
                r = (HttpWebResponse)req.GetResponse();
            }
            // Un 403 o un 500 también traen respuesta: se lee su motivo abajo.
            catch (WebException ex) when (ex.Response != null) { r = (HttpWebResponse)ex.Response; }
            catch (Exception)
            {
                return "No se pudo comunicar con el servidor de licencias. La clave se activa por internet: revise la conexión y vuelva a intentarlo, o pida a su proveedor el «código sin internet».";
            }
            using (r)
            {
                string texto;
                using (var lector = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) texto = lector.ReadToEnd();
                IDictionary<string, object> d = null;
                try { d = JsonMini.Leer(texto) as IDictionary<string, object>; } catch (FormatException) { }
                object activa, motivo;
                if ((int)r.StatusCode / 100 == 2 && d != null && d.TryGetValue("activa", out activa) && true.Equals(activa)) return null;
                if (d != null && d.TryGetValue("motivo", out motivo) && motivo is string m && m != "") return m;
                return "El servidor de licencias no aceptó la clave (respuesta " + (int)r.StatusCode + ").";
            }
        }
    }
}
