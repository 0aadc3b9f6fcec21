/*
 * The store side (Armar) packs products, daily totals, per-product sales and closed shifts for the
 * last Dias days into a dictionary whose numbers are invariant-culture strings. The office side
 * (Guardar) writes that dictionary into the tienda_* tables inside the caller's transaction.
 * Existencias, VentasPorDia, ProductosVendidos and Cortes read those tables. Diferencias compares
 * the stored product records with the local productos, skipping anything already queued in cambios
 * after the confirmed sequence. TomarDeTienda and MandarDeOficina then resolve a single difference
 * in one direction or the other.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    // Lo que la tienda le muestra a la oficina: ventas de varios días con su costo, existencias con
    // lo que falta por confirmar, y el catálogo para compararlo con el de la oficina.
    public class DiferenciaTienda
    {
        /// <summary>
        /// Holds one of Distinto, SoloTienda or SoloOficina. Oficina and Tienda hold the text of
        /// Campo on each side and stay empty for the side that lacks the product.
        /// </summary>
        public string Tipo = "";
        public string Uid = "", Codigo = "", Producto = "", Campo = "";
        public string Oficina = "", Tienda = "";
    }

    public static class ReporteTienda
    {
        /// <summary>
        /// Size of the window Armar sends, counted back from today.
        /// </summary>
        public const int Dias = 92;          // tres meses
        public const string Distinto = "Distinto", SoloTienda = "Solo en la tienda", SoloOficina = "Solo en la oficina";
        // No va como parámetro: sale en la misma consulta del producto que la lleva.
        private const string PorEnviar =
            "IFNULL((SELECT ROUND(SUM(c.cantidad),3) FROM cambios c WHERE c.producto_uid=t.uid AND c.campo='existencia' AND c.seq>CAST(IFNULL((SELECT valor FROM enlace WHERE clave='confirmado'),'0') AS INTEGER)),0.0)";

        /// <summary>
        /// Formats decimals through Envios.Num, so Guardar can read them back with Envios.Leer.
        /// </summary>
        private static string N(decimal d) { return Envios.Num(d); }

        // ------- lado de la tienda -------

        public static Dictionary<string, object> Armar()
        {
            // Written as yyyy-MM-dd so that string comparison against fecha, dia and cierre
            // follows calendar order.
            string desde = DateTime.Today.AddDays(-Dias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var r = new Dictionary<string, object> { { "desde", desde } };

            // All four reads run in one transaction so they see the same state of the database.
            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction())
            {
                // Each product record keeps every column, but existencia is replaced by its
                // N-formatted text.
                r["productos"] = Db.Lista<object>(cn, tx, @"SELECT p.*, IFNULL(d.nombre,'') AS departamento FROM productos p LEFT JOIN departamentos d ON d.id=p.departamento_id ORDER BY p.id",
                    x => { var f = Envios.Ficha(x); f["existencia"] = N(Db.D(x, "existencia")); return f; });

                // SUM(estado='PAGADA') counts paid tickets because the comparison yields 1 or 0.
                // Each row is six strings in a fixed position order (day, tickets, total, cash,
                // discount, cancelled), and Guardar reads them by index.
                r["dias"] = Db.Lista(cn, tx, @"SELECT substr(v.fecha,1,10) dia, SUM(v.estado='PAGADA') n, ROUND(SUM(CASE WHEN v.estado='PAGADA' THEN v.total ELSE 0 END),2) t,
                        ROUND(SUM(CASE WHEN v.estado='PAGADA' AND v.forma_pago='EFECTIVO' THEN v.total ELSE 0 END),2) e, ROUND(SUM(CASE WHEN v.estado='PAGADA' THEN v.descuento ELSE 0 END),2) d, SUM(v.estado='CANCELADA') c
                        FROM ventas v WHERE v.fecha>=@p0 GROUP BY dia ORDER BY dia",
                    x => (object)new List<object> { Db.S(x, "dia"), Db.L(x, "n").ToString(), N(Db.D(x, "t")),
                        N(Db.D(x, "e")), N(Db.D(x, "d")), Db.L(x, "c").ToString() }, desde);

                // El costo es el que quedó guardado con cada venta.
                r["ventas"] = Db.Lista(cn, tx, @"SELECT substr(v.fecha,1,10) dia, IFNULL(p.uid,'') uid, d.codigo cod, d.descripcion des, ROUND(SUM(d.cantidad),3) q, ROUND(SUM(d.importe),2) i, ROUND(SUM(d.cantidad*d.costo),2) c
                        FROM venta_detalle d JOIN ventas v ON v.id=d.venta_id LEFT JOIN productos p ON p.id=d.producto_id
                        WHERE v.estado='PAGADA' AND v.fecha>=@p0 GROUP BY dia, p.uid, d.codigo, d.descripcion ORDER BY dia",
                    x => (object)new List<object> { Db.S(x, "dia"), Db.S(x, "uid"), Db.S(x, "cod"), Db.S(x, "des"), N(Db.D(x, "q")), N(Db.D(x, "i")), N(Db.D(x, "c")) }, desde);

                // Builds seven positions per shift; an empty string at position 6 stands for no
                // declared cash.
                var cortes = Db.Lista(cn, tx, @"SELECT t.*, IFNULL(a.nombre,'') abrio, IFNULL(c.nombre,'') cerro FROM turnos t LEFT JOIN usuarios a ON a.id=t.abierto_por LEFT JOIN usuarios c ON c.id=t.cerrado_por
                        WHERE t.estado='CERRADO' AND t.cierre>=@p0 ORDER BY t.id",
                    x => new List<object> { Db.L(x, "id").ToString(), Db.L(x, "caja").ToString(), Db.S(x, "apertura"), Db.S(x, "cierre"), Db.S(x, "abrio"), Db.S(x, "cerro"), x["efectivo_declarado"] is DBNull ? "" : N(Db.D(x, "efectivo_declarado")) }, desde);
                foreach (var c in cortes)
                {
                    // Appends positions 7 to 9 (tickets, net sales, expected cash) from
                    // TurnoRepo.Resumen, giving the ten values that tienda_cortes expects.
                    var res = TurnoRepo.Resumen(long.Parse((string)c[0], CultureInfo.InvariantCulture), 0);
                    c.Add(res.NumVentas.ToString());
                    c.Add(N(res.VentasNetas));
                    c.Add(N(res.EfectivoEsperado));
                }
                // Stored as List<object> like the other sections, because Guardar casts each
                // section to that type.
                r["cortes"] = cortes.Cast<object>().ToList();

                tx.Commit();
            }
            return r;
        }

        /// <summary>
        /// Expects the exact shape built by Armar and does not commit: it runs inside the caller's
        /// cn and tx, so a parse failure there leaves the whole write to the caller's rollback.
        /// </summary>
        internal static void Guardar(SQLiteConnection cn, SQLiteTransaction tx, IDictionary<string, object> r, string fecha)
        {
            string desde = Envios.T(r, "desde");
            // The product snapshot is fully replaced, so a product absent from the new report
            // disappears from tienda_productos.
            Db.Exec(cn, tx, "DELETE FROM tienda_productos");
            foreach (IDictionary<string, object> f in (List<object>)r["productos"])
                Db.Exec(cn, tx, "INSERT OR REPLACE INTO tienda_productos(uid,codigo,descripcion,precio,costo,existencia,minimo,usa_inventario,activo,ficha) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9)",
                    Envios.T(f, "uid"), Envios.T(f, "codigo"), Envios.T(f, "descripcion"), L(f, "precio"), L(f, "costo"), L(f, "existencia"), L(f, "minimo"),
                    Envios.T(f, "usa_inventario") == "1" ? 1 : 0, Envios.T(f, "activo") == "1" ? 1 : 0, JsonMini.Escribir(f));

            // Se rehace el rango que viene: ventas que en la próxima corrida no estuvieran quedarían de más.
            Db.Exec(cn, tx, "DELETE FROM tienda_dias WHERE dia>=@p0", desde);
            Db.Exec(cn, tx, "DELETE FROM tienda_ventas WHERE dia>=@p0", desde);
            // Uses the same cierre>=desde filter that Armar used to choose the shifts, so the
            // deleted range matches the incoming one.
            Db.Exec(cn, tx, "DELETE FROM tienda_cortes WHERE cierre>=@p0", desde);
            foreach (List<object> d in (List<object>)r["dias"])
                Db.Exec(cn, tx, "INSERT OR REPLACE INTO tienda_dias(dia,tickets,total,efectivo,descuento,canceladas) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",
                    d[0], Entero(d[1]), Envios.Leer((string)d[2]), Envios.Leer((string)d[3]), Envios.Leer((string)d[4]), Entero(d[5]));
            // Plain INSERT with no key; the delete just above keeps repeated reports from
            // duplicating rows.
            foreach (List<object> v in (List<object>)r["ventas"])
                Db.Exec(cn, tx, "INSERT INTO tienda_ventas(dia,uid,codigo,descripcion,cantidad,importe,costo) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                    v[0], v[1], v[2], v[3], Envios.Leer((string)v[4]), Envios.Leer((string)v[5]), Envios.Leer((string)v[6]));
            foreach (List<object> c in (List<object>)r["cortes"])
                Db.Exec(cn, tx, "INSERT OR REPLACE INTO tienda_cortes(id,caja,apertura,cierre,abrio,cerro,declarado,tickets,ventas,esperado) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9)",
                    Entero(c[0]), Entero(c[1]), c[2], c[3], c[4], c[5], (string)c[6] == "" ? (object)null : Envios.Leer((string)c[6]), Entero(c[7]), Envios.Leer((string)c[8]), Envios.Leer((string)c[9]));

            // Fecha reads this value back, and Diferencias returns an empty list until it has been
            // set.
            Envios.Poner(cn, tx, "reporte_fecha", fecha);
        }

        private static decimal L(IDictionary<string, object> f, string k) { return Envios.Leer(Envios.T(f, k)); }
        /// <summary>
        /// Throws if the text is not an integer; every position passed here is produced by ToString
        /// on a long in Armar.
        /// </summary>
        private static long Entero(object o) { return long.Parse((string)o, CultureInfo.InvariantCulture); }
        private static string Dia(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        // ------- lado de la oficina: el reporte ya entró, esto es lo que le cuelga -------

        public static string Fecha { get { return Envios.Dato("reporte_fecha"); } }

        /// <summary>
        /// PorEnviar adds up the existencia changes in cambios whose seq is above the confirmed
        /// value in enlace (0 when that row is missing). Only active products that track inventory
        /// are listed; soloFaltantes keeps those at or below their minimum.
        /// </summary>
        public static DataTable Existencias(bool soloFaltantes)
        {
            return Db.Tabla(@"SELECT t.codigo AS Codigo, t.descripcion AS Descripcion, t.existencia AS Existencia, " + PorEnviar + @" AS PorEnviar,
                t.minimo AS Minimo, t.costo AS Costo, t.precio AS Precio, ROUND(t.existencia*t.costo,2) AS ValorCosto
                FROM tienda_productos t WHERE t.activo=1 AND t.usa_inventario=1"
                + (soloFaltantes ? " AND t.existencia<=t.minimo" : "") + " ORDER BY t.descripcion");
        }

        // null si el producto no está en el último reporte.
        public static decimal? Existencia(long productoId)
        {
            // Matches by uid, so a product absent from the latest snapshot yields null.
            object v = Db.Scalar("SELECT t.existencia FROM tienda_productos t JOIN productos p ON p.uid=t.uid WHERE p.id=@p0", productoId);
            return v == null ? (decimal?)null : Db.Dec(v);
        }

        public static DataTable VentasPorDia(DateTime d, DateTime h)
        {
            // Both ends of the range are inclusive. Cost is summed per day from tienda_ventas, and
            // a day with no sale lines shows a cost of 0.
            return Db.Tabla(@"SELECT x.dia AS Fecha, x.tickets AS Tickets, x.total AS Total, IFNULL(c.costo,0.0) AS Costo, ROUND(x.total-IFNULL(c.costo,0.0),2) AS Ganancia, x.efectivo AS Efectivo, x.descuento AS Descuentos, x.canceladas AS Canceladas
                FROM tienda_dias x LEFT JOIN (SELECT dia, ROUND(SUM(costo),2) costo FROM tienda_ventas GROUP BY dia) c ON c.dia=x.dia WHERE x.dia>=@p0 AND x.dia<=@p1 ORDER BY x.dia", Dia(d), Dia(h));
        }

        public static DataTable ProductosVendidos(DateTime d, DateTime h)
        {
            // Groups across every day in the range. Lines whose product had no uid (stored as '')
            // get a null Existencia.
            return Db.Tabla(@"SELECT v.codigo AS Codigo, v.descripcion AS Descripcion, ROUND(SUM(v.cantidad),3) AS Cantidad, ROUND(SUM(v.importe),2) AS Importe, ROUND(SUM(v.importe-v.costo),2) AS Ganancia,
                (SELECT t.existencia FROM tienda_productos t WHERE t.uid=v.uid AND v.uid<>'') AS Existencia
                FROM tienda_ventas v WHERE v.dia>=@p0 AND v.dia<=@p1 GROUP BY v.uid, v.codigo, v.descripcion ORDER BY Importe DESC", Dia(d), Dia(h));
        }

        public static DataTable Cortes(DateTime d, DateTime h)
        {
            // cierre holds more than the date, so the upper bound is the day after h, taken as
            // exclusive. This includes every shift closed on h.
            return Db.Tabla(@"SELECT id AS Turno, caja AS Caja, apertura AS Apertura, cierre AS Cierre, abrio AS AbrioPor, cerro AS Cerro, tickets AS Tickets, ventas AS Ventas, esperado AS Esperado, declarado AS Declarado,
                ROUND(declarado-esperado,2) AS Diferencia FROM tienda_cortes WHERE cierre>=@p0 AND cierre<@p1 ORDER BY id DESC", Dia(d), Dia(h.AddDays(1)));
        }

        // ------- lo que pasó desde el último reporte, contra la oficina -------

        public static List<DiferenciaTienda> Diferencias()
        {
            var r = new List<DiferenciaTienda>();
            if (Fecha == "") return r;

            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction())
            {
                // Sequence up to which cambios counts as confirmed; only rows above it are treated
                // as still in transit.
                long conf = Envios.Confirmado(cn, tx);
                // Lo que YA se mandó a esta oficina, aunque todavía no entre: no se vuelve a discutir.
                var porEnviar = new HashSet<string>(Db.Lista(cn, tx, "SELECT DISTINCT producto_uid || '|' || campo k FROM cambios WHERE seq>@p0", x => Db.S(x, "k"), conf));

                // Both sides are keyed by uid; a repeated uid makes ToDictionary throw.
                var prod = Db.Lista(cn, tx, "SELECT p.*, IFNULL(d.nombre,'') AS departamento FROM productos p LEFT JOIN departamentos d ON d.id=p.departamento_id ORDER BY p.descripcion", x => Envios.Ficha(x)).ToDictionary(f => Envios.T(f, "uid"));
                var tienda = Db.Lista(cn, tx, "SELECT ficha FROM tienda_productos ORDER BY descripcion", x => (IDictionary<string, object>)JsonMini.Leer(Db.S(x, "ficha"))).ToDictionary(f => Envios.T(f, "uid"));

                foreach (var kv in tienda)
                {
                    Dictionary<string, object> o;
                    // The product exists in the store but not in the office.
                    if (!prod.TryGetValue(kv.Key, out o))
                    {
                        // Sólo los activos, y no si la oficina ya mandó eliminarlo.
                        if (Envios.T(kv.Value, "activo") == "1" && !porEnviar.Contains(kv.Key + "|eliminado"))
                            r.Add(new DiferenciaTienda { Tipo = SoloTienda, Uid = kv.Key, Codigo = Envios.T(kv.Value, "codigo"), Producto = Envios.T(kv.Value, "descripcion"), Campo = "precio", Tienda = Envios.T(kv.Value, "precio") });
                        continue;
                    }
                    // A pending alta for this uid means the whole product is already on its way,
                    // so none of its fields are compared.
                    if (porEnviar.Contains(kv.Key + "|alta")) continue;
                    // Products inactive on both sides are not compared.
                    if (Envios.T(o, "activo") == "0" && Envios.T(kv.Value, "activo") == "0") continue;

                    foreach (var campo in Envios.Campos)
                    {
                        if (NoComparar.Contains(campo.Nombre) || porEnviar.Contains(kv.Key + "|" + campo.Nombre)) continue;
                        string a = Envios.T(o, campo.Nombre), b = Envios.T(kv.Value, campo.Nombre);
                        // Fields of Clase 'D' are compared ignoring case; all others need exactly
                        // the same text.
                        if (campo.Clase == 'D' ? string.Equals(a, b, StringComparison.OrdinalIgnoreCase) : a == b) continue;
                        r.Add(new DiferenciaTienda { Tipo = Distinto, Uid = kv.Key, Codigo = Envios.T(o, "codigo"), Producto = Envios.T(o, "descripcion"), Campo = campo.Nombre, Oficina = a, Tienda = b });
                    }
                }

                // Lists active office products missing from the store, unless their alta is
                // already queued.
                foreach (var kv in prod)
                    if (!tienda.ContainsKey(kv.Key) && Envios.T(kv.Value, "activo") == "1" && !porEnviar.Contains(kv.Key + "|alta"))
                        r.Add(new DiferenciaTienda { Tipo = SoloOficina, Uid = kv.Key, Codigo = Envios.T(kv.Value, "codigo"), Producto = Envios.T(kv.Value, "descripcion"), Campo = "precio", Oficina = Envios.T(kv.Value, "precio") });

                tx.Commit();
            }
            return r;
        }

        // Así está en la tienda ahora. Si al aplicar choca con otro código de la oficina, avisa en vez de adivinar.
        public static string TomarDeTienda(DiferenciaTienda d)
        {
            if (d.Tipo == SoloOficina) return "«" + d.Producto + "» no existe en la tienda.";
            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction())
            {
                // Convert.ToString on a missing row gives "", which the next line reports.
                string ficha = Convert.ToString(Db.Scalar(cn, tx, "SELECT ficha FROM tienda_productos WHERE uid=@p0", d.Uid));
                if (ficha == "") return "Ya no hay datos de «" + d.Producto + "» en el reporte.";
                var f = (IDictionary<string, object>)JsonMini.Leer(ficha);
                object o = Db.Scalar(cn, tx, "SELECT id FROM productos WHERE uid=@p0", d.Uid);
                // id is 0 when the office has no product with this uid, so the id<>@p1 filter
                // below excludes nothing.
                long id = o == null ? 0 : Convert.ToInt64(o);

                foreach (string c in new[] { "codigo", "codigo2" })
                {
                    string v = Envios.T(f, c);
                    // For Distinto only the code field being taken is checked; for SoloTienda both
                    // codes are checked.
                    if (v == "" || (d.Tipo == Distinto && d.Campo != c)) continue;
                    // A clash is another product whose codigo equals the value, or whose non-empty
                    // codigo2 does.
                    object otro = Db.Scalar(cn, tx, "SELECT descripcion FROM productos WHERE id<>@p1 AND (codigo=@p0 OR (codigo2<>'' AND codigo2=@p0)) LIMIT 1", v, id);
                    if (otro != null) return "En la oficina el código " + v + " ya es de «" + otro + "». Cambie uno de los dos.";
                }

                // SoloTienda inserts only when the uid is absent. Distinto overwrites just the one
                // field with the store's value.
                if (d.Tipo == SoloTienda) { if (o == null) Envios.Insertar(cn, tx, d.Uid, f); }
                else Envios.Escribir(cn, tx, id, Envios.BuscarCampo(d.Campo), Envios.T(f, d.Campo));
                tx.Commit();
            }
            // Requested only after a successful commit; a null return means success.
            Respaldo.Pedir();
            return null;
        }

        public static string MandarDeOficina(DiferenciaTienda d)
        {
            if (d.Tipo == SoloTienda) return "«" + d.Producto + "» solo existe en la tienda: primero tráigalo a la oficina.";
            // Queues a cambios row: "alta" for SoloOficina, otherwise the field, with the store
            // value as antes and the office value as despues. While its seq stays above the
            // confirmed value, Diferencias skips that uid and field.
            Db.Exec("INSERT INTO cambios(producto_uid,campo,antes,despues) VALUES(@p0,@p1,@p2,@p3)",
                d.Uid, d.Tipo == SoloOficina ? "alta" : d.Campo, d.Tienda, d.Oficina);
            Respaldo.Pedir();
            return null;
        }

        // Campos que no se comparan entre la tienda y la oficina.
        private static readonly string[] NoComparar = new[] { "orden", "minimo", "sin_barras" };
    }
}
