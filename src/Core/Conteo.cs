using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using VentaFacil.Data;

namespace VentaFacil.Core
{
    /// <summary>Una fila tal como el sistema la conoce.</summary>
    public class FilaConteo
    {
        public string Codigo = "";
        public string Producto = "";
        public string Grupo = "";
        public decimal EnSistema;
    }

    /// <summary>Lo que se leyó de un Excel de conteo ya lleno.</summary>
    public class ConteoLeido
    {
        public bool HalloColumnas;                 // se reconocieron «CÓDIGO» y «CONTADO»
        public List<KeyValuePair<string, decimal>> Contados = new List<KeyValuePair<string, decimal>>();
        public int SinContar;                      // filas sin escribir nada — no se preguntan
        public List<string> Invalidos = new List<string>();   // código con algo raro en Contado
        public int Repetidos;                      // mismo código dos veces; se queda la primera
    }

    /// <summary>
    /// Arma y lee el Excel del conteo físico.
    /// </summary>
    public static class ConteoExcel
    {
        /// <summary>Hoja «CONTEO» con el título, la instrucción y los encabezados
        /// congelados arriba.</summary>
        public static Xlsx.HojaSalida ArmarHoja(string titulo, IEnumerable<FilaConteo> filas, Func<FilaConteo, decimal?> contado = null)
        {
            Xlsx.HojaSalida s = new Xlsx.HojaSalida { Nombre = "CONTEO", FilasCongeladas = 4 };
            s.AnchosColumna.AddRange(new double[] { 18, 42, 22, 13, 13 });
            s.Filas.Add(new List<Xlsx.Celda> { C(titulo, Xlsx.Estilo.Titulo) });
            s.Filas.Add(new List<Xlsx.Celda> { C("Escriba lo que CUENTE en la columna CONTADO. Deje en blanco lo que no cuente. No cambie los códigos.", Xlsx.Estilo.Normal) });
            s.Filas.Add(new List<Xlsx.Celda>()); // aire
            s.Filas.Add(new List<Xlsx.Celda> { C("CÓDIGO", Xlsx.Estilo.Encabezado), C("PRODUCTO", Xlsx.Estilo.Encabezado), C("GRUPO", Xlsx.Estilo.Encabezado), C("EN SISTEMA", Xlsx.Estilo.Encabezado), C("CONTADO", Xlsx.Estilo.Encabezado) });
            foreach (FilaConteo f in filas)
            {
                decimal? c = contado == null ? (decimal?)null : contado(f);
                s.Filas.Add(new List<Xlsx.Celda>
                {
                    C(f.Codigo), C(f.Producto), C(f.Grupo),
                    C(f.EnSistema, Xlsx.Estilo.Decimal3),
                    C(c.HasValue ? (object)c.Value : null, Xlsx.Estilo.Decimal3)
                });
            }
            return s;
        }

        static Xlsx.Celda C(object v, Xlsx.Estilo e = Xlsx.Estilo.Normal) { return new Xlsx.Celda { Valor = v, Estilo = e }; }

        /// <summary>Lee un Excel de conteo ya contestado.</summary>
        public static ConteoLeido Leer(List<Xlsx.Hoja> hojas)
        {
            ConteoLeido r = new ConteoLeido();
            HashSet<string> repetidos = new HashSet<string>();
            foreach (Xlsx.Hoja h in hojas)
            {
                int fila = -1, colCodigo = -1, colContado = -1;
                for (int i = 0; i < h.Filas.Count && i < 30 && fila < 0; i++)
                {
                    List<object> v = h.Filas[i];
                    int k = -1, c = -1;
                    for (int j = 0; j < v.Count; j++)
                    {
                        string s = Norm(v[j]);
                        if (s == "CODIGO") k = j;
                        else if (s == "CONTADO") c = j;
                    }
                    if (k >= 0 && c >= 0) { fila = i; colCodigo = k; colContado = c; }
                }
                if (fila < 0) continue; // esta hoja no es nuestra (p. ej. otra pestaña del mismo libro)
                r.HalloColumnas = true;

                for (int i = fila + 1; i < h.Filas.Count; i++)
                {
                    List<object> v = h.Filas[i];
                    string codigo = colCodigo < v.Count ? CodigoDe(v[colCodigo]) : "";
                    if (codigo == "") continue;
                    object crudo = colContado < v.Count ? v[colContado] : null;
                    if (crudo == null || Convert.ToString(crudo, CultureInfo.InvariantCulture).Trim() == "") { r.SinContar++; continue; }
                    decimal cant;
                    if (!LeerCantidad(crudo, out cant) || cant < 0) { r.Invalidos.Add(codigo); continue; }
                    if (!repetidos.Add(codigo)) { r.Repetidos++; continue; }
                    r.Contados.Add(new KeyValuePair<string, decimal>(codigo, cant));
                }
            }
            return r;
        }

        /// <summary>Comparable contra encabezados: sin acentos, en mayúsculas, sin espacios.</summary>
        static string Norm(object o)
        {
            string s = Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";
            StringBuilder sb = new StringBuilder();
            string d = s.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < d.Length; i++)
            {
                char ch = d[i];
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && !char.IsWhiteSpace(ch))
                    sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>El xlsx lee las celdas como double; un código «759618334151» llega
        /// como tal, y puede traer una fracción de basura (759618334151.0). No va a Dinero.Leer
        /// porque Convert.ToDecimal de ese double redondea a QUINCE dígitos de precisión y el
        /// código de barras dejaría de empatar.</summary>
        static string CodigoDe(object o)
        {
            if (o == null) return "";
            if (o is double) return Math.Round((double)o).ToString("0", CultureInfo.InvariantCulture);
            return Convert.ToString(o, CultureInfo.InvariantCulture).Trim();
        }

        static bool LeerCantidad(object o, out decimal valor)
        {
            valor = 0;
            if (o is double) { valor = Dinero.Leer(o); return true; }
            return Fmt.TryDec(Convert.ToString(o, CultureInfo.InvariantCulture), out valor);
        }
    }
}
