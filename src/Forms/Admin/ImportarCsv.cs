/*
 * Imports a product catalog from a delimited text file into the database inside one transaction,
 * creating products with new codes and updating those whose code exists. Importar reads the text
 * through LeerTexto, picks the separator from the first line with Separador, and maps columns
 * either from a recognized header (cells passed through Normalizar and an alias table) or by fixed
 * position. Each data row is split with Partir, validated and saved through ProductoRepo. A
 * failing row is recorded in Resultado.Errores and the loop goes on, so the single commit covers
 * the rows that succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VentaFacil.Core;
using VentaFacil.Data;

namespace VentaFacil.Forms.Admin
{
    /// <summary>
    /// Lee un catálogo de productos desde CSV / TSV (Excel "Guardar como CSV").
    /// Detecta el separador, entiende encabezados en español o inglés y los
    /// nombres que suelen traer los sistemas viejos (nombre, precio de venta…).
    /// Si el código ya existe, actualiza el producto; si no, lo crea.
    /// </summary>
    public static class ImportarCsv
    {
        /// <summary>
        /// Errores gets one message per failed row, numbered by position among the non-blank lines,
        /// header included.
        /// </summary>
        public class Resultado
        {
            public int Nuevos;
            public int Actualizados;
            public List<string> Errores = new List<string>();
        }

        public static Resultado Importar(string archivo, long usuarioId)
        {
            // CRLF and lone CR become LF before splitting, and whitespace-only lines are dropped,
            // so the row numbers in error messages skip blank lines.
            List<string> lineas = LeerTexto(archivo).Replace("\r\n", "\n").Replace('\r', '\n')
                .Split('\n').Where(l => l.Trim() != "").ToList();
            Resultado r = new Resultado();
            // An empty file returns zero counts without opening the database.
            if (lineas.Count == 0) return r;

            char sep = Separador(lineas[0]);

            Dictionary<string, int> columnas = new Dictionary<string, int>();
            // This order is also the positional layout for files without a header: a line
            // "A1,Jabón,Limpieza,12.5" maps codigo=0, descripcion=1, departamento=2, precio=3.
            string[] campos = new[] { "codigo", "descripcion", "departamento", "precio", "costo", "existencia", "minimo", "granel", "codigo2" };
            // Cells are normalized first, so "Código de barras" arrives as "codigodebarras" and
            // the alias below turns it into codigo.
            List<string> cabecera = Partir(lineas[0], sep).Select(Normalizar).ToList();
            int inicio = 0;
            // The header is recognized when one of its cells names the code or the description,
            // by itself or by an alias such as "clave" or "nombre".
            if (cabecera.Any(c => new[] { "codigo", "clave", "codigodebarras", "codbarras", "descripcion", "nombre", "producto" }.Contains(c)))
            {
                // Traducción de encabezados habituales a los campos internos.
                for (int i = 0; i < cabecera.Count; i++)
                {
                    string c = cabecera[i];
                    if (c == "clave" || c == "codigodebarras" || c == "codbarras") c = "codigo";
                    if (c == "nombre" || c == "producto") c = "descripcion";
                    if (c == "preciodeventa" || c == "precioventa" || c == "venta") c = "precio";
                    if (c == "preciocosto" || c == "preciodecosto") c = "costo";
                    if (c == "stock" || c == "inventario" || c == "cantidad") c = "existencia";
                    if (c == "depto" || c == "categoria") c = "departamento";
                    if (c == "codigoalterno") c = "codigo2";
                    // When two cells map to the same field the leftmost wins; cells that match no
                    // field are ignored.
                    if (Array.IndexOf(campos, c) >= 0 && !columnas.ContainsKey(c)) columnas[c] = i;
                }
                inicio = 1;
            }
            else
            {
                // Sin encabezados: el orden natural es código, descripción, departamento…
                for (int i = 0; i < campos.Length; i++) columnas[campos[i]] = i;
            }
            // Only the header path can fail here, since the positional map always holds both
            // fields.
            if (!columnas.ContainsKey("codigo") || !columnas.ContainsKey("descripcion"))
                throw new InvalidOperationException("El archivo debe tener al menos las columnas \"codigo\" y \"descripcion\".");

            using (System.Data.SQLite.SQLiteConnection c = Db.Abrir())
            using (System.Data.SQLite.SQLiteTransaction t = c.BeginTransaction())
            {
                Dictionary<string, long> deptoCache = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                for (int n = inicio; n < lineas.Count; n++)
                {
                    List<string> f = Partir(lineas[n], sep);
                    // Returns "" for an unmapped field or a row shorter than the header, so
                    // missing trailing cells read as empty instead of throwing.
                    Func<string, string> campoF = k =>
                    {
                        int i;
                        return columnas.TryGetValue(k, out i) && i < f.Count ? f[i].Trim() : "";
                    };
                    try
                    {
                        string codigo = campoF("codigo");
                        string descr = campoF("descripcion");
                        if (codigo == "" && descr == "") continue;     // renglón vacío
                        if (codigo == "") throw new FormatException("sin código");
                        if (descr == "") throw new FormatException("sin descripción");

                        // The lookup runs inside the same transaction, so a code repeated later in
                        // the file finds the product saved from the earlier row and updates it.
                        Producto existente = Db.Lista(c, t,
                            "SELECT p.*, '' AS departamento FROM productos p WHERE p.codigo=@p0", Producto.De, codigo)
                            .FirstOrDefault();
                        Producto p = existente ?? new Producto { Codigo = codigo };
                        p.Descripcion = descr;
                        p.Activo = true;

                        // Departamento: si la columna está vacía, conserva el actual
                        // (un producto nuevo cae en "General").
                        string depto = campoF("departamento");
                        // A new product always gets a department, even when the name passed to
                        // ObtenerOCrear is empty. The cache ignores case, so "Bebidas" and
                        // "BEBIDAS" are resolved once per import.
                        if (depto != "" || existente == null)
                        {
                            long deptoId;
                            if (!deptoCache.TryGetValue(depto, out deptoId))
                            {
                                deptoId = DepartamentoRepo.ObtenerOCrear(c, t, depto);
                                deptoCache[depto] = deptoId;
                            }
                            p.DepartamentoId = deptoId;
                        }

                        // Empty numeric cells keep the stored value, or the default for a new
                        // product. A non-empty value that Fmt.TryDec cannot parse throws and fails
                        // the whole row.
                        if (campoF("precio") != "") p.Precio = Num(campoF("precio"), "precio");
                        if (campoF("costo") != "") p.Costo = Num(campoF("costo"), "costo");
                        if (campoF("minimo") != "") p.Minimo = Num(campoF("minimo"), "mínimo");
                        if (campoF("granel") != "")
                        {
                            // After normalizing, "Sí" becomes "si" and "KG" becomes "kg". Any
                            // other non-empty value sets Granel to false.
                            string g = Normalizar(campoF("granel"));
                            p.Granel = g == "1" || g == "si" || g == "s" || g == "kg" || g == "true" || g == "granel";
                        }
                        // Unlike the other fields, codigo2 is overwritten even with an empty cell
                        // whenever the column is mapped.
                        if (columnas.ContainsKey("codigo2")) p.Codigo2 = campoF("codigo2");

                        bool trae = campoF("existencia") != "";
                        decimal exist = trae ? Num(campoF("existencia"), "existencia") : 0m;

                        if (existente == null)
                        {
                            p.Existencia = exist;
                            ProductoRepo.Guardar(c, t, p, usuarioId);
                            r.Nuevos++;
                        }
                        else
                        {
                            ProductoRepo.Guardar(c, t, p, usuarioId);
                            // Stock on an existing product changes through a movement of the
                            // difference. If the file says 10 and the product holds 7, a +3 AJUSTE
                            // is recorded. Nothing moves when the cell is empty or equal.
                            if (trae && exist != p.Existencia)
                                ProductoRepo.MoverExistencia(c, t, p.Id, exist - p.Existencia,
                                    "AJUSTE", "Importación CSV", usuarioId);
                            r.Actualizados++;
                        }
                    }
                    catch (Exception ex)
                    {
                        r.Errores.Add("Renglón " + (n + 1) + ": " + ex.Message);
                    }
                }
                // Commit happens once after all rows. An exception outside the per-row try leaves
                // the transaction to be disposed without committing.
                t.Commit();
            }
            return r;
        }

        // ------------------------------------------------------------ parseo
        static decimal Num(string s, string campo)
        {
            decimal d;
            if (!Fmt.TryDec(s, out d))
                throw new FormatException(campo + " inválido (\"" + s + "\")");
            return d;
        }

        static string LeerTexto(string archivo)
        {
            byte[] b = File.ReadAllBytes(archivo);
            try
            {
                // Strict UTF-8 throws on invalid bytes, which sends the file to the fallback.
                // GetString keeps a leading BOM as U+FEFF, hence the TrimStart.
                return new UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {   // Latin-1 / Windows-1252, lo que solían usar los sistemas viejos
                return Encoding.GetEncoding(1252).GetString(b);
            }
        }

        static char Separador(string linea)
        {
            // With the header "codigo;descripcion;precio" there are two semicolons and no commas,
            // so ';' wins. A tie between comma and semicolon goes to comma, and tab must strictly
            // exceed both.
            int comas = linea.Count(ch => ch == ','), puntos = linea.Count(ch => ch == ';'),
                tab = linea.Count(ch => ch == '\t');
            if (tab > comas && tab > puntos) return '\t';
            return puntos > comas ? ';' : ',';
        }

        static string Normalizar(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            StringBuilder sb = new StringBuilder();
            // FormD splits accented letters into a base letter plus a combining mark. The loop
            // drops the marks, spaces and punctuation, so "Precio de venta" becomes
            // "preciodeventa".
            string f = s.Normalize(NormalizationForm.FormD);    // quita acentos
            foreach (char ch in f)
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// A quote opens quoted mode anywhere in a field, and separators inside quotes are kept. A
        /// doubled quote inside quotes yields one literal quote: "Jabón, 1 kg",12 gives ["Jabón, 1
        /// kg", "12"].
        /// </summary>
        static List<string> Partir(string linea, char sep)
        {
            List<string> res = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool comillas = false;
            for (int i = 0; i < linea.Length; i++)
            {
                char ch = linea[i];
                if (comillas)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < linea.Length && linea[i + 1] == '"') { sb.Append('"'); i++; }
                        else comillas = false;
                    }
                    else sb.Append(ch);
                }
                else if (ch == '"') comillas = true;
                else if (ch == sep) { res.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(ch);
            }
            // The last field is always added, so a trailing separator yields an empty final field
            // and an empty line yields one empty field.
            res.Add(sb.ToString());
            return res;
        }
    }
}
