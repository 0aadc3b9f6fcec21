using System;
using System.Linq;
using System.Windows.Forms;

namespace VentaFacil.Tests
{
    /// <summary>Contesta un diálogo modal como lo haría la cajera: cuando se muestra, llena y oprime.</summary>
    static class Pantalla
    {
        public static T Responder<T>(Func<T> abrir, Action<Form> accion)
        {
            var t = new Timer { Interval = 50 };
            Exception fallo = null;
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.Modal);
                if (f == null) return;
                t.Stop();
                // Un Assert que falla cierra el diálogo para que la prueba termine y lo cuente.
                try { accion(f); } catch (Exception ex) { fallo = ex; f.DialogResult = DialogResult.Abort; }
            };
            t.Start();
            T r;
            try { r = abrir(); } finally { t.Dispose(); }
            if (fallo != null) throw new Exception("Falló dentro del diálogo", fallo);
            return r;
        }

        public static TextBox Caja(Form f, int i) { return f.Controls.OfType<TextBox>().ElementAt(i); }

        public static void Oprimir(Form f, string texto)
        {
            f.Controls.OfType<Button>().First(b => b.Text.StartsWith(texto)).PerformClick();
        }
    }
}
