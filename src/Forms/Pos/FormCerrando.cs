using System;
using System.IO;
using System.Windows.Forms;
using VentaFacil.Data;
using VentaFacil.Forms.Admin;
using VentaFacil.UI;

namespace VentaFacil.Forms.Pos
{
    /// <summary>
    /// El cartel de "cerrando": hace el respaldo de cierre en un hilo con la ventana de avance
    /// (que no se deja cerrar a la mitad) y al final dice claro si algo del respaldo falló.
    /// </summary>
    public static class FormCerrando
    {
        public static void Ejecutar(IWin32Window dueno)
        {
            Respaldo.Cierre cierre = null;
            // Each step text goes to the window as an unknown percentage, so the bar keeps moving
            // and the label shows the step.
            Exception error = FormProgresoBk.Ejecutar(dueno, "Cerrando VentaFácil",
                avance => cierre = Respaldo.AlCerrar(texto => avance(-1, texto)));

            // FormProgresoBk already logged the error; here it is only told.
            if (error != null)
                Ui.Error("El respaldo de cierre no quedó hecho\n\n" + error.Message +
                         "\n\nHoy no se guardó un respaldo nuevo; el anterior sigue en " +
                         Path.Combine(Db.Carpeta, "respaldos") + ". Avise a quien le da soporte.", "Cerrando VentaFácil");
            else if (cierre != null && !cierre.CopiaBien)
                Ui.Aviso("El respaldo no llegó a la carpeta de respaldos\n\nQuedó guardado en esta computadora, pero no se pudo copiar a " +
                         cierre.Carpeta + ". Revise que esa carpeta (memoria, red o nube) esté disponible.", "Cerrando VentaFácil");
        }
    }
}
