/*
 * Reads and writes product rows through the `Db` helpers: lookups by code or id, a multi-word
 * search, secondary barcode (`codigo2`) management, saving, deleting, and stock changes. The
 * methods that take a connection and transaction let a caller group several steps into one commit.
 * The self-contained overloads open their own transaction, commit it, and only then call
 * `Respaldo.Pedir`. Every stock change goes through `MoverExistencia`, which updates `existencia`
 * and appends a `movimientos_inv` row in the same transaction.
 */
using System;
using System.Text;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    /// <summary>Acceso a datos de productos.</summary>
    public static class ProductoRepo
    {
        /// <summary>
        /// Base query that adds the department name to each product, giving '' when there is no
        /// department. It ends with a space so callers can append a WHERE clause directly.
        /// </summary>
        private const string Base = "SELECT p.*, IFNULL(d.nombre,'') AS departamento FROM productos p LEFT JOIN departamentos d ON d.id=p.departamento_id ";

        public static Producto PorCodigo(string codigo)
        {
            // A null or blank code returns null without querying. The match covers only active
            // products, on either the main code or a non-empty `codigo2`.
            codigo = (codigo ?? "").Trim();
            if (codigo == "") return null;
            var res = Db.Lista(Base + "WHERE p.activo=1 AND (p.codigo=@p0 OR (p.codigo2<>'' AND p.codigo2=@p0)) LIMIT 1", Producto.De, codigo);
            return System.Linq.Enumerable.FirstOrDefault(res);
        }

        public static Producto Obtener(long id)
        {
            // Does not filter on `activo`, so inactive products are found too. Returns null when
            // the id does not exist.
            return System.Linq.Enumerable.FirstOrDefault(Db.Lista(Base + "WHERE p.id=@p0", Producto.De, id));
        }

        public static System.Collections.Generic.List<Producto> Buscar(string texto, bool incluirInactivos = false, int limite = 500)
        {
            // Splits on spaces only. For example, "coca 600" gives two terms, and each term must
            // match at least one of the four columns. Empty text adds no term filters and returns
            // up to `limite` products.
            string[] parts = (texto ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder(Base + "WHERE 1=1 ");
            if (!incluirInactivos) sb.Append("AND p.activo=1 ");
            var prms = new System.Collections.Generic.List<object>();
            foreach (string p in parts)
            {
                // The placeholder number is `prms.Count` before the Add, so the first term is @p0
                // and the second is @p1, matching their positions in the parameter array.
                sb.AppendFormat("AND (p.descripcion LIKE @p{0} OR p.codigo LIKE @p{0} OR p.codigo2 LIKE @p{0} OR p.proveedor LIKE @p{0}) ", prms.Count);
                // The term is wrapped in % for a substring match. Any % or _ the user types also
                // acts as a LIKE wildcard.
                prms.Add("%" + p + "%");
            }
            // `limite` is an int appended as text rather than passed as a parameter.
            sb.Append("ORDER BY p.descripcion LIMIT " + limite);
            return Db.Lista(sb.ToString(), Producto.De, prms.ToArray());
        }

        /// <summary>Proveedores ya capturados, para autocompletar el campo.</summary>
        public static System.Collections.Generic.List<string> Proveedores()
        {
            // Returns each non-empty provider once, sorted alphabetically.
            return Db.Lista("SELECT DISTINCT proveedor FROM productos WHERE proveedor<>'' ORDER BY proveedor",
                r => Db.S(r, "proveedor"));
        }

        /// <summary>Producto (distinto a excluirId) que ya usa este código como principal o barras adicional. Null si está libre.</summary>
        public static Producto QuienTieneCodigo(string codigo, long excluirId)
        {
            // Unlike `PorCodigo`, this also checks inactive products. Excluding `excluirId` lets a
            // product being edited keep its own code.
            codigo = (codigo ?? "").Trim();
            if (codigo == "") return null;
            return System.Linq.Enumerable.FirstOrDefault(Db.Lista(
                Base + "WHERE p.id<>@p1 AND (p.codigo=@p0 OR (p.codigo2<>'' AND p.codigo2=@p0)) LIMIT 1",
                Producto.De, codigo, excluirId));
        }

        /// <summary>Asigna un código de barras de fábrica a un producto. null = listo; si regresa un producto, ese código ya lo tiene él.</summary>
        public static Producto AsignarCodigoBarras(long productoId, string codigo)
        {
            codigo = (codigo ?? "").Trim();
            // Allowed codes are non-empty after trimming, at most 40 characters, and contain no
            // space, tab, CR or LF. Anything else throws `ArgumentException`.
            if (codigo == "" || codigo.Length > 40 || codigo.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' }) >= 0)
                throw new ArgumentException("El código de barras no puede estar vacío, tener espacios ni pasar de 40 caracteres.");
            // When another product already holds the code, that product is returned and nothing is
            // written.
            Producto quien = QuienTieneCodigo(codigo, productoId);
            if (quien != null) return quien;
            // Assigning a barcode also clears `sin_barras`, because the product no longer lacks
            // one.
            Db.Exec("UPDATE productos SET codigo2=@p0, sin_barras=0, actualizado=@p1 WHERE id=@p2", codigo, Db.Ahora(), productoId);
            Respaldo.Pedir();
            return null;
        }

        /// <summary>Libera el código de barras de un producto.</summary>
        public static void QuitarCodigoBarras(long productoId)
        {
            // Clears only `codigo2`. The `sin_barras` flag keeps its previous value.
            Db.Exec("UPDATE productos SET codigo2='', actualizado=@p0 WHERE id=@p1", Db.Ahora(), productoId);
            Respaldo.Pedir();
        }

        /// <summary>Marca o desmarca un producto como "sin código de barras" (deja de contar como pendiente).</summary>
        public static void MarcarSinBarras(long productoId, bool sinBarras)
        {
            Db.Exec("UPDATE productos SET sin_barras=@p0, actualizado=@p1 WHERE id=@p2", sinBarras ? 1 : 0, Db.Ahora(), productoId);
            Respaldo.Pedir();
        }

        /// <summary>Resumen para el asistente de códigos de barras.</summary>
        public static void ResumenBarras(out int conBarras, out int sinMarcar, out int marcados)
        {
            // The three counts cover active products only. The last two split the active products
            // without `codigo2` by their `sin_barras` flag, so together they total all active
            // products lacking a secondary code.
            conBarras = Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM productos WHERE activo=1 AND codigo2<>''"));
            marcados  = Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM productos WHERE activo=1 AND codigo2='' AND sin_barras=1"));
            sinMarcar = Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM productos WHERE activo=1 AND codigo2='' AND sin_barras=0"));
        }

        public static bool CodigoExiste(string codigo, long excluirId)
        {
            // Uses the same match as `QuienTieneCodigo`, inactive products included, but only
            // reports whether any other product holds the code.
            return Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM productos WHERE (codigo=@p0 OR (codigo2<>'' AND codigo2=@p0)) AND id<>@p1", codigo.Trim(), excluirId)) > 0;
        }

        public static void Guardar(Producto p, long usuarioId)
        {
            // If the inner `Guardar` throws, the transaction is disposed without `Commit`, and
            // `Respaldo.Pedir` is not reached.
            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction())
            {
                Guardar(cn, tx, p, usuarioId);
                tx.Commit();
            }
            Respaldo.Pedir();
        }

        /// <summary>Alta o edición de un producto.</summary>
        public static void Guardar(System.Data.SQLite.SQLiteConnection cn, System.Data.SQLite.SQLiteTransaction tx, Producto p, long usuarioId)
        {
            // A `DepartamentoId` of zero or less is stored as NULL, so the Base join yields '' for
            // the department name.
            object depto = p.DepartamentoId > 0 ? (object)p.DepartamentoId : null;
            // Id 0 means a new product. `p.Id` is then filled from `InsertId`, so the caller's
            // object carries the new id.
            if (p.Id == 0)
            {
                // sin orden indicado, el producto nuevo va al final
                if (p.Orden == 0)
                    p.Orden = Convert.ToInt64(Db.Scalar(cn, tx, "SELECT IFNULL(MAX(orden),0)+1 FROM productos"));
                // A new product with `Orden` 0 gets MAX(orden)+1. For example, if the highest is 7
                // it gets 8, and in an empty table it gets 1.
                p.Id = Db.InsertId(cn, tx, @"INSERT INTO productos(codigo,codigo2,descripcion,departamento_id,precio,costo,precio_mayoreo,mayoreo_desde,granel,usa_inventario,existencia,minimo,activo,actualizado,
                        precio_medio,medio_desde,proveedor,costo_bulto,cant_bulto,orden)
                    VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17,@p18,@p19)",
                    p.Codigo.Trim(), (p.Codigo2 ?? "").Trim(), p.Descripcion.Trim(), depto, p.Precio, p.Costo, p.PrecioMayoreo, p.MayoreoDesde, p.Granel ? 1 : 0, p.UsaInventario ? 1 : 0, p.Existencia, p.Minimo, p.Activo ? 1 : 0, Db.Ahora(),
                    p.PrecioMedio, p.MedioDesde, (p.Proveedor ?? "").Trim(), p.CostoBulto, p.CantBulto, p.Orden);
                // Nonzero opening stock is logged as an ENTRADA movement. @p2 fills both quantity
                // and resulting stock, so an opening stock of 12 records cantidad 12 and
                // existencia 12.
                if (p.Existencia != 0)
                    Db.Exec(cn, tx, "INSERT INTO movimientos_inv(producto_id,fecha,tipo,cantidad,existencia,referencia,usuario_id) VALUES(@p0,@p1,'ENTRADA',@p2,@p2,'Alta de producto',@p3)", p.Id, Db.Ahora(), p.Existencia, usuarioId);
            }
            else
            {
                // Al editar, la existencia no se toca, para que el historial de movimientos sea exacto.
                Db.Exec(cn, tx, @"UPDATE productos SET codigo=@p0,codigo2=@p1,descripcion=@p2,departamento_id=@p3,precio=@p4,costo=@p5,precio_mayoreo=@p6,
                    mayoreo_desde=@p7,granel=@p8,usa_inventario=@p9,minimo=@p10,activo=@p11,actualizado=@p12,
                    precio_medio=@p14,medio_desde=@p15,proveedor=@p16,costo_bulto=@p17,cant_bulto=@p18,orden=CASE WHEN @p19>0 THEN @p19 ELSE orden END WHERE id=@p13",
                    p.Codigo.Trim(), (p.Codigo2 ?? "").Trim(), p.Descripcion.Trim(), depto, p.Precio, p.Costo, p.PrecioMayoreo, p.MayoreoDesde, p.Granel ? 1 : 0, p.UsaInventario ? 1 : 0, p.Minimo, p.Activo ? 1 : 0, Db.Ahora(), p.Id,
                    p.PrecioMedio, p.MedioDesde, (p.Proveedor ?? "").Trim(), p.CostoBulto, p.CantBulto, p.Orden);
            }
        }


        public static void Eliminar(long id)
        {
            // Si ya tiene ventas, no se borra el registro (rompería reportes): se desactiva.
            if (Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM venta_detalle WHERE producto_id=@p0", id)) > 0)
                Db.Exec("UPDATE productos SET activo=0 WHERE id=@p0", id);
            else
            {
                // Movements are deleted before the product so that no `movimientos_inv` rows
                // remain for a removed id.
                Db.Exec("DELETE FROM movimientos_inv WHERE producto_id=@p0", id);
                Db.Exec("DELETE FROM productos WHERE id=@p0", id);
            }
            Respaldo.Pedir();
        }

        /// <summary>Ajusta la existencia y registra el movimiento. Devuelve la nueva existencia. Debe correrse dentro de una transacción (cn/tx del que llama).</summary>
        public static decimal MoverExistencia(System.Data.SQLite.SQLiteConnection cn, System.Data.SQLite.SQLiteTransaction tx, long productoId, decimal cantidad, string tipo, string referencia, long usuarioId)
        {
            // Stock changes only when `usa_inventario`=1 and is rounded to 3 decimals. For
            // example, 2.5 + (-0.3333) = 2.1667, stored as 2.167.
            Db.Exec(cn, tx, "UPDATE productos SET existencia = ROUND(existencia + @p0, 3) WHERE id=@p1 AND usa_inventario=1", cantidad, productoId);
            // The value is read back inside the same transaction, so it reflects the rounding, or
            // the unchanged stock when inventory is off.
            decimal nueva = Db.Dec(Db.Scalar(cn, tx, "SELECT existencia FROM productos WHERE id=@p0", productoId));
            // The movement stores the requested `cantidad` as given, alongside the resulting stock
            // read back above.
            Db.Exec(cn, tx, "INSERT INTO movimientos_inv(producto_id,fecha,tipo,cantidad,existencia,referencia,usuario_id) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                productoId, Db.Ahora(), tipo, cantidad, nueva, referencia, usuarioId);
            return nueva;
        }

        /// <summary>MoverExistencia autocontenida (abre su propia conexión y transacción).</summary>
        public static void MoverExistencia(long productoId, decimal cantidad, string tipo, string referencia, long usuarioId)
        {
            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction())
            {
                // The `Respaldo.Pedir` call runs only after a successful commit.
                MoverExistencia(cn, tx, productoId, cantidad, tipo, referencia, usuarioId);
                tx.Commit();
            }
            Respaldo.Pedir();
        }

        /// <summary>Ajuste a un valor dado (movimiento AJUSTE por la diferencia).</summary>
        public static void AjustarExistencia(long productoId, decimal nuevaExistencia, string referencia, long usuarioId)
        {
            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction())
            {
                decimal actual = Db.Dec(Db.Scalar(cn, tx, "SELECT existencia FROM productos WHERE id=@p0", productoId));
                // The delta is the target minus the current stock. For example, current 10 and
                // target 7 gives an AJUSTE of -3, while an equal value writes no movement.
                decimal delta = nuevaExistencia - actual;
                if (delta != 0) MoverExistencia(cn, tx, productoId, delta, "AJUSTE", referencia, usuarioId);
                tx.Commit();
            }
            Respaldo.Pedir();
        }

        /// <summary>Ajuste físico masivo: aplica el stock CONTADO a varios productos. Devuelve en cuántos cambió.</summary>
        public static int AjustarVarios(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, decimal>> nuevas, string referencia, long usuarioId)
        {
            int cambiados = 0;
            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction())
            {
                // All entries share one transaction, so the whole count is committed together or
                // not at all. If an id appears twice, the second read sees the first adjustment.
                foreach (var kv in nuevas)
                {
                    decimal actual = Db.Dec(Db.Scalar(cn, tx, "SELECT existencia FROM productos WHERE id=@p0", kv.Key));
                    decimal delta = kv.Value - actual;
                    // `cambiados` counts entries whose delta was nonzero, not distinct products.
                    if (delta != 0) { MoverExistencia(cn, tx, kv.Key, delta, "AJUSTE", referencia, usuarioId); cambiados++; }
                }
                tx.Commit();
            }
            Respaldo.Pedir();
            return cambiados;
        }
    }
}
