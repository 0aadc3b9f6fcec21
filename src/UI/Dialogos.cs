/*
 * Shared dialog and control helpers for the program. The static Ui class shows messages through
 * FormMensaje or Tostada, asks for text or numbers through FormPedir, checks permissions through
 * Permisos with a FormLogin fallback, and builds labels, text boxes, buttons and grid columns in
 * the program's style. EstiloGrid styles a DataGridView and hooks Repartir to its size, column and
 * scrollbar events, so columns made by Columna share the width by the weight kept in their Tag.
 * Dialogo is the base form for dialogs: DPI scaling, centred on its parent, Escape cancels, and a
 * fade-in when Animacion.Activas is set. FormPedir builds on Dialogo and grows to fit its prompt.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;

namespace VentaFacil.UI
{
    public static class Ui
    {
        public static void Info(string msg, string titulo = "VentaFácil")
            => FormMensaje.Mostrar(msg, titulo, Tono.Bien, false);

        /// <summary>Lo que el sistema hizo solo y hay que saber.</summary>
        public static void Nota(string msg, string titulo)
            => FormMensaje.Mostrar(msg, titulo, Tono.Info, false);

        /// <summary>Algo salió bien: un cartelito que no interrumpe al cajero.</summary>
        public static void Listo(string msg)
            => Tostada.Mostrar(msg, Tono.Bien);
        public static void Aviso(string msg, string titulo = "VentaFácil")
            => FormMensaje.Mostrar(msg, titulo, Tono.Cuidado, false);
        public static void Error(string msg, string titulo = "VentaFácil")
            => FormMensaje.Mostrar(msg, titulo, Tono.Error, false);

        /// <summary>
        /// Logs the exception before showing it. A non-empty context goes above the message with a
        /// blank line between, e.g. "Guardando" gives "Guardando\n\n" followed by ex.Message. An
        /// empty context shows only the message.
        /// </summary>
        public static void Error(Exception ex, string contexto = "")
        {
            Log.Error(ex, contexto);
            Error((contexto == "" ? "" : contexto + "\n\n") + ex.Message, "VentaFácil");
        }

        public static bool Confirmar(string msg, string titulo = "VentaFácil")
            => FormMensaje.Mostrar(msg, titulo, Tono.Info, true);

        /// <summary>Pregunta un valor de texto. null si canceló.</summary>
        public static string PedirTexto(string titulo, string etiqueta, string valor = "", bool clave = false)
        {
            // Valor is read inside the using block, before the form is disposed. Cancel or closing
            // the window gives null, not an empty string.
            using (var f = new FormPedir(titulo, etiqueta, valor, clave, false))
                return f.ShowDialog() == DialogResult.OK ? f.Valor : null;
        }

        public static decimal? PedirNumero(string titulo, string etiqueta, decimal? valor = null)
        {
            // A current value is shown formatted with Fmt.Dec. Since numero is true, FormPedir
            // only returns OK once Fmt.TryDec accepts the text, so ParseDec here gets checked
            // input. Cancel gives null.
            using (var f = new FormPedir(titulo, etiqueta, valor == null ? "" : Fmt.Dec(valor.Value), false, true))
                return f.ShowDialog() == DialogResult.OK ? Fmt.ParseDec(f.Valor) : (decimal?)null;
        }

        /// <summary>
        /// Confirma algo mandando: si el cajero tiene el permiso, pasa sin preguntar;
        /// si no, alguien con permiso tecla su clave. Devuelve al que autorizó o null si canceló.
        /// </summary>
        public static Usuario Autorizar(string permiso, string motivo)
        {
            // When the session user already has the permission, no dialog opens and that same user
            // is returned.
            if (Permisos.Tiene(Sesion.Usuario, permiso)) return Sesion.Usuario;
            using (var f = new FormLogin(true, motivo))
            {
                if (f.ShowDialog() != DialogResult.OK) return null;
                // A successful login does not imply the permission, so it is checked again. A user
                // without it gets a warning and null, which is the same result as cancelling.
                if (!Permisos.Tiene(f.UsuarioValido, permiso))
                { Aviso("Ese usuario no tiene permiso para esto.", "VentaFácil"); return null; }
                return f.UsuarioValido;
            }
        }

        public static Label Etiqueta(string texto, int x, int y, Font font = null, Color? color = null)
            => new Label { Text = texto, Left = x, Top = y, AutoSize = true,
                           Font = font ?? Tema.Normal, ForeColor = color ?? Tema.Texto,
                           BackColor = Color.Transparent };

        public static TextBox Caja(int x, int y, int ancho, Font font = null)
            => new TextBox { Left = x, Top = y, Width = ancho, Font = font ?? Tema.Normal,
                             BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };

        /// <summary>
        /// The font is set before Pastilla styles the button. principal picks the main style. A
        /// null click handler is allowed.
        /// </summary>
        public static Button Boton(string texto, int x, int y, int ancho, int alto, EventHandler click, bool principal = false)
        {
            var b = new Button { Text = texto, Left = x, Top = y, Width = ancho, Height = alto, Font = Tema.Negrita };
            Tema.Pastilla(b, principal);
            if (click != null) b.Click += click;
            return b;
        }

        public static void EstiloGrid(DataGridView g, string vacia = "No hay nada que mostrar")
        {
            g.ReadOnly = true;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;   // si no, una raya de borde de celda pide cambiar el tamaño de filas
            g.RowHeadersVisible = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            // Sobrio: fondo crema, taupe alternado y una sola línea fina. Nada de rejillas ni colores fuertes.
            g.BackgroundColor = Tema.Crema;
            g.BorderStyle = BorderStyle.None;
            g.GridColor = Tema.Piedra;
            g.Font = Tema.Normal;
            g.RowTemplate.Height = 28;
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersDefaultCellStyle.Font = Tema.Negrita;
            g.ColumnHeadersDefaultCellStyle.BackColor = Tema.Azul;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.EnableHeadersVisualStyles = false;
            g.AlternatingRowsDefaultCellStyle.BackColor = Tema.Taupe;
            g.ColumnHeadersHeight = 36;
            g.DefaultCellStyle.BackColor = Tema.Crema;
            g.DefaultCellStyle.ForeColor = Color.Black;
            g.DefaultCellStyle.SelectionBackColor = Tema.Piedra;
            g.DefaultCellStyle.SelectionForeColor = Color.Black;

            // Columns made by Columna set their own AutoSizeMode to None, so Repartir sets their
            // widths rather than Fill mode.
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // El Tab sale de la grilla al siguiente control en vez de recorrer las celdas.
            g.StandardTab = true;

            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            g.SizeChanged += (s, e) => Repartir(g);
            g.ColumnAdded += (s, e) => Repartir(g);
            g.ColumnStateChanged += (s, e) => { if (e.StateChanged == DataGridViewElementStates.Visible) Repartir(g); };
            Marca.Tabla(g, vacia);
            // La barra de desplazamiento aparece después, cuando hay filas de sobra.
            foreach (Control c in g.Controls)
                if (c is VScrollBar) c.VisibleChanged += (s, e) => Repartir(g);
        }

        /// <summary>
        /// Reparte el ancho de la grilla entre las columnas visibles según su peso,
        /// sin que ninguna quede más angosta que su encabezado.
        /// </summary>
        private static void Repartir(DataGridView g)
        {
            // Grids under 200 px wide, or with no columns, are left as they are. Only columns
            // whose Tag is an int, as set by Columna, take part; the rest keep their widths.
            if (g.Width < 200 || g.Columns.Count == 0) return;
            var visibles = new System.Collections.Generic.List<DataGridViewColumn>();
            foreach (DataGridViewColumn c in g.Columns)
                if (c.Visible && c.Tag is int) visibles.Add(c);
            if (visibles.Count == 0) return;

            // Two pixels are kept back, and the width of a visible vertical scrollbar is also
            // taken off.
            int disponible = g.ClientSize.Width - 2;
            foreach (Control c in g.Controls) if (c is VScrollBar && c.Visible) disponible -= c.Width;

            // Each slot of ancho is 0 while unassigned, positive once pinned to its header's
            // minimum, or negative for a weighted share. The negative sign keeps a weighted share
            // apart from a pinned width, and Math.Abs removes it at the end.
            int[] ancho = new int[visibles.Count];
            Font fuente = g.ColumnHeadersDefaultCellStyle.Font ?? g.Font;

            // Cada vuelta fija en el ancho de su encabezado a la primera columna cuyo
            // reparto por peso quedaría más angosta que él. Cuando ya no hay ninguna,
            // el resto se reparte por peso entre las demás y el sobrante del redondeo
            // se le suma a la última de ellas.
            bool repetir = true;
            // Each repeat pins one more column, so the loop runs at most one pass more than there
            // are visible columns.
            while (repetir)
            {
                repetir = false;
                int libre = disponible;
                double pesoLibre = 0;
                // libre is the space left after pinned columns. pesoLibre is the sum of weights of
                // the columns not yet pinned.
                for (int i = 0; i < visibles.Count; i++)
                    if (ancho[i] > 0) libre -= ancho[i];
                    else pesoLibre += (int)visibles[i].Tag;

                for (int i = 0; i < visibles.Count; i++)
                {
                    if (ancho[i] > 0) continue;
                    // The minimum is the header text width in the header font plus 12 px of
                    // padding.
                    int minimo = TextRenderer.MeasureText(visibles[i].HeaderText, fuente).Width + 12;
                    // Example: 600 px, weights 1 and 5, both headers needing 120 px. The first
                    // share is 600*1/6=100, below 120, so that column is pinned at 120. On the
                    // next pass 480 is left for weight 5, and the second column gets all 480.
                    if (libre * (int)visibles[i].Tag / pesoLibre < minimo)
                    { ancho[i] = minimo; repetir = true; break; }
                }

                if (!repetir)
                {
                    int total = 0; int ultima = -1;
                    for (int i = 0; i < visibles.Count; i++)
                    {
                        if (ancho[i] == 0)
                        {
                            // The weighted share is truncated toward zero, which can leave a few
                            // pixels unassigned.
                            ancho[i] = -(int)(libre * (int)visibles[i].Tag / pesoLibre);
                            ultima = i;
                        }
                        total += Math.Abs(ancho[i]);
                    }
                    // Subtracting from the negative value widens the last weighted column by the
                    // truncation remainder. Example: 100 px across three equal weights gives 33
                    // each, total 99, so the last becomes 34. If every column is pinned, ultima
                    // stays -1; pinned widths may then exceed the space, and Max(0, …) adds
                    // nothing.
                    if (ultima >= 0) ancho[ultima] -= Math.Max(0, disponible - total);
                }
            }

            // Only widths that changed are assigned, with a floor of 5 px.
            for (int i = 0; i < visibles.Count; i++)
                if (visibles[i].Width != Math.Abs(ancho[i])) visibles[i].Width = Math.Max(5, Math.Abs(ancho[i]));
        }

        /// <summary>Columna del reparto: el peso comparte el resto entre las que miden poco.</summary>
        public static DataGridViewTextBoxColumn Columna(string nombre, string titulo, int peso, bool derecha = false, string formato = null)
        {
            // Tag = peso is what Repartir reads. Sorting by header click is turned off.
            var c = new DataGridViewTextBoxColumn
            {
                Name = nombre, HeaderText = titulo,
                FillWeight = peso, Tag = peso,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // The header is right-aligned too, so it lines up with right-aligned values such as
            // amounts.
            if (derecha)
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            if (formato != null) c.DefaultCellStyle.Format = formato;
            return c;
        }
    }

    /// <summary>Ventana de diálogo con el estilo del programa.</summary>
    public class Dialogo : Form
    {
        public Dialogo(string titulo, int ancho, int alto)
        {
            // Escala por DPI para que las etiquetas no se corten con escalas mayores al 100%.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = titulo; if (Iconos.Ventana != null) Icon = Iconos.Ventana;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(ancho, alto);
            Font = Tema.Normal;
            BackColor = Tema.Crema;
            // KeyPreview lets OnKeyDown see Escape even while a child control has the focus.
            KeyPreview = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            // El botón por defecto se muestra siempre con el estilo principal.
            var def = AcceptButton as Button;
            // A default button still styled as Tema.Suave is switched to the main style. Buttons
            // never given a FundidoBoton are left alone.
            FundidoBoton f = def == null ? null : FundidoBoton.Buscar(def);
            if (f != null && f.Reposo == Tema.Suave) Tema.Pastilla(def, true);
            base.OnLoad(e);
            // Opacity is set after base.OnLoad, so the dialog starts invisible and OnShown fades
            // it in. With animations off it shows at once.
            if (Animacion.Activas) Opacity = 0;
        }

        protected override void OnShown(EventArgs e)
        {
            // Fades from 0 to 1 over 120 ms. Errors while setting Opacity during the fade are
            // ignored, and the end callback forces full opacity.
            if (Opacity < 1) Animacion.Ejecutar(this, "aparece", 120, p => { try { Opacity = p; } catch (Exception) { } },
                                                          () => Opacity = 1);
            base.OnShown(e);
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Tema.VentanaModerna(this); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape sets Cancel and closes; marking it handled stops other controls from acting
            // on it.
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); e.Handled = true; return; }
            base.OnKeyDown(e);
        }
    }

    public class FormPedir : Dialogo
    {
        private readonly TextBox _txt;
        private readonly bool _numero;
        public string Valor { get { return _txt.Text; } }

        public FormPedir(string titulo, string etiqueta, string valor, bool clave, bool numero)
            : base(titulo, 440, 156)
        {
            _numero = numero;
            // The prompt is measured with word wrap at the label width, so a long prompt pushes
            // down the text box, the buttons and the window height. For example, alt = 20 puts the
            // box at top 42.
            int alt = TextRenderer.MeasureText(etiqueta, Tema.Negrita,
                new Size(408, int.MaxValue), TextFormatFlags.WordBreak).Height;
            Controls.Add(new Label { Text = etiqueta, Left = 16, Top = 14, Width = 408, Height = alt + 2,
                                     Font = Tema.Negrita, BackColor = Color.Transparent });
            _txt = Ui.Caja(16, 22 + alt, 408, Tema.Captura);
            _txt.Text = valor;
            if (clave) _txt.UseSystemPasswordChar = true;
            if (numero) _txt.TextAlign = HorizontalAlignment.Right;
            Controls.Add(_txt);
            int y = 22 + alt + _txt.PreferredHeight + 16;
            ClientSize = new Size(440, y + 56);
            var ok = Ui.Boton("Aceptar (Enter)", 128, y, 148, 40, (s, e) => Aceptar(), true);
            // Setting DialogResult on a modal form closes it, so Cancel needs no explicit Close.
            var no = Ui.Boton("Cancelar (Esc)", 284, y, 140, 40, (s, e) => DialogResult = DialogResult.Cancel);
            Controls.Add(ok); Controls.Add(no);
            AcceptButton = ok; CancelButton = no;
            // The text is selected on Shown so typing replaces any prefilled value.
            Shown += (s, e) => { _txt.SelectAll(); _txt.Focus(); };
        }

        private void Aceptar()
        {
            decimal d;
            // Only numeric prompts are checked. An invalid number shows a warning and keeps the
            // dialog open with the text selected for correction.
            if (_numero && !Fmt.TryDec(_txt.Text, out d))
            {
                Ui.Aviso("Escriba un número válido.", "VentaFácil");
                _txt.Focus(); _txt.SelectAll(); return;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
