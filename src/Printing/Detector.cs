using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using VentaFacil.Data;

namespace VentaFacil.Printing
{
    /// <summary>
    /// Detección y recomendación de impresoras.
    ///
    /// Cuando Windows instala el driver genérico de solo texto, la impresora se configura
    /// en modo ESC/POS; las demás se imprimen por el modo Windows.
    /// </summary>
    public static class Detector
    {
        /// <summary>Lista todas las impresoras con su tipo de conexión y si parecen de ticket.</summary>
        public static List<InfoImpresora> Listar()
        {
            // Builds one entry per printer that System.Drawing reports; WMI data only enriches
            // entries and never adds printers missing from InstalledPrinters.
            var lista = new List<InfoImpresora>();
            var predeterminada = Impresora.Predeterminada();

            // Datos via WMI (puerto, driver, estado)
            var datos = DatosWmi();

            foreach (string nombre in PrinterSettings.InstalledPrinters)
            {
                var info = new InfoImpresora
                {
                    Nombre = nombre,
                    Predeterminada = string.Equals(nombre, predeterminada, StringComparison.OrdinalIgnoreCase)
                };

                InfoImpresora w;
                // A printer absent from WMI keeps an empty port and driver, so it is classified by
                // its name alone.
                if (datos.TryGetValue(nombre, out w))
                {
                    info.Puerto = w.Puerto;
                    info.Controlador = w.Controlador;
                    info.Desconectada = w.Desconectada;
                    // The WMI default flag can only turn Predeterminada on, never clear a match
                    // already found by name.
                    if (w.Predeterminada) info.Predeterminada = true;
                }

                Clasificar(info);
                lista.Add(info);
            }

            // Poner arriba: primero impresoras de ticket (que no sean virtuales),
            // luego predeterminada, luego las demás.
            return lista
                .OrderBy(x => x.EsVirtual)
                .ThenByDescending(x => x.EsTicket)
                .ThenByDescending(x => x.Predeterminada)
                .ThenBy(x => x.Nombre)
                .ToList();
        }

        static Dictionary<string, InfoImpresora> DatosWmi()
        {
            // Case-insensitive keys so the lookup matches the names from InstalledPrinters
            // whatever their casing.
            var dic = new Dictionary<string, InfoImpresora>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, PortName, DriverName, WorkOffline, Default, PrinterStatus FROM Win32_Printer"))
                {
                    foreach (ManagementObject mo in s.Get())
                    {
                        string n = Convert.ToString(mo["Name"]);
                        if (string.IsNullOrEmpty(n)) continue;
                        dic[n] = new InfoImpresora
                        {
                            Nombre = n,
                            Puerto = Convert.ToString(mo["PortName"]),
                            Controlador = Convert.ToString(mo["DriverName"]),
                            Desconectada = mo["WorkOffline"] is bool && (bool)mo["WorkOffline"],
                            Predeterminada = mo["Default"] is bool && (bool)mo["Default"]
                        };
                    }
                }
            }
            catch (Exception ex) { Log.Error(ex, "WMI impresoras"); }
            // On a WMI failure the dictionary stays empty or partial and listing still proceeds.
            return dic;
        }

        // Pistas para reconocer impresoras de ticket por su nombre o driver
        static readonly string[] PistasTicket = new[]
        {
            "POS", "TICKET", "RECEIPT", "RECIBO", "THERMAL", "TERMIC", "TÉRMIC",
            "TM-", "TM ", "TSP", "XP-", "XPRINTER", "3NSTAR", "RPT", "EC-", "EC LINE", "ECLINE",
            "BIXOLON", "SRP-", "STAR ", "CITIZEN", "CT-S", "SEWOO", "LK-T", "ZJ-", "58MM", "80MM",
            "58 MM", "80 MM", "POS58", "POS80", "POS-58", "POS-80", "RONGTA", "HPRT", "MUNBYN",
            "GPRINTER", "GP-", "EPSON TM", "STMICRO", "NEXUS", "QPOS", "PRP-", "SPRT", "HOIN", "ZKTECO",
            "TEXT ONLY"
        };

