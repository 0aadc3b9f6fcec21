/*
 * Builds the two levels of module navigation. BarraModulos is an owner-drawn strip of module tabs
 * with a fading hover background and a sliding active "pill". It reports clicks through Elegido
 * with the item's index and leaves the choice of Activo to the listener. ModuloVista holds an
 * ordered list of views and actions that must be added before Construir. Construir turns them into
 * a row of Ctrl+F buttons. Each time a view is selected, its factory builds a fresh control in
 * place of the previous one, which is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VentaFacil.UI
{
    // La barra de los módulos, con una pastilla que se desliza hasta el activo.

    public class BarraModulos : Control
    {
        /// <summary>
        /// Tecla also names the item's hover animation ("encima" + Tecla), so the fade is tracked
        /// per key text.
        /// </summary>
        private class Modulo
        {
            public string Tecla;
            public string Nombre;
            public float Encima;          // 0 quieto .. 1 con el cursor encima (se anima)
            public bool Visible = true;   // el cajero solo ve lo suyo
        }
        /// <summary>
        /// An item's position in this list is its index for Activo, Mostrar, Visto and Elegido.
        /// Hiding an item does not change the indexes of the others.
        /// </summary>
        private readonly List<Modulo> _items = new List<Modulo>();

        private static readonly Font LetraTecla = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        private static readonly Font LetraNombre = new Font("Segoe UI", 13f, FontStyle.Bold);
        private static readonly Color Realce = Color.FromArgb(0, 58, 134);

        public event Action<int> Elegido;

        /// <summary>
        /// -1 means no item is under the mouse.
        /// </summary>
        private int _sobre = -1;
        private int _activo;
        /// <summary>
        /// _x is only read while _desliza is true. At other times the pill is painted at
        /// Lugar(_activo).
        /// </summary>
        private float _x;          // pastilla activa, animada
        private bool _desliza;

        public BarraModulos()
        {
            // Every animation frame calls Invalidate, so double buffering keeps the repaints from
            // flickering. ResizeRedraw is needed because item widths depend on Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Top;
            Height = 52;
            BackColor = Tema.AzulOscuro;
            TabStop = false;
        }

        public void Agregar(string tecla, string nombre)
        {
            _items.Add(new Modulo { Tecla = tecla, Nombre = nombre });
            Invalidate();
        }

        public int Activo
        {
            get { return _activo; }
            set
            {
                // The slide starts from where the pill is currently drawn. That includes a
                // mid-slide _x, so a second change during a slide continues from there instead of
                // jumping back.
                float desde = _desliza ? _x : Lugar(_activo);
                _activo = value;
                // Before the window handle exists nothing can animate, so the value is stored and
                // the first paint draws the pill straight at its place.
                if (!IsHandleCreated)
                {
                    Invalidate();
                    return;
                }
                _desliza = true;
                _x = desde;
                Animacion.Ejecutar(this, "pastilla", 200, delegate(float p)
                {
                    // The target is recomputed each frame from _activo, so a resize during the 200
                    // ms slide still ends on the right slot. The completion delegate clears
                    // _desliza so later paints use Lugar again.
                    _x = Animacion.Entre(desde, Lugar(_activo), p);
                    Invalidate();
                }, delegate { _desliza = false; Invalidate(); });
            }
        }

        /// <summary>
        /// Out-of-range indexes report false instead of throwing.
        /// </summary>
        public bool Visto(int i) { return i >= 0 && i < _items.Count && _items[i].Visible; }

        public void Mostrar(int i, bool visible)
        {
            // Nothing happens if the visibility is unchanged. Otherwise later items shift
            // position, so the hover state is reset and any slide is stopped. The pill then snaps
            // to the recomputed Lugar(_activo).
            if (i < 0 || i >= _items.Count || _items[i].Visible == visible) return;
            _items[i].Visible = visible;
            _items[i].Encima = 0f;
            _sobre = -1;
            Animacion.Parar(this, "pastilla"); _desliza = false;
            Invalidate();
        }

        /// <summary>
        /// Never below 1, so Ancho cannot divide by zero when every item is hidden.
        /// </summary>
        private int Cuantos { get { int n = 0; foreach (Modulo m in _items) if (m.Visible) n++; return Math.Max(1, n); } }
        /// <summary>
        /// Slot width is capped at 210. For example, Width 800 with 6 visible items gives (800 -
        /// 16) / 6 ≈ 130.7, but 3 visible items would give 261, which is capped to 210.
        /// </summary>
        private float Ancho { get { return Math.Min(210f, (Width - 16f) / Cuantos); } }

        /// <summary>
        /// Only visible items before i take up slots, so a hidden item reports the slot the next
        /// visible one uses. With Ancho 130 and item 1 hidden, Lugar(3) = 8 + 2 * 130 = 268.
        /// </summary>
        private float Lugar(int i)
        {
            int vistos = 0;
            for (int k = 0; k < i && k < _items.Count; k++) if (_items[k].Visible) vistos++;
            return 8 + vistos * Ancho;
        }
        private int Cual(Point p)
        {
            // Without this check, the int cast would truncate a small negative quotient to 0 and
            // pick the first item for clicks in the left margin.
            if (p.X < 8) return -1;
            // Inverse of Lugar: the slot number is counted down across visible items only. With
            // Ancho 130 and X = 300, (300 - 8) / 130 = 2, which is the third visible item. X past
            // the last slot returns -1.
            int vistos = (int)((p.X - 8) / Ancho);
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Visible && vistos-- == 0) return i;
            return -1;
        }

        private void Sobre(int i)
        {
            if (i == _sobre) return;
            int anterior = _sobre;
            _sobre = i;
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
            // The item being left fades out over 180 ms and the new one fades in over 120 ms. Each
            // animation starts from its item's current Encima.
            if (anterior >= 0) Encender(_items[anterior], 0f, 180);
            if (i >= 0) Encender(_items[i], 1f, 120);
        }

        private void Encender(Modulo m, float hasta, int ms)
        {
            // Starting from the current Encima lets a fade reverse smoothly when the mouse comes
            // back before it finishes.
            float desde = m.Encima;
            Animacion.Ejecutar(this, "encima" + m.Tecla, ms, delegate(float p)
            {
                m.Encima = Animacion.Entre(desde, hasta, p);
                Invalidate();
            }, null);
        }

        protected override void OnMouseMove(MouseEventArgs e) { Sobre(Cual(e.Location)); base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { Sobre(-1); base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = Cual(e.Location);
            // The bar does not change Activo itself. The Elegido handler decides whether and how
            // to switch.
            if (i >= 0 && Elegido != null) Elegido(i);
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tema.AzulOscuro);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float ancho = Ancho;
            float xactivo = _desliza ? _x : Lugar(_activo);

            for (int i = 0; i < _items.Count; i++)
            {
                // Hover backgrounds are skipped for hidden items, for nearly-zero fades and for
                // the active item, which the pill covers anyway.
                if (!_items[i].Visible || _items[i].Encima <= 0.01f || i == _activo) continue;
                using (SolidBrush c = new SolidBrush(FundidoBoton.Mezcla(Tema.AzulOscuro, Realce, _items[i].Encima)))
                using (GraphicsPath p = Tonos.Redondo(new RectangleF(Lugar(i), 4, ancho - 2, Height - 8), 8))
                    g.FillPath(c, p);
            }
            // The pill is painted after the hover fills so it passes over them while sliding. The
            // white underline starts 14 px into the pill and is ancho - 30 wide and 3 px tall.
            using (SolidBrush b = new SolidBrush(Tema.Azul))
            using (GraphicsPath p = Tonos.Redondo(new RectangleF(xactivo, 4, ancho - 2, Height - 8), 8))
                g.FillPath(b, p);
            using (SolidBrush blanca = new SolidBrush(Color.White))
                g.FillRectangle(blanca, xactivo + 14, Height - 8, ancho - 30, 3);

            // Labels are drawn last so they stay on top of the pill. The key sits in a 40 px
            // column at +10 and the name starts at +48, ending in an ellipsis if it is too long.
            for (int i = 0; i < _items.Count; i++)
            {
                if (!_items[i].Visible) continue;
                Rectangle r = new Rectangle((int)Lugar(i), 2, (int)ancho - 2, Height - 8);
                TextRenderer.DrawText(g, _items[i].Tecla, LetraTecla, new Rectangle(r.X + 10, r.Y, 40, r.Height),
                    i == _activo ? Tema.AzulClaro2 : Tema.Piedra,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, _items[i].Nombre, LetraNombre, new Rectangle(r.X + 48, r.Y, r.Width - 52, r.Height),
                    Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    // Un módulo de la tienda: una fila de botones que cambian de vista o hacen algo.
    // Cada vez que se muestra una vista, se crea de nuevo.
    public class ModuloVista : UserControl
    {
        /// <summary>
        /// An element has either a Vista factory, which makes it a view button, or an Accion, which
        /// makes it a command button.
        /// </summary>
        private class Elemento
        {
            public string Nombre;
            public Func<Control> Vista;
            public Action Accion;
            public BotonF Boton;
        }
        /// <summary>
        /// The element at position i is labelled "Ctrl+F(i+1)" and is reached through Atajo(i + 1).
        /// </summary>
        private readonly List<Elemento> _items = new List<Elemento>();
        private readonly Panel _cuerpo = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Crema };
        private readonly Panel _barra = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Tema.AzulFondo };
        private readonly Label _estado;
        private readonly string _titulo;
        /// <summary>
        /// The view shown now. It belongs to this control and is disposed when another view
        /// replaces it.
        /// </summary>
        private Control _actual;
        /// <summary>
        /// -1 until a view has been shown successfully, which makes Recargar a no-op before then.
        /// </summary>
        private int _vistaActual = -1;

        private static readonly Font Letra11 = new Font("Segoe UI", 11f, FontStyle.Bold);
        private static readonly Font Letra95 = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        public ModuloVista(string titulo, string descripcion)
        {
            _titulo = titulo;
            Dock = DockStyle.Fill;
            BackColor = Tema.Crema;
            _estado = new Label { AutoSize = false, Height = 0, Visible = false };
            // WinForms docks controls in reverse order of addition. Adding _barra last lets it
            // take the top 68 px first, and _cuerpo fills what is left.
            Controls.Add(_cuerpo);
            Controls.Add(_barra);
        }

        public Control Actual { get { return _actual; } }
        public string Titulo { get { return _titulo; } }

        /// <summary>
        /// Null is stored as an empty string. Atajo clears the text before running an action.
        /// </summary>
        public void Estado(string texto) { _estado.Text = texto ?? ""; }

        public void AgregarVista(string nombre, Func<Control> crear)
        {
            // The order of AgregarVista and AgregarAccion calls sets the button order. They have
            // to come before Construir, which creates the buttons only once.
            _items.Add(new Elemento { Nombre = nombre, Vista = crear });
        }

        public void AgregarAccion(string nombre, Action accion)
        {
            _items.Add(new Elemento { Nombre = nombre, Accion = accion });
        }

        // Construye la fila de botones y muestra la primera vista.
        public void Construir()
        {
            // Si un módulo solo tiene una vista (p.e. Caja), la fila de botones no aporta nada
            // y robaría 68 px a la pantalla: no se pinta.
            _barra.Visible = _items.Count > 1;
            for (int i = 0; i < _items.Count; i++)
            {
                // The loop variable is copied so each button's delegate keeps its own index rather
                // than the final value of i.
                int n = i;
                BotonF b = new BotonF("Ctrl+F" + (i + 1), _items[i].Nombre,
                    delegate { Atajo(n + 1); });
                _items[i].Boton = b;
                _barra.Controls.Add(b);
            }
            // Each call to Construir adds another set of buttons and another Resize handler.
            _barra.Resize += delegate { Acomodar(); };
            Acomodar();
            // Shows the first element that has a view, skipping any actions before it. If there
            // are only actions, the body stays empty.
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Vista != null) { Mostrar(i); break; }
        }

        // Si una etiqueta no cabe, TODA la fila se achica (no uno por uno).
        private static Font LetraBoton(float t) { return t > 10f ? Letra11 : Letra95; }

        private void Acomodar()
        {
            // No layout is done while there are no items or the bar is under 50 px wide, for
            // example before it has been docked.
            if (_items.Count == 0 || _barra.Width < 50) return;
            // Button width is capped at 190 px, with 12 px margins and 8 px gaps. A 1000 px bar
            // with 5 items gives (1000 - 24 - 32) / 5 = 188, while 4 items give 236, capped to
            // 190.
            int ancho = Math.Min(190, (_barra.Width - 24 - 8 * (_items.Count - 1)) / _items.Count);
            float tam = 11f;
            // If any single name is wider than ancho - 10 at 11 pt, every button drops to 9.5 pt
            // so the whole row keeps one size.
            foreach (Elemento it in _items)
                if (TextRenderer.MeasureText(it.Nombre, LetraBoton(11f),
                        Size.Empty, TextFormatFlags.NoPadding).Width > ancho - 10) tam = 9.5f;
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].Boton.Font = LetraBoton(tam);
                _items[i].Boton.SetBounds(12 + i * (ancho + 8), 8, ancho, 52);
            }
        }

        public bool Atajo(int n)
        {
            // n is 1-based, matching Ctrl+F1 and up. It returns true for any n in range, even when
            // the element has neither a view nor an action, and false only when no button matches.
            if (n < 1 || n > _items.Count) return false;
            Elemento e = _items[n - 1];
            if (e.Vista != null) Mostrar(n - 1);
            else if (e.Accion != null) { Estado(""); e.Accion(); }
            return true;
        }

        public void Mostrar(int indice)
        {
            if (indice < 0 || indice >= _items.Count || _items[indice].Vista == null) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                _cuerpo.SuspendLayout();
                // The old view is disposed before the factory runs. If the factory throws, the
                // body is left empty and _vistaActual keeps its previous value.
                if (_actual != null) { _cuerpo.Controls.Remove(_actual); _actual.Dispose(); _actual = null; }
                _actual = _items[indice].Vista();
                _actual.Dock = DockStyle.Fill;
                FondoConBillete(_actual);
                _cuerpo.Controls.Add(_actual);
                _vistaActual = indice;
                for (int i = 0; i < _items.Count; i++)
                    if (_items[i].Vista != null) Tema.Pastilla(_items[i].Boton, i == indice);
                _actual.Focus();
                // Moves focus to the first tabbable child so the keyboard works in the new view
                // right away.
                _actual.SelectNextControl(_actual, true, true, true, true);
            }
            catch (Exception ex) { Ui.Error(ex, "Abrir " + _items[indice].Nombre); }
            finally { _cuerpo.ResumeLayout(); Cursor = Cursors.Default; }
        }

        /// <summary>
        /// The background goes on the last Panel docked Fill inside the view, or on the view itself
        /// if there is none. TabControls are skipped.
        /// </summary>
        private static void FondoConBillete(Control v)
        {
            Control fondo = v;
            foreach (Control c in v.Controls)
                if (c is Panel && c.Dock == DockStyle.Fill) fondo = c;
            if (fondo is TabControl) return;   // sus pestañas llevan fondo propio
            Marca.Fondo(fondo, 300);
        }

        /// <summary>
        /// Rebuilds the current view from its factory, which discards any state held in the old
        /// control.
        /// </summary>
        public void Recargar() { if (_vistaActual >= 0) Mostrar(_vistaActual); }
    }
}
