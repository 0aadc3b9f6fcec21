/*
 * Opens the cash drawer by sending an ESC p pulse, either to a dedicated serial port or to the
 * receipt printer as raw data, depending on the configured drawer mode.
 */
using System.Drawing.Printing;
using System.IO.Ports;
using VentaFacil.Core;

namespace VentaFacil.Printing {
    public static class Cajon {
        public static byte[] Pulso(Config c) {
            // CajonPin 1 selects connector pin 1. Any other value falls back to 0.
            return new byte[] { 0x1B, 0x70, (byte)(c.CajonPin == 1 ? 1 : 0), 25, 250 };
        }
        public static void Abrir(Config c) {
            if (c.CajonModo == "NINGUNO") return;
            // Modes other than SERIAL and NINGUNO end up in the raw-printer branch, so the printer
            // name is resolved first. A config with no installed printer throws here.
            if (c.CajonModo != "SERIAL") c = Impresora.Resuelta(c);
            if (c.CajonModo == "SERIAL") { using (SerialPort sp = new SerialPort(c.CajonPuerto, 9600)) { sp.Open(); sp.Write(Pulso(c), 0, 5); sp.Close(); } }
            else RawPrinter.Enviar(c.Impresora, Pulso(c), "Abrir cajon");
        }
    }
}
