/*
 * A two-mode settings panel that edits a working copy of the current configuration in tabs. The
 * constructor builds every tab page. It then shows either the business and operation pages or the
 * printer, cash drawer and scale pages, with a matching set of action buttons. Llenar pushes the
 * copy's values into the controls, and Leer validates and pulls them back. Every action (save,
 * test print, drawer test, scale reading, printer wizard) calls Leer first, so it works on what is
 * on screen, saved or not.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Printing;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>Configuración del negocio e impresión, en pestañas. Sirve para el Inicio (negocio y operación) y para
    /// Equipos (impresora, cajón y báscula).</summary>
    public class SeccionConfig : UserControl
    {
        /// <summary>
        /// Working copy taken in the constructor. Llenar reads from it and Leer writes into it.
        /// Guardar and the test actions use copies of it.
        /// </summary>
        private readonly Config _c;

        /// <summary>
        /// All of these are created by the Tab* builders, even for pages that are never shown, so
        /// Llenar and Leer can touch every field in either mode without null checks.
        /// </summary>
        private TextBox _nombre, _direccion, _telefono, _rfc, _encabezado, _pie, _banner, _carpetaRespaldo;
        private NumericUpDown _caja;
        private ComboBox _impresora, _modo, _ancho, _fuente;
        private NumericUpDown _columnas, _tamano, _avance, _copias;
        private CheckBox _automatico, _preguntar, _cortar, _letra;
        private CheckBox _abrirCajon;
        private ComboBox _cajonModo, _cajonPuerto, _cajonPin;
        private CheckBox _bascula;
        private ComboBox _basPuerto, _basBaudios;
        private TextBox _basComando;
        private Label _peso;
        private CheckBox _fondo, _declarar, _sinExistencia, _cajeroCancela, _avisar, _animar;

        /// <summary>
        /// Labels start at x 16 and every input starts at this x, so all fields line up down the
        /// page.
        /// </summary>
        const int Columna2 = 260;  // columna de los campos del formulario
        /// <summary>
        /// Sentinel first item of the printer list. Llenar shows it for an empty printer name, and
        /// Leer turns it back into an empty string.
        /// </summary>
        const string Automatica = "(Automática: la predeterminada de Windows)";

        public SeccionConfig(bool equipos)
        {
            BackColor = Tema.Crema;
            _c = Config.Actual.Copia();           // se edita una copia; se actualiza el equipo solo al guardar

            var tabs = new TabControl { Dock = DockStyle.Fill, Font = Tema.Negrita, Padding = new Point(14, 6) };

            // En Inicio van negocio y operación; en Equipos, impresora, cajón y báscula.
            var paginas = new[] { TabNegocio(), TabOperacion(), TabImpresora(), TabCajon(), TabBascula() };
            // Pages 0–1 (Negocio, Operación) go in when equipos is false and pages 2–4 when it is
            // true. For example, i = 1 with equipos false gives (false == false) and the page is
            // added. Reordering the array changes which mode gets which page.
            for (int i = 0; i < paginas.Length; i++)
                if ((i >= 2) == equipos) tabs.TabPages.Add(paginas[i]);
            Controls.Add(tabs);

            var barra = AdminUtil.Barra();
            var guardar = AdminUtil.BotonBarra("Guardar cambios", (s, e) => Guardar(), 140, true);
            barra.Controls.Add(guardar);
            // The hardware mode gets test print and drawer test buttons, and the business mode
            // gets the setup wizard instead.
            if (equipos)
            {
                barra.Controls.Add(AdminUtil.BotonBarra("Imprimir prueba", (s, e) => Prueba(), 90));
                barra.Controls.Add(AdminUtil.BotonBarra("Probar cajón", (s, e) => ProbarCajon(), 90));
            }
            else barra.Controls.Add(AdminUtil.BotonBarra("Abrir asistente", (s, e) => Asistente(), 90));
            Controls.Add(barra);

            // Must run after all five pages are built, because it writes into every field.
            Llenar();
        }

        /// <summary>Abre el asistente paso a paso desde Configuración (requiere un administrador).</summary>
        private void Asistente()
        {
            // A null result means no administrator authorized, and the wizard is not opened.
            if (Ui.Autorizar("solo_admin", "El asistente requiere un administrador") == null) return;
            bool restaurado;
            using (var f = new FormAsistente(false))
            {
                f.ShowDialog(FindForm());
                // Read inside the using block, before the form is disposed.
                restaurado = f.Restaurado;
            }
            // After a restore the application closes at once, with no reload.
            if (restaurado) { Application.Exit(); return; }
            // Se recarga la configuración y el módulo que contiene esta sección.
            Config.Cargar();
            Control p = Parent;
            while (p != null && !(p is ModuloVista)) p = p.Parent;
            // Walks up the parent chain to the enclosing ModuloVista. BeginInvoke queues Recargar
            // to run after this click handler returns instead of inside it. With no such ancestor,
            // only the configuration is reloaded.
            if (p != null) BeginInvoke((Action)(() => ((ModuloVista)p).Recargar()));
        }

        // ----------------- Construcción de pestañas -----------------

        private static TabPage Pagina(string t)
        {
            // AutoScroll lets tall pages scroll when the window is short.
            return Marca.ConBillete(new TabPage(t) { BackColor = Tema.Crema, Font = Tema.Normal, AutoScroll = true });
        }

        /// <summary>Fila: etiqueta a la izquierda y el campo alineado en toda la página.</summary>
        private static TextBox Texto(TabPage p, string etiqueta, ref int y, int ancho = 420)
        {
            // The label sits 4 px lower than the box so their text lines up. Each row advances y
            // by 38, so rows stack: 16, 54, 92…
            p.Controls.Add(Ui.Etiqueta(etiqueta, 16, y + 4));
            var t = Ui.Caja(Columna2, y, ancho);
            p.Controls.Add(t);
            y += 38;
            return t;
        }

        private static CheckBox Casilla(TabPage p, string texto, ref int y)
        {
            // Check boxes take 32 px per row, a little less than labeled fields.
            var c = new CheckBox { Text = texto, Left = 16, Top = y, AutoSize = true };
            p.Controls.Add(c); y += 32; return c;
        }

        private static ComboBox Combo(TabPage p, string etiqueta, ref int y, int ancho = 300, bool editable = false)
        {
            p.Controls.Add(Ui.Etiqueta(etiqueta, 16, y + 4));
            // editable chooses a free-text DropDown (ports, baud rates, fonts) over a pick-only
            // DropDownList. This also decides how Elegir handles values missing from the list.
            var c = new ComboBox
            {
                Left = Columna2, Top = y, Width = ancho, DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
                Font = Tema.Normal
            };
            p.Controls.Add(c);
            y += 38;
            return c;
        }

        private static NumericUpDown Numero(TabPage p, string etiqueta, ref int y, decimal min, decimal max, int dec = 0)
        {
            p.Controls.Add(Ui.Etiqueta(etiqueta, 16, y + 4));
            // Width is fixed at 100; min, max and decimals come from the caller.
            var n = AdminUtil.Numero(Columna2, y, 100, min, max, dec);
            p.Controls.Add(n);
            y += 38;
            return n;
        }

        // ----------------- Páginas -----------------

        private TabPage TabNegocio()
        {
            var p = Pagina("Negocio"); int y = 16;
            _nombre = Texto(p, "Nombre del negocio:", ref y, 420);
            _direccion = Texto(p, "Dirección:", ref y, 420);
            _telefono = Texto(p, "Teléfono:", ref y, 200);
            _rfc = Texto(p, "RFC:", ref y, 200);
            _encabezado = Texto(p, "Mensaje arriba del ticket:", ref y, 420);
            _pie = Texto(p, "Mensaje al pie del ticket:", ref y, 420);
            _banner = Texto(p, "Mensaje en pantalla de venta:", ref y, 420);
            // The range 1–99 is also what Limitar clamps the stored value to in Llenar.
            _caja = Numero(p, "Número de esta caja:", ref y, 1, 99);
            // The backup folder row is laid out by hand to fit the Examinar button. The box ends
            // at 560 and the button starts at 572, 5 px higher to center its 38 px height. y
            // advances once for the whole row.
            p.Controls.Add(Ui.Etiqueta("Carpeta de respaldos:", 16, y + 4));
            _carpetaRespaldo = Ui.Caja(Columna2, y, 300);
            p.Controls.Add(_carpetaRespaldo);
            p.Controls.Add(Ui.Boton("Examinar…", 572, y - 5, 130, 38, (s, e) => ElegirCarpetaRespaldo(), false));
            y += 38;
            p.Controls.Add(Ui.Etiqueta("Si tiene varias computadoras, cada una debe tener un número de caja distinto.", 16, y, null, Tema.Humo));
            return p;
        }

        private TabPage TabImpresora()
        {
            var p = Pagina("Impresora de tickets"); int y = 12;

            var asis = new Button
            {
                Text = "Elegir o detectar impresora…", Left = 16, Top = y, Width = 300, Height = 40,
                Font = Tema.Mediana, BackColor = Tema.Azul, ForeColor = Color.White, FlatStyle = FlatStyle.Flat
            };
            asis.Click += (s, e) => AsistenteImpresora();
            Tema.Pastilla(asis, true);
            p.Controls.Add(asis);
            p.Controls.Add(Ui.Etiqueta("Recomendado: detecta la impresora de tickets y la prueba.", 326, y + 12, null, Tema.Humo));
            // 40 px button plus a 14 px gap before the first field.
            y += 54;

            _impresora = Combo(p, "Impresora:", ref y, 380);
            _impresora.Items.Add(Automatica);
            // Any failure while listing installed printers is swallowed, leaving only the
            // Automatica entry.
            try { foreach (var n in Impresora.Instaladas()) _impresora.Items.Add(n); } catch { }

            _modo = Combo(p, "Forma de imprimir:", ref y, 380);
            // Item order is load-bearing: index 0 is WINDOWS and index 1 is ESCPOS in both Llenar
            // and Leer.
            _modo.Items.Add("Usar controlador de Windows (cualquier impresora)");
            _modo.Items.Add("Directo ESC/POS (térmicas, más rápido)");
            _ancho = Combo(p, "Ancho del papel:", ref y, 140);
            _ancho.Items.Add("58 mm"); _ancho.Items.Add("80 mm");
            // Only acts when the combo has focus, so it runs for user picks but not when Llenar
            // sets the index, which would overwrite the saved column count. Picking 80 mm sets 42,
            // and 58 mm sets 32.
            _ancho.SelectedIndexChanged += (s, e) => { if (_ancho.Focused) _columnas.Value = _ancho.SelectedIndex == 0 ? 32 : 42; };
            _columnas = Numero(p, "Letras por renglón:", ref y, 24, 64);
            // y has already moved past the column row, so y - 34 places this hint beside that row
            // (row top + 4).
            p.Controls.Add(Ui.Etiqueta("58 mm ≈ 32   ·   80 mm ≈ 42 (48 en algunas)", 376, y - 34, null, Tema.Humo));
            // Editable so any installed font name can be typed. Leer falls back to Consolas when
            // it is left blank.
            _fuente = Combo(p, "Letra (modo Windows):", ref y, 200, true);
            foreach (var f in new[] { "Consolas", "Courier New", "Lucida Console", "Arial" }) _fuente.Items.Add(f);
            // Font size from 5 to 16 with one decimal, converted to float in Leer.
            _tamano = Numero(p, "Tamaño de letra:", ref y, 5, 16, 1);
            _avance = Numero(p, "Líneas antes de cortar:", ref y, 0, 12);
            _copias = Numero(p, "Copias por venta:", ref y, 1, 3);

            _automatico = Casilla(p, "Imprimir ticket automáticamente al cobrar", ref y);
            _preguntar = Casilla(p, "Preguntar antes de imprimir cada ticket", ref y);
            _cortar = Casilla(p, "Cortar el papel al terminar (modo ESC/POS)", ref y);
            _letra = Casilla(p, "Imprimir importe con letra", ref y);

            p.Controls.Add(Ui.Etiqueta("Consejo: si el ticket sale con símbolos raros o en blanco, use \"Controlador de Windows\".", 16, y + 4, null, Tema.Humo));
            return p;
        }

        private TabPage TabCajon()
        {
            var p = Pagina("Cajón de dinero"); int y = 16;
            _abrirCajon = Casilla(p, "Abrir el cajón al cobrar en efectivo", ref y);
            _cajonModo = Combo(p, "Cajón conectado a:", ref y, 380);
            // Index 0 is IMPRESORA, 1 is SERIAL and 2 is NINGUNO, matching the mappings in Llenar
            // and Leer.
            _cajonModo.Items.Add("La impresora de tickets (cable RJ11)");
            _cajonModo.Items.Add("Puerto serial (COM)");
            _cajonModo.Items.Add("No tengo cajón");
            _cajonPuerto = Combo(p, "Puerto COM:", ref y, 140, true);
            LlenarPuertos(_cajonPuerto);
            _cajonPin = Combo(p, "Pin del cajón:", ref y, 140);
            // Index 0 is stored as CajonPin 0 and index 1 as CajonPin 1.
            _cajonPin.Items.Add("Pin 2 (normal)"); _cajonPin.Items.Add("Pin 5");
            p.Controls.Add(Ui.Etiqueta("Use \"Probar cajón\" (arriba) para verificar. Si no abre, cambie a Pin 5.", 16, y + 4, null, Tema.Humo));
            return p;
        }

        private TabPage TabBascula()
        {
            var p = Pagina("Báscula"); int y = 16;
            _bascula = Casilla(p, "Tengo báscula conectada por puerto serial (COM / USB-serial)", ref y);
            _basPuerto = Combo(p, "Puerto:", ref y, 140, true);
            LlenarPuertos(_basPuerto);
            _basBaudios = Combo(p, "Velocidad (baudios):", ref y, 140, true);
            // Editable, so other rates can be typed. Leer stores 9600 when the text is not a
            // positive integer.
            foreach (var b in new[] { "1200", "2400", "4800", "9600", "19200" }) _basBaudios.Items.Add(b);
            // Unlike the other text fields, Leer stores this value exactly as typed, without
            // trimming.
            _basComando = Texto(p, "Comando para pedir peso:", ref y, 120);
            // Same y - 34 trick as the printer hint: it sits to the right of the command box just
            // added.
            p.Controls.Add(Ui.Etiqueta("Torrey / Rhino: P   ·   Otras: W  o  vacío si la báscula transmite sola", 396, y - 34, null, Tema.Humo));
            p.Controls.Add(Ui.Boton("Leer peso", 16, y, 130, 40, (s, e) => LeerPeso(), false));
            // Empty until LeerPeso fills it with a reading or clears it on error.
            _peso = Ui.Etiqueta("", 160, y + 6, Tema.Mediana, Tema.Azul);
            p.Controls.Add(_peso);
            // 40 px button plus a gap before the closing note.
            y += 50;
            p.Controls.Add(Ui.Etiqueta("Sin báscula conectada, el sistema pide el peso a mano para productos a granel.", 16, y, null, Tema.Humo));
            return p;
        }

        private TabPage TabOperacion()
        {
            var p = Pagina("Operación"); int y = 16;
            _fondo = Casilla(p, "Pedir fondo de caja (cambio inicial) al abrir el turno", ref y);
            _declarar = Casilla(p, "Pedir el efectivo contado al hacer el corte (muestra faltante / sobrante)", ref y);
            _sinExistencia = Casilla(p, "Permitir vender productos sin existencia", ref y);
            _cajeroCancela = Casilla(p, "Los cajeros pueden cancelar y hacer descuentos (salvo los que tengan permisos propios)", ref y);
            _avisar = Casilla(p, "Mostrar aviso cuando un código no se encuentra", ref y);
            _animar = Casilla(p, "Animaciones (apáguelas si la computadora es lenta)", ref y);
            return p;
        }

        private static void LlenarPuertos(ComboBox c)
        {
            // If listing serial ports throws or finds none, the combo is filled with COM1–COM6 so
            // it is never empty.
            try { foreach (var n in System.IO.Ports.SerialPort.GetPortNames()) c.Items.Add(n); } catch { }
            if (c.Items.Count == 0) for (int i = 1; i <= 6; i++) c.Items.Add("COM" + i);
        }

        // ----------------- Carga y guardado -----------------

        private static void Elegir(ComboBox c, string valor)
        {
            // A null or empty value leaves the current selection alone.
            if (string.IsNullOrEmpty(valor)) return;
            int i = c.FindStringExact(valor);
            // In a pick-only list, a missing value is appended so it can still be selected. For
            // example, a saved printer that is no longer installed still appears and is kept on
            // save.
            if (i < 0 && c.DropDownStyle == ComboBoxStyle.DropDownList) { c.Items.Add(valor); i = c.Items.Count - 1; }
            // In an editable combo, a missing value is put in the text instead.
            if (i >= 0) c.SelectedIndex = i; else c.Text = valor;
        }

        private static decimal Limitar(NumericUpDown n, decimal v)
        {
            // Clamps into the control's range, because NumericUpDown throws when Value is set
            // outside Minimum–Maximum. For example, a stored Caja of 0 shows as 1 and 150 shows as
            // 99.
            return Math.Max(n.Minimum, Math.Min(n.Maximum, v));
        }

        private void Llenar()
        {
            _nombre.Text = _c.NegocioNombre;
            _direccion.Text = _c.NegocioDireccion; _telefono.Text = _c.NegocioTelefono; _rfc.Text = _c.NegocioRfc;
            _encabezado.Text = _c.TicketEncabezado; _pie.Text = _c.TicketPie; _banner.Text = _c.Banner;
            _caja.Value = Limitar(_caja, _c.Caja);
            _carpetaRespaldo.Text = _c.CarpetaRespaldo;

            // An empty printer name selects the Automatica sentinel.
            Elegir(_impresora, string.IsNullOrEmpty(_c.Impresora) ? Automatica : _c.Impresora);
            // Any value other than "ESCPOS" shows Windows mode.
            _modo.SelectedIndex = _c.ModoImpresion == "ESCPOS" ? 1 : 0;
            // Any width above 58 shows 80 mm. For example, a stored 76 shows 80 mm and Leer then
            // saves 80.
            _ancho.SelectedIndex = _c.AnchoTicket > 58 ? 1 : 0;
            _columnas.Value = Limitar(_columnas, _c.Columnas);
            Elegir(_fuente, _c.Fuente); _tamano.Value = Limitar(_tamano, (decimal)_c.TamanoFuente);
            _avance.Value = Limitar(_avance, _c.LineasAvance); _copias.Value = Limitar(_copias, _c.Copias);

            _automatico.Checked = _c.ImprimirAutomatico; _preguntar.Checked = _c.PreguntarImprimir;
            _cortar.Checked = _c.Cortar; _letra.Checked = _c.ImporteConLetra;

            _abrirCajon.Checked = _c.AbrirCajon;
            // An unrecognized mode shows the printer option.
            _cajonModo.SelectedIndex = _c.CajonModo == "SERIAL" ? 1 : _c.CajonModo == "NINGUNO" ? 2 : 0;
            Elegir(_cajonPuerto, _c.CajonPuerto);
            // Any pin other than 1 shows Pin 2.
            _cajonPin.SelectedIndex = _c.CajonPin == 1 ? 1 : 0;

            _bascula.Checked = _c.BasculaActiva; Elegir(_basPuerto, _c.BasculaPuerto);
            Elegir(_basBaudios, _c.BasculaBaudios.ToString()); _basComando.Text = _c.BasculaComando;

            _fondo.Checked = _c.PedirFondoAlAbrir; _declarar.Checked = _c.DeclararEfectivoEnCorte;
            _sinExistencia.Checked = _c.PermitirVentaSinExistencia; _cajeroCancela.Checked = _c.CajeroPuedeCancelar;
            _avisar.Checked = _c.AvisarNoEncontrado; _animar.Checked = _c.Animaciones;
        }

        /// <summary>Pasa lo capturado a la copia de configuración. Devuelve falso si hay que revisar algo antes.</summary>
        private bool Leer()
        {
            // The business name is the only check. Returning false here leaves _c untouched, and
            // every caller stops.
            if (_nombre.Text.Trim() == "")
            {
                Ui.Aviso("Escriba el nombre del negocio (pestaña Negocio).", "VentaFácil");
                return false;
            }
            _c.NegocioNombre = _nombre.Text.Trim();
            _c.NegocioDireccion = _direccion.Text.Trim();
            _c.NegocioTelefono = _telefono.Text.Trim();
            _c.NegocioRfc = _rfc.Text.Trim();
            _c.TicketEncabezado = _encabezado.Text.Trim();
            _c.TicketPie = _pie.Text.Trim();
            _c.Banner = _banner.Text.Trim();
            _c.Caja = (int)_caja.Value;
            _c.CarpetaRespaldo = _carpetaRespaldo.Text.Trim();
            // Set on every successful Leer, so test print, drawer test, scale reading and the
            // printer wizard also set it, not only Guardar.
            _c.CarpetaRespaldoRevisada = true;   // con este botón ya confirmó la carpeta, no la preguntes de nuevo

            // No selection, or the Automatica sentinel, is stored as an empty name.
            _c.Impresora = _impresora.SelectedItem != null && _impresora.SelectedItem.ToString() != Automatica ? _impresora.SelectedItem.ToString() : "";
            _c.ModoImpresion = _modo.SelectedIndex == 1 ? "ESCPOS" : "WINDOWS";
            _c.AnchoTicket = _ancho.SelectedIndex == 0 ? 58 : 80;
            _c.Columnas = (int)_columnas.Value;
            _c.Fuente = string.IsNullOrWhiteSpace(_fuente.Text) ? "Consolas" : _fuente.Text.Trim();
            _c.TamanoFuente = (float)_tamano.Value;
            _c.LineasAvance = (int)_avance.Value;
            _c.Copias = (int)_copias.Value;
            _c.ImprimirAutomatico = _automatico.Checked;
            _c.PreguntarImprimir = _preguntar.Checked;
            _c.Cortar = _cortar.Checked;
            _c.ImporteConLetra = _letra.Checked;

            _c.AbrirCajon = _abrirCajon.Checked;
            // Reverse of the mapping in Llenar: any index other than 1 or 2 becomes IMPRESORA.
            _c.CajonModo = _cajonModo.SelectedIndex == 1 ? "SERIAL" : _cajonModo.SelectedIndex == 2 ? "NINGUNO" : "IMPRESORA";
            _c.CajonPuerto = _cajonPuerto.Text.Trim();
            _c.CajonPin = _cajonPin.SelectedIndex == 1 ? 1 : 0;

            _c.BasculaActiva = _bascula.Checked;
            _c.BasculaPuerto = _basPuerto.Text.Trim();
            // For example, "abc", "0" or an empty box all store 9600.
            _c.BasculaBaudios = int.TryParse(_basBaudios.Text.Trim(), out int b) && b > 0 ? b : 9600;
            _c.BasculaComando = _basComando.Text;

            _c.PedirFondoAlAbrir = _fondo.Checked; _c.DeclararEfectivoEnCorte = _declarar.Checked;
            _c.PermitirVentaSinExistencia = _sinExistencia.Checked; _c.CajeroPuedeCancelar = _cajeroCancela.Checked;
            _c.AvisarNoEncontrado = _avisar.Checked; _c.Animaciones = _animar.Checked;
            return true;
        }

        private void ElegirCarpetaRespaldo()
        {
            using (var d = new FolderBrowserDialog { Description = "Elija la carpeta para los respaldos (escritorio o memoria USB)" })
            {
                // Opens the dialog at the folder already typed, when there is one.
                if (!string.IsNullOrEmpty(_carpetaRespaldo.Text)) d.SelectedPath = _carpetaRespaldo.Text;
                if (d.ShowDialog() == DialogResult.OK) _carpetaRespaldo.Text = d.SelectedPath;
            }
        }

        private void Guardar()
        {
            if (!Leer()) return;
            try
            {
                // A further copy is saved, so _c stays this panel's own working object.
                _c.Copia().Guardar();
                Ui.Listo("Configuración guardada");
            }
            catch (Exception ex) { Ui.Error(ex, "Guardar configuración"); }
        }

        private void Prueba()
        {
            if (!Leer()) return;
            try
            {
                // Works on a copy so forcing one copy does not change the Copias value the user
                // entered.
                var c = _c.Copia(); c.Copias = 1;   // la prueba siempre sale una sola vez
                // The ticket is built at the on-screen column count, which may not be saved yet.
                var t = new Printing.Ticket(c.Columnas);
                t.Centro(c.NegocioNombre, Printing.Ticket.Estilo.Negrita);
                t.Centro("TICKET DE PRUEBA", Printing.Ticket.Estilo.Grande);
                t.Separador('-');
                t.Linea("Impresora: " + (c.Impresora == "" ? "(predeterminada)" : c.Impresora), Printing.Ticket.Estilo.Normal);
                t.Linea("Modo: " + (c.ModoImpresion == "ESCPOS" ? "ESC/POS directo" : "Controlador de Windows"), Printing.Ticket.Estilo.Normal);
                t.Linea("Ancho: " + c.AnchoTicket + " mm, " + c.Columnas + " letras", Printing.Ticket.Estilo.Normal);
                t.Separador('-');
                t.Linea("Acentos: á é í ó ú  Ñ ñ  ¿? ¡!", Printing.Ticket.Estilo.Normal);
                t.Par("Artículo de prueba", Fmt.Dinero(12.50m), Printing.Ticket.Estilo.Normal);
                t.Par("Jamón de pavo 0.250 kg", Fmt.Dinero(45m), Printing.Ticket.Estilo.Normal);
                t.Par("TOTAL:", Fmt.Dinero(57.50m), Printing.Ticket.Estilo.Negrita);
                t.Linea(NumeroALetras.Pesos(57.50m), Printing.Ticket.Estilo.Normal);
                // The digit ruler is 64 characters, the maximum of the column field, so Substring
                // never runs past it. With 42 columns it prints exactly 42 digits, and a wrapped
                // line shows the count is too high.
                t.Linea("1234567890123456789012345678901234567890123456789012345678901234".Substring(0, c.Columnas), Printing.Ticket.Estilo.Normal);
                t.Separador('-');
                t.Centro("Si esta línea se ve completa, el ancho está bien", Printing.Ticket.Estilo.Normal);
                t.Linea(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), Printing.Ticket.Estilo.Normal);
                // Prints with the unsaved on-screen settings, so a setting can be tested before
                // saving.
                Printing.Impresora.Imprimir(t, c);
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo imprimir la prueba"); }
        }

        private void ProbarCajon()
        {
            if (!Leer()) return;
            try
            {
                // With "No tengo cajón" selected, only a message is shown and no open is
                // attempted.
                if (_c.CajonModo == "NINGUNO") { Ui.Aviso("Está configurado \"No tengo cajón\".", "VentaFácil"); return; }
                // Uses the unsaved settings captured by Leer.
                Printing.Cajon.Abrir(_c);
            }
            catch (Exception ex) { Ui.Error(ex, "No se pudo abrir el cajón"); }
        }

        /// <summary>Abre el formulario de detección y, si se confirmó, pone lo elegido en esta pantalla (por guardar).</summary>
        private void AsistenteImpresora()
        {
            // Captures the other on-screen edits into _c first. Otherwise Llenar below would reset
            // them to _c's older values.
            if (!Leer()) return;
            // Returns false when the detection form is not confirmed, and nothing changes here.
            if (!FormImpresoras.Configurar(FindForm(), false)) return;
            // After the detection form closes, only the printer-related fields are read from the
            // current configuration. The rest of _c keeps what Leer captured.
            var c = Config.Actual;
            _c.Impresora = c.Impresora; _c.ModoImpresion = c.ModoImpresion; _c.AnchoTicket = c.AnchoTicket;
            _c.Columnas = c.Columnas; _c.TamanoFuente = c.TamanoFuente; _c.Cortar = c.Cortar;
            _c.CajonPin = c.CajonPin; _c.ImpresoraRevisada = true;
            // Refreshes the controls with the detected values. This panel does not write them to
            // disk until Guardar.
            Llenar();
            Ui.Listo("Impresora guardada");
        }

        private void LeerPeso()
        {
            if (!Leer()) return;
            // Leer supplies the on-screen port, baud rate and command. The wait cursor covers the
            // blocking read, and finally restores the cursor whether or not the read fails.
            try { Cursor = Cursors.WaitCursor; _peso.Text = Fmt.Cant(Bascula.LeerPeso(_c), true) + " kg"; }
            catch (Exception ex) { _peso.Text = ""; Ui.Error(ex, "Báscula"); }
            finally { Cursor = Cursors.Default; }
        }
    }
}
