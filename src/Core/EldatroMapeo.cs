/*
 * Turns a product table from another point-of-sale program, held only as a DataTable, into
 * ProductoZ records. Sugerir and ElegirColumna match column names, normalized by Norm, against
 * per-field synonym lists; when several numeric columns match, the one with the most positive
 * numbers wins. The operator-confirmed mapping then goes to Transformar. It reads each row through
 * Texto and Numero, merges rows sharing a code (one per warehouse), resolves supplier keys through
 * the dictionary from DiccionarioProveedores, and collects counters and warnings in a ResultadoZ.
 * Campos supplies the display order, labels and the three required fields that Transformar checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VentaFacil.Core
{
    /// <summary>
    /// Importador Eldatro clásico (AtoMixto), mapeo de columnas y transformación.
    ///
    /// ⚠️ Este archivo NO depende de la interfaz ni de un disco físico. Solo trabaja con DataTable.
    /// </summary>
    public enum CampoZ
    {
        /// <summary>
        /// DesdeMedio and DesdeMayoreo have no synonyms in Exactos, so Sugerir never fills them and
        /// the operator must pick those columns by hand.
        /// </summary>
        Codigo, Barras, Descripcion, Grupo, Proveedor, Unidad,
        Costo, Menudeo, Medio, DesdeMedio, Mayoreo, DesdeMayoreo,
        Existencia, Minimo, Almacen
    }

    /// <summary>Autodetecta el mapeo de columnas y transforma las filas del origen en productos.</summary>
    public static class EldatroMapeo
    {
        // Sinónimos de cada campo, del más específico al más general (sin acentos ni separadores).
        static readonly Dictionary<CampoZ, string[]> Exactos = new Dictionary<CampoZ, string[]>
        {
            { CampoZ.Codigo,      new[] { "codigoproducto", "codigo", "codigoarticulo", "codart", "claveproducto", "clave", "cveart", "numarticulo", "sku" } },
            { CampoZ.Barras,      new[] { "codigoalterno", "codigobarras", "codbarras", "barras", "ean", "upc", "codigoalt", "alterno" } },
            { CampoZ.Descripcion, new[] { "descripcion", "descripcionproducto", "nombreproducto", "nombre", "articulo", "producto" } },
            { CampoZ.Grupo,       new[] { "departamento", "nombredepartamento", "familia", "linea", "grupo", "categoria" } },
            { CampoZ.Proveedor,   new[] { "nombreproveedor", "proveedor", "numproveedor", "codigoproveedor", "clavedeproveedor" } },
            { CampoZ.Unidad,      new[] { "unidad", "unidadventa", "unidadmedida", "um" } },
            { CampoZ.Costo,       new[] { "ultimocosto", "costo1", "costo", "costopromedio", "costounitario" } },
            { CampoZ.Menudeo,     new[] { "precionormal", "precio1", "precio", "preciopublico", "preciomenudeo" } },
            { CampoZ.Medio,       new[] { "precio2" } },
            { CampoZ.Mayoreo,     new[] { "precio3" } },
            { CampoZ.Existencia,  new[] { "existencia", "existenciaactual", "stock", "cantidad" } },
            { CampoZ.Minimo,      new[] { "minimo", "existenciaminima", "stockminimo", "puntoreorden", "min" } },
            { CampoZ.Almacen,     new[] { "numalmacen", "codigoalmacen", "idalmacen", "almacen", "sucursal" } },
        };

        // Campos numéricos: entre varias columnas que encajan se elige la que trae más datos.
        static readonly HashSet<CampoZ> ConDatos = new HashSet<CampoZ>
            { CampoZ.Costo, CampoZ.Menudeo, CampoZ.Medio, CampoZ.Mayoreo, CampoZ.Existencia };

        /// <summary>Normaliza un nombre: sin acentos, solo letras y dígitos, en minúsculas.</summary>
        public static string Norm(string texto)
        {
            // Example: "Código Barras" decomposes so that "ó" becomes "o" plus a combining accent;
            // the accent (a NonSpacingMark) and the space are dropped, giving "codigobarras".
            var sb = new StringBuilder();
            // FormD decomposition is needed first: without it an accented letter stays a single
            // letter and would survive the filter with its accent.
            string s = (texto ?? "").Normalize(NormalizationForm.FormD);
            foreach (char ch in s)
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                    sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        /// <summary>Sinónimos por campo, del más específico al más general.</summary>
        public static Dictionary<CampoZ, string[]> CandidatasPorDefecto()
        {
            var r = new Dictionary<CampoZ, string[]>();
            // Each array is cloned, so a caller editing the returned lists cannot change the
            // shared synonyms that Sugerir uses.
            foreach (var kv in Exactos) r[kv.Key] = (string[])kv.Value.Clone();
            return r;
        }

        /// <summary>
        /// De todas las columnas que encajan, elige UNA: si hay varias y se piden datos, la que trae
        /// más números positivos.
        /// </summary>
        public static string ElegirColumna(DataTable t, IEnumerable<string> candidatas, bool conDatos)
        {
            var encontradas = new List<string>();
            // Matches are collected in candidate order, so encontradas[0] is the column for the
            // most specific synonym; a column matching two synonyms is listed once.
            foreach (var cand in candidatas)
            {
                string c = Norm(cand);
                foreach (DataColumn col in t.Columns)
                    if (Norm(col.ColumnName) == c && !encontradas.Contains(col.ColumnName))
                        encontradas.Add(col.ColumnName);
            }
            // Null means no column fits; callers treat null as an unmapped field.
            if (encontradas.Count == 0) return null;

            string mejor = encontradas[0];
            if (!conDatos || encontradas.Count == 1) return mejor;

            // Con datos, elige la MÁS INFORMADA en POSITIVOS, no solo la que tiene más filas:
            // una columna puede venir llena de ceros mientras otra trae los datos buenos.
            int mejorPositivos = Positivos(t, mejor);
            // Ties keep the earlier column because only a strictly larger count replaces it.
            // Example: "UltimoCosto" with 0 positives versus "Costo" with 50 gives "Costo"; with
            // 50 each, "UltimoCosto" stays.
            foreach (string c in encontradas.Skip(1))
            {
                int p = Positivos(t, c);
                if (p > mejorPositivos) { mejorPositivos = p; mejor = c; }
            }
            return mejor;
        }

        /// <summary>Si el campo es numérico (su columna se elige por datos).</summary>
        public static bool EsCampoNumerico(CampoZ campo)
        {
            // Only Costo, Menudeo, Medio, Mayoreo and Existencia are chosen by data; Minimo and
            // the quantity fields are not.
            return ConDatos.Contains(campo);
        }

        // Cuántas filas traen un número MAYOR que cero (no solo no vacías).
        static int Positivos(DataTable t, string columna)
        {
            int n = 0;
            // Scans every row of the table, so a data-based choice costs one full pass per
            // competing column.
            foreach (DataRow r in t.Rows)
            {
                decimal? d = Numero(r[columna]);
                // Cells that are empty, unreadable or zero or below are not counted.
                if (d.HasValue && d.Value > 0m) n++;
            }
            return n;
        }

        /// <summary>Intenta llenar el mapeo solo. El operador revisa y corrige.</summary>
        public static Dictionary<CampoZ, string> Sugerir(DataTable t)
        {
            var sugerencia = new Dictionary<CampoZ, string>();
            var cols = t.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // Tracks columns already given to a field, so that one column is never suggested for
            // two fields.
            var usadas = new HashSet<string>();

            // Se recorren los campos en orden: una columna ya tomada por un campo no se la lleva otro.
            foreach (var kv in Exactos)
            {
                var encontradas = new List<string>();
                foreach (string buscado in kv.Value)
                    foreach (string c in cols)
                        if (Norm(c) == buscado && !encontradas.Contains(c)) encontradas.Add(c);
                // Removing taken columns after matching keeps the synonym order intact for the
                // columns that remain.
                encontradas.RemoveAll(c => usadas.Contains(c));
                if (encontradas.Count == 0) continue;

                string mejor = encontradas[0];
                // Same rule as ElegirColumna: the column with the most positive values wins, and a
                // tie keeps the more specific synonym.
                if (ConDatos.Contains(kv.Key) && encontradas.Count > 1)
                {
                    int mejorPositivos = Positivos(t, mejor);
                    foreach (string c in encontradas.Skip(1))
                    {
                        int p = Positivos(t, c);
                        if (p > mejorPositivos) { mejorPositivos = p; mejor = c; }
                    }
                }
                // Fields with no matching column are left out of the result rather than stored as
                // null.
                sugerencia[kv.Key] = mejor;
                usadas.Add(mejor);
            }
            return sugerencia;
        }

        // ------- Lectura de celdas como texto y como número -------

        public static string Texto(object o)
        {
            // Missing cells read as the empty string, which Transformar treats as "no value".
            if (o == null || o == DBNull.Value) return "";
            // Whole doubles print without decimals, so 12.0 becomes "12" and a code read as a
            // number does not turn into "12.0"; fractions or magnitudes of 1e15 and above use
            // round-trip format, e.g. 12.5 stays "12.5".
            if (o is double) { double d = (double)o; return (d == Math.Floor(d) && Math.Abs(d) < 1e15) ? d.ToString("0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture); }
            if (o is float)  return Texto((double)(float)o);
            // Whole decimals also drop the decimals (3.00 becomes "3"); others keep their own
            // scale, so 3.50 stays "3.50".
            if (o is decimal) { decimal d = (decimal)o; return d == Math.Floor(d) ? d.ToString("0", CultureInfo.InvariantCulture) : d.ToString(CultureInfo.InvariantCulture); }
            // The invariant culture keeps the decimal point and date format independent of the
            // machine's regional settings.
            if (o is IFormattable) return ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture).Trim();
            return Convert.ToString(o, CultureInfo.InvariantCulture).Trim();
        }

        public static decimal? Numero(object o)
        {
            if (o == null || o == DBNull.Value) return null;
            // Floating and decimal cells go through Dinero.Leer; integer cells are converted
            // exactly.
            if (o is double || o is float || o is decimal) return Dinero.Leer(o);
            if (o is int || o is long || o is short || o is byte) return Convert.ToDecimal(o, CultureInfo.InvariantCulture);

            // Any other type is read as invariant text and parsed with Fmt.TryDec; blank or
            // unparsable text gives null, not zero.
            string s = Convert.ToString(o, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s)) return null;
            decimal d;
            if (!Fmt.TryDec(s, out d)) return null;
            return Dinero.Leer(d);
        }

        /// <summary>
        /// Correspondencia clave de proveedor → NOMBRE, armada desde la tabla de proveedores del
        /// origen (los productos pueden traer claves y no nombres). Si el origen no trae tabla de
        /// proveedores, queda vacía y no pasa nada.
        /// </summary>
        public static Dictionary<string, string> DiccionarioProveedores(DataTable t)
        {
            // Keys compare without case, so "p01" and "P01" reach the same supplier.
            var dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (t == null) return dic;

            // Generic names such as "codigo" and "id" come last, so a specific supplier-key column
            // wins when the table has both.
            string colCodigo = Buscar(t, "codigoproveedor", "numproveedor", "claveproveedor", "idproveedor", "codigo", "clave", "id");
            string colNombre = Buscar(t, "nombreproveedor", "razonsocial", "nombrecomercial", "nombre", "descripcion");
            // Without either a key column or a name column the dictionary stays empty, and
            // Transformar then keeps the raw supplier value.
            if (colCodigo == null || colNombre == null) return dic;

            foreach (DataRow r in t.Rows)
            {
                string cod = Texto(r[colCodigo]);
                string nom = Texto(r[colNombre]);
                // The first row for a key wins; later duplicates and rows with a blank key or name
                // are skipped.
                if (cod != "" && nom != "" && !dic.ContainsKey(cod)) dic[cod] = nom;
            }
            return dic;
        }

        static string Buscar(DataTable t, params string[] candidatos)
        {
            // Candidate priority comes before column order: the first candidate that any column
            // matches decides the result.
            foreach (string buscado in candidatos)
                foreach (DataColumn c in t.Columns)
                    if (Norm(c.ColumnName) == buscado) return c.ColumnName;
            return null;
        }

        public static ResultadoZ Transformar(DataTable origen, Dictionary<CampoZ, string> mapeo, OpcionesZ op)
        {
            // A null options object means defaults, so callers may pass null.
            op = op ?? new OpcionesZ();
            var res = new ResultadoZ { Filas = origen.Rows.Count };
            foreach (var kv in mapeo) if (!string.IsNullOrEmpty(kv.Value)) res.Mapeados.Add(kv.Key);

            // A required field (code, name, retail price) missing from the mapping produces a
            // warning.
            foreach (var campo in Campos)
                if (campo.Obligatorio && !res.Mapeados.Contains(campo.Campo))
                    res.Avisos.Add("Falta elegir la columna de: " + campo.Nombre.Trim() + ".");

            // A mapped column that no longer exists also produces a warning and is taken off the
            // mapped set.
            foreach (var kv in mapeo)
                if (!string.IsNullOrEmpty(kv.Value) && !origen.Columns.Contains(kv.Value))
                { res.Avisos.Add("La columna «" + kv.Value + "» ya no existe en la tabla."); res.Mapeados.Remove(kv.Key); }

            // Any warning so far stops the import before reading rows, so r[col(...)] is never
            // indexed with a missing column.
            if (res.Avisos.Count > 0) return res;

            // Existe ese campo en el mapeo y apunta a una columna.
            Func<CampoZ, string> col = c => res.Mapeados.Contains(c) ? mapeo[c] : null;

            // Stock is summed across rows when asked, or when there is no warehouse column at all.
            bool sumar = op.SumarAlmacenes || col(CampoZ.Almacen) == null;
            // Products are indexed by code without case; the first row with a code creates the
            // product and later rows only add stock.
            var porCodigo = new Dictionary<string, ProductoZ>(StringComparer.OrdinalIgnoreCase);
            // Custom bulk units are normalized like cell values, so "Kg." and "kg" compare equal.
            var granel = op.UnidadesGranel == null ? UnidadesDeGranel : new HashSet<string>(op.UnidadesGranel.Select(u => Norm(u)));
            int proveedoresNoEncontrados = 0;
            int fila = 0;

            foreach (DataRow r in origen.Rows)
            {
                fila++;
                string codigo = Texto(r[col(CampoZ.Codigo)]);
                // Rows without code or name are skipped before they enter porCodigo, so a later
                // row with the same code can still create the product.
                if (codigo == "") { res.SinCodigo++; continue; }

                string descripcion = Texto(r[col(CampoZ.Descripcion)]).Trim();
                if (descripcion == "") { res.SinDescripcion++; continue; }

                decimal? existencia = col(CampoZ.Existencia) == null ? (decimal?)null : Numero(r[col(CampoZ.Existencia)]);
                string almacen = col(CampoZ.Almacen) != null ? Texto(r[col(CampoZ.Almacen)]) : "";

                ProductoZ p;
                // A later row for a known code contributes nothing but stock; its prices, barcode
                // and other columns are ignored.
                if (porCodigo.TryGetValue(codigo, out p))
                {
                    // Otro almacén del mismo producto: suma existencia si así se pidió.
                    if (col(CampoZ.Almacen) != null)
                    {
                        // Example: code A with 5 in warehouse "1" and 3 in warehouse "2". Summing
                        // gives 8. With AlmacenElegido "2", the first row sets nothing, the stock
                        // then defaults to 0, and the second row adds 3.
                        if (existencia.HasValue && (sumar || string.Equals(almacen, op.AlmacenElegido, StringComparison.OrdinalIgnoreCase)))
                            p.Existencia = (p.Existencia ?? 0m) + existencia.Value;
                    }
                    else
                        res.CodigosRepetidos++;
                    continue;
                }

                p = new ProductoZ { Fila = fila, Codigo = codigo, Descripcion = descripcion };
                // Menudeo is required by the checks above, so its column is always present here;
                // an unreadable price becomes 0 and the product is later left out.
                p.Menudeo = Numero(r[col(CampoZ.Menudeo)]) ?? 0m;
                // El costo es opcional: si la columna no está, NO se inventa (queda en cero).
                if (col(CampoZ.Costo) != null) p.Costo = Numero(r[col(CampoZ.Costo)]) ?? 0m;

                if (col(CampoZ.Barras) != null)
                {
                    string b = Texto(r[col(CampoZ.Barras)]);
                    // Eldatro guarda "0" cuando no tiene código alterno.
                    bool soloCeros = b.Length > 0 && b.All(ch => ch == '0');
                    // A barcode equal to the product code, empty, or made only of zeros (e.g.
                    // "000") is stored as empty.
                    if (b == "" || soloCeros || string.Equals(b, codigo, StringComparison.OrdinalIgnoreCase))
                        b = "";
                    else if (b.Length > 40 || b.IndexOfAny(new[] { ' ', '\t' }) >= 0)
                    {
                        // Lo que no parece un código se ignora y se avisa (una columna mal elegida).
                        res.BarrasIgnorados++;
                        b = "";
                    }
                    p.Barras = b;
                }

                // Groups are stored in upper case so that "Abarrotes" and "ABARROTES" group
                // together.
                if (col(CampoZ.Grupo) != null) p.Grupo = Texto(r[col(CampoZ.Grupo)]).ToUpperInvariant();

                if (col(CampoZ.Proveedor) != null)
                {
                    string prov = Texto(r[col(CampoZ.Proveedor)]);
                    // Si el origen trae la tabla de proveedores, el NOMBRE de verdad vive allá;
                    // en el producto viene una clave.
                    string nombre;
                    // Looking up the key replaces it with the supplier's name. A missing key is
                    // counted only when the dictionary has entries, so an empty dictionary raises
                    // no warning.
                    if (prov != "" && op.ProveedoresPorClave != null && op.ProveedoresPorClave.TryGetValue(prov, out nombre))
                        prov = nombre;
                    else if (prov != "" && op.ProveedoresPorClave != null && op.ProveedoresPorClave.Count > 0)
                        proveedoresNoEncontrados++;
                    p.Proveedor = prov.ToUpperInvariant();
                }

                if (col(CampoZ.Unidad) != null)
                    p.Granel = granel.Contains(Norm(Texto(r[col(CampoZ.Unidad)])));

                if (col(CampoZ.Minimo) != null) p.Minimo = Numero(r[col(CampoZ.Minimo)]);

                // Medio y mayoreo solo aplican con su cantidad mínima. Si falta la cantidad, ese
                // precio no se aplica y se avisa.
                bool nivelSinCantidad = false;
                // A level price or quantity that is absent or unreadable counts as 0.
                decimal precioMedio = col(CampoZ.Medio) == null ? 0m : (Numero(r[col(CampoZ.Medio)]) ?? 0m);
                decimal desdeMedio = col(CampoZ.DesdeMedio) == null ? 0m : (Numero(r[col(CampoZ.DesdeMedio)]) ?? 0m);
                decimal precioMayoreo = col(CampoZ.Mayoreo) == null ? 0m : (Numero(r[col(CampoZ.Mayoreo)]) ?? 0m);
                decimal desdeMayoreo = col(CampoZ.DesdeMayoreo) == null ? 0m : (Numero(r[col(CampoZ.DesdeMayoreo)]) ?? 0m);
                // A level price applies only with a quantity above zero; a price without one
                // raises the flag, and each product is counted once even if both levels lack it.
                if (precioMedio > 0m) { if (desdeMedio > 0m) { p.Medio = precioMedio; p.DesdeMedio = desdeMedio; } else nivelSinCantidad = true; }
                if (precioMayoreo > 0m) { if (desdeMayoreo > 0m) { p.Mayoreo = precioMayoreo; p.DesdeMayoreo = desdeMayoreo; } else nivelSinCantidad = true; }
                if (nivelSinCantidad) res.NivelesSinCantidad++;

                if (existencia.HasValue && (sumar || string.Equals(almacen, op.AlmacenElegido, StringComparison.OrdinalIgnoreCase)))
                    p.Existencia = existencia.Value;

                // Con columna de existencia, si la fila no aportó existencia queda en cero.
                if (col(CampoZ.Existencia) != null && !p.Existencia.HasValue) p.Existencia = 0m;

                // Products without a retail price are still stored in porCodigo, so their later
                // rows count as repeats or extra warehouses, but they never reach Productos.
                if (p.Menudeo <= 0m) { res.SinPrecio++; porCodigo[codigo] = p; continue; }
                // This only warns when the price is under cost; the product is still imported.
                if (p.Costo > 0m && p.Menudeo < p.Costo) res.PrecioBajoCosto++;
                // The fallback group applies only to a product whose group value is the empty
                // string.
                if (p.Grupo == "") p.Grupo = "GENERAL";

                porCodigo[codigo] = p;
                res.Productos.Add(p);
            }

            // Con mapeo a un almacén concreto, los productos que solo existen en otro quedan en cero.
            if (col(CampoZ.Almacen) != null && !sumar)
                foreach (var p in res.Productos)
                    if (col(CampoZ.Existencia) != null && !p.Existencia.HasValue) p.Existencia = 0m;

            // Counters become operator warnings only when nonzero; these come after the products
            // are built and do not stop the import.
            if (res.SinCodigo > 0) res.Avisos.Add(res.SinCodigo + " filas sin código (se omiten).");
            if (res.SinDescripcion > 0) res.Avisos.Add(res.SinDescripcion + " filas sin nombre (se omiten).");
            if (res.SinPrecio > 0) res.Avisos.Add(res.SinPrecio + " productos sin precio de menudeo (se omiten: no se podrían cobrar).");
            if (res.CodigosRepetidos > 0) res.Avisos.Add(res.CodigosRepetidos + " códigos repetidos (se usó la primera fila de cada uno).");
            if (res.NivelesSinCantidad > 0) res.Avisos.Add(res.NivelesSinCantidad + " productos traen precio de medio mayoreo/mayoreo pero sin cantidad mínima: ese precio no se aplica. Elija la columna «a partir de».");
            if (res.PrecioBajoCosto > 0) res.Avisos.Add(res.PrecioBajoCosto + " productos con precio MENOR a su costo. Revise si la columna de costo o de precio es la correcta.");
            if (res.BarrasIgnorados > 0) res.Avisos.Add(res.BarrasIgnorados + " códigos de barras no válidos (con espacios o muy largos) se ignoraron.");
            if (proveedoresNoEncontrados > 0) res.Avisos.Add(proveedoresNoEncontrados + " productos tienen un proveedor que no se encontró en la tabla de proveedores (se deja la clave).");
            // This warning is always added when no unit column is mapped, even though products
            // were produced.
            if (col(CampoZ.Unidad) == null) res.Avisos.Add("Sin columna de unidad: todos se importan como PIEZA (si vende kilos, márquelos después).");
            return res;
        }

        /// <summary>
        /// Entries are already in Norm form, since cell units are normalized before lookup.
        /// </summary>
        static readonly HashSet<string> UnidadesDeGranel = new HashSet<string>
        { "kg", "kgs", "kilo", "kilos", "kilogramo", "kilogramos",
          "gr", "grs", "gramo", "gramos", "lt", "lts", "litro", "litros",
          "mt", "mts", "metro", "metros", "ton", "tonelada" };

        /// <summary>
        /// Array order is the order fields are shown to the operator; only Codigo, Descripcion and
        /// Menudeo are required, and Transformar checks that. The leading spaces in the quantity
        /// labels indent them under their price, and Transformar trims them in its warnings.
        /// </summary>
        public static readonly InfoCampoZ[] Campos = new[]
        {
            new InfoCampoZ { Campo = CampoZ.Codigo,      Nombre = "Código del producto",  Ayuda = "El código corto (el que se teclea en caja).", Obligatorio = true },
            new InfoCampoZ { Campo = CampoZ.Descripcion, Nombre = "Nombre del producto",  Ayuda = "Cómo se llama.", Obligatorio = true },
            new InfoCampoZ { Campo = CampoZ.Menudeo,     Nombre = "Precio de menudeo",    Ayuda = "El precio normal al público. Los productos sin precio no se importan.", Obligatorio = true },
            new InfoCampoZ { Campo = CampoZ.Barras,      Nombre = "Código de barras",     Ayuda = "Se guarda como código de barras. Se ignora si es igual al código o está vacío." },
            new InfoCampoZ { Campo = CampoZ.Costo,       Nombre = "Costo",                Ayuda = "Lo que le cuesta. Sirve para calcular la ganancia." },
            new InfoCampoZ { Campo = CampoZ.Medio,       Nombre = "Precio de medio mayoreo", Ayuda = "Solo aplica si también elige la cantidad mínima." },
            new InfoCampoZ { Campo = CampoZ.DesdeMedio,  Nombre = "   … a partir de (cantidad)", Ayuda = "Desde cuántas piezas o kilos aplica el precio de medio mayoreo." },
            new InfoCampoZ { Campo = CampoZ.Mayoreo,     Nombre = "Precio de mayoreo",    Ayuda = "Solo aplica si también elige la cantidad mínima." },
            new InfoCampoZ { Campo = CampoZ.DesdeMayoreo,Nombre = "   … a partir de (cantidad)", Ayuda = "Desde cuántas piezas o kilos aplica el precio de mayoreo." },
            new InfoCampoZ { Campo = CampoZ.Existencia,  Nombre = "Existencia (lo que hay)", Ayuda = "Cuánto hay en el negocio." },
            new InfoCampoZ { Campo = CampoZ.Minimo,      Nombre = "Existencia mínima",    Ayuda = "Para avisar cuando quede poco." },
            new InfoCampoZ { Campo = CampoZ.Almacen,     Nombre = "Almacén / sucursal",   Ayuda = "Si hay una fila por almacén para el mismo producto." },
            new InfoCampoZ { Campo = CampoZ.Grupo,       Nombre = "Departamento / familia", Ayuda = "Para agrupar los productos." },
            new InfoCampoZ { Campo = CampoZ.Proveedor,   Nombre = "Proveedor",            Ayuda = "Su proveedor." },
            new InfoCampoZ { Campo = CampoZ.Unidad,      Nombre = "Unidad (kg, pza…)",    Ayuda = "Si es kilo o litro se vende a granel (con peso); si no, por pieza." },
        };
    }

    public enum EstadoLicencia { Activa, Prueba, Vencida }
}
