/*
 * Reads and writes .xlsx workbooks directly through ZipArchive and the XML reader and writer. Leer
 * opens the zip, maps relationship ids and type names to part paths with Relaciones, and loads the
 * shared strings. It then walks the sheet entries of workbook.xml in order and fills each Hoja
 * through LeerHoja, which gathers cell text with Textos. Escribir writes the fixed package parts
 * as strings through Parte, then each sheet through EscribirHoja. Sheet i is always part
 * sheet{i}.xml with relationship rId{i}, and styles takes the next id. Estilo and the rows built
 * in Estilos must stay in the same order, because a cell's s attribute is the enum's integer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Xml;

namespace VentaFacil.Core
{
    /// <summary>
    /// Lee y escribe libros de Excel (.xlsx) a mano: un zip con XML adentro.
    ///
    /// Al leer, los números llegan como double, el texto como string y las celdas vacías
    /// como null; Filas[r-1] es la fila r de Excel y cada celda queda en el índice de su
    /// columna. Al escribir, cada celda lleva uno de los nueve estilos fijos.
    /// </summary>
    public static class Xlsx
    {
        /// <summary>El número de cada estilo es su índice en cellXfs de styles.xml.</summary>
        public enum Estilo { Normal, Titulo, Encabezado, Numero, Decimal3, Dinero, DineroNegrita, Grupo, Negrita }

        /// <summary>
        /// A null Celda writes nothing. So does one with no value (null or ""), no formula and
        /// Estilo.Normal. An empty cell with any other style is still written, so its format and
        /// fill show.
        /// </summary>
        public class Celda
        {
            /// <summary>
            /// Integer types, float, double and decimal are written as numbers. Any other value is
            /// written as inline text through Convert.ToString, so a bool becomes "True".
            /// </summary>
            public object Valor;
            public Estilo Estilo;
            /// <summary>Sin "="; Valor se guarda como su resultado ya calculado.</summary>
            public string Formula;
        }

        public class HojaSalida
        {
            public string Nombre = "";
            /// <summary>
            /// Number of top rows kept frozen. Zero or less writes no pane.
            /// </summary>
            public int FilasCongeladas;
            /// <summary>
            /// Entry i is the custom width of column i+1.
            /// </summary>
            public List<double> AnchosColumna = new List<double>();
            /// <summary>
            /// Row index r becomes Excel row r+1, and cell index c becomes column Letra(c).
            /// </summary>
            public List<List<Celda>> Filas = new List<List<Celda>>();
        }

        public class Hoja
        {
            public string Nombre = "";
            /// <summary>
            /// A jagged grid. Gaps before a value are null, rows with no values are empty lists,
            /// and nothing is added after the last value of a row.
            /// </summary>
            public List<List<object>> Filas = new List<List<object>>();
        }

        const string NsHoja = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string NsRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Prepended only by Parte. Sheet parts get their declaration from WriteStartDocument.
        /// </summary>
        const string Cabecera = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ------------------------------------------------------------------ Leer

        public static List<Hoja> Leer(string ruta)
        {
            var hojas = new List<Hoja>();
            using (FileStream fs = File.OpenRead(ruta))
            using (var z = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                // A zip without this part is rejected before anything else is read.
                if (z.GetEntry("xl/workbook.xml") == null) throw new InvalidDataException("No es un libro de Excel (.xlsx): le falta xl/workbook.xml.");
                // One dictionary holds both relationship ids ("rId3") and type names
                // ("sharedStrings").
                Dictionary<string, string> rels = Relaciones(z);

                // Textos compartidos: las celdas t="s" guardan sólo su índice aquí.
                var compartidos = new List<string>();
                string rutaSst;
                // The shared strings part is optional. Each <si>, in document order, takes the
                // next index that t="s" cells refer to.
                if (rels.TryGetValue("sharedStrings", out rutaSst) && z.GetEntry(rutaSst) != null)
                    using (XmlReader x = XmlReader.Create(z.GetEntry(rutaSst).Open()))
                        while (x.Read())
                            if (x.NodeType == XmlNodeType.Element && x.LocalName == "si") { string v; compartidos.Add(Textos(x, out v)); }

                // Las hojas, en el orden del libro.
                using (XmlReader x = XmlReader.Create(z.GetEntry("xl/workbook.xml").Open()))
                    while (x.Read())
                    {
                        if (x.NodeType != XmlNodeType.Element || x.LocalName != "sheet") continue;
                        var h = new Hoja { Nombre = x.GetAttribute("name") ?? "" };
                        string id = null;
                        while (x.MoveToNextAttribute()) if (x.LocalName == "id") id = x.Value;
                        string parte;
                        // A sheet whose part cannot be found is still added with no rows, so the
                        // list keeps the workbook's order and count.
                        if (id != null && rels.TryGetValue(id, out parte) && z.GetEntry(parte) != null)
                            LeerHoja(z.GetEntry(parte), compartidos, h);
                        hojas.Add(h);
                    }
            }
            return hojas;
        }

        /// <summary>xl/_rels/workbook.xml.rels: Id → parte del zip; además la última palabra
        /// del tipo ("sharedStrings") → parte.</summary>
        static Dictionary<string, string> Relaciones(ZipArchive z)
        {
            // A missing rels part gives an empty map, so every sheet is then read with no rows.
            var d = new Dictionary<string, string>();
            ZipArchiveEntry e = z.GetEntry("xl/_rels/workbook.xml.rels");
            if (e == null) return d;
            using (XmlReader x = XmlReader.Create(e.Open()))
                while (x.Read())
                {
                    if (x.NodeType != XmlNodeType.Element || x.LocalName != "Relationship") continue;
                    string destino = x.GetAttribute("Target") ?? "", tipo = x.GetAttribute("Type") ?? "";
                    // Targets are relative to xl/ unless they start with '/'. So
                    // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
                    // "/xl/styles.xml" becomes "xl/styles.xml".
                    destino = destino.StartsWith("/") ? destino.Substring(1) : "xl/" + destino;
                    d[x.GetAttribute("Id") ?? ""] = destino;
                    // The key is the last segment of the type URI. When relationships share a
                    // type, the last one wins.
                    d[tipo.Substring(tipo.LastIndexOf('/') + 1)] = destino;
                }
            return d;
        }

        static void LeerHoja(ZipArchiveEntry e, List<string> compartidos, Hoja h)
        {
            // Both start at -1, so a first row or cell with no r attribute lands at index 0 after
            // the increment.
            int fila = -1, col = -1;
            using (XmlReader x = XmlReader.Create(e.Open()))
                while (x.Read())
                {
                    if (x.NodeType != XmlNodeType.Element) continue;
                    if (x.LocalName == "row")
                    {
                        // "r" es opcional: sin él, la fila sigue a la anterior.
                        string r = x.GetAttribute("r");
                        // r="5" gives fila 4.
                        fila = r != null ? int.Parse(r, Inv) - 1 : fila + 1;
                        col = -1;
                    }
                    else if (x.LocalName == "c")
                    {
                        string r = x.GetAttribute("r"), t = x.GetAttribute("t");
                        // "C7" gives column 2. A cell with no r takes the column after the
                        // previous cell in the same row.
                        col = r != null ? Columna(r) : col + 1;
                        // Textos leaves the reader on the cell's end tag, so the outer loop never
                        // sees the cell's <v> or <t> again. An empty <c/> keeps v null and is
                        // skipped below, unless it is inlineStr, which stores "".
                        string v = null, texto = x.IsEmptyElement ? "" : Textos(x, out v);
                        object valor;
                        if (t == "inlineStr") valor = texto;
                        else if (v == null) valor = null;
                        else if (t == "s") valor = compartidos[int.Parse(v, Inv)];
                        else if (t == "str" || t == "e") valor = v;     // fórmula con texto, o error (#DIV/0!)
                        else
                        {
                            // Número (también booleano 0/1); lo que no sea número queda como texto (t="d").
                            double d;
                            // Booleans arrive as 0.0 or 1.0. Text that is not a number, such as an
                            // ISO date, stays a string.
                            valor = double.TryParse(v, NumberStyles.Float, Inv, out d) ? (object)d : v;
                        }
                        // Null values add no rows and no cells, so Filas ends at the last row that
                        // holds a value.
                        if (valor == null) continue;
                        while (h.Filas.Count <= fila) h.Filas.Add(new List<object>());
                        List<object> f = h.Filas[fila];
                        while (f.Count <= col) f.Add(null);
                        f[col] = valor;
                    }
                }
        }

        /// <summary>Lee un &lt;si&gt; o un &lt;c&gt;: junta sus &lt;t&gt; (sin la guía fonética
        /// &lt;rPh&gt;) y deja aparte el &lt;v&gt;. El lector queda al final del elemento.</summary>
        static string Textos(XmlReader x, out string v)
        {
            // ReadSubtree limits reading to the current element. When the subtree reader is
            // closed, the outer reader sits on that element's end tag. Rich-text runs have several
            // <t> elements, and they are joined in order.
            var sb = new StringBuilder();
            v = null;
            using (XmlReader s = x.ReadSubtree())
            {
                // Moves onto the element itself so that the loop sees its children.
                s.Read();
                while (!s.EOF)
                {
                    // ReadElementContentAsString and Skip already move past their element, so only
                    // the other branches call Read.
                    if (s.NodeType != XmlNodeType.Element) s.Read();
                    else if (s.LocalName == "rPh") s.Skip();
                    else if (s.LocalName == "t") sb.Append(s.ReadElementContentAsString());
                    else if (s.LocalName == "v") v = s.ReadElementContentAsString();
                    else s.Read();
                }
            }
            return sb.ToString();
        }

        /// <summary>"AB12" → 27 (base cero).</summary>
        static int Columna(string referencia)
        {
            // Bijective base 26 over the leading letters. For "AB12", A gives 1, then B gives
            // 1*26+2=28, and subtracting 1 gives 27. It stops at the first non-letter.
            int n = 0;
            foreach (char ch in referencia)
            {
                if (!char.IsLetter(ch)) break;
                n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            }
            return n - 1;
        }

        // ------------------------------------------------------------------ Escribir

        public static void Escribir(string ruta, List<HojaSalida> hojas)
        {
            // File.Create replaces any existing file at ruta.
            using (FileStream fs = File.Create(ruta))
            using (var z = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                var tipos = new StringBuilder();
                var libro = new StringBuilder();
                var rels = new StringBuilder();
                // Counts from 1 so that the part name, sheetId and rId of each sheet share one
                // number.
                for (int i = 1; i <= hojas.Count; i++)
                {
                    tipos.Append("<Override PartName=\"/xl/worksheets/sheet" + i + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                    // The sheet name is escaped so that quotes or '&' cannot break the attribute.
                    libro.Append("<sheet name=\"" + SecurityElement.Escape(hojas[i - 1].Nombre) + "\" sheetId=\"" + i + "\" r:id=\"rId" + i + "\"/>");
                    rels.Append("<Relationship Id=\"rId" + i + "\" Type=\"" + NsRel + "/worksheet\" Target=\"worksheets/sheet" + i + ".xml\"/>");
                }
                Parte(z, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                    + tipos + "</Types>");
                Parte(z, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + NsRel + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Parte(z, "xl/workbook.xml",
                    "<workbook xmlns=\"" + NsHoja + "\" xmlns:r=\"" + NsRel + "\"><sheets>" + libro + "</sheets></workbook>");
                // The styles relationship takes rId{count+1} so that it never collides with rId1
                // through rId{count}.
                Parte(z, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + rels
                    + "<Relationship Id=\"rId" + (hojas.Count + 1) + "\" Type=\"" + NsRel + "/styles\" Target=\"styles.xml\"/></Relationships>");
                Parte(z, "xl/styles.xml", Estilos());
                // CloseOutput closes each entry stream, as Parte's using does, before the next
                // CreateEntry. Create mode writes one entry at a time.
                for (int i = 1; i <= hojas.Count; i++)
                    using (XmlWriter w = XmlWriter.Create(z.CreateEntry("xl/worksheets/sheet" + i + ".xml").Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = true }))
                        EscribirHoja(w, hojas[i - 1]);
            }
        }

        /// <summary>
        /// UTF-8 without a byte order mark, with the declaration from Cabecera written first.
        /// </summary>
        static void Parte(ZipArchive z, string nombre, string xml)
        {
            using (var sw = new StreamWriter(z.CreateEntry(nombre).Open(), new UTF8Encoding(false)))
                sw.Write(Cabecera + xml);
        }

        static void EscribirHoja(XmlWriter w, HojaSalida h)
        {
            // Writes the XML declaration with standalone="yes", matching Cabecera.
            w.WriteStartDocument(true);
            w.WriteStartElement("worksheet", NsHoja);
            // sheetViews, cols and sheetData are written in the order the worksheet schema
            // requires. With 2 frozen rows the pane gets ySplit="2" and topLeftCell="A3".
            if (h.FilasCongeladas > 0)
            {
                w.WriteStartElement("sheetViews", NsHoja);
                w.WriteStartElement("sheetView", NsHoja);
                w.WriteAttributeString("workbookViewId", "0");
                w.WriteStartElement("pane", NsHoja);
                w.WriteAttributeString("ySplit", h.FilasCongeladas.ToString(Inv));
                w.WriteAttributeString("topLeftCell", "A" + (h.FilasCongeladas + 1));
                w.WriteAttributeString("activePane", "bottomLeft");
                w.WriteAttributeString("state", "frozen");
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            if (h.AnchosColumna.Count > 0)
            {
                w.WriteStartElement("cols", NsHoja);
                for (int i = 0; i < h.AnchosColumna.Count; i++)
                {
                    w.WriteStartElement("col", NsHoja);
                    w.WriteAttributeString("min", (i + 1).ToString(Inv));
                    w.WriteAttributeString("max", (i + 1).ToString(Inv));
                    // "R" writes a width that reads back as the same double.
                    w.WriteAttributeString("width", h.AnchosColumna[i].ToString("R", Inv));
                    w.WriteAttributeString("customWidth", "1");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            w.WriteStartElement("sheetData", NsHoja);
            for (int r = 0; r < h.Filas.Count; r++)
            {
                // Una fila sin celdas también ocupa su lugar: las fórmulas cuentan con ello.
                w.WriteStartElement("row", NsHoja);
                // Every row carries its explicit number, so reading it back does not depend on
                // rows being contiguous.
                w.WriteAttributeString("r", (r + 1).ToString(Inv));
                for (int c = 0; c < h.Filas[r].Count; c++)
                {
                    Celda celda = h.Filas[r][c];
                    object v = celda == null ? null : celda.Valor;
                    // An empty string is treated as no value, so it writes neither text nor a <v>.
                    if (v is string && (string)v == "") v = null;
                    if (celda == null || (v == null && celda.Formula == null && celda.Estilo == Estilo.Normal)) continue;
                    w.WriteStartElement("c", NsHoja);
                    w.WriteAttributeString("r", Letra(c) + (r + 1));
                    if (celda.Estilo != Estilo.Normal) w.WriteAttributeString("s", ((int)celda.Estilo).ToString(Inv));
                    // The TypeCode range SByte..Decimal covers every integer type, float, double
                    // and decimal. Char, bool and DateTime fall outside it.
                    bool numero = v != null && !(v is string) && Convert.GetTypeCode(v) >= TypeCode.SByte && Convert.GetTypeCode(v) <= TypeCode.Decimal;
                    // A double is written with "R" so it keeps every digit. Other values use the
                    // invariant culture, so 1.5m becomes "1.5".
                    string texto = v == null ? null : v is double ? ((double)v).ToString("R", Inv) : Convert.ToString(v, Inv);
                    if (celda.Formula != null)
                    {
                        // A formula with a text result is marked t="str". A formula with no value
                        // is written without a cached result.
                        if (v != null && !numero) w.WriteAttributeString("t", "str");
                        w.WriteElementString("f", NsHoja, celda.Formula);
                        if (v != null) w.WriteElementString("v", NsHoja, texto);
                    }
                    else if (numero) w.WriteElementString("v", NsHoja, texto);
                    else if (v != null)
                    {
                        // Texto en línea (t="inlineStr"): un código "0012" sigue siendo texto.
                        w.WriteAttributeString("t", "inlineStr");
                        w.WriteStartElement("is", NsHoja);
                        w.WriteStartElement("t", NsHoja);
                        // xml:space="preserve" keeps leading and trailing spaces in the text.
                        w.WriteAttributeString("xml", "space", null, "preserve");
                        w.WriteString(texto);
                        w.WriteEndElement();
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
        }

        /// <summary>0 → "A", 26 → "AA".</summary>
        static string Letra(int i)
        {
            // The inverse of Columna, in bijective base 26. For i=27 the loop starts at 28 and
            // emits 'B' ((28-1)%26=1). It moves to 27/26=1 and emits 'A', giving "AB".
            string s = "";
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }

        /// <summary>styles.xml. Fuentes: 0 normal, 1 negrita, 2 título, 3 negrita blanca.
        /// Rellenos: 0 y 1 los que Excel exige, 2 oscuro, 3 claro. Formatos propios:
        /// 164 dinero, 165 tres decimales.</summary>
        static string Estilos()
        {
            // Un renglón por Estilo, en el orden del enum: formato, fuente, relleno.
            int[,] xf = { { 0, 0, 0 }, { 0, 2, 0 }, { 0, 3, 2 }, { 0, 0, 0 }, { 165, 0, 0 }, { 164, 0, 0 }, { 164, 1, 0 }, { 0, 1, 3 }, { 0, 1, 0 } };
            // Each row of xf gives number format, font and fill for one Estilo, in enum order. The
            // count attributes below must match the lists: 2 number formats, 4 fonts, 4 fills and
            // 9 cell formats.
            var sb = new StringBuilder("<styleSheet xmlns=\"" + NsHoja + "\">"
                + "<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"$#,##0.00\"/><numFmt numFmtId=\"165\" formatCode=\"0.000\"/></numFmts>"
                + "<fonts count=\"4\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font>"
                + "<font><b/><sz val=\"14\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><color rgb=\"FFFFFFFF\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"4\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>"
                + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FF1F4E78\"/></patternFill></fill>"
                + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFDDEBF7\"/></patternFill></fill></fills>"
                + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                + "<cellXfs count=\"9\">");
            // Each apply flag is set only when that component differs from the default 0.
            for (int i = 0; i < 9; i++)
                sb.Append("<xf numFmtId=\"" + xf[i, 0] + "\" fontId=\"" + xf[i, 1] + "\" fillId=\"" + xf[i, 2] + "\" borderId=\"0\" xfId=\"0\""
                    + (xf[i, 0] > 0 ? " applyNumberFormat=\"1\"" : "") + (xf[i, 1] > 0 ? " applyFont=\"1\"" : "") + (xf[i, 2] > 0 ? " applyFill=\"1\"" : "") + "/>");
            sb.Append("</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
            return sb.ToString();
        }
    }
}
