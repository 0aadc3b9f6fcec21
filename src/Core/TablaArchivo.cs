/*
 * Turns an .xlsx, .csv or .txt file into a DataTable whose columns are all typed as object. Leer
 * chooses the route by extension. For Excel it passes each sheet from Xlsx.Leer, in order, to
 * DeHoja and returns the first table that has rows. For text it chooses an encoding, and DeCsv
 * splits the text into string rows, wraps them in an Xlsx.Hoja and reuses DeHoja. Both routes
 * therefore share the same header detection, column naming and skipping of blank rows. Failures
 * surface as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace VentaFacil.Core
{
    public static class TablaArchivo
    {
        /// <summary>
        /// Lee en un DataTable un archivo de Excel (.xlsx), CSV o TXT. Busca el encabezado
        /// en las primeras filas; en Excel usa la primera hoja que tenga encabezados y datos.
        /// </summary>
        public static DataTable Leer(string ruta)
        {
            // Lowercasing lets ".XLSX" match; a path without an extension gives "" and reaches the
            // final throw.
            string ext = (Path.GetExtension(ruta) ?? "").ToLowerInvariant();
            if (ext == ".xlsx")
            {
                foreach (Xlsx.Hoja hoja in Xlsx.Leer(ruta))
                {
                    DataTable t = DeHoja(hoja);
                    // A sheet that has a header but no data rows is skipped, the same as one with
                    // no header.
                    if (t != null && t.Rows.Count > 0) return t;
                }
                throw new InvalidOperationException("No encontré una tabla con encabezados y datos en el Excel.");
            }
            if (ext == ".csv" || ext == ".txt")
            {
                // UTF-8 estricto; si no, se asume ANSI 1252 (lo que exporta Excel por defecto)
                return DeCsv(File.ReadAllText(ruta, DetectarCodificacion(ruta)));
            }
            throw new InvalidOperationException("Use un archivo de Excel (.xlsx) o de texto (.csv).");
        }

        /// <summary>UTF-8 con BOM o UTF-8 válido → UTF-8; si no, ANSI 1252 (típico de Excel).</summary>
        private static Encoding DetectarCodificacion(string ruta)
        {
            byte[] bytes = File.ReadAllBytes(ruta);
            try
            {
                // The second argument makes the decoder throw on invalid byte sequences, which is
                // what sends the file to code page 1252; the whole file is read here and then
                // again by the caller.
                new UTF8Encoding(false, true).GetString(bytes);
                return new UTF8Encoding(false);
            }
            catch (ArgumentException) { return Encoding.GetEncoding(1252); }
        }

        private static bool EsTexto(object o) { return o is string && !string.IsNullOrWhiteSpace((string)o); }

        public static DataTable DeHoja(Xlsx.Hoja hoja)
        {
            // 1) Encabezado: primera fila (en las primeras 15) con >= 2 textos y
            //    al menos el 80 % de las celdas no vacías con texto.
            int encabezado = -1;
            for (int i = 0; i < hoja.Filas.Count && i < 15; i++)
            {
                List<object> f = hoja.Filas[i];
                int conTexto = f.Count(EsTexto);
                int noVacias = f.Count(c => c != null && !(c is string && string.IsNullOrWhiteSpace((string)c)));
                // Example: 3 text cells plus 1 number gives 3 >= 3.2, false, so the row is not the
                // header; 4 texts plus 1 number gives 4 >= 4.0, true.
                if (conTexto >= 2 && conTexto >= noVacias * 0.8) { encabezado = i; break; }
            }
            if (encabezado < 0) return null;

            List<object> filaEncabezado = hoja.Filas[encabezado];
            // The header row fixes the column count: longer data rows are cut and shorter ones are
            // padded with null.
            int ncols = filaEncabezado.Count;
            DataTable t = new DataTable();
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int j = 0; j < ncols; j++)
            {
                // Non-string header cells such as numbers are converted with the invariant
                // culture; a null cell becomes "" and gets the "Columna N" name.
                string nombre = filaEncabezado[j] is string
                    ? ((string)filaEncabezado[j]).Trim()
                    : Convert.ToString(filaEncabezado[j], CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(nombre)) nombre = "Columna " + (j + 1);
                string u = nombre; int n = 2;
                while (!usados.Add(u)) u = nombre + " (" + (n++) + ")";
                t.Columns.Add(u, typeof(object));
            }

            // 2) Datos: a partir de la fila siguiente, omite filas totalmente vacías
            for (int i = encabezado + 1; i < hoja.Filas.Count; i++)
            {
                List<object> f = hoja.Filas[i];
                if (f.All(x => x == null || (x is string && string.IsNullOrWhiteSpace((string)x)))) continue;
                object[] fila = new object[ncols];
                for (int j = 0; j < ncols; j++) fila[j] = j < f.Count ? f[j] : null;
                t.Rows.Add(fila);
            }
            return t;
        }

        /// <summary>CSV/TXT con campos entre comillas y autodetección de separador (, ; o tab).</summary>
        public static DataTable DeCsv(string texto)
        {
            if (texto.Length > 0 && texto[0] == '\uFEFF') texto = texto.Substring(1);
            var filas = new List<List<string>>();
            string primera = texto.Split('\n')[0];
            // Counts each candidate in the first line; OrderByDescending is stable, so ';' wins
            // ties, including a line with none of them.
            char sep = new[] { ';', ',', '\t' }.OrderByDescending(s => primera.Count(ch => ch == s)).First();
            var cur = new List<string>(); var sb = new StringBuilder(); bool comillas = false;
            for (int i = 0; i < texto.Length; i++)
            {
                char c = texto[i];
                if (comillas)
                {
                    // Inside quotes, a doubled quote gives one literal quote, and separators and
                    // line breaks are kept as text.
                    if (c == '"') { if (i + 1 < texto.Length && texto[i + 1] == '"') { sb.Append('"'); i++; } else comillas = false; }
                    else sb.Append(c);
                    continue;
                }
                // Any quote outside quoted mode opens it, even in the middle of a field, and the
                // quote itself is dropped.
                if (c == '"') { comillas = true; continue; }
                if (c == sep) { cur.Add(sb.ToString()); sb.Clear(); continue; }
                if (c == '\n' || c == '\r')
                {
                    // CRLF is consumed as one break; a lone CR also ends the row.
                    if (c == '\r' && i + 1 < texto.Length && texto[i + 1] == '\n') i++;
                    cur.Add(sb.ToString()); sb.Clear();
                    if (cur.Any(x => x.Trim() != "")) filas.Add(cur);
                    cur = new List<string>(); continue;
                }
                sb.Append(c);
            }
            // Flushes a last row that has no trailing line break.
            if (sb.Length > 0 || cur.Count > 0) { cur.Add(sb.ToString()); if (cur.Any(x => x.Trim() != "")) filas.Add(cur); }
            if (filas.Count < 2) throw new InvalidOperationException("El archivo no tiene encabezados y datos.");

            // Se reutiliza la autodetección de encabezado de DeHoja
            var manual = new Xlsx.Hoja { Nombre = "csv" };
            // The cells stay strings, so every non-blank cell counts as text in the header test
            // and data values are not converted to numbers.
            foreach (var f in filas) manual.Filas.Add(f.Select(x => (object)x).ToList());
            DataTable t = DeHoja(manual);
            if (t == null) throw new InvalidOperationException("No encontré los encabezados en el archivo.");
            return t;
        }
    }
}
