/*
 * Holds one installed printer's details as plain fields and derives two display strings from them:
 * a type label and a ready or disconnected status.
 */
using System.IO.Ports;
using System.Management;
using VentaFacil.Core;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Printing
{
    /// <summary>Una impresora instalada en el equipo.</summary>
    public class InfoImpresora
    {
        public string Nombre = "", Puerto = "", Controlador = "", Conexion = "";
        public bool Predeterminada, Desconectada, EsTicket, EsVirtual, SoloTexto;
        public int AnchoMm;

        /// <summary>
        /// Virtual takes precedence over ticket; a ticket printer shows its width only when AnchoMm
        /// is positive, so 80 gives "Tickets 80 mm" and 0 gives just "Tickets".
        /// </summary>
        public string Tipo
        {
            get
            {
                if (EsVirtual) return "Virtual (no imprime papel)";
                return EsTicket ? "Tickets" + (AnchoMm > 0 ? " " + AnchoMm + " mm" : "") : "Normal (hojas)";
            }
        }
        public string Estado { get { return Desconectada ? "Desconectada / sin conexión" : "Lista"; } }
    }
}
