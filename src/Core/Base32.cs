using System.Text;

namespace VentaFacil.Core
{
    /// <summary>Base32 (alfabeto RFC 4648) para códigos y claves que se dictan o se copian a mano.</summary>
    public static class Base32
    {
        const string Alfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>Sin relleno: quien lo usa toma un prefijo.</summary>
        public static string Codificar(byte[] datos)
        {
            var sb = new StringBuilder((datos.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in datos)
            {
                buffer = (buffer << 8) | b; bits += 8;
                while (bits >= 5) { sb.Append(Alfabeto[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            }
            if (bits > 0) sb.Append(Alfabeto[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>Un guion cada 4 caracteres: "ABCD-EFGH-IJKL".</summary>
        public static string Agrupar(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>Sólo letras y números, en mayúsculas: se van guiones, espacios y saltos de línea.</summary>
        public static string Normalizar(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "") if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }
    }
}
