/*
 * Runs the point-of-sale main window: a barcode, scale-label or name capture box adds items to an
 * in-memory list of sale lines, which is the only record of the current sale until it is charged,
 * suspended or cancelled. Every change to that list goes through Refrescar, which rebuilds the
 * grid, total and item count from the list. F1–F6 swap the shared host area between the checkout
 * panel and module views. Module changes, supplier receipts, user changes and cuts are refused
 * while the list is not empty. A timer and a background thread poll an internet mailbox, and
 * window messages watch for USB drives. Both paths feed one yellow notice band that opens a
 * received shipment or acknowledgement. Closing the window runs a confirmation and a shutdown
 * step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.Printing;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    public class FormVenta : Form
    {
        /// <summary>
        /// Smaller fallback face for the total label, chosen when the amount measured in
        /// Tema.Enorme is wider than the label; it is static, so every instance of the form shares
        /// it.
        /// </summary>
        static readonly Font LetraTotalChica = new Font("Segoe UI", 28f, FontStyle.Bold);

        /// <summary>
        /// Set when no shift could be opened; Shown and AbrirDeFuera then do nothing, and AlCerrar
        /// skips the exit confirmation.
        /// </summary>
        private bool _forzarSalida;
        /// <summary>
        /// True once the user has confirmed the exit and the slow shutdown step is running; a
        /// second close click is then cancelled instead of opening another dialog.
        /// </summary>
        private bool _cerrando;
        private PanelTitulo _titulo;
        private DataGridView _grid;
        private TextBox _captura;
        private Label _lblTotal, _lblArticulos, _lblCantidad, _lblMensaje, _lblUsuario, _lblReloj, _lblUltimo, _lblBanner;
        private Timer _reloj;
        /// <summary>
        /// Lines of the sale in progress, in display order; the grid row index equals the list
        /// index, which LineaSeleccionada relies on.
        /// </summary>
        private readonly List<LineaVenta> _lineas = new List<LineaVenta>();
        /// <summary>
        /// Quantity for the next item added. It is set by "3*" in the capture box and goes back to
        /// 1 after each addition, charge or cancellation.
        /// </summary>
        private decimal _multiplicador = 1;

        private BarraModulos _barraMod;
        private Panel _host;
        private Panel _panelCaja;
        /// <summary>
        /// View of the active non-checkout module, or null while the checkout is shown; it is
        /// disposed whenever another module replaces it.
        /// </summary>
        private ModuloVista _modulo;
        private int _modActivo;               // 0 caja, 1 turno, 2 catálogo, 3 almacén, 4 resultados, 5 ajustes
        private Panel _avisoUsb;
        private Label _avisoTexto;
        private HallazgoUsb _hallazgo;        // lo que de verdad trae encontrado
        private Timer _buzonReloj;            // revisa el buzón por internet
        /// <summary>
        /// 0 or 1, swapped atomically so only one mailbox check thread runs at a time; ticks that
        /// find it at 1 skip their check.
        /// </summary>
        private int _buzonOcupado;
        /// <summary>
        /// Highest shipment sequence already announced from the mailbox; AvisoPorInternet compares
        /// each new finding against it so a dismissed notice is not shown again.
        /// </summary>
        private long _buzonAvisado;
        // qué permiso pide cada pantalla (null = la caja, abierta a todos)
        static readonly string[] PermisoDeModulo = { null, "turno", "catalogo", "almacen", "resultados", "ajustes" };

        public FormVenta()
        {
            // Declares the layout as designed at 96 DPI, so the fixed pixel positions below scale
            // with the screen's DPI.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "VentaFácil - Punto de Venta";
            if (Iconos.Ventana != null) Icon = Iconos.Ventana; 
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1000, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Tema.AzulFondo;
            Font = Tema.Normal;
            // Lets the form see keys before the focused control, which the shortcut handling
            // relies on.
            KeyPreview = true;

            ConstruirPantalla();

            // The shift must exist before the header can show it. If no shift can be opened, the
            // form is flagged and closed, and Shown then does nothing.
            Load += delegate
            {
                if (!AsegurarTurno()) { _forzarSalida = true; Close(); return; }
                ActualizarEncabezado();
            };
            Shown += delegate
            {
                if (_forzarSalida) return;
                // Focus starts in the capture box, so a scanner's first read lands there.
                _captura.Focus();
                // ¿el programa arrancó solo porque se hizo doble clic en un archivo de Windows?
                string espera = AbrirArchivo.Listo(ruta => { try { BeginInvoke(new Action(delegate { AbrirDeFuera(ruta); })); } catch (InvalidOperationException) { } }); // la ventana desaparece: hay que dejarlo ir
                // A file given at startup takes priority; only without one is the attached drive
                // scanned, after 800 ms, so the two notices do not compete.
                if (espera != null) BeginInvoke(new Action(delegate { AbrirDeFuera(espera); }));
                else VigiaUsb.Buscar(this, 800, AvisarUsb); // o trae algo ya puesto en lo que se arrancó
                IniciarBuzon(); // el sobre del correo y la vuelta del internet
            };
            FormClosing += AlCerrar;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Tema.VentanaModerna(this);
        }

        // ---------------------------------------------------------------- armado de pantalla

        private void ConstruirPantalla()
        {
            // encabezado
            _titulo = new PanelTitulo { Titulo = "Punto de Venta", Height = 64 };
            // Both header labels are anchored right, and UbicarEncabezado places them from their
            // own width, since AutoSize changes that width with the text.
            _lblUsuario = new Label { AutoSize = true, ForeColor = Color.White, BackColor = Color.Transparent, Font = Tema.Negrita, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _lblReloj = new Label { AutoSize = true, ForeColor = Color.White, BackColor = Color.Transparent, Font = Tema.Normal, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _titulo.Controls.Add(_lblUsuario);
            _titulo.Controls.Add(_lblReloj);
            // The header labels are repositioned whenever the title panel is resized.
            _titulo.Resize += delegate { UbicarEncabezado(); };

            // -------------------------------------------------- franja de captura (abajo)
            Panel captura = new Panel { Dock = DockStyle.Bottom, Height = 168, BackColor = Tema.AzulFondo, Padding = new Padding(8) };

            // panel del total
            Panel panelTotal = new Panel { Dock = DockStyle.Right, Width = 480, BackColor = Tema.Crema };
            panelTotal.Controls.Add(Ui.Etiqueta("TOTAL", 14, 22, Tema.Grande, Tema.Azul));
            _lblTotal = new Label
            {
                Text = "$0.00",
                Font = Tema.Enorme,
                ForeColor = Tema.Azul,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Left = 132,
                Top = 2,
                Width = 336,
                Height = 78
            };
            // si la cuenta no cabe en letra grande, baja un tono (pasa con cantidades de $100,000 en adelante)
            _lblTotal.TextChanged += delegate
            {
                // Example: "$1,234,567.89" measured in Tema.Enorme wider than the 336-pixel label
                // switches to the 28-point face; shorter amounts switch back on the next text
                // change.
                _lblTotal.Font = TextRenderer.MeasureText(_lblTotal.Text, Tema.Enorme).Width <= _lblTotal.Width
                    ? Tema.Enorme : LetraTotalChica;
            };
            panelTotal.Controls.Add(_lblTotal);
            Button btnCobrar = new Button
            {
                Text = "COBRAR  ( + / Ctrl+F1 )",
                Font = Tema.Mediana,
                BackColor = Tema.Azul,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Left = 12,
                Top = 84,
                Width = 456,
                Height = 58,
                TabStop = false,
                Cursor = Cursors.Hand
            };
            // The button only calls Cobrar, so clicking it, Ctrl+F1, the numeric "+" key and "+"
            // typed in the capture box all share one charge path.
            btnCobrar.Click += delegate { Cobrar(); };
            Tema.Pastilla(btnCobrar, true);
            panelTotal.Controls.Add(btnCobrar);

            // panel de captura
            Panel panelCaptura = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Crema };
            panelCaptura.Controls.Add(Ui.Etiqueta("Código de barras, cantidad* o nombre del artículo:", 10, 8, Tema.Negrita, Tema.Azul));
            _captura = new TextBox
            {
                Left = 12,
                Top = 34,
                Width = 420,
                Font = Tema.Captura,
                CharacterCasing = CharacterCasing.Normal,
                BorderStyle = BorderStyle.FixedSingle
            };
            // KeyDown handles Enter, the arrow keys, Esc and Delete; KeyPress handles the '*' and
            // '+' characters, which KeyDown cannot tell apart by key code on every layout.
            _captura.KeyDown += CapturaKeyDown;
            _captura.KeyPress += CapturaKeyPress;
            panelCaptura.Controls.Add(_captura);
            _lblCantidad = Ui.Etiqueta("Cantidad: 1", 10, 86, Tema.Mediana, Tema.Azul);
            panelCaptura.Controls.Add(_lblCantidad);
            _lblArticulos = Ui.Etiqueta("Artículos: 0", 200, 86, Tema.Mediana, Tema.Texto);
            panelCaptura.Controls.Add(_lblArticulos);
            // el ancho se ajusta en Resize
            _lblMensaje = new EtiquetaEstado
            {
                Left = 10,
                Top = 118,
                AutoSize = false,
                Height = 30,
                Font = Tema.Negrita,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            panelCaptura.Controls.Add(_lblMensaje);
            // The width set here is replaced by the panel's Resize handler before the label is
            // shown.
            _lblUltimo = new Label { AutoSize = false, Width = 260, Height = 58, Top = 84, Font = Tema.Mediana, ForeColor = Tema.Verde, TextAlign = ContentAlignment.MiddleRight };
            panelCaptura.Controls.Add(_lblUltimo);
            panelCaptura.Resize += delegate
            {
                _captura.Width = Math.Max(120, panelCaptura.ClientSize.Width - 24);
                // Last-sale label width is the space left after 360 pixels for the count labels
                // plus margins, capped at 280. Example: a 700-pixel panel gives 700-392=308,
                // capped to 280, so Left is 408 and the message label gets 390 pixels. A narrow
                // panel can shrink the label to 0.
                _lblUltimo.Width = Math.Max(0, Math.Min(280, panelCaptura.ClientSize.Width - 360 - 16 - 16));
                _lblUltimo.Left = panelCaptura.ClientSize.Width - _lblUltimo.Width - 12;
                _lblMensaje.Width = Math.Max(120, _lblUltimo.Left - 18);
            };

            // Docked controls are laid out from the last added backwards, so panelTotal takes the
            // right edge first, the 8-pixel spacer sits left of it, and panelCaptura fills what is
            // left.
            captura.Controls.Add(panelCaptura);
            captura.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Tema.AzulFondo });
            captura.Controls.Add(panelTotal);

            // Free-text banner taken from Config.Banner; ActualizarEncabezado hides it when the
            // text is blank.
            _lblBanner = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, BackColor = Tema.Azul, Font = Tema.Negrita };

            // cuadrícula central
            Panel izquierda = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 0, 0), BackColor = Tema.AzulFondo };
            _grid = new DataGridView { Dock = DockStyle.Fill };
            Ui.EstiloGrid(_grid, "Escanee un producto o escriba su nombre");
            // Larger bold face set after EstiloGrid, so it replaces whatever font that helper
            // applied.
            _grid.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _grid.RowTemplate.Height = 30;
            _grid.ColumnHeadersHeight = 32;
            _grid.Columns.Add(Ui.Columna("codigo", "Código", 18));
            _grid.Columns.Add(Ui.Columna("descripcion", "Descripción", 46));
            _grid.Columns.Add(Ui.Columna("cantidad", "Cant.", 10, true));
            _grid.Columns.Add(Ui.Columna("precio", "Precio", 12, true));
            _grid.Columns.Add(Ui.Columna("importe", "Importe", 14, true));
            _grid.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Esc, letras, números y Retroceso regresan el foco a la caja de captura
                if (e.KeyCode == Keys.Escape || (e.KeyValue >= (int)Keys.D0 && e.KeyValue <= (int)Keys.Z && !e.Control))
                    _captura.Focus();
                // Delete in the grid removes the selected line through the same path as Ctrl+F3,
                // so partial quantities are asked for the same way.
                if (e.KeyCode == Keys.Delete) { e.Handled = true; QuitarArticulo(); }
            };
            izquierda.Controls.Add(_grid);

            // barra de teclas de función (arriba de la franja de captura)
            Control barraAcciones = ConstruirBarraAcciones();

            // La operación de caja entera (encabezado, cuadrícula, captura y total)
            // vive en _panelCaja, que es el "host" del módulo Caja. Así los módulos F2-F6
            // pueden mostrarse en el mismo hueco sin destruir la operación.
            _panelCaja = new Panel { Dock = DockStyle.Fill, BackColor = Tema.AzulFondo };
            // Layout order: barraAcciones (added last) takes the top, the banner the very bottom,
            // the capture strip sits above the banner, and the grid fills the middle.
            _panelCaja.Controls.Add(izquierda);
            _panelCaja.Controls.Add(captura);
            _panelCaja.Controls.Add(_lblBanner);
            _panelCaja.Controls.Add(barraAcciones);

            _host = new Panel { Dock = DockStyle.Fill, BackColor = Tema.AzulFondo };
            _host.Controls.Add(_panelCaja);

            _barraMod = new BarraModulos();
            // Module index equals position in this list (0 Caja … 5 Ajustes), which matches
            // PermisoDeModulo and the F1–F6 mapping in ProcessCmdKey.
            foreach (string[] m in new[] { new[] { "F1", "Caja" }, new[] { "F2", "Turno" }, new[] { "F3", "Catálogo" },
                                           new[] { "F4", "Almacén" }, new[] { "F5", "Resultados" }, new[] { "F6", "Ajustes" } })
                _barraMod.Agregar(m[0], m[1]);
            // Clicking a module tab goes through IrAModulo, the same permission and pending-sale
            // checks as the F keys.
            _barraMod.Elegido += IrAModulo;

            // pie con la firma, chiquita, sin estorbar
            Panel pie = new Panel { Dock = DockStyle.Bottom, Height = 22, BackColor = Tema.Crema };
            pie.Paint += (s, e) => { using (var pen = new Pen(Tema.Piedra, 1f)) e.Graphics.DrawLine(pen, 0, 0, pie.Width, 0); };
            Label lblMarca = new Label
            {
                Text = "desarrollador.example",
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(120, 135, 155),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            // Opens the address with the system's default handler; any failure is ignored so a
            // click can never disturb the checkout.
            lblMarca.Click += delegate { try { System.Diagnostics.Process.Start("https://desarrollador.example"); } catch { } };
            pie.Controls.Add(lblMarca);
            pie.Resize += delegate { lblMarca.Left = (pie.ClientSize.Width - lblMarca.Width) / 2; lblMarca.Top = 2; };

            // Docking is resolved from the last added control back, so the title is placed at the
            // very top, the module bar under it, then the hidden USB band, the footer at the
            // bottom, and _host fills the rest.
            Controls.Add(_host);          // relleno
            Controls.Add(pie);            // pegado al fondo
            Controls.Add(ConstruirAvisoUsb()); // banda que avisa del envío traído en la memoria
            Controls.Add(_barraMod);       // arriba del todo: siempre a la vista
            Controls.Add(_titulo);

            // One-second tick updates the clock and re-places the header labels, whose width
            // changes with the text.
            _reloj = new Timer { Interval = 1000 };
            _reloj.Tick += delegate
            {
                // Long Spanish (Mexico) format with weekday, day/month/year and 12-hour time; the
                // culture object is created again on every tick.
                _lblReloj.Text = DateTime.Now.ToString("dddd dd/MMM/yyyy  hh:mm:ss tt", new System.Globalization.CultureInfo("es-MX"));
                UbicarEncabezado();
            };
            _reloj.Start();
        }

        /// <summary>
        /// Valid indexes are 0 to 5. Index 0 (the checkout) is open to everyone; any other index
        /// needs the permission named in PermisoDeModulo for the current user. Out-of-range values
        /// return false.
        /// </summary>
        private static bool PuedeEntrar(int n)
        {
            return n >= 0 && n < PermisoDeModulo.Length
                && (n == 0 || Permisos.Tiene(Sesion.Usuario, PermisoDeModulo[n])); // la caja la entran todos
        }

        // cambia de módulo donde estaba la operación (o la regresa)
        private void IrAModulo(int n)
        {
            // Requests the user may not open are ignored silently, so a hidden tab's F key does
            // nothing.
            if (!PuedeEntrar(n)) return;
            // Choosing the module already shown only refocuses the capture box when it is the
            // checkout.
            if (n == _modActivo) { if (n == 0) _captura.Focus(); return; }
            // Turno (1) stays reachable during a sale; catalog, stock, results and settings are
            // refused while lines are pending.
            if (n >= 2 && _lineas.Count > 0) { Ui.Aviso("Termine la venta actual antes de entrar a este módulo."); return; }

            // The previous module view is removed and disposed before switching, so only one
            // module view exists in _host at a time.
            if (_modulo != null) { _host.Controls.Remove(_modulo); _modulo.Dispose(); _modulo = null; }
            _modActivo = n;
            _barraMod.Activo = n;
            if (n == 0)
            {
                _panelCaja.Visible = true;
                // Settings may have changed inside the settings module, so the config is reloaded
                // before the header is rebuilt from it.
                Config.Cargar(); // por si se cambiaron los textos en Ajustes
                ActualizarEncabezado();
                _captura.Focus();
                return;
            }

            _panelCaja.Visible = false;
            // The view is created, added and brought in front of the hidden checkout panel before
            // Construir fills it.
            _modulo = ConstruirModulo(n);
            _host.Controls.Add(_modulo);
            _modulo.BringToFront();
            _modulo.Construir();
        }

        // Cerrar un cuadro entra aquí: el módulo vuelve a mostrar lo de siempre y el encabezado
        // se repone si la sesión cambió (un usuario entró o salió)
        private Action ConRecarga(Action a)
        {
            // Returns a wrapper: after the inner action the module view reloads and the header is
            // rebuilt, unless the form has been disposed in the meantime.
            return delegate
            {
                a();
                if (_modulo != null) _modulo.Recargar();
                if (!IsDisposed) ActualizarEncabezado();
            };
        }

        /// <summary>
        /// Builds the view for module 1–5; any index other than 1–4 falls to the settings view. The
        /// office/shop role decides which tabs exist: the office sees incoming stock and shop
        /// reports, the shop its own stock tools and shipments received.
        /// </summary>
        private ModuloVista ConstruirModulo(int n)
        {
            switch (n)
            {
                case 1: // T U R N O
                {
                    ModuloVista v = new ModuloVista("Turno", "turno, dinero y cortes");
                    v.AgregarVista("Resumen", VistaTurno);
                    // Cash movements, cuts and shipments change shift or stock data, so they are
                    // wrapped in ConRecarga to refresh the summary afterwards.
                    v.AgregarAccion("Entradas/salidas", ConRecarga(delegate { MovimientoCaja(); }));
                    v.AgregarAccion("Cortes X / Z", ConRecarga(delegate { Cortes(); }));
                    v.AgregarAccion("Abrir cajón", AbrirCajon);
                    v.AgregarAccion("Reimprimir ticket", ReimprimirUltimo);
                    if (!Envios.EsOficina) v.AgregarAccion("Recibir envío", ConRecarga(delegate { RecibirEnvio(); })); // la oficina los manda, no los recibe
                    if (Envios.EsTienda) v.AgregarAccion("Reporte a oficina", ReporteAOficina);                // la tienda le puede hablar a la oficina
                    v.AgregarAccion("Cambiar usuario", CambiarUsuario);
                    return v;
                }
                case 2: // C A T Á L O G O
                {
                    ModuloVista v = new ModuloVista("Catálogo", "productos, precios y códigos");
                    v.AgregarVista("Productos", () => new Admin.SeccionProductos());
                    v.AgregarVista("Grupos", () => new Admin.SeccionDepartamentos());
                    v.AgregarVista("Códigos de barras", () => new Admin.SeccionCodigos());
                    return v;
                }
                case 3: // A L M A C É N
                {
                    ModuloVista v = new ModuloVista("Almacén", "existencias, entradas y conteo");
                    if (Envios.EsOficina)
                    {
                        v.AgregarVista("Llegó mercancía", () => new Admin.SeccionMercancia());
                        v.AgregarVista("Envíos", () => new Admin.SeccionEnviosOficina());
                    }
                    else
                    {
                        v.AgregarVista("Entrada de mercancía", Admin.SeccionInventario.Entrada);
                        v.AgregarVista("Conteo con Excel", Admin.SeccionInventario.Conteo);
                        v.AgregarVista("Ajustar un producto", Admin.SeccionInventario.Ajuste);
                        v.AgregarVista("Faltantes", Admin.SeccionInventario.Faltantes);
                        v.AgregarVista("Kardex", Admin.SeccionInventario.Kardex);
                        v.AgregarVista("Valor", Admin.SeccionInventario.Valor);
                        if (Envios.EsTienda) v.AgregarVista("Envíos recibidos", () => new Admin.SeccionEnviosTienda());
                    }
                    return v;
                }
                case 4: // R E S U L T A D O S
                {
                    ModuloVista v = new ModuloVista("Resultados", "ventas y reportes");
                    if (Envios.EsOficina)
                    {
                        v.AgregarVista("Ventas por día", () => new Admin.SeccionTiendaRango("Ventas de la tienda por día", "tienda_ventas", ReporteTienda.VentasPorDia, "Total", "Total", "Costo", "Ganancia", "Efectivo", "Descuentos"));
                        v.AgregarVista("Lo más vendido", () => new Admin.SeccionTiendaRango("Productos vendidos en la tienda", "tienda_vendidos", ReporteTienda.ProductosVendidos, "Importe", "Importe", "Ganancia"));
                        v.AgregarVista("Existencias", () => new Admin.SeccionTiendaExistencias());
                        v.AgregarVista("Cortes", () => new Admin.SeccionTiendaRango("Cortes de la tienda", "tienda_cortes", ReporteTienda.Cortes, "Ventas", "Ventas", "Esperado", "Declarado", "Diferencia"));
                        v.AgregarVista("Diferencias", () => new Admin.SeccionTiendaDiferencias());
                    }
                    else
                    {
                        Admin.SeccionReportes.AgregarVistas(v);
                    }
                    return v;
                }
                default: // A J U S T E S
                {
                    ModuloVista v = new ModuloVista("Ajustes", "configuración del sistema");
                    v.AgregarVista("Negocio", () => new Admin.SeccionConfig(false));
                    v.AgregarVista("Equipos", () => new Admin.SeccionConfig(true));
                    // Users, backups and shipment linking appear only for users holding the
                    // "solo_admin" permission.
                    if (Permisos.Tiene(Sesion.Usuario, "solo_admin"))
                    {
                        v.AgregarVista("Usuarios", () => new Admin.SeccionUsuarios());
                        v.AgregarVista("Respaldos", () => new Admin.SeccionRespaldos());
                        v.AgregarVista("Envíos", () => new Admin.SeccionEnlace());
                    }
                    v.AgregarAccion("Licencia", delegate { Licenciamiento.FormLicencia.Mostrar(Licencia.Evaluar(), true); });
                    v.AgregarAccion("Teclas rápidas", delegate { using (FormAyudaTeclas a = new FormAyudaTeclas()) a.ShowDialog(this); });
                    v.AgregarAccion("Acerca de", AcercaDe);
                    // "Salir" closes the form, so it goes through AlCerrar like the window's close
                    // box.
                    v.AgregarAccion("Salir", delegate { Close(); });
                    return v;
                }
            }
        }

        // lo de Turno que no tiene formulario propio: un repaso de con lo que se cuenta hoy
        private Control VistaTurno()
        {
            // Shift summary: four cards (cashier, shift number, opening time, opening float) and a
            // note band. When no shift is open the cards show a dash.
            Panel p = new Panel { BackColor = Tema.Crema };
            Turno t = Sesion.Turno;
            Config c = Config.Actual;
            List<Tarjeta> datos = new List<Tarjeta>
            {
                new Tarjeta("Cajero", Sesion.Usuario != null ? Sesion.Usuario.Nombre : "", "Caja " + c.Caja),
                new Tarjeta("Turno", t == null ? "—" : ("" + t.Id), t == null ? "No hay un turno abierto" : ("Abierto el " + (t == null ? "" : t.Apertura.ToString("dd/MM/yyyy")))),
                new Tarjeta("Desde las", t == null ? "—" : t.Apertura.ToString("HH:mm"), t == null ? "" : t.Apertura.ToString("dd/MM/yyyy")),
                new Tarjeta("Fondo inicial", t == null ? "—" : Fmt.Dinero(t.Fondo), "Efectivo al abrir")
            };
            foreach (Tarjeta ta in datos) p.Controls.Add(ta);
            Banda nota = new Banda(Tono.Info, "Entradas y salidas de efectivo, cortes X y Z, el cajón y el cambio de usuario están en los botones de arriba.", 24, 160, 400);
            p.Controls.Add(nota);
            p.Resize += delegate
            {
                // Four equal cards with 24-pixel outer margins and three 16-pixel gaps. Example: a
                // 1000-pixel panel gives (1000-48-48)/4=226, so the cards start at x=24, 266, 508
                // and 750.
                int w = (p.ClientSize.Width - 48 - 3 * 16) / 4;
                for (int i = 0; i < 4; i++) datos[i].SetBounds(24 + i * (w + 16), 24, w, 112);
                nota.Width = p.ClientSize.Width - 48;
            };
            return p;
        }

        // barra de funciones horizontal (Ctrl+F1 a Ctrl+F8)
        private Control ConstruirBarraAcciones()
        {
            // Eight equal columns of 12.5 % in one row, so the function buttons keep the same
            // width at any window size.
            TableLayoutPanel tabla = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 68,
                ColumnCount = 8,
                RowCount = 1,
                BackColor = Tema.AzulFondo,
                Padding = new Padding(8, 8, 8, 8)
            };
            for (int i = 0; i < 8; i++)
                tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12.5f));
            tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Action<int, string, string, EventHandler> add = (col, tecla, texto, click) =>
            {
                BotonF b = new BotonF(tecla, texto, click) { Dock = DockStyle.Fill, Margin = new Padding(4, 0, 4, 0) };
                tabla.Controls.Add(b, col, 0);
            };

            // Each button calls the same method as its Ctrl+F key in ProcessCmdKey, so both entry
            // points share checks.
            add(0, "Ctrl+F1", "Cobrar", (s, e) => Cobrar());
            add(1, "Ctrl+F2", "Buscar", (s, e) => Buscar());
            add(2, "Ctrl+F3", "Quitar", (s, e) => QuitarArticulo());
            add(3, "Ctrl+F4", "Precio", (s, e) => ConsultarPrecio());
            add(4, "Ctrl+F5", "En espera", (s, e) => Espera());
            add(5, "Ctrl+F6", "Descuento", (s, e) => Descuento());
            add(6, "Ctrl+F7", "Varios", (s, e) => ArticuloComun());
            add(7, "Ctrl+F8", "Cancelar", (s, e) => CancelarTicket());

            return tabla;
        }

        /// <summary>
        /// Shows the assembly's major.minor version, the licence state (active, trial with days
        /// left, or expired) and the data folder, then returns focus to the capture box.
        /// </summary>
        private void AcercaDe()
        {
            Version v = typeof(FormVenta).Assembly.GetName().Version;
            InfoLicencia info = Licencia.Evaluar();
            string lic = info.Estado == EstadoLicencia.Activa ? "Activada"
                : info.Estado == EstadoLicencia.Prueba ? ("Prueba: " + info.DiasRestantes + " días") : "Vencida";
            Ui.Nota("VentaFácil  " + v.Major + "." + v.Minor + "\nPunto de venta para tiendas.\n\nLicencia: " + lic +
                    "\nDatos: " + Db.Carpeta, "Acerca de VentaFácil");
            _captura.Focus();
        }

        /// <summary>
        /// Right-aligns the user and clock labels 16 pixels from the title's edge, user on the
        /// first row and clock on the second.
        /// </summary>
        private void UbicarEncabezado()
        {
            _lblUsuario.Left = _titulo.Width - _lblUsuario.Width - 16;
            _lblUsuario.Top = 8;
            _lblReloj.Left = _titulo.Width - _lblReloj.Width - 16;
            _lblReloj.Top = 32;
        }

        /// <summary>
        /// Rebuilds the header from the current config and session. The subtitle shows "OFICINA" on
        /// the office machine, otherwise the till number and open shift. It needs a logged-in user,
        /// since Sesion.Usuario is read without a null check.
        /// </summary>
        private void ActualizarEncabezado()
        {
            Config c = Config.Actual;
            _titulo.Titulo = c.NegocioNombre;
            _titulo.Subtitulo = Envios.EsOficina ? "OFICINA"
                : "Caja " + c.Caja + (Sesion.Turno != null ? ("  ·  Turno " + Sesion.Turno.Id) : "");
            _titulo.Invalidate();
            _lblUsuario.Text = "Cajero: " + Sesion.Usuario.Nombre + (Sesion.Usuario.EsAdmin ? " (Admin)" : "");
            _lblBanner.Text = c.Banner;
            _lblBanner.Visible = !string.IsNullOrWhiteSpace(c.Banner);
            // quita del menú lo que este usuario no puede entrar
            for (int i = 1; i < PermisoDeModulo.Length; i++) _barraMod.Mostrar(i, PuedeEntrar(i));
            // When the new user may not stay in the current module, the return to the checkout is
            // queued with BeginInvoke so it runs after the current handler, and is skipped if the
            // form has been disposed by then.
            if (!PuedeEntrar(_modActivo)) BeginInvoke(new Action(delegate { if (!IsDisposed) IrAModulo(0); }));
            UbicarEncabezado();
        }

        // ------------------------------------------------ teclas rápidas

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Si este formulario no es el que está en primer plano (pasa cuando se usan M+ / M- / M*
            // en la calculadora de Windows), descarta el comando para que no disparen la operación de caja.
            // Sin gestor de ventanas (Mono bajo Xvfb) ActiveForm queda en null: vale tener el foco.
            if (Form.ActiveForm != this && !ContainsFocus)
                return base.ProcessCmdKey(ref msg, keyData);

            // Bit 29 en WM_SYSKEYDOWN = ALT físico: la calculadora simula el ALT+M con un evento
            // artificial cuando se oprime M+ M- o M*. Un ALT de verdad trae ese bit en cero.
            if (msg.Msg == 0x0104 && (msg.LParam.ToInt64() & (1L << 29)) != 0)
                return base.ProcessCmdKey(ref msg, keyData);

            // F1 a F6 cambian de módulo desde cualquier parte
            switch (keyData)
            {
                case Keys.F1: IrAModulo(0); return true;
                case Keys.F2: IrAModulo(1); return true;
                case Keys.F3: IrAModulo(2); return true;
                case Keys.F4: IrAModulo(3); return true;
                case Keys.F5: IrAModulo(4); return true;
                case Keys.F6: IrAModulo(5); return true;
                case Keys.F10: CambiarUsuario(); return true;
                case Keys.Escape:
                    // Outside the checkout Esc returns to it; at the checkout the key falls
                    // through to the capture box, whose KeyDown clears the text and the quantity.
                    if (_modActivo != 0) { IrAModulo(0); return true; }
                    break;
                case Keys.P | Keys.Control: ReimprimirUltimo(); return true;
                case Keys.I | Keys.Control: ConfigurarImpresora(); return true;
            }

            if ((keyData & Keys.Control) == Keys.Control && (keyData & Keys.Shift) == 0)
            {
                // Turns a Ctrl+F key into its number. Example: Ctrl+F3 gives 114-112+1=3. Ctrl+D
                // gives 68-112+1=-43, outside 1–12, so it continues to the drawer check below.
                int fn = (int)(keyData & Keys.KeyCode) - (int)Keys.F1 + 1;
                if (fn >= 1 && fn <= 12)
                {
                    // Inside a module, Ctrl+F keys belong to the module view, which reports
                    // whether it used the key.
                    if (_modActivo != 0)
                        return _modulo != null && _modulo.Atajo(fn);

                    switch (fn)
                    {
                        case 1: Cobrar(); return true;
                        case 2: Buscar(); return true;
                        case 3: QuitarArticulo(); return true;
                        case 4: ConsultarPrecio(); return true;
                        case 5: Espera(); return true;
                        case 6: Descuento(); return true;
                        case 7: ArticuloComun(); return true;
                        case 8: CancelarTicket(); return true;
                    }
                    // Ctrl+F9 to Ctrl+F12 at the checkout have no action but are still consumed.
                    return true;
                }
            }

            // Ctrl+D y Mayús+- abren el cajón
            if (_modActivo == 0 &&
                (keyData == (Keys.D | Keys.Control) ||
                 keyData == (Keys.Subtract | Keys.Shift) ||
                 keyData == (Keys.OemMinus | Keys.Shift)))
            {
                // Drawer opening still needs the "cajon" authorisation inside AbrirCajon.
                AbrirCajon();
                return true;
            }

            // Ctrl+Supr o Mayús+Supr cancelan toda la venta actual
            if (_modActivo == 0 && (keyData == (Keys.Delete | Keys.Control) || keyData == (Keys.Delete | Keys.Shift)))
            {
                // Ctrl+Delete or Shift+Delete clears the whole pending sale after a confirmation;
                // a plain Delete only removes one line.
                CancelarVentaActual();
                return true;
            }

            // Keys.Add is the numeric keypad plus; the main keyboard's '+' is caught in
            // CapturaKeyPress instead.
            if (_modActivo == 0 && keyData == Keys.Add) { Cobrar(); return true; }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Handles "*" and "+" as characters. Both are marked handled, so neither character is ever
        /// typed into the capture box.
        /// </summary>
        private void CapturaKeyPress(object sender, KeyPressEventArgs e)
        {
            // "3*": lo escrito pasa a ser la cantidad del siguiente artículo
            if (e.KeyChar == '*')
            {
                e.Handled = true;
                decimal mult;
                if (Fmt.TryDec(_captura.Text, out mult) && mult > 0)
                {
                    // Example: typing "3" then "*" sets the next item's quantity to 3, clears the
                    // box and shows "Cantidad: 3" in red. Zero, negative or non-numeric text keeps
                    // the old quantity and only shows the hint.
                    _multiplicador = mult;
                    _captura.Clear();
                    MostrarCantidad();
                    return;
                }
                Mensaje("Escriba la cantidad y luego *  (ejemplo: 3*)");
                return;
            }
            // '+' from the main keyboard charges the sale, matching the numeric keypad '+' handled
            // in ProcessCmdKey.
            if (e.KeyChar == '+')
            {
                e.Handled = true;
                Cobrar();
            }
        }

        /// <summary>
        /// Enter submits the trimmed text, Up/Down move the grid selection without leaving the box,
        /// Esc resets the box and the quantity, and Delete on an empty box removes the selected
        /// line.
        /// </summary>
        private void CapturaKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // SuppressKeyPress stops the Enter from reaching the text box as a character.
                e.SuppressKeyPress = true;
                Capturar(_captura.Text.Trim());
                return;
            }
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                e.SuppressKeyPress = true;
                MoverSeleccion(e.KeyCode == Keys.Up ? -1 : 1);
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                // Esc also resets a pending multiplier to 1, so a mistyped "20*" can be undone
                // before the next scan.
                _captura.Clear();
                if (_multiplicador != 1) { _multiplicador = 1; MostrarCantidad(); }
                Mensaje("");
                return;
            }
            if (e.KeyCode == Keys.Delete && _captura.Text == "")
            {
                e.SuppressKeyPress = true;
                QuitarArticulo();
            }
        }

        /// <summary>
        /// With no current row the selection jumps to the last line; otherwise it moves by delta
        /// and is clamped to the first and last rows.
        /// </summary>
        private void MoverSeleccion(int delta)
        {
            if (_grid.Rows.Count == 0) return;
            int i = _grid.CurrentRow == null ? _grid.Rows.Count - 1 : _grid.CurrentRow.Index + delta;
            i = Math.Max(0, Math.Min(_grid.Rows.Count - 1, i));
            // Selecting column 1 (description) rather than column 0 keeps the current row on a
            // visible, wide cell.
            _grid.CurrentCell = _grid.Rows[i].Cells[1];
        }

        // ---------------------------------------------------------------- captura y ventas

        private void Capturar(string texto)
        {
            // Any earlier message is cleared first, so a blank Enter also clears the message area.
            Mensaje("");
            if (texto == "") return;

            try
            {
                // multiplicando: "3*lan" o "20*"
                int star = texto.IndexOf('*');
                // A leading "n*" sets the multiplier: "20*" alone only sets it, and "3*lan" sets 3
                // and then looks up "lan". A star at position 0 is left in the text and looked up
                // as part of it.
                if (star > 0)
                {
                    decimal m;
                    if (Fmt.TryDec(texto.Substring(0, star), out m) && m > 0) _multiplicador = m;
                    texto = texto.Substring(star + 1).Trim();
                    if (texto == "") { _captura.Clear(); MostrarCantidad(); return; }
                }

                decimal? cantidadFija = null;
                // Lookup order: exact code first, then the 13-digit scale label, then a name
                // search. A product whose code looks like a scale label is therefore found
                // directly.
                Producto p = ProductoRepo.PorCodigo(texto);
                if (p == null)
                {
                    // ¿etiqueta de báscula?
                    p = EtiquetaBascula(texto, out cantidadFija);
                }

                if (p == null)
                {
                    // nombre: abrir buscador
                    bool soloNumeros = texto.All(char.IsDigit);
                    // Text with any non-digit opens the search dialog with that text; a purely
                    // numeric code that matched nothing only beeps and reports.
                    if (!soloNumeros)
                    {
                        _captura.Clear();
                        Producto elegido = FormBuscar.Elegir(this, texto);
                        if (elegido != null) Agregar(elegido, null);
                        return;
                    }
                    System.Media.SystemSounds.Hand.Play();
                    if (Config.Actual.AvisarNoEncontrado)
                        Ui.Aviso("El artículo \"" + texto + "\" no está registrado.");
                    else
                        Mensaje("Artículo no encontrado: " + texto, true);
                    // The unknown code stays selected, so the next scan overwrites it.
                    _captura.SelectAll();
                    return;
                }

                _captura.Clear();
                Agregar(p, cantidadFija);
            }
            catch (Exception ex)
            {
                Ui.Error(ex, "Al capturar el artículo");
            }
        }

        /// <summary>
        /// Reads a 13-digit price label starting with '2'. Digits 1–6 or 2–6 are tried as the
        /// product code, and digits 7–11 as the amount in cents. The quantity is the amount divided
        /// by the product's price, rounded to 3 decimals.
        /// </summary>
        private Producto EtiquetaBascula(string codigo, out decimal? cantidad)
        {
            cantidad = null;
            if (codigo.Length != 13 || codigo[0] != '2' || !codigo.All(char.IsDigit)) return null;
            // 2 + PLU(5 a 6 dígitos) + imp(5) + verif
            string[] intentos = new[] { codigo.Substring(1, 6), codigo.Substring(2, 5) };
            // y con relleno/sin relleno de ceros
            intentos = intentos.Concat(new[] { codigo.Substring(1, 6).TrimStart('0'), codigo.Substring(2, 5).TrimStart('0') }).Distinct().ToArray();
            // Example "2001234005008": the candidates are "001234", "01234" and "1234" after
            // Distinct. The amount "00500" gives 5.00, so a product priced 20.00 yields a quantity
            // of 0.25. Products with a price of zero or less are skipped, since the division needs
            // a positive price.
            foreach (string plu in intentos)
            {
                if (plu == "") continue;
                Producto p = ProductoRepo.PorCodigo(plu);
                if (p == null || p.Precio <= 0) continue;
                decimal importe = decimal.Parse(codigo.Substring(7, 5)) / 100m;
                cantidad = Math.Round(importe / p.Precio, 3);
                return p;
            }
            return null;
        }

        /// <summary>
        /// Adds a product to the sale. Quantity is the scale quantity if given, else the
        /// multiplier. Loose-weight items with neither ask for a weight, and a cancelled weight
        /// dialog adds nothing. Zero or negative quantities are dropped.
        /// </summary>
        private void Agregar(Producto p, decimal? cantidadFija)
        {
            decimal cant = cantidadFija ?? _multiplicador;

            // artículo a granel sin cantidad escrita: pedir peso o importe
            if (p.Granel && cantidadFija == null && _multiplicador == 1)
            {
                decimal? peso = FormPeso.Pedir(this, p);
                if (!peso.HasValue) { _captura.Focus(); return; }
                cant = peso.Value;
            }
            if (cant <= 0) return;

            // validar
            if (!Config.Actual.PermitirVentaSinExistencia && p.UsaInventario)
            {
                // The stock check counts units already on every line of the sale. Example: stock 5
                // with 3 already in the sale rejects another 3, since 6 > 5.
                decimal yaEnVenta = _lineas.Where(l => l.ProductoId == p.Id).Sum(l => l.Cantidad);
                if (yaEnVenta + cant > p.Existencia)
                {
                    Ui.Aviso("No hay existencia suficiente de \"" + p.Descripcion + "\".\nExistencia: " + Fmt.Dec(p.Existencia));
                    return;
                }
            }

            // Loose-weight items always get a new line. Counted items join the most recent line of
            // the same product unless that line has a manual price or a discount, which must stay
            // as the user left them.
            LineaVenta linea = p.Granel ? null
                : _lineas.LastOrDefault(l => l.ProductoId == p.Id && !l.PrecioManual && l.Descuento == 0);
            if (linea != null)
            {
                linea.Cantidad += cant;
                // After merging, the price is asked again for the new total quantity, so a line
                // that crosses a wholesale threshold is repriced; the line then moves to the end
                // so it becomes the selected row.
                linea.Precio = p.PrecioPara(linea.Cantidad); // recalcula mayoreo
                // mover al final
                _lineas.Remove(linea);
                _lineas.Add(linea);
            }
            else
            {
                _lineas.Add(new LineaVenta
                {
                    ProductoId = p.Id,
                    Codigo = p.Codigo,
                    Descripcion = p.Descripcion,
                    Cantidad = cant,
                    PrecioLista = p.Precio,
                    Precio = p.PrecioPara(cant),
                    Costo = p.Costo,
                    Granel = p.Granel
                });
            }

            // The multiplier applies to one addition only, and the last-sale label is cleared
            // because a new sale has started.
            _multiplicador = 1;
            _lblUltimo.Text = "";
            Refrescar(_lineas.Count - 1);
        }

        // ---------------------------------------------------------------- cuadrícula

        private void Refrescar(int seleccionar = -1)
        {
            // The grid is rebuilt entirely from _lineas on each call, so the list is the only
            // source and row indexes always match list indexes.
            _grid.Rows.Clear();
            foreach (LineaVenta l in _lineas)
            {
                // Lines with a discount show its amount in the description, and lines with a
                // manual price or a discount are drawn in red.
                int i = _grid.Rows.Add(
                    l.Codigo,
                    l.Descripcion + (l.Descuento > 0 ? "  (desc. " + Fmt.Dinero(l.Descuento) + ")" : ""),
                    Fmt.Cant(l.Cantidad, l.Granel),
                    Fmt.Dinero(l.Precio),
                    Fmt.Dinero(l.Importe));
                if (l.PrecioManual || l.Descuento > 0)
                    _grid.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
            }
            if (_grid.Rows.Count > 0)
            {
                // An index of -1 or out of range selects the last row.
                int sel = seleccionar < 0 || seleccionar >= _grid.Rows.Count ? _grid.Rows.Count - 1 : seleccionar;
                _grid.CurrentCell = _grid.Rows[sel].Cells[1];
                // Scrolls so the selected row has up to 8 rows above it, keeping recent scans in
                // view.
                _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, sel - 8);
            }
            _lblTotal.Text = Fmt.Dinero(Total);
            // Loose-weight lines count as one item each. Example: 3 sodas plus 0.750 kg of cheese
            // gives "Artículos: 4".
            _lblArticulos.Text = "Artículos: " + Fmt.Dec(_lineas.Sum(l => l.Granel ? 1 : l.Cantidad));
            MostrarCantidad();
            _captura.Focus();
        }

        /// <summary>
        /// Sale total: the sum of each line's Importe, rounded by Fmt.R2. Cobrar and Espera both
        /// read it before the list is cleared.
        /// </summary>
        private decimal Total { get { return Fmt.R2(_lineas.Sum(l => l.Importe)); } }

        /// <summary>
        /// Shows the pending multiplier, in red whenever it is not 1, so the cashier sees that the
        /// next scan will not be a single unit.
        /// </summary>
        private void MostrarCantidad()
        {
            _lblCantidad.Text = "Cantidad: " + Fmt.Dec(_multiplicador);
            _lblCantidad.ForeColor = _multiplicador != 1 ? Tema.Rojo : Tema.Texto;
        }

        /// <summary>
        /// Shows t in the message label, red when mal is set. Outside the checkout the label is
        /// hidden, so a non-empty message also appears as a toast.
        /// </summary>
        private void Mensaje(string t, bool mal = false)
        {
            _lblMensaje.ForeColor = mal ? Tema.Rojo : Tema.Azul;
            _lblMensaje.Text = t;
            // en otro módulo no hay caja de mensajes: el aviso chico se va solo
            if (_modActivo != 0 && t != "")
                Tostada.Mostrar(t, mal ? Tono.Error : Tono.Info);
        }

        /// <summary>
        /// Returns null when no row is current or the row index is past the list, for example right
        /// after the list was cleared.
        /// </summary>
        private LineaVenta LineaSeleccionada()
        {
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index >= _lineas.Count) return null;
            return _lineas[_grid.CurrentRow.Index];
        }

        // ---------------------------------------------------------------- teclas de función

        private void Buscar()
        {
            // Opens the search with whatever is typed; the chosen product is added with the
            // pending multiplier, just as a scan would.
            Producto p = FormBuscar.Elegir(this, _captura.Text.Trim());
            _captura.Clear();
            if (p != null) Agregar(p, null);
            _captura.Focus();
        }

        private void ConsultarPrecio()
        {
            // Same as Buscar but opens the search in its price-check mode (third argument true); a
            // product chosen there is still added to the sale.
            Producto p = FormBuscar.Elegir(this, _captura.Text.Trim(), true);
            _captura.Clear();
            if (p != null) Agregar(p, null);
            _captura.Focus();
        }

        /// <summary>
        /// Removes the selected line, or part of it. Loose-weight lines and single-unit lines are
        /// removed outright. For counted lines above 1 the cashier is asked how many: fewer than
        /// the line holds reduces it, and the full amount or more removes the line.
        /// </summary>
        private void QuitarArticulo()
        {
            LineaVenta l = LineaSeleccionada();
            if (l == null) { Mensaje("No hay artículos en la venta.", true); return; }
            int idx = _lineas.IndexOf(l);
            // artículos por peso se quitan enteros; de los de conteo se quitan los que se pidan
            if (!l.Granel && l.Cantidad > 1)
            {
                // Example: a line of 5 and an answer of 2 leaves 3 and reprices them; an answer of
                // 5 or 7 removes the line. A blank or zero answer changes nothing.
                decimal? cantidad = Ui.PedirNumero("Quitar artículo", "¿Cuántos quita de \"" + l.Descripcion + "\"? (tiene " + Fmt.Dec(l.Cantidad) + ")", l.Cantidad);
                if (!cantidad.HasValue || cantidad.Value <= 0) { _captura.Focus(); return; }
                if (cantidad.Value < l.Cantidad)
                {
                    l.Cantidad -= cantidad.Value;
                    if (!l.PrecioManual) l.Precio = PrecioActual(l); // el precio de mayoreo depende de cuántos van quedando
                    Refrescar(idx);
                    return;
                }
            }
            _lineas.RemoveAt(idx);
            Mensaje("Se quitó: " + l.Descripcion);
            Refrescar(Math.Min(idx, _lineas.Count - 1));
        }

        /// <summary>
        /// Reloads the product to reprice a line for its current quantity. Lines without a product
        /// id, and products no longer found, keep their price.
        /// </summary>
        private decimal PrecioActual(LineaVenta l)
        {
            Producto p = l.ProductoId > 0 ? ProductoRepo.Obtener(l.ProductoId) : null;
            return p != null ? p.PrecioPara(l.Cantidad) : l.Precio; // las de "artículo común" se quedan como salieron
        }

        /// <summary>
        /// Clears the pending sale after confirmation and resets the multiplier. Unlike
        /// CancelarTicket it touches no saved data.
        /// </summary>
        private void CancelarVentaActual()
        {
            if (_lineas.Count == 0) return;
            if (!Ui.Confirmar("¿Cancelar toda la venta actual?")) { _captura.Focus(); return; }
            _lineas.Clear();
            _multiplicador = 1;
            Refrescar();
            Mensaje("Venta cancelada.");
        }

        /// <summary>
        /// Needs "descuentos" authorisation. Whole-sale mode replaces every line's discount with
        /// the percentage of its own amount. Single-line mode can set a manual price (clearing the
        /// discount), a percentage, a fixed amount capped at the line amount, or none.
        /// </summary>
        private void Descuento()
        {
            if (_lineas.Count == 0) { Mensaje("No hay artículos en la venta.", true); return; }
            if (Ui.Autorizar("descuentos", "Descuentos: se requiere autorización") == null) { _captura.Focus(); return; }
            LineaVenta l = LineaSeleccionada();

            using (FormDescuento f = new FormDescuento(l, Total))
            {
                if (f.ShowDialog(this) != DialogResult.OK) { _captura.Focus(); return; }
                if (f.ATodaLaVenta)
                {
                    // Example: 10 % on a line of 3 × 25.00 gives a discount of 7.50; any earlier
                    // discount on that line is overwritten, not added to.
                    foreach (LineaVenta x in _lineas)
                        x.Descuento = Fmt.R2(x.Cantidad * x.Precio * f.Porcentaje / 100m);
                }
                else if (l != null)
                {
                    // A manual price marks the line, so Agregar will not merge later scans into it
                    // and QuitarArticulo will not reprice it.
                    if (f.NuevoPrecio.HasValue) { l.Precio = f.NuevoPrecio.Value; l.PrecioManual = true; l.Descuento = 0; }
                    else if (f.Porcentaje > 0) l.Descuento = Fmt.R2(l.Cantidad * l.Precio * f.Porcentaje / 100m);
                    else if (f.Importe > 0) l.Descuento = Math.Min(f.Importe, Fmt.R2(l.Cantidad * l.Precio));
                    else l.Descuento = 0;
                }
            }
            // Reselects the edited line, or the last row when nothing was selected.
            Refrescar(l == null ? -1 : _lineas.IndexOf(l));
        }

        /// <summary>
        /// Adds a free-form line with no product id and code "VARIOS". The dialog starts from the
        /// pending multiplier. The line is marked as manual price, so it is never merged or
        /// repriced.
        /// </summary>
        private void ArticuloComun()
        {
            using (FormArticuloComun f = new FormArticuloComun(_multiplicador))
            {
                if (f.ShowDialog(this) != DialogResult.OK) { _captura.Focus(); return; }
                _lineas.Add(new LineaVenta
                {
                    ProductoId = 0,
                    Codigo = "VARIOS",
                    Descripcion = f.Descripcion,
                    Cantidad = f.Cantidad,
                    PrecioLista = f.Precio,
                    Precio = f.Precio,
                    PrecioManual = true
                });
            }
            _multiplicador = 1;
            Refrescar();
        }

        /// <summary>
        /// One dialog serves both directions: Yes stores the current lines as a suspended sale
        /// under a new number, and OK with a chosen number loads that sale back.
        /// </summary>
        private void Espera()
        {
            using (FormEspera f = new FormEspera(_lineas.Count > 0))
            {
                DialogResult r = f.ShowDialog(this);
                if (r == DialogResult.Yes)
                {
                    // Poner en espera
                    long id = SuspendidaRepo.Guardar(_lineas, f.Nota, Sesion.Usuario.Id);
                    // The total must be read before the list is cleared, since Total is computed
                    // from _lineas.
                    decimal importe = Total;
                    _lineas.Clear();
                    Refrescar();
                    Mensaje("Venta puesta en espera con el número " + id + ".");
                    if (Config.Actual.ImprimirAutomatico)
                    {
                        try { Impresora.Imprimir(Tickets.Suspendida(id, importe, Config.Actual)); }
                        catch (Exception ex) { Log.Error(ex, "Ticket espera"); }
                    }
                }
                else if (r == DialogResult.OK && f.Elegida > 0)
                {
                    // Recuperar
                    if (_lineas.Count > 0)
                    {
                        // Recovery into a non-empty sale is refused, so two sales are never mixed
                        // in one list.
                        Ui.Aviso("Termine o ponga en espera la venta actual antes de recuperar otra.");
                        return;
                    }
                    // The recovered lines are appended to the now empty list; the suspended sale's
                    // number is not kept with them.
                    _lineas.AddRange(SuspendidaRepo.Recuperar(f.Elegida));
                    Refrescar();
                    Mensaje("Venta en espera recuperada.");
                }
            }
            _captura.Focus();
        }

        /// <summary>
        /// Needs "movimientos" authorisation, records the cash in or out against the open shift,
        /// then prints a slip that also opens the drawer. A print failure is reported separately
        /// and does not undo the saved movement.
        /// </summary>
        private void MovimientoCaja()
        {
            if (Ui.Autorizar("movimientos", "Entradas y salidas: se requiere autorización") == null) { _captura.Focus(); return; }
            using (FormMovimiento f = new FormMovimiento())
            {
                if (f.ShowDialog(this) != DialogResult.OK) { _captura.Focus(); return; }
                try
                {
                    TurnoRepo.Movimiento(Sesion.Turno.Id, Sesion.Usuario.Id, f.Tipo, f.Monto, f.Concepto);
                    Ticket t = Tickets.Movimiento(f.Tipo, f.Monto, f.Concepto, Config.Actual);
                    t.AbrirCajon = true;
                    try { Impresora.Imprimir(t); }
                    catch (Exception exPrint) { Ui.Error(exPrint, "El movimiento se guardó, pero no se pudo imprimir"); }
                    Mensaje((f.Tipo == "ENTRADA" ? "Entrada" : "Salida") + " registrada: " + Fmt.Dinero(f.Monto));
                }
                catch (Exception ex)
                {
                    Ui.Error(ex, "No se pudo guardar el movimiento");
                }
            }
            _captura.Focus();
        }

        // ---------------------------------------------------------------- el usb

        private Panel ConstruirAvisoUsb()
        {
            // Hidden band that carries the USB, mailbox and opened-file notices; the tan
            // background sets it apart from the blue theme.
            _avisoUsb = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(0xFF, 0xEC, 0xA0), Visible = false };
            _avisoTexto = Ui.Etiqueta("", 16, 11, Tema.Negrita, Tema.Texto);
            Button ver = Ui.Boton("Ver envío", 0, 5, 130, 34, delegate
            {
                // The finding is copied to a local first because OcultarAviso sets _hallazgo to
                // null. Shipments are refused while a sale is pending and the band stays up;
                // acknowledgements open at any time.
                HallazgoUsb h = _hallazgo;
                // con venta en curso no se abre el envío: el aviso se queda
                if (h != null && !h.EsAcuse && _lineas.Count > 0) { _captura.Focus(); Ui.Aviso("Termine o ponga en espera la venta actual; el aviso del envío se queda aquí."); return; }
                OcultarAviso();
                _captura.Focus();
                if (h != null) AbrirHallazgo(h);
            }, true);
            // Dismissing clears the finding. A mailbox notice can come back only for a newer
            // shipment (see AvisoPorInternet).
            Button no = Ui.Boton("Ahora no", 0, 5, 110, 34, delegate { OcultarAviso(); if (_modActivo == 0) _captura.Focus(); });
            ver.TabStop = no.TabStop = false;
            _avisoUsb.Controls.Add(_avisoTexto);
            _avisoUsb.Controls.Add(ver);
            _avisoUsb.Controls.Add(no);
            _avisoUsb.Resize += delegate { no.Left = _avisoUsb.ClientSize.Width - no.Width - 12; ver.Left = no.Left - ver.Width - 8; };
            return _avisoUsb;
        }

        /// <summary>
        /// Forgets the current finding and hides the band; AvisoPorInternet and WndProc read
        /// _hallazgo == null as "nothing waiting".
        /// </summary>
        private void OcultarAviso() { _hallazgo = null; _avisoUsb.Visible = false; }

        private void AvisarUsb(HallazgoUsb h)
        {
            _hallazgo = h;
            _avisoTexto.Text = h.Texto;
            // Controls[1] is the "Ver envío" button, the second control added to the band after
            // the text label; its caption switches for acknowledgements.
            _avisoUsb.Controls[1].Text = h.EsAcuse ? "Leer acuse" : "Ver envío";
            _avisoUsb.Visible = true;
        }

        // El buzón se revisa a los quince segundos de arrancar y luego cada diez minutos (cada tres si hubo
        // falla); cuando regresa el internet, a los ocho segundos. Cada revisión va aparte de la que le sigue.
        private void IniciarBuzon()
        {
            // The first tick fires after 15 s; each tick then sets the next interval to 3 minutes
            // after a mailbox error or 10 minutes otherwise.
            _buzonReloj = new Timer { Interval = 15000 };
            _buzonReloj.Tick += delegate
            {
                _buzonReloj.Interval = Buzon.UltimoError != null ? 180000 : 600000; // con falla, cada tres minutos
                RevisarBuzon();
            };
            _buzonReloj.Start();

            // NetworkAvailabilityChanged is raised off the UI thread, so the timer restart is
            // marshalled with BeginInvoke; regained connectivity triggers a check 8 s later.
            var volvio = new System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler(delegate(object s, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
            {
                if (!e.IsAvailable) return;
                try { BeginInvoke(new Action(delegate { if (_buzonReloj != null) { _buzonReloj.Stop(); _buzonReloj.Interval = 8000; _buzonReloj.Start(); } })); }
                catch (InvalidOperationException) { } // la ventana ya se cerró
            });
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += volvio;
            // The static network event is unsubscribed on close so it no longer holds the form;
            // the timer is disposed and set to null, which the handler above checks.
            FormClosed += delegate { System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= volvio; _buzonReloj.Dispose(); _buzonReloj = null; };
        }

        /// <summary>
        /// Does nothing when the mailbox is off or a check is already running. The download and
        /// parsing run on a background thread, and results come back to the UI thread with
        /// BeginInvoke. The shop looks for shipments from the office; the office retries its own
        /// uploads and looks for a new acknowledgement.
        /// </summary>
        private void RevisarBuzon()
        {
            if (!Buzon.Activo) return;
            if (System.Threading.Interlocked.Exchange(ref _buzonOcupado, 1) == 1) return; // todavía está revisando el anterior
            // The shop/office role is read on the UI thread before the worker starts, and the
            // thread uses this copy.
            bool tienda = Envios.EsTienda;
            new System.Threading.Thread(delegate()
            {
                HallazgoUsb nuevo = null;
                string acuse = null;
                try
                {
                    List<string> bajados = Buzon.Bajar();
                    if (tienda)
                    {
                        if (bajados != null)
                        {
                            NovedadEnvio mejor = null;
                            string ruta = null;
                            foreach (string f in bajados.Take(20)) // los primeros; mirar todos frena sin caso
                            {
                                NovedadEnvio n = Envios.Novedad(f);
                                // Keeps the file with the highest shipment sequence (Hasta) among
                                // those read, so only the newest shipment is announced.
                                if (n != null && (mejor == null || n.Hasta > mejor.Hasta)) { mejor = n; ruta = f; }
                            }
                            if (mejor != null) nuevo = new HallazgoUsb { Ruta = ruta, Hasta = mejor.Hasta, Texto = "Llegó por internet el envío " + mejor.Num + " de la oficina (" + mejor.Cambios + (mejor.Cambios == 1 ? " cambio)" : " cambios)") };
                            Buzon.MandarSiHaceFalta(); // y el reporte que quedó pendiente del ratito de antes
                        }
                    }
                    else if (bajados != null)
                    {
                        Buzon.ReintentarEnvios(); // los envíos que quedaron pendientes
                        acuse = bajados.FirstOrDefault(Envios.AcuseNuevo);
                    }
                }
                catch (Exception ex) { Log.Error(ex, "Revisar el buzón"); }
                finally { System.Threading.Interlocked.Exchange(ref _buzonOcupado, 0); }
                // The busy flag is already cleared in the finally block, so the next check can
                // start even if nothing needs showing.
                if (nuevo == null && acuse == null) return;
                try
                {
                    // BeginInvoke needs a window handle, so results are dropped when the form has
                    // none or has been disposed.
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(delegate { if (nuevo != null) AvisoPorInternet(nuevo); if (acuse != null) AcusePorInternet(acuse); }));
                }
                catch (InvalidOperationException) { } // la ventana ya se cerró
            })
            { IsBackground = true, Name = "VentaFacil-buzon" }.Start();
        }

        /// <summary>
        /// Shows a mailbox shipment notice. A shipment no newer than the last announced one is
        /// skipped only when no notice is on screen, so a newer or equal finding replaces one still
        /// showing.
        /// </summary>
        private void AvisoPorInternet(HallazgoUsb h)
        {
            if (h.Hasta <= _buzonAvisado && _hallazgo == null) return; // ya se avisó y se descartó, y nada nuevo llegó
            // Example: after shipment 7 is announced and dismissed, another report of 7 is ignored
            // and shipment 8 is shown.
            _buzonAvisado = h.Hasta;
            AvisarUsb(h);
        }

        /// <summary>
        /// Reads an acknowledgement silently and shows a toast. A failure is logged and turned into
        /// a band notice, so the user can open it by hand through LeerAcuse.
        /// </summary>
        private void AcusePorInternet(string ruta)
        {
            try
            {
                Envios.LeerAcuse(ruta);
                Tostada.Mostrar("La tienda mandó su reporte por internet", Tono.Bien);
                // Stock and results views are reloaded to show the new figures, except while the
                // incoming-stock view is on screen.
                if (_modActivo == 3 || _modActivo == 4) { if (_modulo != null && !(_modulo.Actual is Admin.SeccionMercancia)) _modulo.Recargar(); }
            }
            catch (Exception ex) { Log.Error(ex, "Acuse por internet"); AvisarUsb(new HallazgoUsb { Ruta = ruta, EsAcuse = true, Texto = "Llegó por internet un reporte de la tienda que no se pudo leer" }); }
        }

        /// <summary>
        /// Dispatches a finding: acknowledgements go to LeerAcuse, anything else to RecibirEnvio
        /// with the file path.
        /// </summary>
        private void AbrirHallazgo(HallazgoUsb h)
        {
            if (h.EsAcuse) LeerAcuse(h.Ruta);
            else RecibirEnvio(h.Ruta);
        }

        // el reporte de la tienda: se comparan los conteos contra el inventario y se sabe lo que no cuadró
        private void LeerAcuse(string ruta)
        {
            // Only the office machine reads acknowledgements, and it needs "almacen"
            // authorisation; the text Envios.LeerAcuse returns is shown in a note.
            if (!Envios.EsOficina)
            {
                Ui.Aviso("Los acuses se leen en la computadora de la oficina.");
                return;
            }
            if (Ui.Autorizar("almacen", "Leer el acuse requiere autorización") == null) return;
            try
            {
                Ui.Nota(Envios.LeerAcuse(ruta), "Acuse");
            }
            catch (Exception ex) { Ui.Error(ex, "Leer acuse"); }
            // Stock and results views are reloaded after reading, whether it succeeded or not.
            if (_modActivo == 3 || _modActivo == 4) { if (_modulo != null) _modulo.Recargar(); }
        }

        // traer el programa al frente y preguntar; si no se puede (cobrando), el aviso se queda y espera su turno
        private void AbrirDeFuera(string ruta)
        {
            // Ignores files handed over after the form was closed or forced to quit.
            if (IsDisposed || _forzarSalida) return;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
            Activate();
            // Files ending in ".vfacuse" are treated as acknowledgements; any other file as a
            // shipment.
            HallazgoUsb h = new HallazgoUsb { Ruta = ruta, EsAcuse = ruta.EndsWith(".vfacuse", StringComparison.OrdinalIgnoreCase), Texto = "Archivo por abrir: " + Path.GetFileName(ruta) };
            // When the form cannot take focus or a sale is pending, the file becomes a band notice
            // instead of opening a dialog over the checkout.
            if (!CanFocus || _lineas.Count > 0) { AvisarUsb(h); return; } // con venta en curso, no se le empotra
            // The office does not apply shipments, so opening one there only shows a message.
            if (!h.EsAcuse && Envios.EsOficina) { Ui.Aviso("Este equipo es la oficina: los envíos se aplican en la caja de la tienda."); return; }
            AbrirHallazgo(h);
        }

        /// <summary>
        /// Runs the default handling first, then checks the message for device arrival or removal.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (_avisoUsb == null) return; // todavía no se ha construido la pantalla
            if (VigiaUsb.Conectaron(ref m))
            {
                // On arrival, the scan waits 1500 ms before reading the drive; any finding goes to
                // AvisarUsb.
                VigiaUsb.Buscar(this, 1500, AvisarUsb); // da tiempo a que Windows termine de montar la unidad
            }
            else if (VigiaUsb.Quitaron(ref m) && _hallazgo != null && !File.Exists(_hallazgo.Ruta))
            {
                OcultarAviso(); // se sacó sin haberlo leído
            }
        }

        /// <summary>
        /// Parameterless overload for the Turno module's button: opens the receive dialog without a
        /// preselected file.
        /// </summary>
        private void RecibirEnvio() { RecibirEnvio(null); }

        // la tienda le manda su reporte a la oficina: por internet si se puede, si no se guarda en un archivo
        private void ReporteAOficina()
        {
            // An empty stored office id means no shipment has been received yet, so there is
            // nowhere to report to.
            if (Envios.Dato("oficina_id") == "") { Ui.Aviso("Primero hay que recibir un envío de la oficina."); return; }
            if (Ui.Autorizar("envios", "El reporte a la oficina requiere autorización") == null) return;
            // Internet delivery is tried first; a file is saved only when it returns false.
            if (Admin.SeccionEnviosTienda.MandarPorInternet()) return;
            Admin.SeccionEnviosTienda.GuardarReporte(this);
        }

        /// <summary>
        /// Checks, in order: no pending sale, this machine linked as a shop, and "envios"
        /// authorisation. The receive dialog gets the file path, or null for the user to pick one.
        /// </summary>
        private void RecibirEnvio(string ruta)
        {
            if (_lineas.Count > 0) { Ui.Aviso("Termine o ponga en espera la venta actual antes de recibir un envío."); return; }
            if (!Envios.EsTienda)
            {
                Ui.Aviso("Esta caja todavía no está enlazada con una oficina.\n\nUn administrador la enlaza en F6 Ajustes → Envíos.");
                return;
            }
            if (Ui.Autorizar("envios", "Recibir envíos requiere autorización") == null) return;
            using (Admin.FormRecibirEnvio f = new Admin.FormRecibirEnvio(ruta))
            {
                f.ShowDialog(this);
            }
            // The notice is cleared whatever the dialog's result.
            OcultarAviso(); // el del sobre físico no vuelve a salir; el de internet lo repone el buzón si hay algo nuevo
            if (_modActivo == 0) _captura.Focus();
            else if (_modActivo == 2 || _modActivo == 3) { if (_modulo != null) _modulo.Recargar(); }
        }

        /// <summary>
        /// Cuts need an empty sale. When the dialog reports the shift closed, the mailbox is asked
        /// for news and checked at once. Then a new shift is opened through AsegurarTurno, or the
        /// program closes when that fails or is cancelled.
        /// </summary>
        private void Cortes()
        {
            if (_lineas.Count > 0) { Ui.Aviso("Termine la venta actual antes de hacer un corte."); return; }
            using (FormCortes f = new FormCortes())
            {
                f.ShowDialog(this);
                if (f.TurnoCerrado)
                {
                    // al cerrar el turno se pide el buzón y se revisa de una vez
                    if (Buzon.Activo) { Buzon.Pedir(); RevisarBuzon(); }
                    // Clearing the session's shift first makes the header and later sales read the
                    // new shift that AsegurarTurno opens, not the closed one.
                    Sesion.Turno = null;
                    if (!AsegurarTurno()) { _forzarSalida = true; Close(); return; }
                    ActualizarEncabezado();
                }
            }
            _captura.Focus();
        }

        /// <summary>
        /// Refused while a sale is pending. On a successful login the session user is replaced and
        /// the header rebuilt, which also hides tabs the new user may not open.
        /// </summary>
        private void CambiarUsuario()
        {
            if (_lineas.Count > 0) { Ui.Aviso("Termine o ponga en espera la venta actual antes de cambiar de usuario."); return; }
            using (FormLogin f = new FormLogin(false, null))
            {
                f.StartPosition = FormStartPosition.CenterParent;
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    Sesion.Usuario = f.UsuarioValido;
                    ActualizarEncabezado();
                    // si venía de otro módulo, se regresa a la caja con el nuevo cajero al frente
                    if (_modActivo != 0)
                    {
                        // The module is hidden right away and the switch back to the checkout is
                        // queued with BeginInvoke, to run after the login dialog's handling is
                        // done.
                        if (_modulo != null) _modulo.Visible = false;
                        BeginInvoke(new Action(delegate { IrAModulo(0); }));
                    }
                    Mensaje("Bienvenido(a), " + Sesion.Usuario.Nombre);
                }
            }
            _captura.Focus();
        }

        /// <summary>
        /// Voids a ticket that was already charged: it needs "cancelar" authorisation, a ticket
        /// number (defaulting to this till's last one) and confirmation. The sale is then cancelled
        /// against the current shift and a voucher is printed. A ticket already cancelled or not
        /// found is reported and left alone.
        /// </summary>
        private void CancelarTicket()
        {
            // NO cancela la venta en curso: anula un ticket ya cobrado y regresa su mercancía
            if (Ui.Autorizar("cancelar", "Cancelar ticket: se requiere autorización") == null) { _captura.Focus(); return; }
            // The number arrives as a decimal and is cast to long, so any fraction typed is
            // dropped.
            decimal? numero = Ui.PedirNumero("Cancelar ticket", "Número de ticket a cancelar:",
                VentaRepo.UltimoTicket(Config.Actual.Caja));
            if (!numero.HasValue) { _captura.Focus(); return; }
            try
            {
                Venta v = VentaRepo.Obtener((long)numero.Value);
                if (v == null) { Ui.Aviso("No existe el ticket " + numero.Value + "."); return; }
                if (v.Estado == "CANCELADA") { Ui.Aviso("El ticket " + v.Id + " ya estaba cancelado."); return; }
                if (!Ui.Confirmar("Ticket " + v.Id + "  del " + v.Fecha.ToString("dd/MM/yyyy HH:mm") +
                                  "\nTotal: " + Fmt.Dinero(v.Total) + "  (" + Tickets.NombrePago(v.FormaPago) + ")" +
                                  "\nArtículos: " + v.Lineas.Count + "\n\nSe regresará la mercancía al inventario y el dinero se descontará de este turno.\n¿Cancelar el ticket? Esto no se puede deshacer.", "Cancelar ticket")) return;
                VentaRepo.Cancelar(v.Id, Sesion.Turno.Id, Sesion.Usuario.Id);
                Ticket t = Tickets.Cancelacion(v, Config.Actual);
                // The drawer opens with the voucher only for cash payments ("EFECTIVO"), where
                // money is handed back.
                t.AbrirCajon = (v.FormaPago == "EFECTIVO");
                try { Impresora.Imprimir(t); }
                catch (Exception exPrint) { Ui.Error(exPrint, "El ticket se canceló, pero no se pudo imprimir el comprobante"); }
                Mensaje("Ticket " + v.Id + " cancelado. Devuelva " + Fmt.Dinero(v.Total));
            }
            catch (Exception ex)
            {
                Ui.Error(ex, "No se pudo cancelar el ticket");
            }
            finally
            {
                _captura.Focus();
            }
        }

        /// <summary>
        /// Reprints this till's last ticket; an id of 0 means no sale exists yet. Print errors
        /// offer the printer setup through ErrorImpresion.
        /// </summary>
        private void ReimprimirUltimo()
        {
            try
            {
                long id = VentaRepo.UltimoTicket(Config.Actual.Caja);
                if (id == 0) { Mensaje("Todavía no hay tickets.", true); return; }
                Impresora.Imprimir(Tickets.Venta(VentaRepo.Obtener(id), Config.Actual, true));
                Mensaje("Se reimprimió el ticket " + id + ".");
            }
            catch (Exception ex)
            {
                ErrorImpresion(ex, "No se pudo reimprimir.");
            }
        }

        /// <summary>
        /// Needs "ajustes" authorisation; when the setup dialog saves, the config is reloaded so
        /// the next ticket uses the new printer.
        /// </summary>
        private void ConfigurarImpresora()
        {
            if (Ui.Autorizar("ajustes", "Impresora: se requiere autorización") == null) { _captura.Focus(); return; }
            if (FormImpresoras.Configurar(this, false))
            {
                Config.Cargar();
                Mensaje("Impresora guardada.");
            }
            _captura.Focus();
        }

        /// <summary>
        /// Logs the error and offers to open printer setup; accepting goes through
        /// ConfigurarImpresora, so the authorisation prompt still applies.
        /// </summary>
        private void ErrorImpresion(Exception ex, string contexto)
        {
            Log.Error(ex, contexto);
            if (Ui.Confirmar(contexto + "\n\n" + ex.Message + "\n\n¿Quiere revisar o cambiar la impresora ahora?", "Problema con la impresora"))
                ConfigurarImpresora();
        }

        /// <summary>
        /// Needs "cajon" authorisation before sending the open command with the current config; a
        /// failure only shows an error.
        /// </summary>
        private void AbrirCajon()
        {
            if (Ui.Autorizar("cajon", "Abrir cajón: se requiere autorización") == null) { _captura.Focus(); return; }
            try
            {
                Cajon.Abrir(Config.Actual);
                Mensaje("Cajón abierto.");
            }
            catch (Exception ex)
            {
                Ui.Error(ex, "No se pudo abrir el cajón");
            }
        }

        /// <summary>
        /// Charges the pending sale. The office machine and an empty sale are refused. The payment
        /// dialog receives the total, then the sale is built and saved, and only after a successful
        /// save is the list cleared and the ticket or drawer handled.
        /// </summary>
        private void Cobrar()
        {
            if (Envios.EsOficina) { Ui.Aviso("Este equipo es la oficina: aquí no se cobra.\n\nLas ventas se hacen en la caja de la tienda."); _captura.Focus(); return; }
            if (_lineas.Count == 0) { Mensaje("No hay artículos para cobrar.", true); _captura.Focus(); return; }
            decimal total = Total;
            using (FormCobro f = new FormCobro(total))
            {
                if (f.ShowDialog(this) != DialogResult.OK) { _captura.Focus(); return; }

                // Lines is a new list holding the same line objects, so clearing _lineas below
                // does not empty the saved sale. Subtotal is quantity × price before discounts,
                // and the total already has discounts taken off.
                Venta v = new Venta
                {
                    TurnoId = Sesion.Turno.Id,
                    Caja = Config.Actual.Caja,
                    UsuarioId = Sesion.Usuario.Id,
                    Cajero = Sesion.Usuario.Nombre,
                    Lineas = new List<LineaVenta>(_lineas),
                    Articulos = _lineas.Sum(l => l.Granel ? 1 : l.Cantidad),
                    Subtotal = Fmt.R2(_lineas.Sum(l => l.Cantidad * l.Precio)),
                    Descuento = Fmt.R2(_lineas.Sum(l => l.Descuento)),
                    Total = total,
                    FormaPago = f.FormaPago,
                    PagoCon = f.PagoCon,
                    Cambio = f.Cambio,
                    Referencia = f.Referencia
                };
                try
                {
                    VentaRepo.Guardar(v, Sesion.Usuario.Id);
                }
                catch (Exception ex)
                {
                    // On a save failure the method returns with _lineas untouched, so the same
                    // sale can be charged again.
                    Ui.Error(ex, "No se pudo guardar la venta. Intente cobrar de nuevo.");
                    return; // la venta NO se perdió: sigue en pantalla para reintentar
                }
                // From here the sale is stored. Any later printing error is reported but never
                // rolls the sale back.
                _lineas.Clear();
                _multiplicador = 1;
                Refrescar();
                // After a sale, the last-sale label shows the change due, or the ticket number
                // when there is no change.
                _lblUltimo.Text = v.Cambio > 0 ? "Cambio: " + Fmt.Dinero(v.Cambio) : "Ticket " + v.Id;
                Mensaje("Venta " + v.Id + " registrada: " + Fmt.Dinero(v.Total));

                Config cfg = Config.Actual;
                // The drawer opens automatically only for cash sales and only if enabled in
                // settings.
                bool abrir = cfg.AbrirCajon && v.FormaPago == "EFECTIVO";
                // Printing needs automatic printing on; with "ask before printing" on, the cashier
                // also has to confirm.
                bool imprimir = cfg.ImprimirAutomatico &&
                                (!cfg.PreguntarImprimir || Ui.Confirmar("¿Imprimir ticket?"));
                try
                {
                    if (imprimir)
                    {
                        // When printing, the drawer opens through the ticket's own flag; without
                        // printing it is opened directly, so a cash sale opens it once either way.
                        Ticket t = Tickets.Venta(v, cfg);
                        t.AbrirCajon = abrir;
                        Impresora.Imprimir(t);
                    }
                    else if (abrir)
                    {
                        Cajon.Abrir(cfg);
                    }
                }
                catch (Exception ex)
                {
                    ErrorImpresion(ex, "La venta SÍ se guardó, pero falló la impresora/cajón. Puede reimprimir con Ctrl+P.");
                }
            }
            _captura.Focus();
        }

        // ---------------------------------------------------------------- cierre

        private bool AsegurarTurno()
        {
            // Reuses the till's open shift or opens a new one. The opening float is asked only
            // when settings require it and the machine is not the office; cancelling that prompt
            // returns false. The chosen shift is stored in the session, and any exception shows an
            // error and returns false.
            try
            {
                Turno t = TurnoRepo.Abierto(Config.Actual.Caja);
                if (t == null)
                {
                    decimal fondo = 0;
                    if (Config.Actual.PedirFondoAlAbrir && !Envios.EsOficina)
                    {
                        decimal? f = Ui.PedirNumero("Abrir caja", "Inicio de turno. ¿Con cuánto efectivo (fondo) inicia la caja?", 0);
                        if (!f.HasValue) return false;
                        fondo = f.Value;
                    }
                    t = TurnoRepo.Abrir(Config.Actual.Caja, Sesion.Usuario.Id, fondo);
                }
                Sesion.Turno = t;
                return true;
            }
            catch (Exception ex)
            {
                Ui.Error(ex, "No se pudo abrir el turno de caja");
                return false;
            }
        }

        /// <summary>
        /// A close requested while shutdown is already running is cancelled. A forced exit only
        /// stops the clock. A user close lists pending work (an unpaid sale, unsaved incoming stock
        /// rows) in a confirm dialog, then disables the form and runs the shutdown step. A Windows
        /// shutdown runs only the backup.
        /// </summary>
        private void AlCerrar(object sender, FormClosingEventArgs e)
        {
            // Segunda X mientras ya se está cerrando: no abre otro aviso
            if (_cerrando && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
            // A forced exit happens when no shift could be opened, so there is no sale or shift to
            // protect and no confirmation is shown.
            if (_forzarSalida) { _reloj.Stop(); return; } // si no hay turno, la app se cierra por obligación

            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Hay venta sin cobrar o mercancía sin guardar: se avisa antes de salir.
                List<string> pendientes = new List<string>();
                // Each pending item becomes a line in the exit dialog; an empty list still shows
                // the dialog.
                if (_lineas.Count > 0) pendientes.Add("Hay una venta sin cobrar: se perdería.");
                if (Admin.SeccionMercancia.SinGuardar > 0) pendientes.Add("Hay " + Admin.SeccionMercancia.SinGuardar + " renglones de mercancía sin guardar.");
                using (FormSalir f = new FormSalir(pendientes))
                {
                    if (f.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; return; }
                }
                // el cierre toma su tiempo (corte, respaldo, a veces Excel): la caja ya no se toca y se ve el cartel
                _cerrando = true;
                // The form is disabled before the slow shutdown step runs, so nothing can be
                // scanned or charged while it works; errors there are logged and the close goes
                // on.
                Enabled = false;
                try { FormCerrando.Ejecutar(null); }
                catch (Exception ex) { Log.Error(ex, "Cierre"); }
            }
            else if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                try { Respaldo.AlCerrar(null); } catch (Exception ex) { Log.Error(ex, "Respaldo al apagar Windows"); }
            }

            // For every close that is not cancelled, the clock timer is stopped here.
            _reloj.Stop();
        }
    }
}
