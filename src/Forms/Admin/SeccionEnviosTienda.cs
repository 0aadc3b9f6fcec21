/*
 * Screens for taking shipments ("envíos") from the office and reviewing those already applied.
 * EnvioUtil holds the shared helpers: finding removable drives, file and folder pickers that open
 * on the first USB, a scan for shipment files, and the line grid with its fill routine.
 * FormRecibirEnvio collects candidate files from the Buzon mailbox and USB drives and previews the
 * selected one with Envios.Revisar. Only after that can the file be applied, and an
 * acknowledgement is then sent by mailbox or written next to the file. SeccionEnviosTienda lists
 * received shipments with their lines, can undo an applied one, and sends or saves the report.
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

namespace VentaFacil.Forms.Admin
{
    /// <summary>Utilería para las pantallas de envíos.</summary>
    internal static class EnvioUtil
    {
        /// <summary>
        /// Returns the root paths of removable drives that are ready. The &amp;&amp; means IsReady
        /// is only queried for removable drives, and a drive that throws while being queried is
        /// skipped, so one bad drive does not stop the scan.
        /// </summary>
        public static List<string> Usbs()
        {
            var lista = new List<string>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try { if (d.DriveType == DriveType.Removable && d.IsReady) lista.Add(d.RootDirectory.FullName); }
                catch { }
            }
            return lista;
        }

        public static string PedirCarpeta(IWin32Window dueno, string descripcion)
        {
            using (var f = new FolderBrowserDialog { Description = descripcion, ShowNewFolderButton = true })
            {
                List<string> usbs = Usbs();
                // The picker opens on the first ready USB when one is present; cancelling returns
                // null, which callers treat as "do nothing".
                if (usbs.Count > 0) f.SelectedPath = usbs[0];
                return f.ShowDialog(dueno) == DialogResult.OK ? f.SelectedPath : null;
            }
        }

        /// <summary>Busca archivos en la raíz de cada USB y una carpeta más adentro de cada una.</summary>
        public static List<string> BuscarEnUsb(string patron)
        {
            var hallados = new List<string>();
            foreach (string usb in Usbs())
            {
                try
                {
                    // A folder that cannot be listed is skipped on its own, while a failure
                    // listing a drive's root drops that whole drive.
                    hallados.AddRange(Directory.GetFiles(usb, patron));
                    foreach (string carpeta in Directory.GetDirectories(usb))
                    {
                        try { hallados.AddRange(Directory.GetFiles(carpeta, patron)); } catch { }
                    }
                }
                catch { }
            }
            // Results are ordered newest first by last write time; a file whose time cannot be
            // read gets DateTime.MinValue and so sorts last.
            return hallados.OrderByDescending(f =>
            {
                try { return File.GetLastWriteTime(f); } catch { return DateTime.MinValue; }
            }).ToList();
        }

        /// <summary>
        /// Same pattern as PedirCarpeta: starts on the first USB if any, and returns null when
        /// cancelled.
        /// </summary>
        public static string PedirArchivo(IWin32Window dueno, string titulo, string filtro)
        {
            using (var f = new OpenFileDialog { Title = titulo, Filter = filtro })
            {
                List<string> usbs = Usbs();
                if (usbs.Count > 0) f.InitialDirectory = usbs[0];
                return f.ShowDialog(dueno) == DialogResult.OK ? f.FileName : null;
            }
        }

        /// <summary>
        /// Builds the seven-column layout (change, code, product, field, before, now, note) used
        /// both by the receive preview and by the history detail, so lines look the same in both
        /// places.
        /// </summary>
        public static DataGridView GridLineas()
        {
            DataGridView g = AdminUtil.Grid();
            g.Columns.Add(Ui.Columna("t", "Cambio", 12));
            g.Columns.Add(Ui.Columna("c", "Código", 12));
            g.Columns.Add(Ui.Columna("p", "Producto", 32));
            g.Columns.Add(Ui.Columna("d", "Dato", 16));
            g.Columns.Add(Ui.Columna("a", "Antes", 11, true));
            g.Columns.Add(Ui.Columna("n", "Ahora", 11, true));
            g.Columns.Add(Ui.Columna("o", "Nota", 28));
            return g;
        }

        public static void Llenar(DataGridView g, IEnumerable<LineaEnvio> lineas)
        {
            g.Rows.Clear();
            // Problema lines go first; LINQ OrderBy is stable, so all other lines keep their
            // original order.
            foreach (LineaEnvio l in lineas.OrderBy(x => x.Tipo == "Problema" ? 0 : 1))
            {
                // Example: an Entrada of 5 with Despues empty shows "+" plus the formatted 5 under
                // Ahora; with Despues set to 12, Ahora shows the formatted 12 and the movement
                // moves to the note column.
                bool mov = l.Tipo == "Entrada" || l.Tipo == "Salida";
                // Cuando el envío dice cuánto quedó, se muestra ese número, no el movimiento.
                string ahora = mov && l.Despues == "" ? (l.Cantidad > 0 ? "+" : "") + Fmt.Dec(l.Cantidad)
                                                        : Envios.Bonito(l.Campo, l.Despues);
                // Only when a stock-after value is shown does the signed movement go into the
                // note, joined to any existing note with a middle dot, so the quantity is still
                // visible.
                string mostrarNota = mov && l.Despues != ""
                                        ? (l.Cantidad > 0 ? "+" : "") + Fmt.Dec(l.Cantidad) + (l.Nota == "" ? "" : "  ·  " + l.Nota)
                                        : l.Nota;
                int i = g.Rows.Add(l.Tipo, l.Codigo, l.Producto, Envios.TituloCampo(l.Campo),
                                    Envios.Bonito(l.Campo, l.Antes), ahora, mostrarNota);
                // Problema and Baja lines are red, and lines whose original note starts with "En
                // la tienda" are blue; the colour check uses l.Nota, not the combined text.
                if (l.Tipo == "Problema" || l.Tipo == "Baja") g.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
                else if (l.Nota.StartsWith("En la tienda")) g.Rows[i].DefaultCellStyle.ForeColor = Tema.Azul;
            }
        }
    }

    /// <summary>
    /// Aplicar un envío de la oficina: enseña qué cambiará (y los avisos) y recién entonces pide la clave y aplica.
    /// Sin <paramref name="ruta"/>, se buscan los envíos por internet y en las USB.
    /// </summary>
    public class FormRecibirEnvio : Dialogo
    {
        private readonly ComboBox _archivos;
        private readonly Label _resumen, _datos;
        private readonly TextBox _alertas;
        private readonly DataGridView _grid;
        private readonly Button _aplicar;
        private readonly Panel _cuerpo;
        /// <summary>
        /// _resultado and _ruta hold the preview on screen. Vacio clears both, and Aplicar does
        /// nothing while either is null, so applying always uses the last file that was reviewed
        /// without error.
        /// </summary>
        private ResultadoEnvio _resultado;
        private string _ruta;

        /// <summary>
        /// Controls sit at fixed coordinates inside a 1000×640 dialog.
        /// </summary>
        public FormRecibirEnvio(string ruta = null) : base("Recibir envío de la oficina", 1000, 640)
        {
            Controls.Add(Ui.Etiqueta("Envío:", 16, 18, Tema.Negrita));
            _archivos = new ComboBox { Left = 80, Top = 14, Width = 560, DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal };
            // Selecting an item is what previews it; Abrir and BuscarUsb both work by setting
            // SelectedIndex so that this handler calls Revisar.
            _archivos.SelectedIndexChanged += delegate
            {
                var a = _archivos.SelectedItem as Archivo;
                if (a != null) Revisar(a.Ruta);
            };
            Controls.Add(_archivos);
            // The label is chosen once, from Buzon.Activo at construction.
            Controls.Add(Ui.Boton(Data.Buzon.Activo ? "Buscar de nuevo" : "Buscar en USB", 650, 10, 150, 36, delegate { BuscarUsb(); }));
            Controls.Add(Ui.Boton("Otro archivo…", 808, 10, 176, 36, delegate { Otro(); }));

            _datos = Ui.Etiqueta("", 16, 56, color: Tema.Humo);
            Controls.Add(_datos);
            _resumen = new EtiquetaEstado { Left = 16, Top = 80, Width = 968, Height = 50, Font = Tema.Mediana, ForeColor = Tema.Azul, BackColor = Color.Transparent };
            Controls.Add(_resumen);

            _cuerpo = new Panel { Left = 16, Top = 134, Width = 968, Height = 340 };
            _grid = EnvioUtil.GridLineas();
            _grid.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            _cuerpo.Controls.Add(_grid);
            Controls.Add(_cuerpo);

            // The alerts box stays hidden until a preview has alerts.
            _alertas = new TextBox
            {
                Left = 16, Top = 482, Width = 968, Height = 84, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(255, 247, 214),
                ForeColor = Tema.Texto, Font = Tema.Normal, BorderStyle = BorderStyle.FixedSingle, Visible = false
            };
            Controls.Add(_alertas);

            _aplicar = Ui.Boton("Aplicar", 680, 582, 180, 44, delegate { Aplicar(); }, principal: true);
            // Apply stays disabled until Revisar accepts a shipment that is not yet applied.
            _aplicar.Enabled = false;
            Controls.Add(_aplicar);
            Button cerrar = Ui.Boton("Cerrar (Esc)", 868, 582, 116, 44, delegate { DialogResult = DialogResult.Cancel; });
            Controls.Add(cerrar);
            // Esc closes the dialog with Cancel.
            CancelButton = cerrar;

            // Al mostrarse: sin ruta se buscan los envíos; con ruta se abre ese envío.
            Shown += delegate
            {
                // BeginInvoke posts the search to the message loop, so the dialog is on screen
                // before the mailbox download starts.
                if (ruta == null) BeginInvoke(new Action(BuscarUsb));
                else Abrir(ruta);
            };
        }

        private void Abrir(string f)
        {
            // A chosen file goes to the top of the list, and selecting it triggers Revisar through
            // SelectedIndexChanged; clearing the selection first makes the change fire even when
            // the insert leaves the index at 0 (Mono).
            _archivos.SelectedIndex = -1;
            _archivos.Items.Insert(0, new Archivo { Ruta = f });
            _archivos.SelectedIndex = 0;
        }

        /// <summary>
        /// Por internet, los envíos nuevos del buzón (si está activo); después, los de las USB.
        /// </summary>
        private void BuscarUsb()
        {
            // Mailbox files are added before USB files, so they come first in the list.
            var lista = new List<string>();
            if (Data.Buzon.Activo)
            {
                Vacio("Buscando envíos por internet…");
                Cursor = Cursors.WaitCursor;
                // Refresh paints the "searching" text and wait cursor before the call, which
                // blocks the UI thread.
                Refresh();
                // When Bajar returns null, Locales is used instead; either way only files for
                // which Envios.Novedad gives a non-null value are kept. A failure is logged, and
                // the USB scan below still runs.
                try { lista.AddRange((Data.Buzon.Bajar() ?? Data.Buzon.Locales()).Where(f => Data.Envios.Novedad(f) != null)); }
                catch (Exception e) { Log.Error(e, "Buscar envíos por internet"); }
                finally { Cursor = Cursors.Default; }
            }
            lista.AddRange(EnvioUtil.BuscarEnUsb("*.vfenvio"));
            // Clearing and then selecting index 0 triggers Revisar on the first file. With nothing
            // found, Vacio shows a message that depends on whether the mailbox is active and
            // whether Buzon.UltimoError is set.
            _archivos.Items.Clear();
            foreach (string a in lista) _archivos.Items.Add(new Archivo { Ruta = a });
            if (lista.Count > 0) _archivos.SelectedIndex = 0;
            else Vacio(Data.Buzon.Activo
                ? "No hay envíos nuevos por internet ni en una USB." + (Data.Buzon.UltimoError != null ? "\nSin conexión al buzón: si la oficina ya lo mandó, use la USB." : "")
                : "No encontré envíos en ninguna USB. Conéctela y presione «Buscar en USB», o elija «Otro archivo».");
        }

        private void Otro()
        {
            // The filter limits the choice to *.vfenvio files.
            string f = EnvioUtil.PedirArchivo(this, "Elija el envío de la oficina", "Envío de VentaFácil (*.vfenvio)|*.vfenvio");
            if (f != null) Abrir(f);
        }

        /// <summary>
        /// Puts the form into an empty state: the preview is cleared, Apply is disabled, and the
        /// text is shown in red when error is true, otherwise in grey.
        /// </summary>
        private void Vacio(string texto, bool error = false)
        {
            _resultado = null;
            _ruta = null;
            _grid.Rows.Clear();
            _datos.Text = "";
            _alertas.Visible = false;
            _aplicar.Enabled = false;
            _resumen.ForeColor = error ? Tema.Rojo : Tema.Humo;
            _resumen.Text = texto;
        }

        private void Revisar(string ruta)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // The preview comes from Envios.Revisar; _resultado and _ruta are set only after
                // it returns, so a throwing review never leaves a stale path ready to apply.
                ResultadoEnvio r = Envios.Revisar(ruta);
                _resultado = r;
                _ruta = ruta;
                _datos.Text = "Envío " + r.Num + "  ·  " + r.Oficina + "  ·  lo hizo " + r.Usuario + " el " + r.Fecha;
                EnvioUtil.Llenar(_grid, r.Lineas);
                // A shipment already applied can be viewed but not applied again.
                _aplicar.Enabled = !r.YaAplicado;
                // Grey when already applied, red when any line is a problem, blue otherwise.
                _resumen.ForeColor = r.YaAplicado ? Tema.Humo : (r.Problemas > 0 ? Tema.Rojo : Tema.Azul);
                _resumen.Text = r.YaAplicado ? "Este envío ya se había aplicado. No hay nada que hacer." : r.Resumen;
                _alertas.Visible = r.Alertas.Count > 0;
                // Un envío ya aplicado igual deja su acuse para la oficina.
                if (r.YaAplicado) DejarAcuse(ruta);
                // The alert text is always filled, but the box is visible only when there are
                // alerts.
                _alertas.Text = "REVISE ANTES DE APLICAR:\r\n" + string.Join("\r\n", r.Alertas.ToArray());
            }
            catch (Exception e)
            {
                // EnvioInvalidoException and InvalidOperationException are treated as expected
                // rejections and not logged; every exception's message is shown in red through
                // Vacio.
                if (!(e is EnvioInvalidoException || e is InvalidOperationException)) Log.Error(e, "Revisar envío");
                Vacio(e.Message, true);
                // Si falta un envío anterior, igual se deja el acuse para la oficina.
                if (e.Message.StartsWith("Falta un envío")) DejarAcuse(ruta);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Si el envío vino del buzón, lo pide por internet; si no, escribe el acuse junto al envío. Devuelve la ruta si se escribió.
        /// </summary>
        private static string DejarAcuse(string ruta)
        {
            // For a mailbox file, DejarAcuse asks the mailbox to send (Buzon.Pedir) and returns
            // null, so a null result does not by itself mean failure; Aplicar tells the two apart
            // with EsDelBuzon.
            if (Data.Buzon.EsDelBuzon(ruta)) { Data.Buzon.Pedir(); return null; }
            try
            {
                // Nothing is written while oficina_id is empty, the same check the report buttons
                // use to say no shipment has been applied yet. Errors are logged and give null.
                if (Envios.Dato("oficina_id") == "") return null;
                return Envios.EscribirAcuse(Path.GetDirectoryName(ruta));
            }
            catch (Exception e) { Log.Error(e, "Acuse del envío"); return null; }
        }

        private void Aplicar()
        {
            // Apply only acts on a successful preview.
            if (_resultado == null || _ruta == null) return;
            // La clave es de un administrador (solo_admin).
            if (_resultado.PrimerEnvio)
            {
                // Un administrador confirma la oficina antes de que esta caja quede atada a ella.
                if (Ui.Autorizar("solo_admin", "Primer envío: un administrador confirma la oficina") == null) return;
                if (!Ui.Confirmar("Es el primer envío de la oficina «" + _resultado.Oficina + "».\n\n" +
                    "Desde ahora esta caja solo aceptará envíos de esa oficina.\n¿Es correcto?", "VentaFácil")) return;
            }
            else if (Config.Actual.EnviosPedirClave && Ui.Autorizar("solo_admin", "Aplicar envío: clave de un administrador") == null) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // Disabling the button keeps a second click from applying twice while the work
                // runs.
                _aplicar.Enabled = false;
                ResultadoEnvio nuevo = Envios.Aplicar(_ruta, Sesion.Usuario.Id, Sesion.Usuario.Nombre);
                // Se avisa a la oficina por el buzón si hay internet; si no, el acuse queda en la USB.
                string enUsb = DejarAcuse(_ruta);
                // MandarAcuse is only tried when the mailbox is active; if it fails, Buzon.Pedir
                // is called.
                bool porBuzon = Data.Buzon.Activo && Data.Buzon.MandarAcuse();
                if (Data.Buzon.Activo && !porBuzon) Data.Buzon.Pedir();
                Cursor = Cursors.Default;
                // The closing note is picked in this order: sent by mailbox, written to USB (enUsb
                // not null), file came from the mailbox, or the acknowledgement could not be
                // written. In every case the shipment is reported as applied.
                Ui.Info(nuevo.YaAplicado ? "Este envío ya se había aplicado." :
                    "Envío " + nuevo.Num + " aplicado:\n\n" + nuevo.Resumen +
                    (porBuzon ? "\n\nLa oficina ya tiene el aviso por internet, con las ventas y existencias."
                              : enUsb != null ? "\n\nSe dejó el acuse en la USB, con las ventas y existencias. Regrésela a la oficina."
                              : Data.Buzon.EsDelBuzon(_ruta) ? "\n\nNo hubo internet para avisar a la oficina; se intentará solo más tarde. El envío SÍ quedó aplicado."
                              : "\n\nNo se pudo dejar el acuse en la USB (¿está protegida o se sacó?). El envío SÍ quedó aplicado."), "Envío");
                // Setting DialogResult closes the modal dialog.
                DialogResult = DialogResult.OK;
            }
            catch (Exception e)
            {
                Cursor = Cursors.Default;
                Ui.Error(e, "No se aplicó nada del envío");
                // After a failure, the file is reviewed again so the preview and the Apply button
                // show its current state.
                Revisar(_ruta);
            }
        }

        private class Archivo
        {
            public string Ruta;
            /// <summary>
            /// Shows the file name plus "por internet" for mailbox files or the drive root
            /// otherwise; for example "E:\a.vfenvio" shows as "a.vfenvio    (E:\)".
            /// </summary>
            public override string ToString() { return Path.GetFileName(Ruta) + "    (" + (Data.Buzon.EsDelBuzon(Ruta) ? "por internet" : Path.GetPathRoot(Ruta)) + ")"; }
        }
    }

    /// <summary>
    /// Los envíos que esta caja ha recibido: qué trajo cada uno, cuándo y por quién, y el botón para deshacerlo.
    /// </summary>
    public class SeccionEnviosTienda : UserControl
    {
        private readonly DataGridView _grid;
        private readonly DataGridView _det;
        /// <summary>
        /// Holds Envios.Recibidos in the order returned. Deshacer takes the first entry still
        /// marked APLICADO from it, and Cargar shows the first entry's detail.
        /// </summary>
        private List<EnvioRecibido> _lista = new List<EnvioRecibido>();

        public SeccionEnviosTienda()
        {
            BackColor = Tema.Crema;
            _det = EnvioUtil.GridLineas();
            _grid = AdminUtil.Grid();
            _grid.Columns.Add(Ui.Columna("n", "Envío", 8, true));
            _grid.Columns.Add(Ui.Columna("f", "Aplicado", 18));
            _grid.Columns.Add(Ui.Columna("u", "Por", 16));
            _grid.Columns.Add(Ui.Columna("r", "Qué trajo", 46));
            _grid.Columns.Add(Ui.Columna("e", "Estado", 12));
            _grid.Dock = DockStyle.Top;
            _grid.Height = 220;
            _grid.SelectionChanged += delegate
            {
                // Mono clears the selection while it disposes the grids (the detail goes first).
                if (Disposing || IsDisposed) return;
                EnvioRecibido e = Elegido();
                // The detail grid follows the selected shipment and is cleared when no row is
                // selected.
                if (e != null) EnvioUtil.Llenar(_det, Envios.Detalle(e.Orden));
                else _det.Rows.Clear();
            };
            Controls.Add(_det);
            Controls.Add(_grid);

            var bar = AdminUtil.Barra();
            bar.Controls.Add(AdminUtil.BotonBarra("Recibir envío", delegate
            {
                // The dialog is modal, and Cargar runs whatever the outcome, so a newly applied
                // shipment shows up in the list.
                using (var f = new FormRecibirEnvio(null)) f.ShowDialog(FindForm());
                Cargar();
            }, ancho: 140, principal: true));
            Button deshacer = AdminUtil.BotonBarra("Deshacer el último", delegate { Deshacer(); }, ancho: 165);
            Tema.BotonPeligro(deshacer);
            bar.Controls.Add(deshacer);
            // Internet primero: el camino bueno es que el reporte le llegue solo a la oficina. Sin internet, se guarda en USB.
            if (Data.Buzon.Activo)
                bar.Controls.Add(AdminUtil.BotonBarra("Mandar reporte", delegate
                {
                    // Without oficina_id there is nothing to report yet.
                    if (Envios.Dato("oficina_id") == "") { Ui.Aviso("Todavía no se ha aplicado ningún envío.", "VentaFácil"); return; }
                    // On failure, the user is sent to the USB path along with the mailbox's last
                    // error.
                    if (!MandarPorInternet())
                        Ui.Aviso("No hubo conexión con el buzón:\n" + Data.Buzon.UltimoError + "\n\nUse «Guardar reporte…» y llévelo en la USB.", "VentaFácil");
                }, ancho: 150));
            bar.Controls.Add(AdminUtil.BotonBarra("Guardar reporte…", delegate { Acuse(); }, ancho: 150));
            Controls.Add(bar);

            Load += delegate { Cargar(); };
        }

        private EnvioRecibido Elegido()
        {
            return _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as EnvioRecibido;
        }

        private void Cargar()
        {
            try
            {
                // The list is read before the grids are cleared, so if Envios.Recibidos throws,
                // the rows on screen stay as they were.
                _lista = Envios.Recibidos();
                _det.Rows.Clear();
                _grid.Rows.Clear();
                foreach (EnvioRecibido e in _lista)
                {
                    int i = _grid.Rows.Add(e.Num, e.Fecha, e.Usuario, e.Resumen, e.Estado == "APLICADO" ? "Aplicado" : "Deshecho");
                    _grid.Rows[i].Tag = e;
                    if (e.Estado != "APLICADO") _grid.Rows[i].DefaultCellStyle.ForeColor = Tema.Humo;
                }
                // The first entry's lines are filled in directly once all rows are added.
                if (_lista.Count > 0) EnvioUtil.Llenar(_det, Envios.Detalle(_lista[0].Orden));
                return;
            }
            catch (Exception e) { Ui.Error(e, "Envíos recibidos"); }
        }

        private void Deshacer()
        {
            // Entries already undone are skipped; with none left, the user is told there is
            // nothing to undo.
            EnvioRecibido e = _lista.FirstOrDefault(x => x.Estado == "APLICADO");
            if (e == null) { Ui.Aviso("No hay envíos por deshacer.", "VentaFácil"); return; }
            // Undo needs an administrator key and then a confirmation that shows the shipment's
            // summary.
            if (Ui.Autorizar("solo_admin", "Deshacer envío: clave de un administrador") == null) return;
            if (!Ui.Confirmar("Se revertirá el envío " + e.Num + ":\n\n" + e.Resumen +
                "\n\nLas ventas no se tocan. Lo que se haya cambiado después se respeta.\n¿Continuar?", "VentaFácil")) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // Envios.Deshacer returns descriptions of items it could not revert. At most 12
                // are listed and the rest are counted: for example, 15 items show 12 lines and "…
                // y 3 más".
                List<string> sinCambiar = Envios.Deshacer(e.Orden, Sesion.Usuario.Id);
                Cursor = Cursors.Default;
                Ui.Info("Envío " + e.Num + " deshecho." + (sinCambiar.Count == 0 ? "" :
                    "\n\nNo se pudo revertir:\n" + string.Join("\n", sinCambiar.Take(12).ToArray()) + (sinCambiar.Count > 12 ? "\n… y " + (sinCambiar.Count - 12) + " más" : "")) +
                    "\n\nGuarde el reporte en la USB y llévelo a la oficina para que lo sepa.", "Envío");
            }
            catch (Exception ex) { Ui.Error(ex, "No se deshizo nada"); }
            finally { Cursor = Cursors.Default; }
            // The list is reloaded after success or failure so the states on screen match the
            // stored ones.
            Cargar();
        }

        private void Acuse()
        {
            if (Envios.Dato("oficina_id") == "") { Ui.Aviso("Todavía no se ha aplicado ningún envío.", "VentaFácil"); return; }
            // FindForm supplies the owner window for the folder picker.
            GuardarReporte(FindForm());
        }

        /// <summary>Manda el reporte a la oficina por internet. Devuelve si fue.</summary>
        public static bool MandarPorInternet()
        {
            // Static so other screens can call it. It returns false when the mailbox is inactive
            // or MandarAcuse fails or throws (logged), and the caller shows the failure message.
            // Cursor.Current is used because there is no form instance.
            if (!Data.Buzon.Activo) return false;
            Cursor.Current = Cursors.WaitCursor;
            bool ok;
            try { ok = Data.Buzon.MandarAcuse(); }
            catch (Exception e) { Log.Error(e, "Mandar reporte"); ok = false; }
            finally { Cursor.Current = Cursors.Default; }
            if (ok) Ui.Listo("Reporte mandado a la oficina por internet");
            return ok;
        }

        /// <summary>El reporte de vuelta a la oficina, guardado en una carpeta o USB.</summary>
        public static void GuardarReporte(IWin32Window dueno)
        {
            // The picker opens on the first USB if present; cancelling does nothing.
            string carpeta = EnvioUtil.PedirCarpeta(dueno, "¿En qué USB o carpeta guardo el reporte para la oficina?");
            if (carpeta == null) return;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // EscribirAcuse returns the path of the written file, which is shown to the user.
                string f = Envios.EscribirAcuse(carpeta);
                Cursor.Current = Cursors.Default;
                Ui.Info("Reporte guardado:\n" + f + "\n\nLleve la USB a la oficina.", "VentaFácil");
            }
            catch (Exception e) { Cursor.Current = Cursors.Default; Ui.Error(e, "Guardar reporte"); }
        }
    }
}
