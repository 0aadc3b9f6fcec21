using System;
using System.Security.Cryptography;
using System.Text;

namespace VentaFacil.Core
{
    /// <summary>
    /// Núcleo puro de las claves de ACTIVACIÓN del programa: código del equipo, generación de la
    /// clave y su verificación.
    /// </summary>
    public static class LicenciaNucleo
    {
        public const string Version = "VF1";
        public const int LongitudCodigo = 12;
        public const int LongitudClave = 16;

        /// <summary>Huella en hexadecimal → "XXXX-XXXX-XXXX".</summary>
        public static string CodigoInstalacion(string huellaHex)
        {
            // Every two hex characters become one byte, so an odd trailing character is dropped
            // and a non-hex pair makes Convert.ToByte throw a FormatException.
            var b = new byte[huellaHex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(huellaHex.Substring(i * 2, 2), 16);
            // Only the first 12 Base32 characters are kept and grouped in fours, so the code shown
            // to the user is a fixed-length prefix of the encoded fingerprint.
            return Base32.Agrupar(Base32.Codificar(b).Substring(0, LongitudCodigo));
        }

        /// <summary>
        /// HMAC-SHA256(secreto, "VF1|" + codigo) → Base32 → 16 caracteres agrupados.
        /// </summary>
        public static string GenerarClave(string codigoInstalacion, string secreto)
        {
            // The code is normalised before the length check, so grouping dashes or spacing typed
            // by the user do not count against the 12 characters.
            var codigo = Base32.Normalizar(codigoInstalacion);
            if (codigo.Length != LongitudCodigo)
                throw new ArgumentException("El código del equipo debe tener " + LongitudCodigo + " caracteres (XXXX-XXXX-XXXX).");
            byte[] firma;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secreto)))
                firma = hmac.ComputeHash(Encoding.UTF8.GetBytes(Version + "|" + codigo));
            return Base32.Agrupar(Base32.Codificar(firma).Substring(0, LongitudClave));
        }

        /// <summary>
        /// Verdadero si la clave corresponde a ESTE equipo. Comparación de tiempo constante:
        /// no filtra cuánto del prefijo acertó. En caso contrario, el motivo explica el rechazo.
        /// </summary>
        public static bool Verificar(string codigoInstalacion, string clave, string secreto, out string motivo)
        {
            motivo = "";
            var k = Base32.Normalizar(clave);
            if (k.Length != LongitudClave)
            {
                motivo = "La clave debe tener " + LongitudClave + " letras y números. Revise que no falte ninguno.";
                return false;
            }
            string esperada;
            // A malformed installation code surfaces here as ArgumentException and becomes a
            // user-facing reason instead of an exception.
            try { esperada = Base32.Normalizar(GenerarClave(codigoInstalacion, secreto)); }
            catch (ArgumentException) { motivo = "El código de este equipo no es válido."; return false; }
            // XOR byte a byte acumulado sin cortocircuito: el tiempo no depende de dónde difieren.
            int dif = 0;
            // Both strings are exactly LongitudClave characters at this point, so indexing k[i]
            // cannot run past its end.
            for (int i = 0; i < esperada.Length; i++) dif |= esperada[i] ^ k[i];
            if (dif != 0)
            {
                motivo = "La clave no corresponde a esta computadora. Revise que la copió completa y que su proveedor la generó con el código de este equipo.";
                return false;
            }
            return true;
        }
    }
}
