using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VentaFacil.UI
{
    /// <summary>
    /// Transiciones cortas con un Timer de WinForms: una por control y clave. Una nueva con la
    /// misma clave reemplaza a la que corre (sin llamar su fin); sin animaciones, el paso final y
    /// el fin van de inmediato.
    /// </summary>
    public static class Animacion
    {
        public static bool Activas { get { return Tema.Animaciones; } }

        static readonly Dictionary<Tuple<Control, string>, Timer> Corriendo = new Dictionary<Tuple<Control, string>, Timer>();

        public static void Ejecutar(Control c, string clave, int ms, Action<float> paso, Action fin)
        {
            Parar(c, clave);
            if (!Activas || ms <= 0 || c.IsDisposed)
            {
                paso(1f);
                if (fin != null) fin();
                return;
            }
            var llave = Tuple.Create(c, clave);
            DateTime inicio = DateTime.Now;
            Timer t = new Timer { Interval = 15 };
            Corriendo[llave] = t;
            t.Tick += delegate
            {
                if (c.IsDisposed) { Parar(c, clave); return; }
                float p = (float)Math.Min(1.0, (DateTime.Now - inicio).TotalMilliseconds / ms);
                // Sale rápido y llega suave.
                paso(1f - (1f - p) * (1f - p) * (1f - p));
                if (p < 1f) return;
                Parar(c, clave);
                if (fin != null) fin();
            };
            t.Start();
        }

        public static void Parar(Control c, string clave)
        {
            Timer t;
            var llave = Tuple.Create(c, clave);
            if (!Corriendo.TryGetValue(llave, out t)) return;
            Corriendo.Remove(llave);
            t.Stop(); t.Dispose();
        }

        public static float Entre(float desde, float hasta, float p) { return desde + (hasta - desde) * p; }
    }
}
