using System;
using System.Globalization;

namespace VentaFacil.Core
{
    /// <summary>
    /// Formatos de dinero, cantidades y números, siempre con punto decimal
    /// (la configuración regional de Windows no cambia lo que se guarda).
    /// </summary>
    public static class Fmt
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Dinero(decimal v) { return v.ToString("$#,##0.00", Inv); }

        /// <summary>Sin ceros de sobra: así se guarda y se vuelve a leer con ParseDec.</summary>
        public static string Dec(decimal v) { return v.ToString("0.######", Inv); }

        /// <summary>Granel con tres decimales (kg); piezas sin decimales si no los tienen.</summary>
        public static string Cant(decimal v, bool granel) { return v.ToString(granel ? "0.000" : "0.###", Inv); }

        /// <summary>
        /// Lee un número con punto decimal. Una coma sin punto es la coma decimal
        /// (la báscula manda "0,250"); con punto, las comas separan miles.
        /// </summary>
        public static bool TryDec(string s, out decimal v)
        {
            s = (s ?? "").Trim();
            if (s.IndexOf(',') >= 0 && s.IndexOf('.') < 0) s = s.Replace(',', '.');
            else s = s.Replace(",", "");
            return decimal.TryParse(s, NumberStyles.Number, Inv, out v);
        }

        /// <summary>Como TryDec; un texto ilegible da cero.</summary>
        public static decimal ParseDec(string s) { decimal v; return TryDec(s, out v) ? v : 0m; }

        public static decimal R2(decimal v) { return Core.Dinero.R2(v); }

        public static string Tamano(long bytes)
        {
            return bytes >= 1073741824L ? (bytes / 1073741824.0).ToString("0.00", Inv) + " GB"
                                        : (bytes / 1048576.0).ToString("0.0", Inv) + " MB";
        }
    }
}
