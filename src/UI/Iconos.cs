using System.Drawing;

namespace VentaFacil.UI
{
    /// <summary>
    /// Los dibujos del programa. Falta el arte: son lugares en blanco (los que llaman aceptan
    /// null en la ventana y el billete).
    /// </summary>
    public static class Iconos
    {
        public static Icon Ventana { get { return null; } }
        public static Image Billete { get { return null; } }

        public static Image Importar(int lado, Color color) { return new Bitmap(lado, lado); }
    }
}
