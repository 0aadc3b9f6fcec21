/*
 * Loads a product table from one of three sources and turns it into products for import: a SQL
 * Server database read directly, a .BK backup restored into a temporary database on the same
 * server, or a spreadsheet or CSV file. Every source ends in UsarOrigen, which fills one combo per
 * field with the table's column names and preselects columns from the active import profile. Each
 * change to the mapping, the warehouse options or the profile restarts a 250 ms timer, and its
 * tick rebuilds the preview through EldatroMapeo.Transformar. The resulting ResultadoZ is kept and
 * later handed to ImportarProductosZ.Aplicar by Importar. A shared _cargando flag silences combo
 * events during programmatic refills, and the temporary database and any copied backup are removed
 * when the form closes or another backup is chosen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>
    /// Importa productos *desde otro programa hacia VentaFácil*. Mediante un <see cref="PerfilImportacion"/> dice
    /// dónde buscar cada dato en el programa de origen; el perfil de fábrica es Eldatro, pero las columnas son
    /// configurables y se guardan en <em>Datos\perfiles</em>. La información puede venir de tres fuentes: la base
    /// de SQL Server de Eldatro, un respaldo .BK, o un reporte de Excel/CSV exportado de ella. Da una vista previa
    /// y antepone un respaldo. El origen nunca se escribe.
    /// </summary>
    public class FormImportarEldatro : Dialogo
    {
        /// <summary>
        /// Becomes true only after ImportarProductosZ.Aplicar returns without throwing, just before
        /// DialogResult is set to OK, so a caller can read it once the dialog has closed.
        /// </summary>
        public bool Importado { get; private set; }

        /// <summary>Perfil en curso; si no hay ninguno elegido, el de Eldatro.</summary>
        private PerfilImportacion Perfil
        {
            // Falls back to a new factory Eldatro profile when nothing is selected, for example
            // while the list is being refilled, so callers never receive null.
            get { return _perfiles.SelectedItem as PerfilImportacion ?? PerfilImportacion.Eldatro(); }
        }

        /// <summary>Carpeta Datos\perfiles, junto a los datos de VentaFácil.</summary>
        private static string CarpetaPerfiles
        {
            // This property only builds the path. GuardarPerfil and AbrirCarpetaPerfiles create
            // the folder when they need it.
            get { return System.IO.Path.Combine(Db.Carpeta, "perfiles"); }
        }

        // ---- Pestaña SQL ----
        private readonly ComboBox _servidor, _base, _tabla;
        /// <summary>
        /// When the Windows radio is checked, Usuario() and Clave() return empty strings, and those
        /// are what every connection string built here receives.
        /// </summary>
        private readonly RadioButton _authWin, _authSql;
        private readonly TextBox _usuario, _clave;
        private readonly Label _estadoSql;

        // ---- Pestañas de origen ----
        private readonly Label _estadoArchivo;
        /// <summary>
        /// Serves both as the visible source caption and as the stored description of the current
        /// source. CambioPerfil passes this text back into UsarOrigen, so the caption survives a
        /// profile switch.
        /// </summary>
        private readonly Label _origenActual;

        // ---- Pestaña Respaldo .BK ----
        // El .BK se restaura en una base temporal y de ahí se sacan los productos (igual que si apuntaras a
        // Eldatro ahí mismo).
        private readonly TabControl _pestanas;
        /// <summary>
        /// Kept so the backup tab can send the user back to it, and so GuardarPerfil can tell
        /// whether a table name belongs in the saved profile.
        /// </summary>
        private readonly TabPage _pagSql;
        private readonly TabPage _pagBk;
        private readonly Label _servidorBk;
        private readonly Label _estadoBk;
        private readonly Button _restaurarBk;
        private readonly Button _comandosBk;
        /// <summary>
        /// Always the file the user picked. Status text uses it and OfrecerCopia copies from it,
        /// even after _rutaUsada has moved to the copy.
        /// </summary>
        private string _rutaBk;                 // el .BK elegido
        /// <summary>
        /// Starts equal to _rutaBk and switches to the copy only after OfrecerCopia succeeds.
        /// Inspection, restore and the shown commands all use this path.
        /// </summary>
        private string _rutaUsada;              // el que se mandó a SQL: puede ser la copia temporal
        /// <summary>
        /// Non-null only while a copy made by OfrecerCopia exists. RestaurarBk treats null as "no
        /// copy tried yet" before it offers one.
        /// </summary>
        private string _copiaTmp;               // copia temporal, para borrarla después
        /// <summary>
        /// Set only after a restore succeeds. QuitarTemporal clears it before it tries the drop.
        /// </summary>
        private string _bdTmp;                  // base restaurada en el servidor, para borrarla después
        /// <summary>
        /// Null until Inspeccionar succeeds. While it is null, RestaurarBk returns at once and
        /// ComandosTexto leaves out the restore and drop steps.
        /// </summary>
        private InfoRespaldo _infoBk;

        // ---- Lado derecho: perfil y destino ----
        private readonly ComboBox _perfiles;
        /// <summary>
        /// Shown only while a warehouse column is mapped. Hidden counts as "sum": Actualizar and
        /// GuardarPerfil both use !_sumar.Visible || _sumar.Checked.
        /// </summary>
        private readonly CheckBox _sumar;
        private readonly ComboBox _almacen;

        // ---- Abajo: qué hacer, vista previa y opciones ----
        private readonly CheckBox _actualizar, _actualizarExistencias, _sobrescribir;
        private readonly DataGridView _vista;
        private readonly Label _resumen;
        private readonly TextBox _avisos;
        private readonly Button _importar;

        /// <summary>
        /// The raw table from the current source. It stays null until the first successful read,
        /// and the preview, the example labels, the warehouse list and profile saving all check it
        /// first.
        /// </summary>
        private DataTable _origen;
        /// <summary>
        /// Supplier lookup built from the profile's supplier table. Each new read resets it to null
        /// so one source's suppliers never carry over, and file sources never fill it.
        /// </summary>
        private Dictionary<string, string> _proveedores;
        /// <summary>
        /// The last preview result. It is null when there is no source or when building the preview
        /// threw, and Importar refuses to run without a valid one.
        /// </summary>
        private ResultadoZ _resultado;
        /// <summary>
        /// While true, the combo handlers return without acting, so clearing and refilling lists in
        /// code does not trigger table loads, profile changes or previews.
        /// </summary>
        private bool _cargando;

        /// <summary>Perfiles disponibles (los de fábrica + los de la carpeta).</summary>
        private List<PerfilImportacion> _listaPerfiles = new List<PerfilImportacion>();

        /// <summary>
        /// Filled once in the constructor with one combo and one example label per entry of
        /// EldatroMapeo.Campos. UsarOrigen, LeerMapeo and ActualizarEjemplo all index these
        /// dictionaries by the same keys.
        /// </summary>
        private readonly Dictionary<CampoZ, ComboBox> _combos = new Dictionary<CampoZ, ComboBox>();
        private readonly Dictionary<CampoZ, Label> _ejemplos = new Dictionary<CampoZ, Label>();
        /// <summary>
        /// Programar restarts this timer, so a burst of changes produces a single preview 250 ms
        /// after the last one.
        /// </summary>
        private readonly Timer _debounce = new Timer { Interval = 250 };

        public FormImportarEldatro()
            : base("Importar productos de Eldatro", 1240, 696)
        {
            var tip = new ToolTip { AutoPopDelay = 9000 };

            // Título y propósito del programa, fijos y grandes: de un vistazo se ve de qué va todo abajo.
            Controls.Add(new PictureBox { Image = Iconos.Importar(40, Tema.Azul), SizeMode = PictureBoxSizeMode.AutoSize, Left = 16, Top = 6 });
            Controls.Add(Ui.Etiqueta("Importar productos de Eldatro", 64, 8, Tema.Mediana, Tema.Azul));
            _origenActual = Ui.Etiqueta("1. Elija de dónde traer los productos", 66, 38, Tema.Negrita, Tema.Humo);
            Controls.Add(_origenActual);

            // ========== 1. De dónde vienen los datos (izquierda) ==========
            _pestanas = new TabControl { Left = 16, Top = 66, Width = 560, Height = 290, Font = Tema.Negrita };
            var pagSql = new TabPage("Base de Eldatro") { BackColor = Tema.Crema, Font = Tema.Normal };
            _pagSql = pagSql;
            _pagBk = new TabPage("Respaldo .BK") { BackColor = Tema.Crema, Font = Tema.Normal };
            var pagArchivo = new TabPage("Excel o CSV") { BackColor = Tema.Crema, Font = Tema.Normal };
            _pestanas.TabPages.Add(pagSql);
            _pestanas.TabPages.Add(_pagBk);
            _pestanas.TabPages.Add(pagArchivo);
            // Server and credentials are edited on the SQL tab, so the header on the backup tab is
            // refreshed each time the user switches tabs.
            _pestanas.SelectedIndexChanged += delegate { ActualizarServidorBk(); };
            Controls.Add(_pestanas);

            // ---- SQL ----
            pagSql.Controls.Add(Ui.Etiqueta("Servidor:", 8, 16));
            _servidor = new ComboBox { Left = 96, Top = 12, Width = 300, DropDownStyle = ComboBoxStyle.DropDown, Font = Tema.Normal };
            // Suggested server names go into the list, but the DropDown style still lets the user
            // type any name. The text starts as "(local)".
            foreach (string s in EldatroSql.ServidoresProbables()) _servidor.Items.Add(s);
            _servidor.Text = "(local)";
            pagSql.Controls.Add(_servidor);
            tip.SetToolTip(_servidor, "Donde está SQL Server. Si Eldatro está en esta misma computadora, casi siempre es «(local)» o «.\\SQLEXPRESS».");

            _authWin = new RadioButton { Text = "Usuario de Windows", Left = 8, Top = 50, Width = 220, Checked = true };
            _authSql = new RadioButton { Text = "Usuario y contraseña de SQL", Left = 240, Top = 50, Width = 300 };
            pagSql.Controls.Add(_authWin);
            pagSql.Controls.Add(_authSql);

            pagSql.Controls.Add(Ui.Etiqueta("Usuario:", 8, 88));
            _usuario = Ui.Caja(96, 84, 150, Tema.Normal);
            pagSql.Controls.Add(_usuario);
            pagSql.Controls.Add(Ui.Etiqueta("Contraseña:", 262, 88));
            _clave = Ui.Caja(366, 84, 170, Tema.Normal);
            _clave.UseSystemPasswordChar = true;
            pagSql.Controls.Add(_clave);
            // Starts disabled to match the Windows radio, which is checked by default. The handler
            // below keeps the enabled state in step with the SQL radio.
            _usuario.Enabled = _clave.Enabled = false;
            _authSql.CheckedChanged += delegate { _usuario.Enabled = _clave.Enabled = _authSql.Checked; };

            pagSql.Controls.Add(Ui.Boton("Conectar", 8, 120, 130, 38, delegate { Conectar(); }, false));
            _estadoSql = new EtiquetaEstado { Left = 150, Top = 122, Width = 390, Height = 40, Font = Tema.Negrita, ForeColor = Tema.Humo, BackColor = Color.Transparent,
                Text = "Solo se LEE; no se cambia nada en Eldatro." };
            pagSql.Controls.Add(_estadoSql);

            pagSql.Controls.Add(Ui.Etiqueta("Base:", 8, 176));
            _base = new ComboBox { Left = 96, Top = 172, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal };
            // Picking a database by hand reloads its tables. Fills done in Conectar and
            // RestaurarBk set _cargando so the cleared list does not trigger a load.
            _base.SelectedIndexChanged += delegate { if (!_cargando) LlenarTablas(); };
            pagSql.Controls.Add(_base);

            pagSql.Controls.Add(Ui.Etiqueta("Tabla:", 8, 212));
            _tabla = new ComboBox { Left = 96, Top = 208, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal };
            pagSql.Controls.Add(_tabla);
            pagSql.Controls.Add(Ui.Boton("Leer tabla", 408, 202, 130, 40, delegate { LeerTabla(); }, false));
            tip.SetToolTip(_tabla, "En Eldatro, los productos están en «ZFRADMARTICULOS».");

            // ---- Respaldo .BK ----
            _servidorBk = new Label { Left = 8, Top = 8, Width = 424, Height = 28, Font = Tema.Negrita, ForeColor = Tema.Azul, BackColor = Color.Transparent, AutoEllipsis = true };
            _pagBk.Controls.Add(_servidorBk);
            // Server and credentials for inspecting and restoring the backup live on the SQL tab,
            // so this button just switches to it.
            _pagBk.Controls.Add(Ui.Boton("Cambiar", 440, 4, 98, 32, delegate { _pestanas.SelectedTab = _pagSql; }, false));

            _pagBk.Controls.Add(Ui.Boton("Elegir respaldo…", 8, 44, 190, 42, delegate { ElegirRespaldo(); }, false));
            _restaurarBk = Ui.Boton("Restaurar y leer", 206, 44, 190, 42, delegate { RestaurarBk(); }, false);
            Tema.Pastilla(_restaurarBk, true);
            // Stays disabled until Inspeccionar succeeds. ElegirRespaldo disables both buttons
            // again whenever a new file is chosen.
            _restaurarBk.Enabled = false;
            _pagBk.Controls.Add(_restaurarBk);
            _comandosBk = Ui.Boton("Comandos…", 404, 44, 134, 42, delegate
            {
                using (var f = new FormComandosBk(ComandosTexto())) f.ShowDialog(this);
            }, false);
            _comandosBk.Enabled = false;
            _pagBk.Controls.Add(_comandosBk);

            _estadoBk = new EtiquetaEstado { Left = 8, Top = 96, Width = 530, Height = 160, Font = Tema.Normal, ForeColor = Tema.Humo, BackColor = Color.Transparent,
                Text = "Para leer un respaldo de SQL Server (.BK, .BAK, .1BK, .2BK, .3BK) se restaura en una base " +
                       "TEMPORAL y se lee de ahí; al terminar se borra. La base real de Eldatro no se toca.\n\n" +
                       "Necesita SQL Server (Express sirve) en esta computadora y espacio libre parecido al tamaño del respaldo." };
            _pagBk.Controls.Add(_estadoBk);
            // Called once here so the header already has text before the backup tab is first
            // shown.
            ActualizarServidorBk();

            // ---- Archivo de Excel / CSV ----
            pagArchivo.Controls.Add(Ui.Boton("Elegir archivo…", 8, 16, 220, 42, delegate { ElegirArchivo(); }, false));
            _estadoArchivo = new Label { Left = 8, Top = 72, Width = 530, Height = 180, Font = Tema.Normal, ForeColor = Tema.Humo, BackColor = Color.Transparent,
                Text = "Sirve para un reporte de productos exportado de Eldatro a Excel, o para cualquier lista en Excel (.xlsx) o CSV.\n\n" +
                       "La primera fila con títulos se toma como encabezado; lo de arriba (título del reporte, renglones vacíos) se ignora." };
            pagArchivo.Controls.Add(_estadoArchivo);

            // ========== 2. A qué campo corresponde cada columna (derecha; se puede guardar como perfil) ==========
            Controls.Add(Ui.Etiqueta("2. ¿Qué columna es cada dato?", 16, 364, Tema.Negrita, Tema.Azul));

            _perfiles = new ComboBox { Left = 262, Top = 359, Width = 140, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            _perfiles.SelectedIndexChanged += delegate { if (!_cargando) CambioPerfil(); };
            Controls.Add(_perfiles);
            tip.SetToolTip(_perfiles, "Un perfil dice dónde buscar cada dato en un programa. Puede guardar el suyo con «Guardar…» o editar los archivos de la carpeta de perfiles.");

            var btnGuardarPerfil = Ui.Boton("Guardar…", 408, 357, 86, 28, delegate { GuardarPerfil(); }, false);
            btnGuardarPerfil.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            Controls.Add(btnGuardarPerfil);
            var btnCarpeta = Ui.Boton("Carpeta", 500, 357, 76, 28, delegate { AbrirCarpetaPerfiles(); }, false);
            btnCarpeta.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            Controls.Add(btnCarpeta);
            tip.SetToolTip(btnGuardarPerfil, "Guarda las columnas que eligió como un perfil reutilizable (para otro programa u otra base).");
            tip.SetToolTip(btnCarpeta, "Abre la carpeta de perfiles (.json). Ahí puede editar o copiar perfiles con el Bloc de notas.");

            // Loads the profiles before the mapping rows are built. Passing null selects the first
            // profile, and the fill is guarded so CambioPerfil does not run yet.
            RecargarPerfiles(null);

            var mapeo = new Panel
            {
                Left = 16, Top = 388, Width = 560, Height = 262, AutoScroll = true,
                BackColor = Tema.Crema, BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(mapeo);
            // Each field row is 34 pixels tall. After the loop, y points just below the last row,
            // which is where the sum checkbox and the warehouse combo are placed.
            int y = 6;
            foreach (InfoCampoZ ic in EldatroMapeo.Campos)
            {
                // A per-iteration copy, so each combo's handler refers to its own field and not to
                // a shared loop variable.
                CampoZ campoActual = ic.Campo;
                var lbl = new Label
                {
                    Text = ic.Nombre + (ic.Obligatorio ? " *" : ""), Left = 6, Top = y + 6, Width = 192, Height = 24,
                    Font = ic.Obligatorio ? Tema.Negrita : Tema.Normal, BackColor = Color.Transparent, AutoEllipsis = true
                };
                var combo = new ComboBox { Left = 200, Top = y + 2, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal };
                // Index 0, "(ninguna)", means the field is unmapped. LeerMapeo and
                // ActualizarEjemplo both treat any index of 0 or below as no column.
                combo.Items.Add("(ninguna)");
                combo.SelectedIndex = 0;
                var ej = new Label
                {
                    Left = 408, Top = y + 6, Width = 126, Height = 24, ForeColor = Tema.Humo, BackColor = Color.Transparent, AutoEllipsis = true,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
                };
                tip.SetToolTip(lbl, ic.Ayuda);
                tip.SetToolTip(combo, ic.Ayuda);
                combo.SelectedIndexChanged += delegate
                {
                    if (_cargando) return;
                    ActualizarEjemplo(campoActual);
                    // Changing the warehouse column changes which warehouse names exist and
                    // whether the sum option is shown, so that list is rebuilt before the preview
                    // is scheduled.
                    if (campoActual == CampoZ.Almacen) ActualizarAlmacenes();
                    Programar();
                };
                _combos[campoActual] = combo;
                _ejemplos[campoActual] = ej;
                mapeo.Controls.Add(lbl);
                mapeo.Controls.Add(combo);
                mapeo.Controls.Add(ej);
                y += 34;
            }
            // Starts hidden, and ActualizarAlmacenes shows it. Its CheckedChanged handler is not
            // guarded by _cargando, so setting Checked from a profile also schedules a preview.
            _sumar = new CheckBox { Text = "Sumar las existencias de todos los almacenes", Left = 6, Top = y + 4, Width = 440, Checked = true, Visible = false };
            _almacen = new ComboBox { Left = 6, Top = y + 34, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal, Visible = false };
            // The single-warehouse picker appears only when the sum option is visible and
            // unchecked.
            _sumar.CheckedChanged += delegate { _almacen.Visible = _sumar.Visible && !_sumar.Checked; Programar(); };
            _almacen.SelectedIndexChanged += delegate { if (!_cargando) Programar(); };
            mapeo.Controls.Add(_sumar);
            mapeo.Controls.Add(_almacen);

            // ========== 3. Qué pasará — se controla antes de importar y se ve después ==========
            Controls.Add(Ui.Etiqueta("3. Vista previa  (nada se guarda hasta pulsar «Importar»)", 596, 12, Tema.Negrita, Tema.Azul));
            _resumen = Ui.Etiqueta("", 596, 40, Tema.Mediana, Tema.Texto);
            Controls.Add(_resumen);

            _vista = new DataGridView { Left = 596, Top = 76, Width = 628, Height = 320 };
            Ui.EstiloGrid(_vista, "No hay nada que mostrar");
            // La vista previa se revisa de lejos; no es una captura de Excel.
            _vista.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _vista.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            // The column order here must match the order of values passed to _vista.Rows.Add in
            // Actualizar.
            _vista.Columns.Add(Ui.Columna("codigo", "Código", 9, false));
            _vista.Columns.Add(Ui.Columna("barras", "Barras", 13, false));
            _vista.Columns.Add(Ui.Columna("producto", "Producto", 27, false));
            _vista.Columns.Add(Ui.Columna("grupo", "Grupo", 12, false));
            _vista.Columns.Add(Ui.Columna("costo", "Costo", 9, true));
            _vista.Columns.Add(Ui.Columna("menudeo", "Menud.", 10, true));
            _vista.Columns.Add(Ui.Columna("medio", "Medio", 11, true));
            _vista.Columns.Add(Ui.Columna("mayoreo", "Mayoreo", 11, true));
            _vista.Columns.Add(Ui.Columna("existencia", "Stock", 8, true));
            Controls.Add(_vista);

            _avisos = new TextBox
            {
                Left = 596, Top = 404, Width = 628, Height = 112, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), BackColor = Tema.Crema, ForeColor = Tonos.Tinta(Tono.Cuidado)
            };
            Controls.Add(_avisos);

            _actualizar = new CheckBox { Text = "Si el producto ya existe, actualizar su precio y su costo", Left = 596, Top = 526, Width = 628, Checked = true };
            _actualizarExistencias = new CheckBox { Text = "… y también ajustar su existencia a la que dice Eldatro", Left = 596, Top = 554, Width = 628 };
            _sobrescribir = new CheckBox { Text = "Si un código ya es de OTRO producto, reemplazarlo (no recomendado)", Left = 596, Top = 582, Width = 628 };
            Controls.Add(_actualizar);
            Controls.Add(_actualizarExistencias);
            Controls.Add(_sobrescribir);
            Controls.Add(Ui.Etiqueta("Antes de importar se guarda un respaldo automático. Eldatro no se modifica: solo se lee.",
                596, 616, null, Tema.Humo));

            _importar = Ui.Boton("Importar", 820, 640, 250, 48, delegate { Importar(); }, false);
            Tema.Pastilla(_importar, true);
            // Enabled only by Actualizar, and only when the preview result is valid.
            _importar.Enabled = false;
            Controls.Add(_importar);
            Controls.Add(Ui.Boton("Cerrar (Esc)", 1080, 640, 144, 48, delegate { Close(); }, false));

            // Stopping first makes each Programar call produce one tick, not a repeating refresh.
            _debounce.Tick += delegate { _debounce.Stop(); Actualizar(); };
            // The first preview runs once the form is shown. With no source yet, it only writes
            // the prompt and keeps Importar disabled.
            Shown += delegate { Actualizar(); };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Cleanup runs only when no handler cancelled the close. The temporary database is
            // dropped through the server and credentials currently on the SQL tab.
            if (!e.Cancel) LimpiarTemporales();
        }

        protected override void Dispose(bool disposing)
        {
            // The debounce timer is disposed together with the form.
            if (disposing) _debounce.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stop followed by Start restarts the 250 ms countdown, so the preview waits for the last
        /// change in a burst.
        /// </summary>
        private void Programar() { _debounce.Stop(); _debounce.Start(); }

        // ================= Conexión a SQL Server =================
        private string Usuario() { return _authSql.Checked ? _usuario.Text.Trim() : ""; }
        private string Clave() { return _authSql.Checked ? _clave.Text : ""; }
        private string Cadena() { return EldatroSql.Cadena(_servidor.Text.Trim(), _base.SelectedItem as string, Usuario(), Clave()); }

        private void Conectar()
        {
            string servidor = _servidor.Text.Trim();
            if (servidor == "") { Ui.Aviso("Escriba el nombre del servidor de SQL Server.", "VentaFácil"); return; }
            // Checked before connecting. An empty user with SQL authentication is rejected here,
            // not left for the server to reject.
            if (_authSql.Checked && Usuario() == "") { Ui.Aviso("Escriba el usuario de SQL, o elija «Usuario de Windows».", "VentaFácil"); return; }
            try
            {
                Cursor = Cursors.WaitCursor;
                // Databases are listed before either combo is touched, so a failed connection
                // leaves the previous lists and selection as they were.
                List<string> bases = EldatroSql.Bases(servidor, Usuario(), Clave());
                // Limpiar las dos listas dispara eventos en cascada; con _cargando esos eventos no hacen nada.
                _cargando = true;
                _base.Items.Clear();
                _tabla.Items.Clear();
                foreach (string b in bases) _base.Items.Add(b);
                // Cleared before the selection below, so that selection does fire LlenarTablas.
                _cargando = false;
                if (bases.Count == 0)
                {
                    _estadoSql.ForeColor = Tema.Rojo;
                    _estadoSql.Text = "Conectó, pero este usuario no ve ninguna base de datos.";
                    return;
                }
                _estadoSql.ForeColor = Tema.Verde;
                _estadoSql.Text = "Conectado. Elija la base y la tabla de productos.";
                // Uses the profile's database when the server has it, compared without regard to
                // case. For example, a profile base "abc" with bases ["master", "ABC"] gives index
                // 1, while an empty profile base gives -1 and falls back to index 0.
                int prefer = Perfil.Base == "" ? -1
                    : bases.FindIndex(delegate(string x) { return x.Equals(Perfil.Base, StringComparison.OrdinalIgnoreCase); });
                _base.SelectedIndex = prefer >= 0 ? prefer : 0;   // la base del perfil si está; si no, la primera
            }
            catch (Exception ex)
            {
                // Reset here too, so a failure after the flag was set cannot leave later combo
                // events silenced.
                _cargando = false;
                _estadoSql.ForeColor = Tema.Rojo;
                _estadoSql.Text = "No se pudo conectar.";
                Log.Error(ex, "Importar Eldatro: conectar");
                Ui.Aviso(EldatroSql.Explicar(ex), "Conectar a SQL Server");
            }
            finally { Cursor = Cursors.Default; }
        }

        private void LlenarTablas()
        {
            string bd = _base.SelectedItem as string;
            if (bd == null) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // Tables are listed from the database currently selected, because Cadena() reads
                // _base.SelectedItem.
                List<TablaSql> tablas = EldatroSql.Tablas(Cadena());
                _tabla.Items.Clear();
                foreach (TablaSql t in tablas) _tabla.Items.Add(t);
                // pref starts at -1, and mejor starts at 0 so that only scores strictly above zero
                // count. Ties keep the earlier table; scores [0, 3, 5, 5] give pref 2. If every
                // score is 0, the first table is selected and the status turns red.
                int pref = -1, mejor = 0;
                for (int i = 0; i < tablas.Count; i++)
                {
                    int p = Perfil.PuntajeTabla(tablas[i].Nombre);
                    if (p > mejor) { mejor = p; pref = i; }
                }
                if (_tabla.Items.Count > 0) _tabla.SelectedIndex = pref >= 0 ? pref : 0;
                _estadoSql.ForeColor = pref >= 0 ? Tema.Verde : Tema.Rojo;
                _estadoSql.Text = tablas.Count + " tablas en «" + bd + "»." +
                    (pref >= 0 ? " Pulse «Leer tabla»." : " No encontré la de artículos: elíjala.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Importar Eldatro: tablas");
                Ui.Aviso(EldatroSql.Explicar(ex), "Leer las tablas");
            }
            finally { Cursor = Cursors.Default; }
        }

        private void LeerTabla()
        {
            TablaSql t = _tabla.SelectedItem as TablaSql;
            if (t == null) { Ui.Aviso("Primero conéctese y elija la tabla de productos.", "VentaFácil"); return; }
            try
            {
                Cursor = Cursors.WaitCursor;
                DataTable dt = EldatroSql.Leer(Cadena(), t, 200000);
                // An empty table stops here, before _origen or _proveedores are touched, so the
                // previous source and its preview stay in place.
                if (dt.Rows.Count == 0) { Ui.Aviso("La tabla «" + t.Nombre + "» está vacía.", "VentaFácil"); return; }

                // Los proveedores viven aparte: si el perfil dice en qué tabla, se leen de ahí.
                _proveedores = null;
                // The supplier read has its own try block. If it fails, only the supplier names
                // are lost (the error is logged) and the products are still used.
                try
                {
                    TablaSql pv = _tabla.Items.OfType<TablaSql>().FirstOrDefault(delegate(TablaSql x)
                    {
                        // Only entries whose Tipo is "Tabla" can match, compared to the profile's
                        // supplier table name without regard to case. An empty supplier table name
                        // matches nothing.
                        return x.Tipo == "Tabla" && Perfil.TablaProveedores != "" && x.Nombre.Equals(Perfil.TablaProveedores, StringComparison.OrdinalIgnoreCase);
                    });
                    if (pv != null)
                    {
                        var dic = EldatroMapeo.DiccionarioProveedores(EldatroSql.Leer(Cadena(), pv, 20000));
                        // An empty dictionary is not stored, so _proveedores stays null and the
                        // options get no supplier lookup.
                        if (dic.Count > 0) _proveedores = dic;
                    }
                }
                catch (Exception ex) { Log.Error(ex, "Importar Eldatro: proveedores"); }

                // The description records database, table and row count. CambioPerfil later reuses
                // it as it is.
                UsarOrigen(dt, "Origen: Eldatro · " + (_base.SelectedItem as string) + " · " + t.Nombre + "  (" + dt.Rows.Count + " filas)");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Importar Eldatro: leer tabla");
                Ui.Aviso(EldatroSql.Explicar(ex), "Leer la tabla");
            }
            finally { Cursor = Cursors.Default; }
        }

        // ================= Perfiles =================

        private void RecargarPerfiles(string seleccionar)
        {
            List<string> errores;
            // Cargar reports the files it could not read through errores. Those are listed to the
            // user after the combo is filled.
            _listaPerfiles = PerfilImportacion.Cargar(CarpetaPerfiles, out errores);
            // The previous flag value is restored instead of being set to false, so a caller that
            // already holds _cargando keeps it.
            bool previo = _cargando;
            _cargando = true;
            _perfiles.Items.Clear();
            foreach (PerfilImportacion p in _listaPerfiles) _perfiles.Items.Add(p);
            int idx = 0;
            // The last profile with that exact name wins. With no match, or with null, index 0 is
            // selected.
            if (seleccionar != null)
                for (int i = 0; i < _listaPerfiles.Count; i++)
                    if (_listaPerfiles[i].Nombre == seleccionar) idx = i;
            _perfiles.SelectedIndex = idx;
            _cargando = previo;
            if (errores.Count > 0)
                Ui.Aviso("Algunos perfiles no se pudieron leer y se omitieron:\n\n" + string.Join("\n", errores.ToArray()),
                         "Perfiles de importación");
        }

        /// <summary>Al cambiar de perfil se sugieren otra vez los campos.</summary>
        private void CambioPerfil()
        {
            // Re-running UsarOrigen on the same table makes the new profile suggest the columns
            // again, which replaces any columns chosen by hand. Before any read, nothing happens.
            if (_origen != null) UsarOrigen(_origen, _origenActual.Text);
        }

        private void GuardarPerfil()
        {
            if (_origen == null)
            {
                Ui.Aviso("Primero lea una tabla o un archivo y deje cada dato en su columna; eso es lo que se guarda.",
                         "VentaFácil");
                return;
            }
            // Only mapped fields are saved. If every combo is on "(ninguna)", nothing is written.
            Dictionary<CampoZ, string> dic = LeerMapeo();
            if (dic.Count == 0)
            {
                Ui.Aviso("No hay ninguna columna elegida para guardar.", "VentaFácil");
                return;
            }
            string nombre = Ui.PedirTexto("Guardar perfil",
                "Nombre del perfil (por ejemplo, el del otro programa):", "", false);
            if (string.IsNullOrWhiteSpace(nombre)) return;
            nombre = nombre.Trim();

            // El perfil se arma con las elecciones de AHORA: columnas, si se suman los almacenes y a qué tabla apunta.
            PerfilImportacion p = PerfilImportacion.DesdeMapeo(nombre, dic, !_sumar.Visible || _sumar.Checked);
            TablaSql tabla = _tabla.SelectedItem as TablaSql;
            // The table name is stored only when the SQL tab is active and a table is selected.
            // Saves made from the backup or file tab carry no table.
            if (_pestanas.SelectedTab == _pagSql && tabla != null) p.Tablas.Add(tabla.Nombre);
            PerfilImportacion actual = Perfil;
            // Bulk units and the supplier table are not part of the column mapping, so they are
            // carried over from the current profile. The units list is copied into a new list.
            if (actual.UnidadesGranel != null) p.UnidadesGranel = new List<string>(actual.UnidadesGranel);
            if (actual.TablaProveedores != "") p.TablaProveedores = actual.TablaProveedores;

            try
            {
                System.IO.Directory.CreateDirectory(CarpetaPerfiles);
                // The file name comes from PerfilImportacion.ArchivoPara. An existing file is
                // replaced only after the user confirms.
                string ruta = System.IO.Path.Combine(CarpetaPerfiles, PerfilImportacion.ArchivoPara(nombre));
                if (System.IO.File.Exists(ruta) &&
                    !Ui.Confirmar("Ya hay un perfil con ese nombre. ¿Reemplazarlo?", "VentaFácil")) return;
                // The encoding passed to WriteAllText writes UTF-8 with a byte-order mark.
                System.IO.File.WriteAllText(ruta, p.ComoJson(), new UTF8Encoding(true));
                // Reloading selects the new profile by name. The selection happens under
                // _cargando, so CambioPerfil does not run and the columns on screen stay as
                // chosen.
                RecargarPerfiles(nombre);
                Ui.Info("Perfil «" + nombre + "» guardado.\n\nAparece en la lista y se puede editar con el Bloc de notas:\n"
                        + ruta, "Perfil guardado");
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo guardar el perfil"); }
        }

        private void AbrirCarpetaPerfiles()
        {
            try
            {
                System.IO.Directory.CreateDirectory(CarpetaPerfiles);
                // Se deja un perfil como plantilla para que siempre se vea cómo es el formato.
                string ejemplo = System.IO.Path.Combine(CarpetaPerfiles, "_ejemplo (copielo y quite el guion bajo).json.txt");
                // The template is written only when missing, so edits to it are kept. It holds the
                // factory profile's JSON.
                if (!System.IO.File.Exists(ejemplo))
                    System.IO.File.WriteAllText(ejemplo, PerfilImportacion.Eldatro().ComoJson(), new UTF8Encoding(true));
                // The path is quoted so that spaces in it do not split the argument passed to
                // explorer.exe.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + CarpetaPerfiles + "\"");
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo abrir la carpeta de perfiles"); }
        }

        // ================= Respaldo .BK =================

        /// <summary>Conexión a «master» del mismo servidor (con ella se listan/restauran las bases).</summary>
        private string CadenaMaster()
        {
            // Same server and credentials as the SQL tab, but pointed at the master database,
            // where databases are listed, restored and dropped.
            return EldatroSql.Cadena(_servidor.Text.Trim(), "master", Usuario(), Clave());
        }

        /// <summary>Que el texto de arriba diga con qué se conectará.</summary>
        private void ActualizarServidorBk()
        {
            // Reads the current server text and credentials each time it runs. Editing them does
            // not call it; switching tabs does.
            _servidorBk.Text = "Servidor: " + (_servidor.Text.Trim() == "" ? "(sin escribir)" : _servidor.Text.Trim()) +
                (_authSql.Checked ? " · usuario SQL «" + Usuario() + "»" : " · usuario de Windows");
        }

        /// <summary>Los comandos del respaldo elegido, para copiarlos y correrlos en sqlcmd.</summary>
        private string ComandosTexto()
        {
            // Empty until a backup has been chosen.
            if (_rutaUsada == null) return "";
            // The temporary name in the shown commands is a fixed placeholder; the real restore
            // uses EldatroBk.NombreTemporal.
            string nombre = "vf_import_tmp_XXXXXXXX";
            var sb = new StringBuilder();
            sb.AppendLine("-- 1) Revisar el respaldo (qué base trae, de qué versión, qué archivos):");
            sb.AppendLine(EldatroBk.ComandosRevisar(_rutaUsada));
            // The restore step needs the backup position and file list, so it is added only after
            // a successful inspection.
            if (_infoBk != null)
            {
                sb.AppendLine();
                sb.AppendLine("-- 2) Restaurarlo en una base temporal (VentaFácil lo hace solo; los archivos van a la carpeta de datos de SQL Server):");
                sb.AppendLine(EldatroBk.ComandoRestaurar(nombre, _rutaUsada, _infoBk.Posicion, _infoBk.Archivos, "<carpeta de datos de SQL Server>"));
                sb.AppendLine("GO");
                sb.AppendLine();
                sb.AppendLine("-- 3) Al terminar se borra la temporal:");
                sb.AppendLine("DROP DATABASE [" + nombre + "]");
                sb.AppendLine("GO");
            }
            return sb.ToString();
        }

        private void ElegirRespaldo()
        {
            // La revisión del respaldo se hace en el servidor de la pestaña «Base de Eldatro».
            if (_servidor.Text.Trim() == "")
            {
                Ui.Aviso("Escriba el nombre del servidor de SQL Server en la pestaña «Base de Eldatro».", "VentaFácil");
                _pestanas.SelectedTab = _pagSql;
                return;
            }
            if (_authSql.Checked && Usuario() == "")
            {
                Ui.Aviso("Escriba el usuario de SQL, o elija «Usuario de Windows».", "VentaFácil");
                _pestanas.SelectedTab = _pagSql;
                return;
            }
            using (var od = new OpenFileDialog())
            {
                od.Filter = "Respaldos de SQL Server (*.bk;*.bak;*.1bk;*.2bk;*.3bk;*.4bk)|*.bk;*.bak;*.1bk;*.2bk;*.3bk;*.4bk|" +
                            "Todos los archivos (*.*)|*.*";
                od.Title = "Elija el respaldo de la base de Eldatro";
                if (od.ShowDialog(this) != DialogResult.OK) return;
                // The previous temporary database and copy are removed before the paths are
                // overwritten, since afterwards the form no longer refers to them.
                LimpiarTemporales();
                _rutaBk = _rutaUsada = od.FileName;
                _infoBk = null;
                _restaurarBk.Enabled = _comandosBk.Enabled = false;
                // true allows one offer to copy the file if the server cannot read it where it is.
                Inspeccionar(true);
            }
        }

        private void Inspeccionar(bool puedeCopiar)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                _estadoBk.ForeColor = Tema.Humo;
                _estadoBk.Text = "Revisando el respaldo…";
                // Lets the status text paint before the blocking inspection call.
                Application.DoEvents();
                _infoBk = EldatroBk.Inspeccionar(CadenaMaster(), _rutaUsada);
                // A result marked Imposible still enables the restore button. RestaurarBk then
                // asks the user to confirm before trying.
                _estadoBk.ForeColor = _infoBk.Imposible ? Tema.Rojo : Tema.Verde;
                _estadoBk.Text = System.IO.Path.GetFileName(_rutaBk) + "\n" + _infoBk.Resumen() +
                    (_infoBk.Aviso != "" ? "\n\n" + _infoBk.Aviso : "\n\nPulse «Restaurar y leer»: se restaura en una base temporal (tarda según el tamaño) y se borra al terminar.");
                _restaurarBk.Enabled = true;
                _comandosBk.Enabled = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Importar BK: revisar");
                _estadoBk.ForeColor = Tema.Rojo;
                _estadoBk.Text = "No se pudo leer el respaldo.\n\n" + EldatroBk.Explicar(ex);
                // The commands stay available after a failed inspection whenever a path exists, so
                // the check step can be run by hand.
                _comandosBk.Enabled = _rutaUsada != null;
                var se = ex as System.Data.SqlClient.SqlException;
                // Error number 3201 is the one that leads to offering a copy. puedeCopiar is false
                // on the retry from the copy, so a second failure there does not offer again.
                if (puedeCopiar && se != null && se.Number == 3201)
                {
                    // The normal cursor is restored before the confirmation dialog. The finally
                    // block restores it again afterwards.
                    Cursor = Cursors.Default;
                    if (OfrecerCopia()) Inspeccionar(false);
                }
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>Si SQL Server no tiene permiso (o acceso) a la carpeta, ofrece copiar el .BK a una carpeta suya.
        /// Hay que avisar, porque un respaldo es imagen de todos los datos del cliente y queda en disco.</summary>
        private bool OfrecerCopia()
        {
            string destino;
            try
            {
                // The size is read first so the confirmation can show it, for example "(1.2 GB)".
                long tam = new System.IO.FileInfo(_rutaBk).Length;
                destino = System.IO.Path.Combine(
                    Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", @"VentaFacil\importar");
                if (!Ui.Confirmar("SQL Server no tiene permiso para leer el respaldo en esa carpeta.\n\n" +
                        "¿Copiarlo a «" + destino + "» (" + Fmt.Tamano(tam) + ") y probar desde ahí?\n" +
                        "La copia se borra al terminar.", "VentaFácil")) return false;
                System.IO.Directory.CreateDirectory(destino);
                // A random eight-character name taken from a GUID, keeping the original extension,
                // for example respaldo_1a2b3c4d.bak. This keeps repeated copies from clashing.
                destino = System.IO.Path.Combine(destino, "respaldo_" + Guid.NewGuid().ToString("N").Substring(0, 8) +
                    System.IO.Path.GetExtension(_rutaBk));
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo preparar la copia"); return false; }

            string origen = _rutaBk;
            // The copy runs inside FormProgresoBk.Ejecutar, and a non-null result is treated as
            // failure. The source path is copied into a local first.
            Exception err = FormProgresoBk.Ejecutar(this, "Copiando el respaldo…", delegate(Action<int, string> prog)
            {
                CopiarConAvance(origen, destino, prog);
            });
            if (err != null)
            {
                // A partial copy is deleted on failure. Errors from that delete are ignored so the
                // original error is still shown.
                try { if (System.IO.File.Exists(destino)) System.IO.File.Delete(destino); } catch { }
                Ui.Error(err.Message, "No se pudo copiar el respaldo");
                return false;
            }
            // Only after a successful copy do both fields point at the copy. _rutaBk still names
            // the user's file.
            _copiaTmp = destino;
            _rutaUsada = destino;
            return true;
        }

        private static void CopiarConAvance(string origen, string destino, Action<int, string> prog)
        {
            using (var fi = new System.IO.FileStream(origen, System.IO.FileMode.Open,
                                                     System.IO.FileAccess.Read, System.IO.FileShare.Read))
            using (var fo = new System.IO.FileStream(destino, System.IO.FileMode.Create,
                                                     System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                // The file is copied in 1 MiB blocks.
                var buf = new byte[1024 * 1024];
                long total = fi.Length, hecho = 0;
                int n, ultimo = -1;
                while ((n = fi.Read(buf, 0, buf.Length)) > 0)
                {
                    fo.Write(buf, 0, n);
                    hecho += n;
                    // The product is done in long before dividing, so large backups do not
                    // overflow. For example, 150 MB copied of 300 MB gives 50. An empty file never
                    // enters the loop, so nothing is reported.
                    int pct = total > 0 ? (int)(hecho * 100 / total) : 0;
                    // Progress is reported only when the whole percentage changes, which means at
                    // most about 101 reports for any file size.
                    if (pct != ultimo) { ultimo = pct; prog(pct, "Copiando…"); }
                }
            }
        }

        /// <summary>El punto crítico: restaurar en una base TEMPORAL (la real no se toca) y leer los productos de ahí.</summary>
        private void RestaurarBk()
        {
            // Nothing to restore until a backup has been chosen and inspected.
            if (_infoBk == null || _rutaUsada == null) return;
            if (_infoBk.Imposible &&
                !Ui.Confirmar(_infoBk.Aviso + "\n\nSQL Server lo rechazará casi seguro. ¿Intentar de todos modos?", "VentaFácil"))
                return;
            if (!Ui.Confirmar("Se va a restaurar el respaldo en una base TEMPORAL de SQL Server para leer los productos.\n\n" +
                "• Puede tardar varios minutos (el respaldo pesa " + Fmt.Tamano(_infoBk.TamanoBytes) + ").\n" +
                "• Necesita espacio libre parecido en el disco de SQL Server.\n" +
                "• La base real de Eldatro NO se toca, y la temporal se borra al terminar.\n\n" +
                "¿Continuar?", "VentaFácil")) return;

            // Drops the temporary database from an earlier restore in this form before a new one
            // is created.
            QuitarTemporal();
            // Connection string, temporary name, path and backup info are captured into locals
            // before the work starts. The delegate uses these locals, not the form's controls or
            // fields.
            string cadena = CadenaMaster();
            string tmp = EldatroBk.NombreTemporal();
            string ruta = _rutaUsada;
            InfoRespaldo info = _infoBk;

            Exception err = FormProgresoBk.Ejecutar(this, "Restaurando el respaldo…", delegate(Action<int, string> prog)
            {
                // Sobras de un intento anterior que se quedó a medias (si hubo corte de luz, etc.).
                try
                {
                    // Leftover temporary databases are dropped one by one, each in its own try, so
                    // a failure on one neither stops the others nor blocks the restore.
                    foreach (string vieja in EldatroBk.Huerfanas(cadena))
                    {
                        try { EldatroBk.Eliminar(cadena, vieja); }
                        catch { }
                    }
                }
                catch { /* sin permiso de ver bases: se sigue igual */ }
                EldatroBk.Restaurar(cadena, ruta, info, tmp, prog);
            });
            if (err != null)
            {
                // A partly restored temporary database is dropped. Any error from that drop is
                // ignored.
                try { EldatroBk.Eliminar(cadena, tmp); } catch { }
                var se = err as System.Data.SqlClient.SqlException;
                // A copy is offered only for error 3201 and only if no copy exists yet, so a
                // restore that fails from the copy shows the error instead.
                if (se != null && se.Number == 3201 && _copiaTmp == null)
                {
                    if (OfrecerCopia()) { _estadoBk.Text = "Copiado. Pulse «Restaurar y leer» otra vez."; Inspeccionar(false); }
                    return;
                }
                _estadoBk.ForeColor = Tema.Rojo;
                _estadoBk.Text = "No se pudo restaurar el respaldo.\n\n" + EldatroBk.Explicar(err);
                Ui.Aviso(EldatroBk.Explicar(err), "Restaurar el respaldo");
                return;
            }

            // Recorded only after success, so QuitarTemporal and LimpiarTemporales know what to
            // drop.
            _bdTmp = tmp;
            // Kept to check afterwards whether LeerTabla actually replaced the source with the
            // backup's table.
            DataTable antes = _origen;
            // Dejarlo seleccionado y leer la tabla de productos solos, para no tener que buscarla.
            _cargando = true;
            // The database list is replaced by just the temporary database. The flag keeps the
            // clears from triggering LlenarTablas.
            _base.Items.Clear();
            _tabla.Items.Clear();
            _base.Items.Add(tmp);
            _cargando = false;
            _estadoBk.ForeColor = Tema.Verde;
            _estadoBk.Text = "Respaldo restaurado en una base temporal. Leyendo los productos…";
            // This selection fires SelectedIndexChanged, which runs LlenarTablas against the
            // temporary database and selects the best-scoring table. That is why
            // _tabla.SelectedItem is checked next.
            _base.SelectedIndex = 0;
            if (_tabla.SelectedItem != null) LeerTabla();
            else _estadoBk.Text = "Respaldo restaurado, pero no encontré la tabla de productos: elíjala en la pestaña «Base de Eldatro» y pulse «Leer tabla».";
            // This overwrites the messages above only when the backup's table was read, not when a
            // table read earlier from another source is still the one shown.
            if (_origen != null && _origen != antes) _estadoBk.Text = "Respaldo leído. Revise a la derecha las columnas y la vista previa.\n" +
                "La base temporal se borra al cerrar esta ventana.";
        }

        private void QuitarTemporal()
        {
            // The field is cleared before the drop is attempted. A failed drop is only logged and
            // is not retried at close.
            if (_bdTmp == null) return;
            string bd = _bdTmp;
            _bdTmp = null;
            try
            {
                Cursor = Cursors.WaitCursor;
                EldatroBk.Eliminar(CadenaMaster(), bd);
            }
            catch (Exception ex) { Log.Error(ex, "Importar BK: borrar temporal " + bd); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>Borra la base temporal y la copia del .BK si se creó.</summary>
        private void LimpiarTemporales()
        {
            // Drops the temporary database first, then deletes the copied backup file.
            QuitarTemporal();
            if (_copiaTmp != null)
            {
                try { if (System.IO.File.Exists(_copiaTmp)) System.IO.File.Delete(_copiaTmp); }
                catch (Exception ex) { Log.Error(ex, "Importar BK: borrar copia"); }
                // Cleared whether or not the delete succeeded, so the same path is not tried
                // again.
                _copiaTmp = null;
            }
        }

        private void ElegirArchivo()
        {
            using (var od = new OpenFileDialog())
            {
                od.Filter = "Excel o CSV (*.xlsx;*.csv;*.txt)|*.xlsx;*.csv;*.txt";
                od.Title = "Elija el archivo con la lista de productos";
                if (od.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // File sources carry no supplier table, so the supplier lookup is reset before
                    // the new table is used.
                    DataTable dt = TablaArchivo.Leer(od.FileName);
                    _proveedores = null;
                    _estadoArchivo.ForeColor = Tema.Verde;
                    _estadoArchivo.Text = "✔ " + System.IO.Path.GetFileName(od.FileName) + ": " + dt.Rows.Count + " filas y " + dt.Columns.Count + " columnas.\n\n" +
                                          "Revise a la derecha que cada dato esté en la columna correcta.";
                    UsarOrigen(dt, "Origen: archivo " + System.IO.Path.GetFileName(od.FileName) + "  (" + dt.Rows.Count + " filas)");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Importar Eldatro: archivo");
                    Ui.Error(ex, "No se pudo leer el archivo");
                }
                finally { Cursor = Cursors.Default; }
            }
        }

        /// <summary>Toma la tabla (de SQL Server o de un archivo) y la conecta al mapeo y a la vista previa.</summary>
        private void UsarOrigen(DataTable dt, string descripcion)
        {
            _origen = dt;
            _origenActual.Text = descripcion;
            _cargando = true;
            // Column names are boxed as objects so AddRange can put them into every field combo.
            var headers = dt.Columns.Cast<DataColumn>().Select(c => (object)c.ColumnName).ToArray();
            Dictionary<CampoZ, string> sug = Perfil.Sugerir(dt);
            // Profile setting for warehouses. Changing Checked here also schedules a preview
            // through its handler.
            _sumar.Checked = Perfil.SumarAlmacenes;
            foreach (InfoCampoZ ic in EldatroMapeo.Campos)
            {
                ComboBox c = _combos[ic.Campo];
                c.Items.Clear();
                c.Items.Add("(ninguna)");
                c.Items.AddRange(headers);
                // Each combo is reset to "(ninguna)" first. The profile's suggestion then selects
                // a column only for fields it covers.
                c.SelectedIndex = 0;
                string col;
                if (sug.TryGetValue(ic.Campo, out col)) c.SelectedItem = col;
            }
            _cargando = false;
            // Examples and warehouse options are refreshed after the flag is released, then one
            // preview is scheduled for the whole change.
            foreach (InfoCampoZ ic in EldatroMapeo.Campos) ActualizarEjemplo(ic.Campo);
            ActualizarAlmacenes();
            Programar();
        }

        private Dictionary<CampoZ, string> LeerMapeo()
        {
            var dic = new Dictionary<CampoZ, string>();
            foreach (var kv in _combos)
                if (kv.Value.SelectedIndex > 0) dic[kv.Key] = (string)kv.Value.SelectedItem;
            return dic;
        }

        private void ActualizarEjemplo(CampoZ campo)
        {
            ComboBox c = _combos[campo];
            Label ej = _ejemplos[campo];
            ej.Text = "";
            // The label stays empty when there is no source or the field is unmapped.
            if (_origen == null || c.SelectedIndex <= 0) return;
            string col = (string)c.SelectedItem;
            // Shows the first non-empty value among the first 80 rows. If all 80 are blank, the
            // label stays empty even when later rows have values.
            foreach (DataRow r in _origen.Rows.Cast<DataRow>().Take(80))
            {
                string v = EldatroMapeo.Texto(r[col]);
                if (v != "") { ej.Text = v; break; }
            }
        }

        private void ActualizarAlmacenes()
        {
            bool hay = _origen != null && _combos[CampoZ.Almacen].SelectedIndex > 0;
            _sumar.Visible = hay;
            // The single-warehouse combo shows only when the warehouse column is mapped and
            // summing is off.
            _almacen.Visible = hay && !_sumar.Checked;
            if (!hay) return;
            string col = (string)_combos[CampoZ.Almacen].SelectedItem;
            // Distinct non-empty warehouse names in row order, at most 60.
            List<string> vals = _origen.Rows.Cast<DataRow>().Select(r => EldatroMapeo.Texto(r[col])).Where(v => v != "").Distinct().Take(60).ToList();
            _cargando = true;
            _almacen.Items.Clear();
            foreach (string s in vals) _almacen.Items.Add(s);
            // The first warehouse is selected so the preview has a value. The flag keeps this
            // selection from scheduling a second preview.
            if (_almacen.Items.Count > 0) _almacen.SelectedIndex = 0;
            _cargando = false;
        }

        private void Actualizar()
        {
            _vista.Rows.Clear();
            // With no source, everything resets: the result is dropped, warnings cleared, and the
            // import button disabled with its plain caption.
            if (_origen == null) { _resultado = null; _resumen.Text = "Primero lea la tabla de productos (o elija un archivo)."; _avisos.Text = ""; _importar.Enabled = false; _importar.Text = "Importar"; return; }
            try
            {
                // The options are built from the form, then the profile applies its own settings
                // to them through AplicarA.
                OpcionesZ op = Perfil.AplicarA(new OpcionesZ
                {
                    SumarAlmacenes = !_sumar.Visible || _sumar.Checked,
                    AlmacenElegido = _almacen.Text,
                    ProveedoresPorClave = _proveedores
                });
                ResultadoZ r = EldatroMapeo.Transformar(_origen, LeerMapeo(), op);
                _resultado = r;

                int mostradas = 0;
                foreach (ProductoZ p in r.Productos)
                {
                    // Only the first 300 products go into the grid, but _resultado keeps them all
                    // and Importar sends them all.
                    if (mostradas++ >= 300) break;
                    // Products not marked Granel get a "(pz)" suffix in the description column.
                    _vista.Rows.Add(p.Codigo, p.Barras, p.Descripcion + (p.Granel ? "" : "  (pz)"), p.Grupo,
                        Fmt.Dinero(p.Costo), Fmt.Dinero(p.Menudeo),
                        p.Medio > 0 ? Fmt.Dinero(p.Medio) + " ≥" + Fmt.Dec(p.DesdeMedio) : "",
                        p.Mayoreo > 0 ? Fmt.Dinero(p.Mayoreo) + " ≥" + Fmt.Dec(p.DesdeMayoreo) : "",
                        p.Existencia.HasValue ? Fmt.Dec(p.Existencia.Value) : "");
                }

                _resumen.ForeColor = r.Valido ? Tema.Texto : Tema.Rojo;
                _resumen.Text = r.Valido
                    ? r.Productos.Count + " productos listos  (de " + r.Filas + " filas)" + (r.Productos.Count > 300 ? " · se muestran 300" : "")
                    : "Todavía no hay nada que importar";
                _avisos.Text = string.Join("\r\n", r.Avisos.Select(a => "• " + a).ToArray());

                // Import is allowed only when the transform reports a valid result. The button
                // caption shows how many products will go in.
                _importar.Enabled = r.Valido;
                _importar.Text = r.Valido ? "Importar " + r.Productos.Count + " productos" : "Importar";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Importar Eldatro: vista previa");
                _resultado = null;
                // On failure the grid stays empty and the import button is disabled, so an old
                // result cannot be imported.
                _avisos.Text = "No se pudo preparar la vista previa: " + ex.Message;
                _importar.Enabled = false;
            }
        }

        private void Importar()
        {
            // Guards against a stale or invalid preview, even though the button is normally
            // disabled in that case.
            if (_resultado == null || !_resultado.Valido) return;
            int total = _resultado.Productos.Count;
            if (!Ui.Confirmar("Se van a importar " + total + " productos a VentaFácil.\n\n" +
                              "Antes se guarda un respaldo automático, y Eldatro no se modifica.\n\n¿Continuar?", "VentaFácil"))
                return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // The user id from the session is passed, or 0 when no user is signed in.
                ResultadoAplicarZ res = ImportarProductosZ.Aplicar(_resultado, new OpcionesAplicarZ
                {
                    ActualizarExistentes = _actualizar.Checked,
                    ActualizarExistencias = _actualizarExistencias.Checked,
                    SobrescribirConflictos = _sobrescribir.Checked
                }, Sesion.Usuario != null ? Sesion.Usuario.Id : 0);
                Cursor = Cursors.Default;

                var sb = new StringBuilder();
                sb.AppendLine("Productos nuevos: " + res.Nuevos);
                sb.AppendLine("Actualizados: " + res.Actualizados);
                if (res.Omitidos > 0) sb.AppendLine("Omitidos (ya existían): " + res.Omitidos);
                if (res.BarrasRepetidos > 0) sb.AppendLine("Códigos de barras que ya eran de otro producto (no se cambiaron): " + res.BarrasRepetidos);
                if (res.Conflictos.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("CÓDIGOS QUE YA ERAN DE OTRO PRODUCTO (no se tocaron): " + res.Conflictos.Count);
                    // At most 8 conflicting codes are listed, followed by an ellipsis when there
                    // are more.
                    foreach (string c in res.Conflictos.Take(8)) sb.AppendLine("  " + c);
                    if (res.Conflictos.Count > 8) sb.AppendLine("  …");
                }
                if (res.Errores.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Con error: " + res.Errores.Count);
                    // Errors are also capped at 8 lines, but no ellipsis is added for more.
                    foreach (string er in res.Errores.Take(8)) sb.AppendLine("  " + er);
                }
                sb.AppendLine();
                sb.AppendLine("Los productos nuevos conservan el código de Eldatro (el que se teclea en caja).");
                sb.AppendLine("Respaldo hecho antes de importar:");
                sb.AppendLine(res.Respaldo);

                Ui.Info(sb.ToString(), "Importación terminada");
                // Set before closing so the caller sees both Importado and an OK dialog result.
                Importado = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                // The cursor is reset before the error dialog. Nothing is set as imported, and the
                // form stays open.
                Ui.Error(ex, "No se pudo importar. No se cambió nada (hay un respaldo hecho antes de empezar).");
            }
        }
    }
}
