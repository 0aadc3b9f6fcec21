/*
 * Prints a ticket on the printer that Detector resolves from the configuration, and refuses to
 * print when no printer is found or Windows reports it offline. Each copy goes either as raw
 * ESC/POS bytes or through Windows drawing. The cash drawer is opened with the first copy only.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using VentaFacil.Core;
using VentaFacil.Data;

namespace VentaFacil.Printing {
    public static class Impresora {
        public static Config Resuelta(Config c) {
            var copia = c.Copia();
            string aviso;
            // The resolver's warning is only logged; only an empty resolved name stops printing.
            copia.Impresora = Detector.Resolver(c.Impresora, out aviso);
            if (aviso != null) Log.Error(null, aviso);
            if (string.IsNullOrEmpty(copia.Impresora))
                throw new InvalidOperationException("No hay ninguna impresora instalada en Windows.\nInstale la impresora (que imprima la página de prueba de Windows) y elíjala en F6 Ajustes > Equipos (o con Ctrl+I).");
            return copia;
        }
        public static void Imprimir(Ticket t, Config c = null) {
            c = Resuelta(c ?? Config.Actual);
            if (Detector.EstaDesconectada(c.Impresora))
                throw new InvalidOperationException("Windows marca la impresora \"" + c.Impresora + "\" como SIN CONEXIÓN.\nRevise el cable y que esté encendida. En Windows: Dispositivos e impresoras > clic derecho > Ver lo que se imprime > menú Impresora > quite \"Usar impresora sin conexión\".");
            // At least one copy is printed even when Copias is zero or negative.
            for (int copia = 0; copia < Math.Max(1, c.Copias); copia++) {
                bool abrirAqui = t.AbrirCajon && copia == 0;
                if (c.ModoImpresion == "ESCPOS") {
                    bool prev = t.AbrirCajon;
                    // The pulse bytes are embedded only in IMPRESORA mode; the finally restores
                    // the caller's flag even if sending throws.
                    t.AbrirCajon = abrirAqui && c.CajonModo == "IMPRESORA";
                    try { RawPrinter.Enviar(c.Impresora, t.ComoEscPos(c), "Ticket VentaFacil"); }
                    finally { t.AbrirCajon = prev; }
                    if (abrirAqui && c.CajonModo == "SERIAL") Cajon.Abrir(c);
                } else {
                    t.ImprimirWindows(c);
                    // In Windows mode the drawer opens through Cajon whatever CajonModo says, and
                    // its errors are ignored.
                    if (abrirAqui) { try { Cajon.Abrir(c); } catch { } }
                }
            }
        }
        public static List<string> Instaladas() {
            var l = new List<string>();
            foreach (string n in PrinterSettings.InstalledPrinters) l.Add(n);
            return l;
        }
        public static string Predeterminada() { try { return new PrinterSettings().PrinterName; } catch { return ""; } }
    }
}
