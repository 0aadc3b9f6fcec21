/*
 * Parks an unfinished sale and later restores it. `Guardar` packs each line into one text row of
 * tab-separated fields and stores it with the note, user and total. `Todas` lists parked sales for
 * selection. `Recuperar` reads one back, removes its row and rebuilds the lines. The field order
 * written in `Guardar` must match the indexes read in `Recuperar`.
 */
using System.Collections.Generic;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    /// <summary>Ventas suspendidas: se guarda la lista de líneas y se reanuda después.</summary>
    public static class SuspendidaRepo
    {
        // las líneas se guardan como texto separado por TAB/nueva línea
        public static long Guardar(List<LineaVenta> lineas, string nota, long usuarioId)
        {
            // Each line becomes ten tab-separated fields ending in '\n'. Text fields go through
            // Limpia so they cannot add separators.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (var l in lineas)
                sb.Append(string.Join("\t", new string[] { l.ProductoId.ToString(), Limpia(l.Codigo), Limpia(l.Descripcion), Fmt.Dec(l.Cantidad), Fmt.Dec(l.PrecioLista), Fmt.Dec(l.Precio), Fmt.Dec(l.Descuento), Fmt.Dec(l.Costo), l.Granel ? "1" : "0", l.PrecioManual ? "1" : "0" })).Append('\n');
            // The stored total is the sum of the lines' Importe; the listing shows it without
            // rebuilding the lines.
            decimal total = System.Linq.Enumerable.Sum(lineas, x => x.Importe);
            long id;
            using (var cn = Db.Abrir())
                id = Db.InsertId(cn, null, "INSERT INTO suspendidas(fecha,usuario_id,nota,total,datos) VALUES(@p0,@p1,@p2,@p3,@p4)",
                    Db.Ahora(), usuarioId, nota, total, sb.ToString());
            Respaldo.Pedir();
            return id;
        }

        /// <summary>
        /// Replaces tab, LF and CR with spaces so a description cannot split a field or a row. Null
        /// becomes ''.
        /// </summary>
        private static string Limpia(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        /// <summary>
        /// One row of the suspended-sales listing; Usuario is '' when the user row is missing.
        /// </summary>
        public class Item
        {
            public long Id;
            public System.DateTime Fecha;
            public string Nota = "";
            public decimal Total;
            public string Usuario = "";
        }

        /// <summary>
        /// Lists every suspension in id order, with the user name from a LEFT JOIN.
        /// </summary>
        public static List<Item> Todas()
        {
            return Db.Lista("SELECT s.id, s.fecha, s.nota, s.total, IFNULL(u.nombre,'') usuario FROM suspendidas s LEFT JOIN usuarios u ON u.id=s.usuario_id ORDER BY s.id",
                r => new Item { Id = Db.L(r, "id"), Fecha = Db.F(r, "fecha"), Nota = Db.S(r, "nota"), Total = Db.D(r, "total"), Usuario = Db.S(r, "usuario") });
        }

        /// <summary>Recupera la suspensión y la borra de la tabla.</summary>
        public static List<LineaVenta> Recuperar(long id)
        {
            // The row is deleted as soon as its text is read, so each suspension can be resumed
            // only once.
            string datos = System.Convert.ToString(Db.Scalar("SELECT datos FROM suspendidas WHERE id=@p0", id) ?? "");
            Db.Exec("DELETE FROM suspendidas WHERE id=@p0", id);
            List<LineaVenta> ls = new List<LineaVenta>();
            // Rows with fewer than 9 fields are skipped. A missing tenth field yields PrecioManual
            // false, and empty stored text yields an empty list.
            foreach (string fila in datos.Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = fila.Split('\t');
                if (f.Length < 9) continue;
                ls.Add(new LineaVenta
                {
                    ProductoId = long.Parse(f[0]), Codigo = f[1], Descripcion = f[2],
                    Cantidad = Fmt.ParseDec(f[3]), PrecioLista = Fmt.ParseDec(f[4]), Precio = Fmt.ParseDec(f[5]),
                    Descuento = Fmt.ParseDec(f[6]), Costo = Fmt.ParseDec(f[7]), Granel = f[8] == "1", PrecioManual = f.Length > 9 && f[9] == "1"
                });
            }
            return ls;
        }
    }
}
