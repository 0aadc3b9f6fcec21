/*
 * Records sales and their reversal. `Guardar` writes the sale header, its lines and the stock
 * reductions in one transaction. `Cancelar` marks a paid sale CANCELADA and returns the stock,
 * also in one transaction. Both route stock changes through `ProductoRepo.MoverExistencia` with
 * the same connection and transaction, so a failure leaves no partial sale or stock change. The
 * sale id is the ticket number used in references and in `UltimoTicket`.
 */
using System.Data.SQLite;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    public static class VentaRepo
    {
        /// <summary>Graba la venta, su detalle y descuenta el inventario en una misma transacción. Devuelve el folio.</summary>
        public static long Guardar(Venta v, long usuarioId)
        {
            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction())
            {
                // The sale time is set here, overwriting any value the caller put in Fecha.
                v.Fecha = System.DateTime.Now;
                v.Id = Db.InsertId(cn, tx, @"INSERT INTO ventas(turno_id,caja,usuario_id,fecha,articulos,subtotal,descuento,total,forma_pago,pago_con,cambio,referencia,estado)
                    VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,'PAGADA')",
                    v.TurnoId, v.Caja, usuarioId, Db.Fecha(v.Fecha), v.Articulos, v.Subtotal, v.Descuento, v.Total,
                    v.FormaPago, v.PagoCon, v.Cambio, v.Referencia);
                foreach (var l in v.Lineas)
                {
                    // A line with ProductoId 0 is stored with a NULL product and moves no stock.
                    Db.Exec(cn, tx, @"INSERT INTO venta_detalle(venta_id,producto_id,codigo,descripcion,cantidad,precio,descuento,importe,costo,granel)
                        VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9)",
                        v.Id, l.ProductoId > 0 ? (object)l.ProductoId : null, l.Codigo, l.Descripcion, l.Cantidad, l.Precio, l.Descuento, l.Importe, l.Costo, l.Granel ? 1 : 0);
                    // Stock goes down by the sold quantity, logged as VENTA and referenced to the
                    // new ticket id.
                    if (l.ProductoId > 0)
                        ProductoRepo.MoverExistencia(cn, tx, l.ProductoId, -l.Cantidad, "VENTA", "Ticket " + v.Id, usuarioId);
                }
                // Header, lines and stock movements are committed together.
                tx.Commit();
            }
            Respaldo.Pedir();
            return v.Id;
        }


        public static Venta Obtener(long id)
        {
            using (var cn = Db.Abrir())
            {
                var v = System.Linq.Enumerable.FirstOrDefault(Db.Lista(cn, null,
                    @"SELECT v.*, IFNULL(u.nombre,'') cajero FROM ventas v LEFT JOIN usuarios u ON u.id=v.usuario_id WHERE v.id=@p0",
                    r => new Venta
                    {
                        Id = Db.L(r, "id"), TurnoId = Db.L(r, "turno_id"), Caja = (int)Db.L(r, "caja"),
                        UsuarioId = Db.L(r, "usuario_id"), Cajero = Db.S(r, "cajero"), Fecha = Db.F(r, "fecha"),
                        Articulos = Db.D(r, "articulos"), Subtotal = Db.D(r, "subtotal"), Descuento = Db.D(r, "descuento"), Total = Db.D(r, "total"),
                        FormaPago = Db.S(r, "forma_pago"), PagoCon = Db.D(r, "pago_con"), Cambio = Db.D(r, "cambio"), Referencia = Db.S(r, "referencia"),
                        Estado = Db.S(r, "estado")
                    }, id));
                // A missing id returns null before the lines are queried.
                if (v == null) return null;
                // Only the charged price is stored per line, so PrecioLista is filled with that
                // same value.
                v.Lineas = Db.Lista(cn, null, "SELECT * FROM venta_detalle WHERE venta_id=@p0 ORDER BY id", r => new LineaVenta
                {
                    ProductoId = Db.L(r, "producto_id"), Codigo = Db.S(r, "codigo"), Descripcion = Db.S(r, "descripcion"),
                    Cantidad = Db.D(r, "cantidad"), Precio = Db.D(r, "precio"), PrecioLista = Db.D(r, "precio"), Descuento = Db.D(r, "descuento"), Costo = Db.D(r, "costo"), Granel = Db.B(r, "granel")
                }, id);
                return v;
            }
        }

        public static long UltimoTicket(int caja)
        {
            // Highest ticket id for the register, or 0 when it has none.
            object r = Db.Scalar("SELECT MAX(id) FROM ventas WHERE caja=@p0", caja);
            return r == null ? 0 : System.Convert.ToInt64(r);
        }

        /// <summary>Cancela un ticket pagado: regresa el inventario y lo marca como CANCELADA. La fila de venta se queda (auditoría).</summary>
        /// <param name="turnoActual">Turno en el que se registra la cancelación.</param>
        public static void Cancelar(long ventaId, long turnoActual, long usuarioId)
        {
            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction())
            {
                // The update only matches a PAGADA sale, so a second cancellation changes 0 rows.
                // The exception that follows leaves the transaction uncommitted and no stock is
                // returned.
                int n = Db.Exec(cn, tx, "UPDATE ventas SET estado='CANCELADA', cancelada_por=@p0, cancelada_fecha=@p1, cancelada_turno=@p2 WHERE id=@p3 AND estado='PAGADA'",
                    usuarioId, Db.Ahora(), turnoActual, ventaId);
                if (n == 0) throw new System.InvalidOperationException("El ticket no existe o ya estaba cancelado.");
                // devolver inventario de las líneas ligadas a un producto
                foreach (var l in Db.Lista(cn, tx, "SELECT producto_id, cantidad FROM venta_detalle WHERE venta_id=@p0 AND producto_id IS NOT NULL",
                    r => new { P = Db.L(r, "producto_id"), C = Db.D(r, "cantidad") }, ventaId))
                    ProductoRepo.MoverExistencia(cn, tx, l.P, l.C, "CANCELACION", "Cancela ticket " + ventaId, usuarioId);
                tx.Commit();
            }
            Respaldo.Pedir();
        }
    }
}
