/*
 * Runs a step-by-step setup dialog with a side list of steps, a title, a scrolling body panel and
 * Back/Next buttons. Steps are registered in order as Paso records, each with a builder, an
 * optional save function and a visibility predicate, and navigation skips hidden steps. Next runs
 * the current step's save and moves on only if it returns true; a click in the side list also
 * saves first, while Back discards edits. Each step's controls are rebuilt on every visit, and the
 * shared fields point at the controls of the step on screen so its save function can read them.
 * The dialog ends with OK from the "Listo" step, or closes early after a confirmation or a
 * successful restore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

using WinPanel = System.Windows.Forms.Panel;

namespace VentaFacil.Forms.Admin
{
    /// <summary>
    /// Asistente guiado para montar VentaFácil por primera vez. Pasa paso por paso: nombre,
    /// respaldos, impresora, operación, productos. Todo se guarda al pasar al siguiente; las
    /// secciones siguen disponibles en F6 Ajustes.
    /// </summary>
    public class FormAsistente : Dialogo
    {
        /// <summary>
        /// True for a fresh installation: shows the account step and the computer-type choice, and
        /// locks steps ahead of the current one in the side list until the account is saved.
        /// </summary>
        readonly bool _nueva;
        readonly WinPanel _lista;
        readonly WinPanel _cuerpo;
        readonly Label _titulo;
        readonly Button _atras, _siguiente;
        readonly List<Paso> _pasos = new List<Paso>();
        /// <summary>
        /// Stays -1 until Shown opens step 0; GuardarActual treats -1 as nothing to save.
        /// </summary>
        int _actual = -1;
        /// <summary>
        /// _oficina starts from Envios.EsOficina and the Inicio radio buttons can change it; the
        /// visibility predicates read it, so it decides which steps appear. _terminado is set only
        /// when the "Listo" step finishes.
        /// </summary>
        bool _terminado, _oficina;

        // campos entre pasos
        bool _cuentaLista;
        public bool CuentaLista { get { return _cuentaLista; } }
        /// <summary>
        /// Reassigned each time their step is built; a save function only runs while its own step
        /// is current, so it reads the controls on screen.
        /// </summary>
        TextBox _login, _nombre, _clave, _clave2, _neg, _dir, _tel, _rfc, _pie;
        NumericUpDown _caja;
        TextBox _carpeta;
        CheckBox _fondo, _declarar, _sinEx, _auto, _cancela;

        /// <summary>
        /// Set when a backup restore from the Inicio page succeeds; like Terminado, it lets the
        /// dialog close without the confirmation.
        /// </summary>
        public bool Restaurado { get; private set; }
        public bool Terminado { get { return _terminado; } }

        public FormAsistente(bool nueva)
            : base("Configurar VentaFácil", 1000, 640)
        {
            _nueva = nueva;
            _oficina = Envios.EsOficina;

            // Same height as the dialog, so the dark strip runs the full left edge.
            _lista = new WinPanel { Left = 0, Top = 0, Width = 220, Height = 640, BackColor = Tema.AzulOscuro };
            _lista.Paint += delegate(object s, PaintEventArgs e)
            {
                // Drawing of the brand mark and name is skipped while Iconos.Billete is null.
                if (Iconos.Billete == null) return;
                Marca.Blanco(e.Graphics, 16, 27, 56);
                TextRenderer.DrawText(e.Graphics, "VentaFácil", Tema.Mediana, new Rectangle(76, 20, 144, 48),
                    Color.White, TextFormatFlags.VerticalCenter);
            };
            Controls.Add(_lista);

            _titulo = Ui.Etiqueta("", 240, 16, Tema.Grande, Tema.Azul);
            Controls.Add(_titulo);
            _cuerpo = new WinPanel { Left = 240, Top = 70, Width = 744, Height = 496, AutoScroll = true,
                BackColor = Tema.Crema };
            Controls.Add(_cuerpo);

            // Passes false, so going back never runs the current step's save and unsaved edits on
            // this page are lost.
            _atras = Ui.Boton("Atrás", 240, 580, 130, 46, delegate { Ir(Vecino(-1), false); }, false);
            _siguiente = Ui.Boton("Siguiente", 784, 580, 200, 46, delegate { Siguiente(); }, true);
            Controls.Add(_atras); Controls.Add(_siguiente);
            Controls.Add(Ui.Boton("Cerrar, seguir después", 384, 580, 230, 46, delegate { Close(); }, false));

            // Registration order is step order. Predicates are evaluated on each use, so toggling
            // _oficina changes the list at once: in office mode Impresora, Forma de trabajar and
            // Productos are hidden and Oficina is shown.
            Agregar("Inicio", PasoInicio, null);
            Agregar("Su cuenta", PasoCuenta, GuardarCuenta, () => _nueva);
            Agregar("Negocio", PasoNegocio, GuardarNegocio);
            // Has no save function, so leaving this step never blocks.
            Agregar("Usuarios", () => new SeccionUsuarios { Width = 720, Height = 480 }, null);
            Agregar("Respaldos", PasoRespaldos, GuardarRespaldos);
            Agregar("Impresora", PasoImpresora, null, () => !_oficina);
            Agregar("Forma de trabajar", PasoOperacion, GuardarOperacion, () => !_oficina);
            Agregar("Productos", PasoProductos, null, () => !_oficina);
            Agregar("Oficina", PasoOficina, null, () => _oficina);
            Agregar("Licencia", PasoLicencia, null);
            Agregar("Listo", PasoListo, null);

            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // After finishing or restoring there is nothing to confirm.
                if (_terminado || Restaurado) return;
                // Answering no cancels the close and resets DialogResult to None so the modal
                // dialog stays open.
                if (!Ui.Confirmar("¿Dejar la configuración para después?\n\nLo que ya pasó con «Siguiente» quedó guardado. El asistente está en F6 Ajustes → Negocio.",
                        "VentaFácil")) { e.Cancel = true; DialogResult = DialogResult.None; }
            };
            // Opens step 0 without saving, once the form is visible so focus can be placed.
            Shown += delegate { Ir(0, false); };
        }

        void Agregar(string titulo, Func<Control> crear, Func<bool> guardar, Func<bool> visible = null)
        {
            // A missing predicate becomes one that always returns true.
            _pasos.Add(new Paso { Titulo = titulo, Crear = crear, Guardar = guardar, Visible = visible ?? (() => true) });
        }

        /// <summary>
        /// Walks from _actual in direction d, skipping hidden steps; returns -1 or _pasos.Count
        /// when none is left. Example with office mode and _actual = 4 (Respaldos), d = 1: indices
        /// 5, 6 and 7 are hidden, so it returns 8 (Oficina). From Inicio, d = -1 gives -1.
        /// </summary>
        int Vecino(int d)
        {
            int i = _actual + d;
            while (i >= 0 && i < _pasos.Count && !_pasos[i].Visible()) i += d;
            return i;
        }

        void Siguiente()
        {
            // A failed save keeps the user on the current page.
            if (!GuardarActual()) return;
            // The step is matched by its title text, so renaming "Listo" would stop the dialog
            // from ever finishing.
            if (_pasos[_actual].Titulo == "Listo") { _terminado = true; DialogResult = DialogResult.OK; return; }
            // Passes false because the save already ran above. "Listo" is last and always visible,
            // so the step before it always has a forward neighbour.
            Ir(Vecino(1), false);
        }

        bool GuardarActual()
        {
            // Steps without a save function always allow leaving.
            if (_actual < 0 || _pasos[_actual].Guardar == null) return true;
            // An exception is reported and counts as a failed save, so navigation stops.
            try { return _pasos[_actual].Guardar(); }
            catch (Exception ex) { Ui.Error(ex, "Guardar " + _pasos[_actual].Titulo); return false; }
        }

        void Ir(int i, bool guardar)
        {
            // Out-of-range targets from Vecino are ignored.
            if (i < 0 || i >= _pasos.Count) return;
            if (guardar && !GuardarActual()) return;
            _actual = i;
            // Copies the collection before removing, because removing while enumerating the live
            // collection would throw; each old control is disposed since pages are never reused.
            foreach (Control c in _cuerpo.Controls.Cast<Control>().ToArray()) { _cuerpo.Controls.Remove(c); c.Dispose(); }
            _titulo.Text = _pasos[i].Titulo;
            try
            {
                // If building the page throws, the error is shown and the body stays empty, but
                // the title, buttons and side list below are still updated.
                Control contenido = _pasos[i].Crear();
                contenido.Left = 0; contenido.Top = 0;
                _cuerpo.Controls.Add(contenido);
                contenido.Focus();
                // Moves focus to the first tab stop inside the new page.
                contenido.SelectNextControl(contenido, true, true, true, true);
            }
            catch (Exception ex) { Ui.Error(ex, _pasos[i].Titulo); }
            // Back is disabled when no visible step lies behind, e.g. on Inicio.
            _atras.Enabled = Vecino(-1) >= 0;
            _siguiente.Text = _pasos[i].Titulo == "Listo" ? "Terminar" : "Siguiente";
            PintarLista();
        }

        void PintarLista()
        {
            // The whole list is rebuilt on each call, so it also reflects changes in visibility.
            foreach (Control c in _lista.Controls.Cast<Control>().ToArray()) { _lista.Controls.Remove(c); c.Dispose(); }
            // Starts at 92 to leave room for the painted brand mark; each row takes 40 px.
            int y = 92;
            for (int i = 0; i < _pasos.Count; i++)
            {
                if (!_pasos[i].Visible()) continue;
                // Con una instalación nueva se recorre en orden: un paso adelantado no se abre.
                bool ok = !_nueva || _cuentaLista || i <= _actual;
                var etiqueta = new Label
                {
                    Text = (i == _actual ? "▸  " : "    ") + _pasos[i].Titulo,
                    Left = 8, Top = y, Width = 204, Height = 36, Font = Tema.Negrita,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = i == _actual ? Color.White : Tema.Piedra,
                    BackColor = i == _actual ? Tema.Azul : Color.Transparent,
                    Cursor = ok ? Cursors.Hand : Cursors.Default
                };
                // Example: new installation, account not yet saved, _actual = 2: steps 0 to 2 get
                // a click handler, later ones stay inert. Once _cuentaLista is true, all visible
                // steps are clickable.
                if (ok)
                {
                    // Copies the loop variable so each handler captures its own index and not the
                    // final value of i.
                    int ir = i;
                    // Deferred with BeginInvoke because Ir disposes every label in the list,
                    // including the one whose click is being handled. Passing true saves the
                    // current step before jumping.
                    etiqueta.Click += delegate { if (ir != _actual) BeginInvoke((Action)(() => Ir(ir, true))); };
                }
                _lista.Controls.Add(etiqueta);
                y += 40;
            }
        }

        // ------------------------------ pasos ------------------------------

        static WinPanel Hoja()
        {
            // 720×480 fits inside the 744×496 body panel, the same size used for the Usuarios
            // section.
            var p = new WinPanel { Width = 720, Height = 480, BackColor = Tema.Crema };
            Marca.Fondo(p, 220);
            return p;
        }

        static Label Parrafo(string t, int y, int alto, Color? color = null)
        {
            return new Label { Text = t, Left = 8, Top = y, Width = 700, Height = alto, Font = Tema.Normal,
                ForeColor = color ?? Tema.Texto, BackColor = Color.Transparent };
        }

        /// <summary>
        /// Puts a label at x = 8 and a text box at x = 230, then moves y down 44 px through the ref
        /// parameter so fields stack; starting at 70 gives 70, 114, 158, 202.
        /// </summary>
        static TextBox Campo(WinPanel p, string etiqueta, string valor, ref int y, int ancho = 420, bool clave = false)
        {
            p.Controls.Add(Ui.Etiqueta(etiqueta, 8, y + 4));
            var t = Ui.Caja(230, y, ancho);
            t.Text = valor;
            t.UseSystemPasswordChar = clave;
            p.Controls.Add(t);
            y += 44;
            return t;
        }

        /// <summary>
        /// Same stacking as Campo, with 40 px per check box.
        /// </summary>
        static CheckBox Casilla(WinPanel p, string texto, bool valor, ref int y)
        {
            var c = new CheckBox { Text = texto, Left = 8, Top = y, Width = 700, Height = 28, Font = Tema.Normal, Checked = valor };
            p.Controls.Add(c);
            y += 40;
            return c;
        }

        Control PasoInicio()
        {
            var p = Hoja();
            if (_nueva)
            {
                p.Controls.Add(Parrafo("Vamos a dejar VentaFácil listo: su cuenta, el negocio, los usuarios, los respaldos, la impresora y los productos. Toma unos 10 minutos.", 8, 56));
                p.Controls.Add(Ui.Etiqueta("¿Qué computadora es esta?", 8, 84, Tema.Mediana, Tema.Azul));
                var cajaTienda = new RadioButton { Text = "La CAJA de la tienda (aquí se cobra)", Left = 8, Top = 122, Width = 600,
                    Font = Tema.Negrita, Checked = !_oficina };
                var ofi = new RadioButton { Text = "La OFICINA (cambia precios y captura mercancía; no se cobra)", Left = 8, Top = 156, Width = 680,
                    Font = Tema.Negrita, Checked = _oficina };
                // Updates _oficina and repaints the side list so the hidden and shown steps change
                // immediately.
                ofi.CheckedChanged += delegate { _oficina = ofi.Checked; PintarLista(); };
                p.Controls.Add(cajaTienda); p.Controls.Add(ofi);
                p.Controls.Add(Parrafo("¿Cambió de computadora? Puede traer todo desde un respaldo de VentaFácil en lugar de empezar de cero:", 214, 44));
                p.Controls.Add(Ui.Boton("Ya tengo un respaldo…", 8, 264, 230, 42, delegate
                {
                    // Deferred until the click handler returns. Restaurado is set before Close so
                    // FormClosing skips the confirmation.
                    BeginInvoke((Action)(() =>
                    {
                        if (SeccionRespaldos.Restaurar()) { Restaurado = true; Close(); }
                    }));
                }, false));
            }
            else
            {
                p.Controls.Add(Parrafo("Nada es obligatorio: use la lista de la izquierda para ir directo a lo que quiera cambiar, o pase con «Siguiente». Cada paso se guarda al salir de él.", 8, 56));
                p.Controls.Add(Ui.Etiqueta("Cómo está ahora:", 8, 74, Tema.Mediana, Tema.Azul));
                // Existing installations see the current status rows instead of the computer-type
                // choice.
                Revision(p, 112);
            }
            return p;
        }

        /// <summary>
        /// Adds one row per check from PrimeraVez.Revision plus one for the licence, 45 px apart,
        /// and returns the y below the last row so callers can place more content. Any licence
        /// state other than active or trial is shown as expired.
        /// </summary>
        int Revision(WinPanel p, int y)
        {
            List<PrimeraVez.Punto> puntos = PrimeraVez.Revision(_oficina);
            InfoLicencia lic = Licencia.Evaluar();
            puntos.Add(new PrimeraVez.Punto
            {
                Bien = lic.Estado == EstadoLicencia.Activa,
                Texto = lic.Estado == EstadoLicencia.Activa ? "Licencia activada"
                    : lic.Estado == EstadoLicencia.Prueba ? "Licencia de prueba: quedan " + lic.DiasRestantes + " días" : "Licencia vencida"
            });
            foreach (PrimeraVez.Punto pt in puntos)
            {
                p.Controls.Add(new FilaRevision(pt.Bien, pt.Texto, 8, y, 704));
                y += 45;
            }
            return y;
        }

        Control PasoCuenta()
        {
            var p = Hoja();
            int y = 70;
            p.Controls.Add(Parrafo("Esta es la cuenta del ADMINISTRADOR: puede todo. Con ella se entra desde ahora, en lugar de admin / admin. Apunte la contraseña en un lugar seguro.", 8, 56));
            Usuario u = Sesion.Usuario;
            // Login and name are prefilled from the session user only after the account has been
            // saved here; before that they start blank.
            _login = Campo(p, "Usuario (para entrar):", _cuentaLista ? u.Login : "", ref y);
            _nombre = Campo(p, "Su nombre:", _cuentaLista ? u.Nombre : "", ref y);
            _clave = Campo(p, "Contraseña:", "", ref y, 420, true);
            _clave2 = Campo(p, "Repetir contraseña:", "", ref y, 420, true);
            if (_cuentaLista) p.Controls.Add(Parrafo("Ya está guardada. Deje las contraseñas vacías para no cambiarla.", y + 8, 28, Tema.Humo));
            return p;
        }

        bool GuardarCuenta()
        {
            // Keep the password only when the account was saved earlier and both password boxes
            // are empty; then only login and name are required and Guardar receives null.
            // Otherwise PrimeraVez.RevisarCuenta checks all four fields.
            bool mantener = _cuentaLista && _clave.Text == "" && _clave2.Text == "";
            string error = mantener
                ? (_login.Text.Trim() == "" || _nombre.Text.Trim() == "" ? "Escriba el usuario y el nombre." : null)
                : PrimeraVez.RevisarCuenta(_login.Text, _nombre.Text, _clave.Text, _clave2.Text);
            if (error != null) { Ui.Aviso(error, "VentaFácil"); return false; }
            // Reloads the session user by Id, applies the new login and name, saves, and puts the
            // saved object back into Sesion.
            Usuario actual = UsuarioRepo.Obtener(Sesion.Usuario.Id);
            actual.Login = _login.Text.Trim(); actual.Nombre = _nombre.Text.Trim();
            UsuarioRepo.Guardar(actual, mantener ? null : _clave.Text);
            Sesion.Usuario = actual;
            _cuentaLista = true;
            return true;
        }

        Control PasoNegocio()
        {
            var p = Hoja();
            int y = 8;
            Config c = Config.Actual;
            // The default "MI NEGOCIO" is shown as empty, so the user has to type a real name
            // before GuardarNegocio accepts it.
            _neg = Campo(p, "Nombre del negocio:", c.NegocioNombre == "MI NEGOCIO" ? "" : c.NegocioNombre, ref y);
            _dir = Campo(p, "Dirección:", c.NegocioDireccion, ref y);
            _tel = Campo(p, "Teléfono:", c.NegocioTelefono, ref y);
            _rfc = Campo(p, "RFC (opcional):", c.NegocioRfc, ref y);
            _pie = Campo(p, "Mensaje al pie del ticket:", c.TicketPie, ref y);
            p.Controls.Add(Ui.Etiqueta("Número de caja:", 8, y + 4));
            _caja = AdminUtil.Numero(230, y, 90, 1, 99, 0);
            // Clamped to the control's 1–99 range, since assigning a value outside Minimum and
            // Maximum to NumericUpDown.Value throws.
            _caja.Value = Math.Max(1, Math.Min(99, c.Caja));
            p.Controls.Add(_caja);
            return p;
        }

        bool GuardarNegocio()
        {
            if (_neg.Text.Trim() == "") { Ui.Aviso("Escriba el nombre del negocio.", "VentaFácil"); _neg.Focus(); return false; }
            // Edits go to the copy returned by Copia and are stored by Guardar at the end.
            Config c = Config.Actual.Copia();
            c.NegocioNombre = _neg.Text.Trim(); c.NegocioDireccion = _dir.Text.Trim();
            c.NegocioTelefono = _tel.Text.Trim(); c.NegocioRfc = _rfc.Text.Trim();
            c.TicketPie = _pie.Text.Trim();
            // The number cannot change while a shift is open on the old number. The box is reset
            // and the method returns before Guardar, so the other fields on this page are not
            // saved either.
            if (c.Caja != (int)_caja.Value && TurnoRepo.Abierto(c.Caja) != null)
            { Ui.Aviso("Hay un turno abierto en la caja " + c.Caja + ". Haga el corte Z antes de cambiar el número de caja.", "VentaFácil"); _caja.Value = c.Caja; return false; }
            c.Caja = (int)_caja.Value;
            c.Guardar();
            return true;
        }

        Control PasoRespaldos()
        {
            var p = Hoja();
            p.Controls.Add(Parrafo("Después de cada venta o cambio se guarda una copia en esta carpeta. Lo más seguro es otra unidad o una USB que se quede conectada: si falla el disco, los datos siguen ahí.", 8, 60));
            p.Controls.Add(Ui.Etiqueta("Carpeta de respaldos:", 8, 84, Tema.Negrita));
            _carpeta = Ui.Caja(8, 112, 540);
            // An empty stored folder shows PorDefecto.
            _carpeta.Text = Config.Actual.CarpetaRespaldo == "" ? PorDefecto : Config.Actual.CarpetaRespaldo;
            // Read-only, so the path only changes through the folder dialog.
            _carpeta.ReadOnly = true;
            p.Controls.Add(_carpeta);
            p.Controls.Add(Ui.Boton("Cambiar…", 560, 106, 130, 38, delegate
            {
                using (var d = new FolderBrowserDialog { Description = "Elija dónde guardar los respaldos", SelectedPath = _carpeta.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) _carpeta.Text = d.SelectedPath;
            }, false));
            return p;
        }

        public static string PorDefecto
        {
            // The "VentaFacil_Respaldos" folder on the current user's desktop.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VentaFacil_Respaldos"); }
        }

        bool GuardarRespaldos()
        {
            try
            {
                // Creates the folder, then writes and deletes a probe file, so a folder that
                // cannot be written to is rejected here. Any exception keeps the user on this step
                // with the reason shown.
                Directory.CreateDirectory(_carpeta.Text);
                string prueba = Path.Combine(_carpeta.Text, ".prueba_ventafacil");
                File.WriteAllText(prueba, "ok"); File.Delete(prueba);
            }
            catch (Exception ex)
            { Ui.Aviso("No se puede guardar en esa carpeta:\n" + _carpeta.Text + "\n\n" + ex.Message + "\n\nElija otra.", "VentaFácil"); return false; }
            Config c = Config.Actual.Copia();
            // Stores the folder and marks it as reviewed.
            c.CarpetaRespaldo = _carpeta.Text; c.CarpetaRespaldoRevisada = true;
            c.Guardar();
            // Asks for a backup once the new folder is stored.
            Respaldo.Pedir();
            return true;
        }

        Control PasoImpresora()
        {
            var p = Hoja();
            p.Controls.Add(Parrafo("Conecte y encienda la impresora de tickets. En la ventana que se abre puede detectarla, imprimir una prueba y probar el cajón.", 8, 56));
            Label estado = Ui.Etiqueta("", 8, 76, Tema.Mediana, Tema.Azul);
            // Reads Config.Actual on each call, so it can be called again after the printer
            // dialog.
            Action pintar = delegate
            {
                Config c = Config.Actual;
                // An empty printer name is shown as the Windows default, followed by the ticket
                // width in mm.
                estado.Text = c.ImpresoraRevisada
                    ? (c.Impresora == "" ? "La predeterminada de Windows" : c.Impresora) + "   ·   " + c.AnchoTicket + " mm"
                    : "Todavía no se ha elegido.";
            };
            pintar();
            p.Controls.Add(estado);
            p.Controls.Add(Ui.Boton("Elegir y probar impresora…", 8, 120, 300, 48, delegate
            {
                // Reloads the configuration before repainting so the label shows the stored
                // values.
                try { FormImpresoras.Configurar(this, true); Config.Cargar(); pintar(); }
                catch (Exception ex) { Ui.Error(ex, "Impresora"); }
            }, true));
            p.Controls.Add(Parrafo("Si todavía no tiene impresora, siga adelante: se puede elegir después con Ctrl+I.", 186, 30, Tema.Humo));
            return p;
        }

        Control PasoOperacion()
        {
            var p = Hoja();
            int y = 8;
            Config c = Config.Actual;
            _fondo = Casilla(p, "Pedir fondo de caja al abrir el turno", c.PedirFondoAlAbrir, ref y);
            _declarar = Casilla(p, "Pedir el efectivo contado en el corte Z (dice si falta o sobra)", c.DeclararEfectivoEnCorte, ref y);
            _sinEx = Casilla(p, "Permitir vender productos sin existencia", c.PermitirVentaSinExistencia, ref y);
            _auto = Casilla(p, "Imprimir el ticket al cobrar", c.ImprimirAutomatico, ref y);
            _cancela = Casilla(p, "Los cajeros pueden cancelar y hacer descuentos sin clave", c.CajeroPuedeCancelar, ref y);
            p.Controls.Add(Parrafo("El cajón, la báscula y lo demás están en F6 Ajustes → Equipos.", y + 8, 30, Tema.Humo));
            return p;
        }

        bool GuardarOperacion()
        {
            Config c = Config.Actual.Copia();
            c.PedirFondoAlAbrir = _fondo.Checked;
            c.DeclararEfectivoEnCorte = _declarar.Checked;
            c.PermitirVentaSinExistencia = _sinEx.Checked;
            c.ImprimirAutomatico = _auto.Checked;
            c.CajeroPuedeCancelar = _cancela.Checked;
            c.Guardar();
            return true;
        }

        Control PasoProductos()
        {
            var p = Hoja();
            Label cuantos = Ui.Etiqueta("", 8, 8, Tema.Mediana, Tema.Azul);
            // Counts active products when the page is built and again after each import.
            Action pintar = delegate { cuantos.Text = "Productos activos: " + Db.Scalar("SELECT COUNT(*) FROM productos WHERE activo=1"); };
            pintar();
            p.Controls.Add(cuantos);
            p.Controls.Add(Ui.Boton("Importar Excel de la semillera…", 8, 52, 300, 46, delegate
            { try { ExcelSemillera.Importar(this); pintar(); } catch (Exception ex) { Ui.Error(ex, "Importar"); } }, false));
            p.Controls.Add(Ui.Boton("Importar de Eldatro, Excel o CSV…", 8, 110, 300, 46, delegate
            { try { using (var f = new FormImportarEldatro()) f.ShowDialog(this); pintar(); } catch (Exception ex) { Ui.Error(ex, "Importar"); } }, false));
            p.Controls.Add(Parrafo("También se pueden dar de alta después en F3 Catálogo.", 172, 30, Tema.Humo));
            return p;
        }

        Control PasoOficina()
        {
            var p = Hoja();
            // An office machine just shows which business it is linked to.
            if (Envios.EsOficina) { p.Controls.Add(Parrafo("Este equipo ya es la oficina de: " + Envios.Dato("negocio"), 8, 30)); return p; }
            p.Controls.Add(Parrafo("En la caja de la tienda: F6 Ajustes → Envíos → «Crear archivo de enlace», y guárdelo en una USB. Luego conecte aquí esa USB.", 8, 56));
            p.Controls.Add(Ui.Boton("Elegir archivo de enlace…", 8, 76, 280, 48, delegate
            {
                // On success the current page is rebuilt through Ir, deferred because that
                // disposes the button being clicked; the rebuilt page then takes the branch above.
                if (SeccionEnlace.Convertir(this))
                    BeginInvoke((Action)(() => Ir(_actual, false)));
            }, true));
            p.Controls.Add(Parrafo("Si todavía no lo tiene, siga adelante y hágalo después en F6 Ajustes → Envíos.", 142, 30, Tema.Humo));
            return p;
        }

        Control PasoLicencia()
        {
            var p = Hoja();
            Label estado = Ui.Etiqueta("", 8, 8, Tema.Mediana, Tema.Azul);
            Action pintar = delegate
            {
                InfoLicencia info = Licencia.Evaluar();
                // States other than active or trial show info.Motivo.
                estado.Text = info.Estado == EstadoLicencia.Activa ? "Activada en este equipo."
                    : info.Estado == EstadoLicencia.Prueba ? "Período de prueba: quedan " + info.DiasRestantes + " días." : info.Motivo;
            };
            pintar();
            p.Controls.Add(estado);
            p.Controls.Add(Parrafo("Mande a su proveedor el código de este equipo y escriba la clave de 16 caracteres que le dé. Cada computadora lleva la suya.", 46, 56));
            p.Controls.Add(Ui.Boton("Ver código / activar…", 8, 110, 260, 46, delegate
            { Forms.Licenciamiento.FormLicencia.Mostrar(Licencia.Evaluar(), true); pintar(); }, false));
            return p;
        }

        Control PasoListo()
        {
            var p = Hoja();
            // Reuses the status rows from y = 8 and puts the closing note below the last row.
            int y = Revision(p, 8);
            p.Controls.Add(Parrafo("Lo que falte se puede hacer después. Este asistente está en F6 Ajustes → Negocio → «Abrir asistente».", y + 14, 50, Tema.Humo));
            return p;
        }

        /// <summary>
        /// Visible is called on every list repaint and every Vecino step, so it must be cheap and
        /// side-effect free.
        /// </summary>
        class Paso
        {
            public string Titulo;
            public Func<Control> Crear;
            public Func<bool> Guardar;
            public Func<bool> Visible;
        }
    }
}
