/*
 * Reads one weight from a serial scale: it sends the optional configured command, polls the reply
 * for about 1.5 seconds and parses the first number, throwing when none arrives.
 */
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using VentaFacil.Core;

namespace VentaFacil.Printing {
    public static class Bascula {
        public static decimal LeerPeso(Config c) {
            using (SerialPort sp = new SerialPort(c.BasculaPuerto, c.BasculaBaudios, Parity.None, 8, StopBits.One)) {
                sp.ReadTimeout = 1500; sp.WriteTimeout = 1000;
                sp.Open(); sp.DiscardInBuffer();
                // Escaped \r and \n in the setting become real control characters.
                if (!string.IsNullOrEmpty(c.BasculaComando)) sp.Write(c.BasculaComando.Replace("\\r", "\r").Replace("\\n", "\n"));
                System.Threading.Thread.Sleep(350);
                string buf = ""; DateTime ini = DateTime.Now;
                while ((DateTime.Now - ini).TotalMilliseconds < 1500) {
                    if (sp.BytesToRead > 0) buf += sp.ReadExisting();
                    var conDecimales = Regex.Match(buf, @"(\d+[\.,]\d+)");
                    // Returns early only if a character follows the number, so a reading still
                    // arriving is not cut: in "ST 1.250kg" the "k" confirms "1.250".
                    if (conDecimales.Success && buf.Length > conDecimales.Index + conDecimales.Length) return Fmt.ParseDec(conDecimales.Groups[1].Value);
                    System.Threading.Thread.Sleep(100);
                }
                var m = Regex.Match(buf, @"(\d+[\.,]?\d*)");
                if (m.Success) return Fmt.ParseDec(m.Groups[1].Value);
                throw new InvalidOperationException("La báscula no respondió. Revise el puerto " + c.BasculaPuerto + ".");
            }
        }
    }
}