        // Impresoras virtuales/archivo: no sirven para imprimir tickets reales
        static readonly string[] PistasVirtual = new[]
        {
            "PDF", "XPS", "FAX", "ONENOTE", "SEND TO", "ENVIAR A", "SNAGIT", "CUTEWRITER", "DOCUMENT WRITER"
        };

        static void Clasificar(InfoImpresora i)
        {
            // Name and driver are joined and upper-cased so every hint is matched once,
            // case-insensitively, against both.
            string texto = (i.Nombre + " " + i.Controlador).ToUpperInvariant();
            string puerto = (i.Puerto ?? "").ToUpperInvariant();

            i.SoloTexto = texto.Contains("TEXT ONLY") || texto.Contains("SOLO TEXTO");

            // Virtual printers are detected before the connection type so that a file or fax port
            // is never reported as USB or network.
            i.EsVirtual = PistasVirtual.Any(p => texto.Contains(p))
                          || puerto.StartsWith("PORTPROMPT") || puerto.StartsWith("XPS")
                          || puerto.StartsWith("NUL") || puerto.StartsWith("SHRFAX");

            // Tipo de conexión por puerto
            if (i.EsVirtual) i.Conexion = "Virtual";
            else if (puerto.StartsWith("USB")) i.Conexion = "USB";
            else if (puerto.StartsWith("COM")) i.Conexion = "Serial";
            else if (puerto.StartsWith("LPT")) i.Conexion = "Paralelo";
            else if (puerto.StartsWith("FILE")) i.Conexion = "Archivo";
            else if (i.Nombre.StartsWith(@"\\") || puerto.StartsWith("IP_") || puerto.StartsWith("WSD") ||
                     puerto.StartsWith("TCP") || puerto.Contains("."))
                i.Conexion = "Red";
            else i.Conexion = puerto == "" ? "" : "Otro";

            // Virtual printers keep EsTicket false and AnchoMm zero, which pushes them to the end
            // of the sorted list.
            if (i.EsVirtual) return;

            // ¿Es de ticket?
            i.EsTicket = PistasTicket.Any(p => texto.Contains(p));

            // Ancho probable: 58 o 80
            if (texto.Contains("58")) i.AnchoMm = 58;
            else if (texto.Contains("80") || texto.Contains("TM-T") || texto.Contains("TSP")) i.AnchoMm = 80;

            // Consultar el tamaño de papel que reporta el driver (no para red por lentitud)
            if (i.Conexion != "Red")
            {
                try
                {
                    var ps = new PrinterSettings { PrinterName = i.Nombre };
                    var anchos = new List<int>();
                    foreach (PaperSize p in ps.PaperSizes)
                        if (p.Width > 0) anchos.Add(p.Width);
                    // If every paper size the driver offers is at most 330 hundredths of an inch
                    // (about 84 mm), it is treated as a roll printer even with no matching hint;
                    // 260 and above (about 66 mm) means 80 mm paper.
                    if (anchos.Count > 0 && anchos.Max() <= 330)
                    {
                        i.EsTicket = true;
                        // A width already guessed from the name wins over the one derived from
                        // paper sizes.
                        if (i.AnchoMm == 0) i.AnchoMm = anchos.Max() >= 260 ? 80 : 58;
                    }
                }
                catch { }
            }

            // Impresora térmica sin ancho claro: suponer 80
            if (i.EsTicket && i.AnchoMm == 0) i.AnchoMm = 80;
        }

