/*
 * Two admin screens for moving catalog changes between the office and the store's register.
 * SeccionEnviosOficina lists what is pending and the history of envíos, and builds a new envío
 * either into a USB folder or through Buzon when it is active. Before an envío is built, any acuse
 * found on the USB or in the mailbox is read first, so changes the store already has no longer
 * count as pending. After each action it calls Cargar to refill both grids. SeccionEnlace builds
 * its layout once from the machine's role (office, store or neither) and calls Repintar to rebuild
 * it when that role changes; Config edits go through Copia then Guardar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Admin
{
    /// <summary>Pestaña "Envíos a la tienda" (oficina): arma un paquete con los cambios del catálogo
    /// para llevarlo en USB o mandarlo por internet.</summary>
    public class SeccionEnviosOficina : UserControl
    {
        private readonly Label _resumen;
        /// <summary>
        /// Shown only when VistaPendientes returns alerts; Cargar toggles Visible on each refresh.
        /// </summary>
        private readonly TextBox _alertas;
        /// <summary>
        /// Filled by EnvioUtil.Llenar from the pending lines; it is read-only here.
        /// </summary>
        private readonly DataGridView _pend;
        /// <summary>
        /// Each row carries its EnvioHecho in Tag, which Elegido reads back for the history
        /// buttons.
        /// </summary>
        private readonly DataGridView _hist;

        public SeccionEnviosOficina()
        {
            BackColor = Tema.Crema;

            var tabs = new TabControl { Dock = DockStyle.Fill, Font = Tema.Negrita, Padding = new System.Drawing.Point(14, 6) };

            // --- Por enviar ---
            var t1 = new TabPage("Por enviar") { BackColor = Tema.Crema };
            _pend = EnvioUtil.GridLineas();
            t1.Controls.Add(_pend);
            // Docked to the bottom and hidden until Cargar finds alerts, so the grid above keeps
            // the full height when there are none.
            _alertas = new TextBox
            {
                Dock = DockStyle.Bottom, Height = 90, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BackColor = System.Drawing.Color.FromArgb(255, 247, 214),
                Font = Tema.Normal, Visible = false
            };
            t1.Controls.Add(_alertas);
            _resumen = new Label
            {
                Dock = DockStyle.Top, Height = 60, Font = Tema.Mediana, ForeColor = Tema.Azul,
                Padding = new Padding(8, 6, 8, 0)
            };
            t1.Controls.Add(_resumen);
            tabs.TabPages.Add(t1);

            // --- Historial ---
            var t2 = new TabPage("Historial") { BackColor = Tema.Crema };
            _hist = AdminUtil.Grid();
            _hist.Columns.Add(Ui.Columna("n", "Envío", 7, derecha: true));
            _hist.Columns.Add(Ui.Columna("f", "Creado", 16, derecha: false));
            _hist.Columns.Add(Ui.Columna("u", "Por", 13, derecha: false));
            _hist.Columns.Add(Ui.Columna("r", "Qué lleva", 40, derecha: false));
            _hist.Columns.Add(Ui.Columna("e", "En la tienda", 24, derecha: false));
            _hist.Columns.Add(Ui.Columna("p", "Problemas", 9, derecha: true));
            // RowIndex is -1 for a double-click on the column header, which is ignored.
            _hist.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) VerProblemas(); };
            t2.Controls.Add(_hist);
            var barh = AdminUtil.Barra();
            barh.Controls.Add(AdminUtil.BotonBarra("Ver problemas", (s, e) => VerProblemas(), 140));
            barh.Controls.Add(AdminUtil.BotonBarra("Volver a enviar desde este", (s, e) => Reenviar(), 220));
            barh.Controls.Add(AdminUtil.BotonBarra("Guardar en USB…", (s, e) => CopiarAUsb(), 160));
            t2.Controls.Add(barh);
            tabs.TabPages.Add(t2);
            // The Fill tab control is added before the toolbar and title, so WinForms docks those
            // edge controls first and the tabs take the space that remains.
            Controls.Add(tabs);

            var bar = AdminUtil.Barra();
            // The label is picked once, when the control is built; Crear checks Buzon.Activo again
            // at click time to choose between USB and internet.
            bar.Controls.Add(AdminUtil.BotonBarra(Buzon.Activo ? "Mandar envío" : "Crear envío…", (s, e) => Crear(), 140, principal: true));
            bar.Controls.Add(AdminUtil.BotonBarra("Leer acuse…", (s, e) => LeerAcuse(), 130));
            // Pulls any new store report with notices shown before reloading, so the pending count
            // reflects the store's latest acuse.
            bar.Controls.Add(AdminUtil.BotonBarra("Actualizar", (s, e) => { TraerReporte(true); Cargar(); }, 110));
            Controls.Add(bar);
            Controls.Add(AdminUtil.TituloSeccion("Envíos a la tienda  ·  " + Envios.Dato("negocio")));
            // The first fill waits for Load, so the Envios queries run after the control is
            // created rather than in the constructor.
            Load += (s, e) => Cargar();
        }

        /// <summary>
        /// Refreshes both tabs from Envios; any exception is shown through Ui.Error and leaves the
        /// grids as far as they got.
        /// </summary>
        private void Cargar()
        {
            try
            {
                ResultadoEnvio r = Envios.VistaPendientes();
                long pend, yaEnviados;
                // pend counts all pending changes; yaEnviados counts those already sent without an
                // acuse, which only adds the explanatory note.
                Envios.ContarPendientes(out pend, out yaEnviados);
                EnvioUtil.Llenar(_pend, r.Lineas);
                // With nothing pending the fixed message replaces r.Resumen, even if
                // VistaPendientes produced one.
                _resumen.Text = pend == 0
                    ? "No hay nada por enviar."
                    : r.Resumen + (yaEnviados > 0 ? "\n(incluye lo que ya se mandó y aún no tiene acuse; en la tienda no se aplica dos veces)" : "");
                _alertas.Visible = r.Alertas.Count > 0;
                // The text is set even when the box stays hidden; it only shows once Alertas has
                // entries.
                _alertas.Text = "REVISE ANTES DE ENVIAR:\r\n" + string.Join("\r\n", r.Alertas.ToArray());
                // Cleared first so repeated calls do not duplicate history rows.
                _hist.Rows.Clear();
                foreach (EnvioHecho h in Envios.Hechos())
                {
                    // One problem per line of Problemas: "a\nb" gives 2, and the empty string
                    // gives 0 and a blank cell.
                    int nprob = h.Problemas == "" ? 0 : h.Problemas.Split('\n').Length;
                    // State column: "CREADO" shows "Sin acuse", "APLICADO" shows "Aplicado" plus
                    // h.Aplicado, and any other state shows "Deshecho" plus h.Aplicado.
                    int i = _hist.Rows.Add(new object[] { h.Num, h.Fecha, h.Usuario, h.Resumen,
                        h.Estado == "CREADO" ? "Sin acuse" : (h.Estado == "APLICADO" ? "Aplicado " + h.Aplicado : "Deshecho " + h.Aplicado),
                        nprob == 0 ? "" : nprob.ToString() });
                    _hist.Rows[i].Tag = h;
                    // Rows with reported problems are drawn in red so they stand out in the
                    // history.
                    if (nprob > 0) _hist.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
                }
            }
            catch (Exception ex) { Ui.Error(ex, "Envíos"); }
        }

        /// <summary>Consulta el buzón (antes de mandar un envío y al pulsar Actualizar):
        /// si llegó un reporte nuevo de la tienda, lo aplica, para no mandar dos veces lo mismo.</summary>
        private void TraerReporte(bool avisar)
        {
            // With the mailbox off there is nothing to fetch, and no notice is shown even when
            // avisar is true.
            if (!Buzon.Activo) return;
            try
            {
                // Bajar runs on the UI thread, so the wait cursor is the only feedback while it
                // downloads.
                this.Cursor = Cursors.WaitCursor;
                List<string> bajados = Buzon.Bajar();
                this.Cursor = Cursors.Default;
                // A null list means the download failed; the reason comes from Buzon.UltimoError
                // and is shown only when avisar is set.
                if (bajados == null) { if (avisar) Ui.Aviso("No hubo conexión con el buzón:\n" + Buzon.UltimoError, "VentaFácil"); return; }
                // Only the first downloaded file that AcuseNuevo accepts is read; any others are
                // left for a later call.
                string acuse = bajados.FirstOrDefault(Envios.AcuseNuevo);
                if (acuse != null) { Envios.LeerAcuse(acuse); if (avisar) Ui.Listo("Llegó el reporte de la tienda"); }
                else if (avisar) Ui.Listo("No hay reportes nuevos de la tienda");
            }
            catch (Exception ex)
            {
                // Reset here too, because Bajar or LeerAcuse may throw before the cursor was
                // restored. The error is always logged but only shown when avisar is set.
                this.Cursor = Cursors.Default;
                Log.Error(ex, "Reporte por internet");
                if (avisar) Ui.Error(ex, "Leer el reporte de la tienda");
            }
        }

        private void Crear()
        {
            long pend, yaEnviados;
            // Checked before asking for a folder, so the user is not prompted when there is
            // nothing to send.
            Envios.ContarPendientes(out pend, out yaEnviados);
            if (pend == 0) { Ui.Aviso("No hay cambios por enviar.", "VentaFácil"); return; }
            // With the mailbox active the USB flow below is skipped entirely.
            if (Buzon.Activo) { CrearPorInternet(); return; }
            string carpeta = EnvioUtil.PedirCarpeta(this.FindForm(), "¿En qué USB o carpeta guardo el envío?");
            // Null means the folder dialog was cancelled.
            if (carpeta == null) return;
            try
            {
                // Si la USB trae un acuse atrasado, se lee antes,
                // para no mandar dos veces lo que la tienda ya recibió.
                foreach (string f in Directory.GetFiles(carpeta, "*.vfacuse"))
                {
                    // Each acuse file is tried on its own, and only one newer than the last one read
                    // counts (as for the mailbox and VigiaUsb), so the acuse that stays on the USB
                    // does not undo «Volver a enviar desde este». A file AcuseNuevo cannot read is
                    // skipped; one that LeerAcuse then refuses is logged and reported. Neither stops
                    // the other files or the creation of the envío.
                    try { if (Envios.AcuseNuevo(f)) Envios.LeerAcuse(f); } catch (Exception exa) { Log.Error(exa, "Acuse al crear envío"); Ui.Aviso("El acuse de la USB no se usó:\n\n" + exa.Message, "VentaFácil"); }
                }
                // Counted again because the acuses just read may have cleared everything that was
                // pending.
                Envios.ContarPendientes(out pend, out yaEnviados);
                if (pend == 0) { Ui.Info("Según el acuse de la USB, la tienda ya tiene todo. No hace falta otro envío.", "VentaFácil"); Cargar(); return; }
                ResultadoEnvio r = Envios.VistaPendientes();
                if (r.Alertas.Count > 0)
                {
                    // At most eight alerts are listed, followed by "…" when there are more;
                    // declining returns without reloading.
                    if (!Ui.Confirmar("Hay " + r.Alertas.Count + " avisos en este envío:\n\n" + string.Join("\n", r.Alertas.Take(8).ToArray()) + (r.Alertas.Count > 8 ? "\n…" : "") + "\n\n¿Crear el envío de todos modos?", "VentaFácil"))
                        return;
                }
                // Envios.Crear returns the path of the file written in the chosen folder, which is
                // shown to the user.
                string ruta = Envios.Crear(carpeta, Sesion.Usuario.Nombre);
                Ui.Info("Envío guardado:\n" + ruta + "\n\n" + r.Resumen + "\n\nEn la caja: F2 Turno → Recibir envío.", "Envío");
            }
            catch (Exception ex) { Ui.Error(ex, "No se creó el envío"); }
            // Runs after a created envío or a caught error; the early returns above skip it,
            // except the all-delivered case, which reloads itself.
            Cargar();
        }

        /// <summary>Arma el envío como siempre y lo manda a la casilla del buzón. Si no se puede
        /// mandar (sin conexión), el archivo queda guardado en esta computadora y se ofrece
        /// copiarlo a una USB en el momento.</summary>
        private void CrearPorInternet()
        {
            try
            {
                // Reads any waiting store report silently first, so changes the store already
                // applied are not sent again.
                TraerReporte(false);
                long pend, yaEnviados;
                Envios.ContarPendientes(out pend, out yaEnviados);
                if (pend == 0) { Ui.Info("Según el último reporte de la tienda, ya tiene todo. No hace falta otro envío.", "VentaFácil"); Cargar(); return; }
                ResultadoEnvio r = Envios.VistaPendientes();
                // Same eight-alert preview as the USB route; declining returns without reloading.
                if (r.Alertas.Count > 0 && !Ui.Confirmar("Hay " + r.Alertas.Count + " avisos en este envío:\n\n" + string.Join("\n", r.Alertas.Take(8).ToArray()) + (r.Alertas.Count > 8 ? "\n…" : "") + "\n\n¿Mandar el envío de todos modos?", "VentaFácil"))
                    return;
                this.Cursor = Cursors.WaitCursor;
                bool enviado;
                // Returns the path of the copy saved on this computer, whether or not the upload
                // worked; enviado tells which.
                string guardado = Buzon.MandarEnvio(Sesion.Usuario.Nombre, out enviado);
                this.Cursor = Cursors.Default;
                // The number is taken from the first entry of Hechos and treated as the envío just
                // created.
                long num = Envios.Hechos()[0].Num;
                if (enviado)
                {
                    Ui.Info("Envío " + num + " mandado por internet.\n\n" + r.Resumen + "\n\nLa caja lo verá en unos minutos: le sale un aviso amarillo, o en F2 Turno → Recibir envío.", "Envío");
                }
                else
                {
                    Ui.Aviso("El envío " + num + " quedó guardado en esta computadora, pero no se pudo mandar por internet:\n" + Buzon.UltimoError +
                        "\n\nSe volverá a intentar solo. Si urge, guárdelo en una USB.", "VentaFácil");
                    // When the upload failed, the saved copy can be put on a USB straight away;
                    // cancelling the dialog leaves it only on this computer.
                    string dest = EnvioUtil.PedirCarpeta(this.FindForm(), "¿En qué USB guardo el envío " + num + "?");
                    // The copy overwrites a file with the same name already in the destination.
                    if (dest != null) { File.Copy(guardado, Path.Combine(dest, Path.GetFileName(guardado)), true); Ui.Listo("Envío guardado en la USB"); }
                }
            }
            catch (Exception ex)
            {
                // Reset in case MandarEnvio or the copy threw while the wait cursor was on.
                this.Cursor = Cursors.Default;
                Ui.Error(ex, "No se creó el envío");
            }
            Cargar();
        }

        private void CopiarAUsb()
        {
            EnvioHecho h = Elegido();
            if (h == null) return;
            // The "?? ''" keeps Path.Combine from receiving null; the null or empty case is then
            // caught by the check below.
            string origen = Path.Combine(Buzon.Local, "salida", h.Archivo ?? "");
            // Without a file name or a local file in Buzon.Local\salida, the envío is treated as
            // one written straight to a USB.
            if (string.IsNullOrEmpty(h.Archivo) || !File.Exists(origen))
            {
                Ui.Aviso("El envío " + h.Num + " se guardó directo en una USB; no hay copia en esta computadora.\n\nSi hace falta, use «Volver a enviar desde este».", "VentaFácil");
                return;
            }
            string carpeta = EnvioUtil.PedirCarpeta(this.FindForm(), "¿En qué USB guardo el envío " + h.Num + "?");
            if (carpeta == null) return;
            // Overwrites an existing file with the same name; errors are shown and do not reload
            // the grids.
            try { File.Copy(origen, Path.Combine(carpeta, Path.GetFileName(origen)), true); Ui.Listo("Envío " + h.Num + " guardado en la USB"); }
            catch (Exception ex) { Ui.Error(ex, "Guardar en USB"); }
        }

        private void LeerAcuse()
        {
            // When exactly one acuse is found on a USB it is used directly; with none or several,
            // the user picks the file.
            List<string> cands = EnvioUtil.BuscarEnUsb("*.vfacuse");
            string ruta = cands.Count == 1 ? cands[0] : EnvioUtil.PedirArchivo(this.FindForm(), "Elija el acuse de la tienda", "Acuse de VentaFácil (*.vfacuse)|*.vfacuse");
            if (ruta == null) return;
            // LeerAcuse returns the text shown to the user; Cargar then refreshes the pending
            // count and history.
            try { Ui.Nota(Envios.LeerAcuse(ruta), "Acuse"); }
            catch (Exception ex) { Ui.Error(ex, "Leer acuse"); }
            Cargar();
        }

        private EnvioHecho Elegido()
        {
            // CurrentRow is null when the history grid is empty; a row without an EnvioHecho in
            // its Tag also yields null.
            return (_hist.CurrentRow != null) ? _hist.CurrentRow.Tag as EnvioHecho : null;
        }

        private void VerProblemas()
        {
            EnvioHecho h = Elegido();
            if (h == null) return;
            // Blank lines are added between problems so each one reads as its own paragraph.
            Ui.Info(h.Problemas == "" ? "El envío " + h.Num + " no tiene problemas reportados." : h.Problemas.Replace("\n", "\n\n"), "Envío " + h.Num);
        }

        private void Reenviar()
        {
            EnvioHecho h = Elegido();
            if (h == null) return;
            if (!Ui.Confirmar("Se volverá a incluir en el próximo envío todo desde el envío " + h.Num + ".\n\nEn la tienda no se duplica: se salta lo que ya tiene.\n¿Continuar?", "VentaFácil"))
                return;
            // Envios.Reenviar takes the envío's Id; the grids reload even if it fails.
            try { Envios.Reenviar(h.Id); } catch (Exception ex) { Ui.Error(ex, "Volver a enviar"); }
            Cargar();
        }
    }

    /// <summary>Pestaña "Enlace" del Admin: crear en la caja el archivo de enlace, convertir este equipo
    /// en oficina, configurar el envío por internet y quitar el enlace.</summary>
    public class SeccionEnlace : UserControl
    {
        /// <summary>
        /// The layout is built once from the role at construction; role changes call Repintar to
        /// rebuild the section.
        /// </summary>
        public SeccionEnlace()
        {
            BackColor = Tema.Crema;
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            Controls.Add(panel);

            bool oficina = Envios.EsOficina;
            bool tienda = Envios.EsTienda;
            // "enlazado" = la caja ya conoce a su oficina.
            bool enlazado = Envios.Dato("oficina_id") != "";
            // Running vertical position: each block adds its own height, so blocks appear only for
            // the roles that match.
            int y = 16;
            panel.Controls.Add(Ui.Etiqueta(
                oficina ? "Este equipo es la OFICINA de: " + Envios.Dato("negocio")
                : tienda ? (enlazado ? "Esta caja está enlazada con su oficina." : "Esta caja ya sacó su archivo de enlace. Falta recibir el primer envío.")
                : "Este equipo es una caja normal (sin enlazar).", 16, y, Tema.Mediana, Tema.Azul));
            y += 44;

            // Applies to the store and to an unlinked register alike, anything that is not the
            // office.
            if (!oficina)
            {
                panel.Controls.Add(Ui.Etiqueta(
                    "EN LA CAJA de la tienda: guarde en la USB el archivo con el que la oficina se enlaza.\n" +
                    "Lleva una copia del catálogo; queda protegido con la contraseña que usted ponga.", 16, y, null, Tema.Humo));
                y += 52;
                panel.Controls.Add(Ui.Boton("1. Crear archivo de enlace…", 16, y, 280, 42,
                    (s, e) => CrearEnlace(), principal: true));
                y += 56;
                var chk = new CheckBox { Text = "Pedir la clave de un administrador para aplicar cada envío", Left = 16, Top = y, AutoSize = true, Font = Tema.Normal, Checked = Config.Actual.EnviosPedirClave };
                // Changes go to a copy of Config.Actual that is then saved, rather than editing
                // the live settings directly.
                chk.CheckedChanged += (s, e) => { try { var c = Config.Actual.Copia(); c.EnviosPedirClave = chk.Checked; c.Guardar(); } catch (Exception ex) { Ui.Error(ex, "Guardar"); } };
                panel.Controls.Add(chk);
                y += 56;
            }

            // Conversion is offered only to a machine that is neither office nor store.
            if (!oficina && !tienda)
            {
                panel.Controls.Add(Ui.Etiqueta(
                    "EN LA COMPUTADORA DE LA OFICINA (instalación nueva, sin ventas): abra el archivo de enlace de la tienda.", 16, y, null, Tema.Humo));
                y += 30;
                panel.Controls.Add(Ui.Boton("2. Convertir este equipo en la oficina…", 16, y, 320, 42,
                    (s, e) => { if (Convertir(this.FindForm())) Repintar(); }, principal: false));
                y += 70;
            }

            if (oficina)
            {
                panel.Controls.Add(Ui.Etiqueta(
                    "Los cambios del Catálogo se anotan solos. La mercancía se captura en F4 Almacén → Llegó mercancía.\n" +
                    "En la oficina no se cobra. Las existencias y ventas de la tienda se ven en F5 Resultados, según su último reporte.\n" +
                    "Las existencias que vengan en un Excel o CSV de productos YA dados de alta no viajan; use Llegó mercancía.",
                    16, y, null, Tema.Humo));
                y += 84;
                panel.Controls.Add(Ui.Etiqueta(
                    "Si cambia de computadora o restaura un respaldo viejo aquí, hay que volver a enlazar con la tienda.",
                    16, y, null, Tema.Humo));
                y += 40;
            }

            if (oficina || tienda)
            {
                panel.Controls.Add(Ui.Etiqueta("Por internet", 16, y, Tema.Mediana, Tema.Azul));
                y += 36;
                var red = new CheckBox { Text = "Mandar y recibir también por internet (la USB sigue sirviendo igual)", Left = 16, Top = y, AutoSize = true, Font = Tema.Normal, Checked = Config.Actual.EnviosInternet };
                panel.Controls.Add(red);
                y += 40;
                var estado = new EtiquetaEstado { Left = 16, Top = y, Width = 720, Height = 34, AutoSize = false,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = Tema.Normal };
                panel.Controls.Add(estado);
                // Status order: internet off first; then a last success with no error (green, with
                // the time as HH:mm); then any error (red); otherwise just switched on (blue).
                Action pintar = () =>
                {
                    if (!Config.Actual.EnviosInternet) { estado.ForeColor = Tema.Humo; estado.Text = "Apagado: los envíos van solo en la USB."; }
                    else if (Buzon.UltimaBien.HasValue && Buzon.UltimoError == null) { estado.ForeColor = Tema.Verde; estado.Text = "Conectado. Última revisión: " + Buzon.UltimaBien.Value.ToString("HH:mm") + ". Se revisa cada 10 minutos."; }
                    else if (Buzon.UltimoError != null) { estado.ForeColor = Tema.Rojo; estado.Text = "Sin conexión: se usa la USB. (" + Buzon.UltimoError + ")"; }
                    else { estado.ForeColor = Tema.Azul; estado.Text = "Activado. Se revisa al abrir y cada 10 minutos."; }
                };
                pintar();
                // The setting is saved first and the status repainted afterwards, so pintar reads
                // the new value from Config.Actual.
                red.CheckedChanged += (s, e) => { try { var c = Config.Actual.Copia(); c.EnviosInternet = red.Checked; c.Guardar(); pintar(); } catch (Exception ex) { Ui.Error(ex, "Guardar"); } };
                y += 44;
                panel.Controls.Add(Ui.Boton("Probar conexión", 16, y, 200, 42,
                    (s, e) => {
                        if (!Config.Actual.EnviosInternet) { Ui.Aviso("Primero active «Mandar y recibir también por internet».", "VentaFácil"); return; }
                        // Probar updates Buzon's status, so pintar runs right after it to show the
                        // result before the message appears.
                        this.Cursor = Cursors.WaitCursor; bool ok = Buzon.Probar(); this.Cursor = Cursors.Default; pintar();
                        if (ok) Ui.Listo("Conexión con el buzón: correcta");
                        else Ui.Aviso("No hay conexión con el buzón:\n" + Buzon.UltimoError + "\n\nRevise el internet de esta computadora. Mientras tanto, use la USB.", "VentaFácil");
                    }, principal: false));
                // Placed to the right of the test button, at the same y offset.
                panel.Controls.Add(Ui.Etiqueta("Lo que viaja va cifrado: el buzón no puede leerlo.", 232, y + 11, null, Tema.Humo));
                y += 66;

                // Removing the link is offered to both office and store and is styled as a
                // dangerous action.
                var quitar = Ui.Boton("Quitar el enlace", 16, y, 200, 42,
                    (s, e) => Quitar(), principal: false);
                Tema.BotonPeligro(quitar);
                panel.Controls.Add(quitar);
            }
        }

        // Repinta la sección entera recargando el módulo que la contiene.
        private void Repintar()
        {
            // Walks up the parent chain to the nearest ModuloVista; if none is found, nothing is
            // reloaded.
            var v = this.Parent;
            while (v != null && !(v is ModuloVista)) v = v.Parent;
            // BeginInvoke delays Recargar until the current event handler has returned, instead of
            // reloading from inside it.
            if (v != null) this.BeginInvoke((Action)(() => ((ModuloVista)v).Recargar()));
        }

        private void CrearEnlace()
        {
            // Confirmation is asked only when this register already has a link, since a new file
            // leaves the old office unusable.
            if (Envios.EsTienda && !Ui.Confirmar("Esta caja ya tenía un enlace.\n\nSi crea otro, la oficina anterior deja de servir hasta que se vuelva a enlazar con el archivo nuevo.\n¿Continuar?", "VentaFácil"))
                return;
            // Null means the prompt was cancelled; the key must have at least six characters.
            string clave = Ui.PedirTexto("Contraseña del enlace", "Contraseña (6 o más caracteres):", "", true);
            if (clave == null) return;
            if (clave.Length < 6) { Ui.Aviso("La contraseña debe tener al menos 6 caracteres.", "VentaFácil"); return; }
            // The second entry must match exactly; cancelling it returns null, which reports a
            // mismatch.
            if (Ui.PedirTexto("Contraseña del enlace", "Escríbala otra vez:", "", true) != clave) { Ui.Aviso("Las contraseñas no coinciden.", "VentaFácil"); return; }
            string carpeta = EnvioUtil.PedirCarpeta(this.FindForm(), "¿En qué USB o carpeta guardo el archivo de enlace?");
            if (carpeta == null) return;
            try
            {
                this.Cursor = Cursors.WaitCursor;
                // The timestamp in the name (yyyy-MM-dd_HHmm) keeps link files made on different
                // minutes from overwriting each other.
                string ruta = Path.Combine(carpeta, "ENLACE_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".vfenlace");
                // Returns the number of products written into the link file, which is reported to
                // the user.
                int productos = Envios.CrearEnlace(ruta, clave, Config.Actual.NegocioNombre);
                this.Cursor = Cursors.Default;
                Ui.Info("Archivo de enlace guardado con " + productos + " productos:\n" + ruta + "\n\nÁbralo en la computadora de la oficina y después bórrelo de la USB.", "VentaFácil");
                Repintar();
            }
            catch (Exception ex)
            {
                this.Cursor = Cursors.Default;
                Ui.Error(ex, "No se creó el enlace");
            }
        }

        /// <summary>
        /// Static so it can also be used outside this section; it returns true only on success, and
        /// callers repaint on that.
        /// </summary>
        public static bool Convertir(IWin32Window dueno)
        {
            string ruta = EnvioUtil.PedirArchivo(dueno, "Elija el archivo de enlace de la tienda", "Enlace de VentaFácil (*.vfenlace)|*.vfenlace");
            if (ruta == null) return false;
            if (!Ui.Confirmar("Este equipo será la OFICINA:\n\n• El catálogo de aquí se reemplaza por el de la tienda (antes se guarda un respaldo).\n• Aquí ya no se podrá cobrar.\n\n¿Continuar?", "VentaFácil"))
                return false;
            string clave = Ui.PedirTexto("Contraseña del enlace", "La contraseña que se puso en la caja:", "", true);
            if (clave == null) return false;
            try
            {
                // Uses Cursor.Current because a static method has no control whose Cursor it could
                // set.
                Cursor.Current = Cursors.WaitCursor;
                int productos = Envios.ConvertirEnOficina(ruta, clave);
                SeccionMercancia.Olvidar();
                // The business name carried by the link goes into Config only when it is not
                // empty.
                if (Envios.Dato("negocio") != "")
                {
                    var c = Config.Actual.Copia();
                    c.NegocioNombre = Envios.Dato("negocio");
                    c.Guardar();
                }
                Cursor.Current = Cursors.Default;
                Ui.Info("Listo: este equipo es la oficina, con " + productos + " productos de la tienda.\n\nSalga a Caja (Esc) y vuelva a entrar a F4 Almacén para ver «Llegó mercancía» y «Envíos».", "VentaFácil");
                return true;
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                Ui.Error(ex, "No se convirtió en oficina");
                return false;
            }
        }

        private void Quitar()
        {
            // The warning about unsent changes is added only on the office.
            if (!Ui.Confirmar("Se quita el enlace de este equipo. Productos y ventas no se tocan.\n\nPara volver a usar envíos habrá que enlazar de nuevo" +
                (Envios.EsOficina ? " y lo que no se haya enviado se queda sin mandar" : "") + ".\n¿Continuar?", "VentaFácil"))
                return;
            // Repintar rebuilds the section only if removing the link succeeded.
            try { Envios.QuitarEnlace(); Repintar(); }
            catch (Exception ex) { Ui.Error(ex, "Quitar enlace"); }
        }
    }
}
