using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace VentaFacil.Tests
{
    /// <summary>Contesta los diálogos modales como lo haría la cajera: cada uno, al mostrarse, con su acción.</summary>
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
    }
}