        /// <summary>Devuelve la mejor impresora para tickets (o null).</summary>
        public static InfoImpresora Recomendar(List<InfoImpresora> lista)
        {
            // Preference order: connected ticket printer, any ticket printer, the default, then
            // any real printer; returns null only when all are virtual or the list is empty.
            return lista.FirstOrDefault(i => i.EsTicket && !i.Desconectada && !i.EsVirtual)
                        ?? lista.FirstOrDefault(i => i.EsTicket && !i.EsVirtual)
                        ?? lista.FirstOrDefault(i => i.Predeterminada && !i.EsVirtual)
                        ?? lista.FirstOrDefault(i => !i.EsVirtual);
        }

        /// <summary>
        /// Aplica la configuración que corresponde a una impresora.
        /// Con el driver de solo texto usa modo ESC/POS; con los demás, modo Windows.
        /// </summary>
        public static void Aplicar(InfoImpresora i, Core.Config c, bool fijarNombre)
        {
            if (fijarNombre) c.Impresora = i.Nombre;

            if (i.SoloTexto)
                c.ModoImpresion = "ESCPOS";
            else
                c.ModoImpresion = "WINDOWS";

            // Any printer without a known width ends up with 80 mm.
            int ancho = i.AnchoMm > 0 ? i.AnchoMm : 80;
            c.AnchoTicket = ancho <= 58 ? 58 : 80;
            // 58 mm paper gives 32 columns and a 7 pt font; 80 mm gives 42 columns and 8 pt.
            c.Columnas = c.AnchoTicket == 58 ? 32 : 42;
            c.TamanoFuente = c.AnchoTicket == 58 ? 7f : 8.0f;
            c.Cortar = i.EsTicket;
            // Nota: para cajón por impresora se respeta lo que el usuario configure.
        }

        /// <summary>Resuelve una impresora guardada que ya no está instalada: busca una similar o usa la predeterminada.</summary>
        public static string Resolver(string configurada, out string aviso)
        {
            aviso = null;
            var instaladas = Impresora.Instaladas();

            if (string.IsNullOrEmpty(configurada))
                return Impresora.Predeterminada();

            // An exact match, ignoring case, returns with no warning; aviso stays null.
            var exacta = instaladas.FirstOrDefault(n => string.Equals(n, configurada, StringComparison.OrdinalIgnoreCase));
            if (exacta != null) return exacta;

            // Buscar una "similar": misma marca o mismo nombre base sin el puerto/copia
            string baseNombre = QuitarCopia(configurada);
            // First tries the same base name without the copy suffix, then any installed name that
            // contains the base name.
            var similar = instaladas.FirstOrDefault(n => string.Equals(QuitarCopia(n), baseNombre, StringComparison.OrdinalIgnoreCase))
                          ?? instaladas.FirstOrDefault(n => n.IndexOf(baseNombre, StringComparison.OrdinalIgnoreCase) >= 0);

            string pred = Impresora.Predeterminada();
            if (similar == null) similar = pred;

            // usar can still be null if no default printer exists, and the warning then shows
            // empty quotes.
            string usar = similar ?? pred;
            aviso = "La impresora \"" + configurada + "\" ya no está instalada; se usó \"" + usar + "\".";
            return usar;
        }

        static string QuitarCopia(string n)
        {
            // Cuts from " (Cop" onward, so "Caja (Copia 1)" compares as "Caja"; a match at
            // position 0 is left whole.
            int i = n.IndexOf(" (Cop", StringComparison.OrdinalIgnoreCase);
            return (i > 0 ? n.Substring(0, i) : n).Trim();
        }

        public static bool EstaDesconectada(string nombre)
        {
            try
            {
                // Queries WMI each time so the offline state is current; unknown names or WMI
                // errors report connected.
                using (var s = new ManagementObjectSearcher("SELECT Name, WorkOffline FROM Win32_Printer"))
                    foreach (ManagementObject mo in s.Get())
                        if (string.Equals(Convert.ToString(mo["Name"]), nombre, StringComparison.OrdinalIgnoreCase))
                            return mo["WorkOffline"] is bool && (bool)mo["WorkOffline"];
            }
            catch { }
            return false;
        }
    }
}
