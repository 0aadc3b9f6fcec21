using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace VentaFacil.Core
{
    /// <summary>
    /// Importador de la lista de costos: libros .xlsx con hojas por proveedor.
    ///
    /// No se fija NINGUNA posición de hoja: se busca la fila del encabezado (la que trae
    /// "PRODUCTO") y las columnas de datos se leen a partir de esa columna.
    /// </summary>
    public static class ListaCostos
    {
        public class Renglon
        {
            public string Hoja = "", Grupo = "", Producto = "";
            public decimal? Stock, Bulto, Trae, Costo, Mayoreo, MayoreoDesde, Medio, MedioDesde, Menudeo;

            /// <summary>Los precios son por PIEZA, no por kilo.</summary>
            public bool PorPieza;

            /// <summary>Orden en que vienen en el archivo.</summary>
            public int Orden;
        }

        public static List<Renglon> Leer(string ruta, out List<string> avisos)
        {
            avisos = new List<string>();
            var filas = new List<Renglon>();
            int orden = 0;

            foreach (var h in Xlsx.Leer(ruta))
            {
                // Buscar la fila del encabezado: la columna del producto sale de AQUÍ, no se fija.
                int cab = -1, cProd = -1;
                // Only the first ten rows are searched for the header; a sheet whose "PRODUCTO"
                // cell sits lower is skipped as having no header.
                for (int r = 0; r < Math.Min(10, h.Filas.Count) && cab < 0; r++)
                    for (int c = 0; c < h.Filas[r].Count; c++)
                        if (Texto(h.Filas[r][c]).ToUpperInvariant().StartsWith("PRODUCTO")) { cab = r; cProd = c; break; }

                if (cab < 0)
                {
                    // No siempre es un error: hay hojas en blanco y hojas de resumen. Se avisa, no se falla.
                    if (h.Filas.Count > 0) avisos.Add("Hoja \"" + h.Nombre + "\": no tiene columna PRODUCTO, se omitió.");
                    continue;
                }

                string grupo = "";   // el título de la hoja está en alguna fila ARRIBA del encabezado
                // The last non-empty cell in column A above the header wins, so with several title
                // rows the one nearest the header becomes the group.
                for (int r = 0; r < cab; r++) { var t = Texto(Celda(h, r, 0)).Trim(); if (t != "") grupo = t; }

                for (int r = cab + 1; r < h.Filas.Count; r++)
                {
                    var a = Texto(Celda(h, r, 0)).Trim();
                    var prod = Texto(Celda(h, r, cProd)).Trim();

                    if (prod == "")
                    {
                        // Los subgrupos van en la columna A sin producto y sin números.
                        if (a != "" && !Numero(Celda(h, r, 0)).HasValue) grupo = a;
                        continue;
                    }
                    if (prod.ToUpperInvariant().StartsWith("PRODUCTO")) continue;   // encabezado repetido

                    // All data columns are fixed offsets from the product column: stock one to its
                    // left, then bulk, pack count, cost, and each price followed by its "from"
                    // quantity.
                    int k = cProd;
                    var rn = new Renglon
                    {
                        Hoja = h.Nombre.Trim().TrimEnd('.'), Grupo = grupo,
                        Producto = Regex.Replace(prod, @"\s+", " ").ToUpperInvariant(),
                        Stock = Numero(Celda(h, r, k - 1)), Bulto = Numero(Celda(h, r, k + 1)),
                        Trae = Numero(Celda(h, r, k + 2)), Costo = Numero(Celda(h, r, k + 3)),
                        Mayoreo = Numero(Celda(h, r, k + 4)), Medio = Numero(Celda(h, r, k + 6)),
                        Menudeo = Numero(Celda(h, r, k + 8)),
                        Orden = ++orden,
                    };
                    // Cada precio va seguido de la cantidad DESDE la cual rige.
                    rn.MayoreoDesde = Cantidad(Celda(h, r, k + 5), out bool mayoreoPorPieza);
                    // Both calls must run before PorPieza is set because they produce the piece
                    // flags through their out parameters.
                    rn.MedioDesde = Cantidad(Celda(h, r, k + 7), out bool medioPorPieza);
                    // Por PIEZA si alguna cantidad lo dice; si ninguna habla de KG, deciden el grupo y el nombre.
                    rn.PorPieza = mayoreoPorPieza || medioPorPieza
                        || (!TextoKg(Celda(h, r, k + 5)) && !TextoKg(Celda(h, r, k + 7)) && PareceDePieza(rn.Producto, grupo));

                    // Sin costo capturado se saca del BULTO entre lo que TRAE.
                    if (rn.Costo == null && rn.Bulto != null && rn.Trae != null && rn.Trae > 0)
                        rn.Costo = rn.Bulto / rn.Trae;
                    // Rounding happens after the derived cost so a cost of 100 / 3 is stored as
                    // 33.3333 rather than carrying the full decimal expansion.
                    if (rn.Costo != null) rn.Costo = Math.Round(rn.Costo.Value, 4);
                    if (rn.Bulto != null) rn.Bulto = Math.Round(rn.Bulto.Value, 2);
                    if (rn.Trae != null) rn.Trae = Math.Round(rn.Trae.Value, 3);
                    if (rn.Stock != null) rn.Stock = Math.Round(rn.Stock.Value, 3);
                    if (rn.Mayoreo.HasValue) rn.Mayoreo = Fmt.R2(rn.Mayoreo.Value);
                    if (rn.Medio.HasValue) rn.Medio = Fmt.R2(rn.Medio.Value);
                    if (rn.Menudeo.HasValue) rn.Menudeo = Fmt.R2(rn.Menudeo.Value);

                    filas.Add(rn);
                }
            }
            return filas;
        }

        // Grupos cuyos productos se venden por pieza.
        private static readonly string[] GruposDePieza =
        {
            "DESECHABLE", "SOBRE", "MAYORISTA", "PASTAS PARA SOPA", "ZUKOS", "SALSA", "TOSTADA", "CHURRO RIQUISIMO",
        };

        // Palabras que, al inicio de una palabra del producto, indican venta por pieza.
        private static readonly string[] PalabrasDePieza =
        {
            "PAQ", "PZ", "PIEZA", "CUBO", "SOBRE", "VASO", "PLATO", "CUCHARA", "TENEDOR",
            "CHAROLA", "BOLSA", "CAJA", "FRASCO", "LATA", "BOTELLA", "SERVILLETA",
            "POPOTE", "CONTENEDOR", "TAPA", "DOMO",
        };

        private static bool TextoKg(object v) => Texto(v).ToUpperInvariant().Contains("KG");

        private static bool PareceDePieza(string producto, string grupo)
        {
            var g = (grupo ?? "").ToUpperInvariant();
            foreach (var s in GruposDePieza) if (g.Contains(s)) return true;

            // "30G X 30 U" / "250GRS X 12P": un tamaño o un número de presentación.
            string p = " " + producto.ToUpperInvariant() + " ";
            // Padding the product with spaces lets the word-boundary patterns match at the very
            // start and end of the name; "250GRS" or "#4" counts as a piece product.
            if (Regex.IsMatch(p, @"\d+\s*(G|GR|GRS|ML|LT|LTS|L|OZ)\b") || Regex.IsMatch(p, @"#\d+")) return true;
            foreach (var w in PalabrasDePieza)
                if (Regex.IsMatch(p, @"\b" + w)) return true;
            return false;
        }

        private static object Celda(Xlsx.Hoja h, int r, int c)
            => r < 0 || c < 0 || r >= h.Filas.Count || c >= h.Filas[r].Count ? null : h.Filas[r][c];

        private static string Texto(object v)
            => v == null ? "" : (v is double d ? d.ToString(CultureInfo.InvariantCulture) : Convert.ToString(v));

        private static decimal? Numero(object v)
        {
            // Non-finite doubles and magnitudes above 1e12 are rejected because the decimal cast
            // would otherwise throw or give a useless value.
            if (v is double d) return double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 1e12 ? (decimal?)null : (decimal)d;
            if (v is string s && Fmt.TryDec(s.Replace("$", ""), out var x)) return x;
            return null;
        }

        private static decimal? Cantidad(object v, out bool pieza)
        {
            pieza = false;
            // A numeric cell of zero or less means no threshold, so it returns null and never sets
            // the piece flag.
            var n = Numero(v); if (n != null) return n > 0 ? n : (decimal?)null;
            var t = Texto(v).ToUpperInvariant().Replace(" ", ""); if (t == "") return null;
            pieza = t.Contains("PZ") || t.Contains("PIEZA");
            var frac = Regex.Match(t, @"(\d+)/(\d+)");                                   // "1/2"
            // A fraction with a zero denominator falls through to the plain-number match instead
            // of dividing by zero; "1/2KG" gives 0.5.
            if (frac.Success && decimal.Parse(frac.Groups[2].Value) > 0) return decimal.Parse(frac.Groups[1].Value) / decimal.Parse(frac.Groups[2].Value);
            var m = Regex.Match(t, @"\d+(\.\d+)?"); if (!m.Success) return null;
            var x = decimal.Parse(m.Value, CultureInfo.InvariantCulture);
            // Gram amounts are converted to kilos: "500GR" becomes 0.5, while "KG" is excluded so
            // "2KG" stays 2.
            if (t.Contains("GR") || (t.EndsWith("G") && !t.EndsWith("KG"))) x /= 1000m;
            return x > 0 ? x : (decimal?)null;
        }
    }
}
