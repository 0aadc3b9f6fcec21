/*
 * Lays out the store's receipts on Ticket objects: sales, shift cut reports, cash in and out
 * slips, cancellation slips and held-sale stubs. Every layout except the held-sale stub starts
 * from the same business header built from the configuration. Each builder only returns the ticket
 * and leaves printing to the caller. Dates use the es-MX culture, and cash-move and cancellation
 * slips stamp DateTime.Now and the session user's name.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using VentaFacil.Core;
using VentaFacil.Data;

namespace VentaFacil.Printing {
    public static class Tickets {
        static readonly CultureInfo Mx = new CultureInfo("es-MX");
        /// <summary>
        /// The business name always prints in bold; the address, phone, RFC and custom header print
        /// only when not blank.
        /// </summary>
        static Ticket Encabezado(Config c) {
            var t = new Ticket(c.Columnas);
            t.Centro(c.NegocioNombre, Ticket.Estilo.Negrita);
            if (!string.IsNullOrWhiteSpace(c.NegocioDireccion)) t.Centro(c.NegocioDireccion);
            if (!string.IsNullOrWhiteSpace(c.NegocioTelefono)) t.Centro("Tel. " + c.NegocioTelefono);
            if (!string.IsNullOrWhiteSpace(c.NegocioRfc)) t.Centro("RFC: " + c.NegocioRfc);
            if (!string.IsNullOrWhiteSpace(c.TicketEncabezado)) t.Centro(c.TicketEncabezado);
            return t;
        }
        /// <summary>
        /// Day and month names come abbreviated from es-MX, with a 12-hour clock.
        /// </summary>
        static string FechaLarga(DateTime d) { return d.ToString("ddd dd/MMM/yyyy  hh:mm tt", Mx); }
        public static Ticket Venta(Venta v, Config c, bool reimpresion = false) {
            var t = Encabezado(c); t.Separador();
            if (reimpresion) t.Centro("*** REIMPRESION ***", Ticket.Estilo.Negrita);
            if (v.Estado == "CANCELADA") t.Centro("*** TICKET CANCELADO ***", Ticket.Estilo.Negrita);
            t.Par("Ticket: " + v.Id, "Caja: " + v.Caja);
            t.Linea(FechaLarga(v.Fecha));
            t.Linea("Le atendió: " + v.Cajero);
            t.Separador();
            // Amounts get 11 columns; a single-row item cuts its description to Columnas minus 12,
            // so with 32 columns it keeps 20 characters and Par fits the amount on the same row.
            const int anchoImporte = 11;
            foreach (LineaVenta l in v.Lineas) {
                string desc = l.Descripcion;
                // Only items of exactly one unit, not sold by weight and with no discount, take
                // one row; the others show the name, then quantity times price with the gross
                // amount, then any nonzero discount on its own row.
                if (l.Cantidad == 1m && !l.Granel && l.Descuento == 0m) { t.Par(Recortar(desc, c.Columnas - anchoImporte - 1), Fmt.Dinero(l.Importe)); continue; }
                t.Linea(l.Descripcion);
                string det = "  " + Fmt.Cant(l.Cantidad, l.Granel) + (l.Granel ? " kg" : "") + " x " + Fmt.Dinero(l.Precio);
                t.Par(det, Fmt.Dinero(Fmt.R2(l.Cantidad * l.Precio)));
                if (l.Descuento != 0m) t.Par("  Descuento", "-" + Fmt.Dinero(l.Descuento));
            }
            t.Separador();
            if (v.Descuento > 0) { t.Par("Subtotal:", Fmt.Dinero(v.Subtotal)); t.Par("Descuento:", "-" + Fmt.Dinero(v.Descuento)); }
            t.Par("TOTAL:", Fmt.Dinero(v.Total), Ticket.Estilo.Negrita);
            // Shows the amount tendered when PagoCon is positive, otherwise the total.
            t.Par(NombrePago(v.FormaPago) + ":", Fmt.Dinero(v.PagoCon > 0 ? v.PagoCon : v.Total));
            if (v.Cambio > 0) t.Par("Su cambio:", Fmt.Dinero(v.Cambio), Ticket.Estilo.Negrita);
            if (!string.IsNullOrWhiteSpace(v.Referencia)) t.Linea("Ref: " + v.Referencia);
            if (c.ImporteConLetra) t.Linea(NumeroALetras.Pesos(v.Total));
            t.Linea("Artículos: " + Fmt.Dec(v.Articulos));
            t.Separador();
            if (!string.IsNullOrWhiteSpace(c.TicketPie)) t.Centro(c.TicketPie);
            return t;
        }
        /// <summary>
        /// Hard cut, with no ellipsis or wrapping.
        /// </summary>
        static string Recortar(string s, int n) { return s.Length > n ? s.Substring(0, n) : s; }
        /// <summary>
        /// Unknown codes are printed as stored.
        /// </summary>
        public static string NombrePago(string forma) { switch (forma) { case "EFECTIVO": return "Efectivo"; case "TARJETA": return "Tarjeta"; case "TRANSFERENCIA": return "Transferencia"; case "VALES": return "Vales"; default: return forma; } }

        /// <summary>
        /// A null declarado leaves out the counted-cash lines; the cost and profit block prints
        /// only when the summary has no cashier.
        /// </summary>
        public static Ticket Corte(ResumenCorte r, Config c, decimal? declarado = null) {
            var t = Encabezado(c);
            t.Separador('=');
            t.Centro(r.Titulo, Ticket.Estilo.Negrita);
            t.Separador('=');
            t.Linea("Caja: " + c.Caja + "   Turno: " + r.TurnoId);
            if (!string.IsNullOrEmpty(r.Cajero)) t.Linea("Cajero: " + r.Cajero);
            t.Linea("Desde: " + r.Desde.ToString("dd/MM/yyyy HH:mm", Mx));
            t.Linea("Hasta: " + r.Hasta.ToString("dd/MM/yyyy HH:mm", Mx));
            if (r.TicketInicial > 0) t.Linea("Tickets: " + r.TicketInicial + " al " + r.TicketFinal);
            t.Separador();
            t.Par("Ventas (" + r.NumVentas + "):", Fmt.Dinero(r.VentasBrutas));
            t.Par("Cancelaciones (" + r.NumCanceladas + "):", "-" + Fmt.Dinero(r.Canceladas));
            t.Par("VENTAS NETAS:", Fmt.Dinero(r.VentasNetas), Ticket.Estilo.Negrita);
            if (r.Descuentos > 0) t.Par("Descuentos otorgados:", Fmt.Dinero(r.Descuentos));
            t.Separador();
            t.Linea("POR FORMA DE PAGO", Ticket.Estilo.Negrita);
            // Payment methods are sorted by code so the order is the same on every report.
            foreach (var kv in r.PorFormaPago.OrderBy(x => x.Key)) t.Par("  " + NombrePago(kv.Key) + ":", Fmt.Dinero(kv.Value));
            t.Separador();
            t.Linea("DINERO EN CAJA (EFECTIVO)", Ticket.Estilo.Negrita);
            t.Par("  Fondo inicial:", Fmt.Dinero(r.Fondo));
            t.Par("  + Ventas en efectivo:", Fmt.Dinero(r.VentasEfectivo));
            t.Par("  + Entradas:", Fmt.Dinero(r.Entradas));
            t.Par("  - Salidas/retiros:", Fmt.Dinero(r.Salidas));
            t.Par("DEBE HABER:", Fmt.Dinero(r.EfectivoEsperado), Ticket.Estilo.Negrita);
            // The difference is counted minus expected: expecting 1500 and counting 1480 gives
            // -20, labelled FALTANTE with the absolute value 20; a surplus is SOBRANTE, and zero
            // is Diferencia.
            if (declarado.HasValue) { t.Par("  Efectivo contado:", Fmt.Dinero(declarado.Value)); var dif = declarado.Value - r.EfectivoEsperado; t.Par(dif == 0 ? "  Diferencia:" : dif > 0 ? "  SOBRANTE:" : "  FALTANTE:", Fmt.Dinero(Math.Abs(dif)), Ticket.Estilo.Negrita); }
            if (r.PorDepartamento.Count > 0) { t.Separador(); t.Linea("VENTAS POR DEPARTAMENTO", Ticket.Estilo.Negrita); foreach (var kv in r.PorDepartamento) t.Par("  " + kv.Key, Fmt.Dinero(kv.Value)); }
            if (string.IsNullOrEmpty(r.Cajero)) { t.Separador(); t.Par("Costo de lo vendido:", Fmt.Dinero(r.Costo)); t.Par("Ganancia estimada:", Fmt.Dinero(r.Ganancia)); }
            t.Separador();
            t.Linea("Impreso: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", Mx));
            // Two blank rows leave room above the signature line.
            t.Linea(""); t.Linea(""); t.Centro("______________________"); t.Centro("Firma");
            return t;
        }
        public static Ticket Movimiento(string tipo, decimal monto, string concepto, Config c) {
            var t = Encabezado(c); t.Separador();
            // Any tipo other than ENTRADA is titled as an outgoing cash slip.
            t.Centro(tipo == "ENTRADA" ? "ENTRADA DE EFECTIVO" : "SALIDA DE EFECTIVO", Ticket.Estilo.Negrita);
            t.Linea(FechaLarga(DateTime.Now));
            // The user comes from the current session, not from a parameter.
            t.Linea("Caja: " + c.Caja + "  Usuario: " + Sesion.Usuario.Nombre);
            t.Par("Importe:", Fmt.Dinero(monto), Ticket.Estilo.Negrita);
            t.Linea("Concepto: " + concepto);
            t.Linea(""); t.Linea(""); t.Centro("______________________"); t.Centro("Firma");
            return t;
        }
        public static Ticket Cancelacion(Venta v, Config c) {
            var t = Encabezado(c); t.Separador();
            t.Centro("CANCELACION DE TICKET", Ticket.Estilo.Negrita);
            t.Linea(FechaLarga(DateTime.Now));
            t.Par("Ticket cancelado:", v.Id.ToString()); t.Par("Fecha del ticket:", v.Fecha.ToString("dd/MM/yy HH:mm", Mx));
            // The refunded amount is the sale's full Total.
            t.Par("Importe devuelto:", Fmt.Dinero(v.Total), Ticket.Estilo.Negrita); t.Par("Forma de pago:", NombrePago(v.FormaPago));
            // The authorizer printed is whoever is logged in when the slip is built.
            t.Linea("Autorizó: " + Sesion.Usuario.Nombre);
            return t;
        }
        /// <summary>
        /// The held-sale stub has no business header; the folio is printed big, so it is wrapped
        /// and centered at half the width.
        /// </summary>
        public static Ticket Suspendida(long folio, decimal total, Config c) {
            var t = new Ticket(c.Columnas);
            t.Centro("VENTA EN ESPERA", Ticket.Estilo.Negrita);
            t.Centro("No. " + folio, Ticket.Estilo.Grande);
            t.Par("Total:", Fmt.Dinero(total));
            t.Linea(FechaLarga(DateTime.Now));
            return t;
        }
    }
}
