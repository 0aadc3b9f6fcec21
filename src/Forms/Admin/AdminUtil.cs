using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>Ayudas compartidas entre las pantallas de administración.</summary>
    internal static class AdminUtil
    {
        public static FlowLayoutPanel Barra()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 8, 8, 0),
                BackColor = Tema.AzulFondo, WrapContents = false
            };
        }

        public static Button BotonBarra(string texto, EventHandler click, int ancho = 90, bool principal = false)
        {
            // El ancho se calcula con lo que mide el texto REAL: "Quién recibió" con el mismo ancho
            // quedó partido en dos líneas en el Recibo.
            int medido = TextRenderer.MeasureText(texto, Tema.Negrita).Width + 28;
            var b = new Button
            {
                Text = texto, Width = Math.Max(ancho, medido), Height = 40,
                Font = Tema.Negrita, Margin = new Padding(0, 0, 8, 0)
            };
            Tema.Pastilla(b, principal);
            if (click != null) { b.Click += click; }
            return b;
        }

        public static Control Separador()
        {
            return new Panel { Width = 16, Height = 40, Margin = new Padding(0), BackColor = Color.Transparent };
        }

        /// <summary>
        /// Botón que despliega un menú al hacerle clic — la herramienta estándar de Windows para
        /// un grupo de acciones relacionadas, en vez de una fila de botones que reparte solo un
        /// escasísimo ancho entre todos.
        ///
        /// ¡Jamás @"▼"!: la fuente con la que se pintan los botones no trae esa flecha y lo
        /// renderiza como un cuadrado vacío.
        /// </summary>
        public static Button BotonMenu(string texto, params KeyValuePair<string, Action>[] opciones)
        {
            var menu = new ContextMenuStrip
            {
                Font = Tema.Normal, ShowImageMargin = false, BackColor = Color.White, Renderer = new MenuRenderer()
            };
            foreach (var o in opciones)
            {
                KeyValuePair<string, Action> x = o;
                // The pair is copied to a local so each menu item's delegate captures its own
                // action.
                menu.Items.Add(x.Key, null, delegate { x.Value(); });
            }
            // Todas las opciones con el mismo relleno vertical.
            foreach (ToolStripItem it in menu.Items)
            {
                it.Padding = new Padding(4, 6, 4, 6);
            }
            // "▾" is used because the button font has this glyph.
            Button b = BotonBarra(texto + "  ▾", null);
            b.Click += delegate { menu.Show(b, 0, b.Height + 2); };
            // The menu is not a child control, so it is disposed with its button.
            b.Disposed += delegate { menu.Dispose(); };
            return b;
        }

        public static KeyValuePair<string, Action> Opcion(string nombre, Action a)
        {
            return new KeyValuePair<string, Action>(nombre, a);
        }

        public static Label TituloSeccion(string texto)
        {
            return new Label
            {
                Text = texto, Dock = DockStyle.Top, Height = 36,
                Font = Tema.Mediana, ForeColor = Tema.Azul, Padding = new Padding(8, 8, 0, 0)
            };
        }

        /// <summary>Tabla con el estilo del sistema, filas alternas y texto vacío explicado.</summary>
        public static DataGridView Grid()
        {
            var g = new DataGridView { Dock = DockStyle.Fill };
            Ui.EstiloGrid(g, "No hay nada que mostrar");
            return g;
        }

        /// <summary>Carga un DataTable y ajusta encabezado, formato y alineación de cada columna.</summary>
        public static void Mostrar(DataGridView g, DataTable dt, params string[] columnasDinero)
        {
            // Clearing the source and columns first stops the columns of a previous table from
            // staying beside the new ones.
            g.DataSource = null;
            g.Columns.Clear();
            g.AutoGenerateColumns = true;
            g.DataSource = dt;
            foreach (DataGridViewColumn c in g.Columns)
            {
                c.SortMode = DataGridViewColumnSortMode.Automatic;   // Codigo, Diferencia, fechas... se pueden ordenar
                c.HeaderText = Encabezado(c.Name);
                bool esDinero = Array.IndexOf(columnasDinero, c.Name) >= 0;
                // The type comes from the DataTable, because the grid column does not give it
                // reliably.
                Type t = dt.Columns[c.Name].DataType;
                if (esDinero)
                {
                    // Money columns get a currency format even when they are integers; other
                    // doubles and decimals show up to 3 decimals, and whole numbers have no
                    // format.
                    c.DefaultCellStyle.Format = "$#,##0.00";
                    c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                else if (t == typeof(double) || t == typeof(decimal) || t == typeof(long) || t == typeof(int))
                {
                    c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                    if (t == typeof(double) || t == typeof(decimal)) { c.DefaultCellStyle.Format = "#,##0.###"; }
                }
            }
        }

        private static string Encabezado(string n)
        {
            switch (n)
            {
                case "Codigo": return "Código";
                case "Descripcion": return "Descripción";
                case "FormaPago": return "Forma de pago";
                case "Minimo": return "Mínimo";
                case "ValorCosto": return "Valor a costo";
                case "ValorVenta": return "Valor a precio de venta";
                case "AbrioPor": return "Abrió";
                case "Cerro": return "Cerró";
                case "PorEnviar": return "Por enviar";
                default: return n;
            }
        }

        /// <summary>Exporta un DataTable a CSV (se abre en Excel).</summary>
        public static void ExportarCsv(DataTable dt, string nombreSugerido)
        {
            if (dt == null || dt.Rows.Count == 0)
            {
                Ui.Aviso("No hay datos para exportar.", "VentaFácil");
                return;
            }
            using (var dlg = new SaveFileDialog
            {
                Filter = "Archivo CSV (Excel)|*.csv",
                FileName = nombreSugerido + "_" + DateTime.Now.ToString("yyyyMMdd") + ".csv"
            })
            {
                if (dlg.ShowDialog() != DialogResult.OK) { return; }
                try
                {
                    var sb = new StringBuilder();
                    for (int c = 0; c < dt.Columns.Count; c++) { sb.Append(c > 0 ? "," : "").Append(Csv(dt.Columns[c].ColumnName)); }
                    sb.AppendLine();
                    foreach (DataRow r in dt.Rows)
                    {
                        for (int c = 0; c < dt.Columns.Count; c++)
                        {
                            object v = r[c];
                            // InvariantCulture: en un PC con configuración regional decimal "," un ToString()
                            // directo partía el dato en dos columnas.
                            string s = v == DBNull.Value ? "" : (v is IFormattable
                                ? ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture)
                                : v.ToString());
                            sb.Append(c > 0 ? "," : "").Append(Csv(s));
                        }
                        sb.AppendLine();
                    }
                    // The UTF-8 BOM lets Excel read accents properly instead of guessing the ANSI
                    // code page.
                    File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                    Ui.Info("Archivo guardado:\n" + dlg.FileName, "VentaFácil");
                }
                catch (Exception ex) { Ui.Error(ex, "Exportar CSV"); }
            }
        }

        public static string Csv(string s)
        {
            s = s == null ? "" : s;
            // Semicolons are quoted as well, since Excel in some regions uses them as the
            // separator; inner quotes are doubled, so a"b becomes "a""b".
            if (s.IndexOfAny(new char[] { ',', '"', '\n', '\r', ';' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>NumericUpDown con el estilo del sistema.</summary>
        public static NumericUpDown Numero(int x, int y, int ancho, decimal min, decimal max, int decimales = 0)
        {
            // Minimum and Maximum are set before the value, so the default of 0 must fall within
            // range or NumericUpDown throws.
            return new NumericUpDown
            {
                Left = x, Top = y, Width = ancho, Minimum = min, Maximum = max,
                DecimalPlaces = decimales, Font = Tema.Normal, TextAlign = HorizontalAlignment.Right
            };
        }

        /// <summary>Convierte un valor de celda a decimal sin romperse si viene vacío.</summary>
        public static decimal ValorDec(object v)
        {
            if (v == null || v == DBNull.Value) { return 0m; }
            // Any value Db.Dec cannot convert counts as 0, so a bad cell never stops a total.
            try { return Db.Dec(v); } catch { return 0m; }
        }
    }
}
