/*
 * Builds the admin report tables by running fixed SQL through Db.Tabla over sales, sale lines,
 * shifts, cash movements and inventory, and also offers a cost update and a full product list.
 * Most reports take a desde/hasta pair that Ini and Fin turn into a half-open range: @p0 is the
 * start of the first day and @p1 is the start of the day after the last. All sales aggregates
 * count only rows with estado 'PAGADA', while Tickets lists sales of every estado.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace VentaFacil.Data
{
    public static class AdminConsultas
    {
        private static string Ini(DateTime d) { return Db.Fecha(d.Date); }
        private static string Fin(DateTime d) { return Db.Fecha(d.Date.AddDays(1)); }

        public static DataTable VentasPorDia(DateTime desde, DateTime hasta)
        {
            // Sales are grouped by the first ten characters of fecha. Costo comes from a
            // correlated subquery over the detail lines of paid sales with the same prefix, not
            // from a join in the outer query. A join there would repeat each sale once per line
            // and inflate Tickets and Total. IFNULL gives 0 for a day with no lines.
            return Db.Tabla(@"SELECT substr(v.fecha,1,10) AS Fecha, COUNT(*) AS Tickets, ROUND(SUM(v.total),2) AS Total,
                ROUND(IFNULL((SELECT SUM(d.cantidad*d.costo) FROM venta_detalle d JOIN ventas v2 ON v2.id=d.venta_id
                    WHERE v2.estado='PAGADA' AND substr(v2.fecha,1,10)=substr(v.fecha,1,10)),0),2) AS Costo
                FROM ventas v WHERE v.estado='PAGADA' AND v.fecha>=@p0 AND v.fecha<@p1
                GROUP BY substr(v.fecha,1,10) ORDER BY Fecha", Ini(desde), Fin(hasta));
        }

        public static DataTable Tickets(DateTime desde, DateTime hasta)
        {
            // The LEFT JOIN keeps sales whose usuario_id has no matching user, showing an empty
            // Cajero. Rows are ordered by folio, newest first.
            return Db.Tabla(@"SELECT v.id AS Folio, v.fecha AS Fecha, IFNULL(u.nombre,'') AS Cajero, v.caja AS Caja, v.forma_pago AS FormaPago,
                ROUND(v.total,2) AS Total, v.estado AS Estado
                FROM ventas v LEFT JOIN usuarios u ON u.id=v.usuario_id
                WHERE v.fecha>=@p0 AND v.fecha<@p1 ORDER BY v.id DESC", Ini(desde), Fin(hasta));
        }

        public static DataTable ProductosMasVendidos(DateTime desde, DateTime hasta)
        {
            // Ganancia per line is importe minus cantidad times the costo stored on that line.
            // Grouping by both codigo and descripcion splits one code into separate rows if its
            // description differs between lines.
            return Db.Tabla(@"SELECT d.codigo AS Codigo, d.descripcion AS Descripcion, ROUND(SUM(d.cantidad),3) AS Cantidad,
                ROUND(SUM(d.importe),2) AS Importe, ROUND(SUM(d.importe - d.cantidad*d.costo),2) AS Ganancia
                FROM venta_detalle d JOIN ventas v ON v.id=d.venta_id
                WHERE v.estado='PAGADA' AND v.fecha>=@p0 AND v.fecha<@p1
                GROUP BY d.codigo, d.descripcion ORDER BY Importe DESC", Ini(desde), Fin(hasta));
        }

        public static DataTable VentasPorCajero(DateTime desde, DateTime hasta)
        {
            // GROUP BY uses the Cajero alias, so every sale without a matching user falls into one
            // '(sin usuario)' row.
            return Db.Tabla(@"SELECT IFNULL(u.nombre,'(sin usuario)') AS Cajero, COUNT(*) AS Tickets, ROUND(SUM(v.total),2) AS Total
                FROM ventas v LEFT JOIN usuarios u ON u.id=v.usuario_id
                WHERE v.estado='PAGADA' AND v.fecha>=@p0 AND v.fecha<@p1 GROUP BY Cajero ORDER BY Total DESC", Ini(desde), Fin(hasta));
        }

        public static DataTable VentasPorFormaPago(DateTime desde, DateTime hasta)
        {
            return Db.Tabla(@"SELECT v.forma_pago AS FormaPago, COUNT(*) AS Tickets, ROUND(SUM(v.total),2) AS Total
                FROM ventas v WHERE v.estado='PAGADA' AND v.fecha>=@p0 AND v.fecha<@p1 GROUP BY v.forma_pago ORDER BY Total DESC", Ini(desde), Fin(hasta));
        }

        public static DataTable VentasPorDepartamento(DateTime desde, DateTime hasta)
        {
            // Lines whose product or department does not match fall under 'Varios'.
            return Db.Tabla(@"SELECT IFNULL(dp.nombre,'Varios') AS Departamento, ROUND(SUM(d.cantidad),3) AS Cantidad, ROUND(SUM(d.importe),2) AS Importe,
                ROUND(SUM(d.importe - d.cantidad*d.costo),2) AS Ganancia
                FROM venta_detalle d JOIN ventas v ON v.id=d.venta_id
                LEFT JOIN productos p ON p.id=d.producto_id LEFT JOIN departamentos dp ON dp.id=p.departamento_id
                WHERE v.estado='PAGADA' AND v.fecha>=@p0 AND v.fecha<@p1 GROUP BY Departamento ORDER BY Importe DESC", Ini(desde), Fin(hasta));
        }

        public static DataTable Turnos(DateTime desde, DateTime hasta)
        {
            // This is an overlap test rather than a containment test. A shift is listed if it
            // opened before @p1 and is either still open or closed at or after @p0, so shifts
            // crossing either edge of the range appear.
            return Db.Tabla(@"SELECT t.id AS Turno, t.caja AS Caja, t.apertura AS Apertura, IFNULL(t.cierre,'') AS Cierre,
                ROUND(t.fondo,2) AS Fondo, t.efectivo_declarado AS Declarado, t.estado AS Estado, IFNULL(u.nombre,'') AS AbrioPor
                FROM turnos t LEFT JOIN usuarios u ON u.id=t.abierto_por
                WHERE t.apertura<@p1 AND (t.cierre IS NULL OR t.cierre>=@p0) ORDER BY t.id DESC", Ini(desde), Fin(hasta));
        }

        public static DataTable MovimientosCaja(DateTime desde, DateTime hasta)
        {
            return Db.Tabla(@"SELECT m.fecha AS Fecha, m.tipo AS Tipo, ROUND(m.monto,2) AS Monto, IFNULL(m.concepto,'') AS Concepto,
                IFNULL(u.nombre,'') AS Usuario, m.turno_id AS Turno
                FROM movimientos_caja m LEFT JOIN usuarios u ON u.id=m.usuario_id
                WHERE m.fecha>=@p0 AND m.fecha<@p1 ORDER BY m.fecha", Ini(desde), Fin(hasta));
        }

        public static DataTable BajosDeExistencia()
        {
            // Equality counts as low stock. Only active, inventory-tracked products are listed.
            return Db.Tabla(@"SELECT p.codigo AS Codigo, p.descripcion AS Descripcion, IFNULL(d.nombre,'') AS Departamento,
                p.existencia AS Existencia, p.minimo AS Minimo
                FROM productos p LEFT JOIN departamentos d ON d.id=p.departamento_id
                WHERE p.activo=1 AND p.usa_inventario=1 AND p.existencia<=p.minimo ORDER BY p.descripcion");
        }

        public static DataTable Kardex(long productoId)
        {
            // There is no date filter here. Ordering by id puts the latest movement first, and
            // Existencia is the stock recorded with each movement.
            return Db.Tabla(@"SELECT m.fecha AS Fecha, m.tipo AS Tipo, m.cantidad AS Cantidad, m.existencia AS Existencia,
                IFNULL(m.referencia,'') AS Referencia, IFNULL(u.nombre,'') AS Usuario
                FROM movimientos_inv m LEFT JOIN usuarios u ON u.id=m.usuario_id WHERE m.producto_id=@p0 ORDER BY m.id DESC", productoId);
        }

        public static DataTable ValorInventario()
        {
            // Both values use the current existencia multiplied by the product's current costo and
            // precio.
            return Db.Tabla(@"SELECT IFNULL(d.nombre,'Sin departamento') AS Departamento, COUNT(*) AS Productos,
                ROUND(SUM(p.existencia),3) AS Existencia, ROUND(SUM(p.existencia*p.costo),2) AS ValorCosto, ROUND(SUM(p.existencia*p.precio),2) AS ValorVenta
                FROM productos p LEFT JOIN departamentos d ON d.id=p.departamento_id
                WHERE p.activo=1 AND p.usa_inventario=1 GROUP BY Departamento ORDER BY Departamento");
        }

        public static void ActualizarCosto(long productoId, decimal costo)
        {
            // Besides the new costo, the update also stamps actualizado with Db.Ahora().
            Db.Exec("UPDATE productos SET costo=@p0, actualizado=@p1 WHERE id=@p2", costo, Db.Ahora(), productoId);
        }

        public static List<Producto> TodosLosProductos() { return ProductoRepo.Buscar("", true, 1000000); }
    }
}
