using System;

namespace VentaFacil.Core
{
    /// <summary>
    /// Normalización de cantidades y dinero.
    ///
    /// Las cantidades no siempre son enteras (p. ej. 12.5 kg), así que se guarda la
    /// fracción real; pero un double con ruido de punto flotante (17.049999999999997...)
    /// se redondea a 6 decimales para que no llegue así a la base.
    /// </summary>
    public static class Dinero
    {
        public const int Decimales = 6;

        /// <summary>Convierte un valor leído (double, float, decimal, texto...) a decimal
        /// redondeado a 6 decimales. Nulo, NaN, infinito o un double fuera del rango de
        /// decimal dan cero.</summary>
        public static decimal Leer(object v)
        {
            if (v == null || v is DBNull) return 0m;
            if (v is double)
            {
                double d = (double)v;
                if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 7.9e27) return 0m;
                return Math.Round(Convert.ToDecimal(d), Decimales, MidpointRounding.AwayFromZero);
            }
            if (v is float) return Leer((double)(float)v);
            return Math.Round(Convert.ToDecimal(v), Decimales, MidpointRounding.AwayFromZero);
        }

        /// <summary>Redondeo a centavos.</summary>
        public static decimal R2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
    }
}
