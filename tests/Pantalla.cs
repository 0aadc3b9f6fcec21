using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VentaFacil.Forms.Pos;
using VentaFacil.UI;

namespace VentaFacil.Tests
{
    /// <summary>Contesta los diálogos modales como lo haría la cajera: cada uno, al mostrarse, con su acción. Y la caja (FormVenta) con sus teclas.</summary>
    static class Pantalla
    {
        public static T Responder<T>(Func<T> abrir, params Action<Form>[] acciones)
        {
            var t = new Timer { Interval = 50 };
            var vistos = new HashSet<Form>();
            Exception fallo = null;
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.Modal);
                if (f == null || vistos.Contains(f) || vistos.Count == acciones.Length) return;
                t.Stop();
                Action<Form> accion = acciones[vistos.Count];
                vistos.Add(f);
                // Un Assert que falla cierra el diálogo para que la prueba termine y lo cuente.
                try { accion(f); } catch (Exception ex) { fallo = ex; f.DialogResult = DialogResult.Abort; }
                t.Start();
            };
            t.Start();
            T r;
            try { r = abrir(); } finally { t.Dispose(); }
            if (fallo != null) throw new Exception("Falló dentro del diálogo", fallo);
            Assert(vistos.Count == acciones.Length, "Se esperaban " + acciones.Length + " diálogos y se vieron " + vistos.Count);
            return r;
        }

        public static void Responder(Action abrir, params Action<Form>[] acciones)
        {
            Responder(() => { abrir(); return 0; }, acciones);
        }

        static void Assert(bool c, string msg) { if (!c) throw new Exception(msg); }

        public static IEnumerable<Control> Todos(Control c)
        {
            foreach (Control h in c.Controls) { yield return h; foreach (Control n in Todos(h)) yield return n; }
        }

        public static TextBox Caja(Form f, int i) { return Todos(f).OfType<TextBox>().ElementAt(i); }

        public static void Oprimir(Form f, string texto)
        {
            Todos(f).OfType<Button>().First(b => b.Text.StartsWith(texto)).PerformClick();
        }

        /// <summary>El diálogo de guardar o abrir archivo (el de Mono): escribe la ruta y acepta.</summary>
        public static Action<Form> Archivo(string ruta)
        {
            return f =>
            {
                Todos(f).OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = ruta;
                ((Button)f.AcceptButton).PerformClick();
            };
        }

        /// <summary>Anota cada aviso y pregunta de FormMensaje, y a las preguntas contesta <paramref name="respuesta"/> (se quita en un finally).</summary>
        public static List<string> Avisos(bool respuesta)
        {
            var avisos = new List<string>();
            FormMensaje.Interceptar = (texto, titulo) => { avisos.Add(texto); return respuesta; };
            return avisos;
        }

        /// <summary>Atiende la pantalla hasta que <paramref name="listo"/> se cumpla (o pasen diez segundos).</summary>
        public static bool Hasta(Func<bool> listo)
        {
            for (int i = 0; i < 500 && !listo(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return listo();
        }

        static void Esperar() { for (int i = 0; i < 10; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); } }

        // ------------------------------------------------------------ la caja (FormVenta) y sus teclas

        /// <summary>Abre la caja (contestando lo que pregunte al abrir), hace la prueba y la cierra.</summary>
        public static void EnLaCaja(Action<FormVenta> prueba, params Action<Form>[] alAbrir)
        {
            var f = new FormVenta();
            try
            {
                Responder(() => { f.Show(); Activar(f); Esperar(); }, alAbrir);
                prueba(f);
            }
            finally
            {
                FormMensaje.Interceptar = null;
                // La vigilancia de la USB que arrancó al mostrarse no debe quedar mirando los datos.
                Hasta(() => Buscando == 0);
                // Como cuando no hay turno: se va sin preguntar ni hacer el respaldo de cierre.
                if (!f.IsDisposed) { Campo(f, "_forzarSalida", true); f.Close(); }
            }
        }

        /// <summary>Las búsquedas de USB de VigiaUsb que siguen corriendo.</summary>
        public static int Buscando { get { return (int)typeof(VigiaUsb).GetField("_buscando", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); } }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr nombre);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr d, string nombre, bool soloSiExiste);
        [DllImport("libX11.so.6")] static extern int XChangeProperty(IntPtr d, IntPtr w, IntPtr prop, IntPtr tipo, int formato, int modo, ref IntPtr datos, int n);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);

        /// <summary>
        /// Lo que haría el gestor de ventanas (xvfb-run no trae uno): marca la ventana como la
        /// activa en _NET_ACTIVE_WINDOW. FormVenta solo atiende sus atajos siendo Form.ActiveForm.
        /// </summary>
        static void Activar(Form f)
        {
            IntPtr d = XOpenDisplay(IntPtr.Zero), w = f.Handle;
            XChangeProperty(d, XDefaultRootWindow(d), XInternAtom(d, "_NET_ACTIVE_WINDOW", false), (IntPtr)33 /* XA_WINDOW */, 32, 0, ref w, 1);
            XCloseDisplay(d);
            for (int i = 0; i < 200 && Form.ActiveForm != f; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Xunit.Assert.Same(f, Form.ActiveForm);
        }

        public static object Llamar(Control c, string metodo, params object[] args)
        {
            return c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(m => m.Name == metodo && m.GetParameters().Length == args.Length).Invoke(c, args);
        }

        public static Control Enfocado(Form f) { return Todos(f).FirstOrDefault(c => c.Focused) ?? f; }

        /// <summary>
        /// Una tecla como la reparte WinForms: los atajos (ProcessCmdKey, del control con el foco
        /// hacia su ventana), las teclas de diálogo, y si nadie la tomó, el KeyDown (la ventana
        /// primero, con KeyPreview).
        /// </summary>
        public static void Tecla(Form f, Keys k)
        {
            Control c = Enfocado(f);
            Message m = Message.Create(c.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)(int)(k & Keys.KeyCode), IntPtr.Zero);
            if ((bool)Llamar(c, "ProcessCmdKey", m, k)) return;
            if (!(bool)Llamar(c, "IsInputKey", k) && (bool)Llamar(c, "ProcessDialogKey", k)) return;
            var e = new KeyEventArgs(k);
            if (f.KeyPreview) Llamar(f, "OnKeyDown", e);
            if (!e.Handled) Llamar(c, "OnKeyDown", e);
        }

        public static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public static void Campo(object o, string nombre, object valor)
        {
            o.GetType().GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, valor);
        }
    }
}
