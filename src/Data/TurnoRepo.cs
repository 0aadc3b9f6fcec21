/*
 * Manages cash-register shifts: opening, closing, cash in and out, and the end-of-shift summary. A
 * shift is an open or closed row per register, and sales, cash movements and cancellations point
 * to it by id. `Resumen` gathers totals from those tables for one shift, optionally filtered to
 * one cashier. It works over a single connection.
 */
using System;
using System.Collections.Generic;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    public static class TurnoRepo
    {
        /// <summary>
        /// Returns the newest shift still ABIERTO for the register, or null when none is open.
        /// </summary>
        public static Turno Abierto(int caja)
        {
            return System.Linq.Enumerable.FirstOrDefault(Db.Lista("SELECT * FROM turnos WHERE caja=@p0 AND estado='ABIERTO' ORDER BY id DESC LIMIT 1", Turno.De, caja));
        }

        public static Turno Obtener(long id)
        {
            return System.Linq.Enumerable.FirstOrDefault(Db.Lista("SELECT * FROM turnos WHERE id=@p0", Turno.De, id));
        }

        /// <summary>
        /// Inserts the shift as ABIERTO and reads it back on the same connection so the returned
        /// object has its id and stored fields.
        /// </summary>
        public static Turno Abrir(int caja, long usuarioId, decimal fondo)
        {
            using (var cn = Db.Abrir())
            {
                long id = Db.InsertId(cn, null, "INSERT INTO turnos(caja,apertura,abierto_por,fondo,estado) VALUES(@p0,@p1,@p2,@p3,'ABIERTO')",
                    caja, Db.Ahora(), usuarioId, fondo);
                var t = System.Linq.Enumerable.First(Db.Lista(cn, null, "SELECT * FROM turnos WHERE id=@p0", Turno.De, id));
                Respaldo.Pedir();
                return t;
            }
        }

        public static void Cerrar(long turnoId, long usuarioId, decimal? efectivoDeclarado)
        {
            // An undeclared amount is stored as NULL rather than 0.
            Db.Exec("UPDATE turnos SET estado='CERRADO', cierre=@p0, cerrado_por=@p1, efectivo_declarado=@p2 WHERE id=@p3",
                Db.Ahora(), usuarioId, efectivoDeclarado.HasValue ? (object)efectivoDeclarado.Value : null, turnoId);
            Respaldo.Pedir();
        }

        /// <summary>Entrada o Salida de efectivo durante el turno.</summary>
        public static void Movimiento(long turnoId, long usuarioId, string tipo, decimal monto, string concepto)
        {
            // The summary adds up tipo 'ENTRADA' and 'SALIDA' separately.
            Db.Exec("INSERT INTO movimientos_caja(turno_id,usuario_id,fecha,tipo,monto,concepto) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",
                turnoId, usuarioId, Db.Ahora(), tipo, monto, concepto);
            Respaldo.Pedir();
        }

        /// <summary>Resumen del ciclo (desde la apertura hasta el cierre o hasta ahora). usuarioId>0 filtra por cajero.</summary>
        public static ResumenCorte Resumen(long turnoId, long usuarioId = 0)
        {
            // The end of the range is the close time, or the current time while the shift is still
            // open.
            var t = Obtener(turnoId);
            var r = new ResumenCorte { TurnoId = turnoId, Desde = t.Apertura, Hasta = t.Cierre ?? DateTime.Now,
                                       Fondo = usuarioId > 0 ? 0 : t.Fondo }; // en corte por cajero, el fondo queda en la caja
            // Sales and cash movements are filtered by who made them, while cancellations are
            // filtered by who cancelled (`cancelada_por`).
            string u = usuarioId > 0 ? " AND usuario_id=" + usuarioId : "";
            string uc = usuarioId > 0 ? " AND cancelada_por=" + usuarioId : "";
            using (var cn = Db.Abrir())
            {
                // Groups all of the shift's sales, whatever their state, by payment form;
                // cancellations are taken out below.
                foreach (var x in Db.Lista(cn, null, "SELECT forma_pago, COUNT(*) n, ROUND(SUM(total),2) t, ROUND(SUM(descuento),2) d FROM ventas WHERE turno_id=@p0" + u + " GROUP BY forma_pago", z => new { F = Db.S(z, "forma_pago"), N = Db.L(z, "n"), T = Db.D(z, "t"), D = Db.D(z, "d") }, turnoId))
                {
                    r.NumVentas += (int)x.N; r.VentasBrutas += x.T; r.Descuentos += x.D;
                    r.PorFormaPago[x.F] = x.T;
                }
                // Cancellations count in the shift where they were made (`cancelada_turno`), not
                // where the sale was made. They are subtracted per payment form. Example: 1000 in
                // sales and 100 cancelled leaves 900. A form with no sales in this shift ends
                // negative.
                foreach (var x in Db.Lista(cn, null, "SELECT forma_pago, COUNT(*) n, ROUND(SUM(total),2) t FROM ventas WHERE estado='CANCELADA' AND cancelada_turno=@p0" + uc + " GROUP BY forma_pago", z => new { F = Db.S(z, "forma_pago"), N = Db.L(z, "n"), T = Db.D(z, "t") }, turnoId))
                {
                    r.NumCanceladas += (int)x.N; r.Canceladas += x.T;
                    decimal pf; r.PorFormaPago.TryGetValue(x.F, out pf); r.PorFormaPago[x.F] = pf - x.T;
                }
                r.VentasNetas = r.VentasBrutas - r.Canceladas;
                r.Entradas = Db.Dec(Db.Scalar(cn, null, "SELECT IFNULL(ROUND(SUM(monto),2),0) FROM movimientos_caja WHERE tipo='ENTRADA' AND turno_id=@p0" + u, turnoId));
                r.Salidas  = Db.Dec(Db.Scalar(cn, null, "SELECT IFNULL(ROUND(SUM(monto),2),0) FROM movimientos_caja WHERE tipo='SALIDA' AND turno_id=@p0" + u, turnoId));
                // Cost counts only PAGADA sales. The user column is qualified with `v.` because
                // the query joins `venta_detalle`.
                r.Costo = Db.Dec(Db.Scalar(cn, null, "SELECT IFNULL(ROUND(SUM(d.cantidad*d.costo),2),0) FROM venta_detalle d JOIN ventas v ON v.id=d.venta_id WHERE v.estado='PAGADA' AND v.turno_id=@p0" + u.Replace("usuario_id", "v.usuario_id"), turnoId));
                // rango de tickets
                var min = Db.Scalar(cn, null, "SELECT MIN(id) FROM ventas WHERE turno_id=@p0" + u, turnoId);
                var max = Db.Scalar(cn, null, "SELECT MAX(id) FROM ventas WHERE turno_id=@p0" + u, turnoId);
                // With no sales in the shift, MIN and MAX yield no value and both tickets are set
                // to 0.
                r.TicketInicial = min == null ? 0 : Convert.ToInt64(min);
                r.TicketFinal = max == null ? 0 : Convert.ToInt64(max);
                // Line totals of paid sales per department, largest first. Lines with no product
                // or department are grouped as 'Varios'.
                r.PorDepartamento = Db.Lista(cn, null,
                    @"SELECT IFNULL(dp.nombre, 'Varios') dep, ROUND(SUM(d.importe),2) t FROM venta_detalle d JOIN ventas v ON v.id=d.venta_id
                      LEFT JOIN productos p ON p.id=d.producto_id LEFT JOIN departamentos dp ON dp.id=p.departamento_id
                      WHERE v.estado='PAGADA' AND v.turno_id=@p0" + u.Replace("usuario_id", "v.usuario_id") + " GROUP BY dep ORDER BY t DESC",
                    z => new KeyValuePair<string, decimal>(Db.S(z, "dep"), Db.D(z, "t")), turnoId);
            }
            return r;
        }

        /// <summary>Cajeros que participaron en el turno (ventas, movimientos de caja o cancelaciones).</summary>
        public static List<Usuario> CajerosDelTurno(long turnoId)
        {
            // Anyone who sold, moved cash, or cancelled a ticket in this shift; UNION removes
            // duplicates.
            return Db.Lista("SELECT * FROM usuarios WHERE id IN (SELECT usuario_id FROM ventas WHERE turno_id=@p0\n                UNION SELECT usuario_id FROM movimientos_caja WHERE turno_id=@p0 UNION SELECT cancelada_por FROM ventas WHERE cancelada_turno=@p0) ORDER BY nombre",
                Usuario.De, turnoId);
        }
    }
}
