using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    /// <summary>Lo que se puede cambiar antes de pasar los productos de Eldatro a VentaFácil.</summary>
    public class OpcionesAplicarZ
    {
        /// <summary>Si un producto ya existe, se actualiza (si no, se omite).</summary>
        public bool ActualizarExistentes = true;
        /// <summary>Aunque la descripción no coincida con la del mismo código, se actualiza el producto de VentaFácil con los datos de Eldatro.</summary>
        public bool SobrescribirConflictos;
        /// <summary>En los productos que ya existen, la existencia se ajusta a la de Eldatro (con movimiento «AJUSTE»).</summary>
        public bool ActualizarExistencias;
    }

    /// <summary>
    /// Counts and messages from one import; Respaldo is the backup taken before anything is
    /// written.
    /// </summary>
    public class ResultadoAplicarZ
    {
        public int Nuevos, Actualizados, Omitidos, BarrasRepetidos;
        public List<string> Conflictos = new List<string>();
        public List<string> Errores = new List<string>();
        public string Respaldo = "";
    }

    /// <summary>
    /// Aplica a VentaFácil lo que el mapeo dejó listo (ProductoZ). El código manda: si ya existe se actualiza;
    /// si no, se busca por nombre, y si tampoco existe se crea. El departamento que no exista en VentaFácil se crea.
    /// </summary>
    public static class ImportarProductosZ
    {
        /// <summary>
        /// Everything runs in one transaction. A product that throws is added to Errores and
        /// skipped, and the rest are still committed. The backup is taken before the connection
        /// opens.
        /// </summary>
        public static ResultadoAplicarZ Aplicar(ResultadoZ datos, OpcionesAplicarZ op, long usuarioId)
        {
            ResultadoAplicarZ r = new ResultadoAplicarZ();
            // antes de tocar nada, un respaldo para poder deshacer
            r.Respaldo = Db.Respaldar(null);
            HashSet<CampoZ> mapeados = datos.Mapeados;
            Dictionary<string, long> depDeNombre = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tr = cn.BeginTransaction())
            {
                foreach (ProductoZ z in datos.Productos)
                {
                    try
                    {
                        // Matches the Eldatro code against the main code or a non-empty second
                        // code. Both columns are NOCASE, so letter case does not matter.
                        Producto p = Db.Lista(cn, tr, "SELECT p.*, '' AS departamento FROM productos p WHERE (p.codigo=@p0 OR (p.codigo2<>'' AND p.codigo2=@p0)) LIMIT 1",
                            Producto.De, z.Codigo).FirstOrDefault();
                        bool otroArticulo = false;
                        if (p != null)
                        {
                            // Same code with a different normalized name is a conflict. Unless
                            // overwriting is allowed, it is reported and the product is left
                            // untouched.
                            if (!MismoNombre(p.Descripcion, z.Descripcion))
                            {
                                if (!op.SobrescribirConflictos)
                                {
                                    r.Conflictos.Add(z.Codigo + ":  en VentaFácil «" + p.Descripcion + "»  ·  en Eldatro «" + z.Descripcion + "»");
                                    continue;
                                }
                                otroArticulo = true;   // el código coincide pero el artículo es otro.
                            }
                            if (!op.ActualizarExistentes) { r.Omitidos++; continue; }
                        }
                        else
                        {   // No se halló por código: se busca por nombre (así no se fabrica el mismo producto otra vez).
                            // Fallback match by exact description, ignoring case. The product
                            // found this way keeps its own code; only the prices and the other
                            // fields are replaced.
                            p = Db.Lista(cn, tr, "SELECT p.*, '' AS departamento FROM productos p WHERE p.descripcion=@p0 COLLATE NOCASE LIMIT 1", Producto.De, z.Descripcion).FirstOrDefault();
                            if (p != null && !op.ActualizarExistentes) { r.Omitidos++; continue; }
                        }
                        bool nuevo = p == null;
                        if (nuevo) p = new Producto { Codigo = z.Codigo, Descripcion = z.Descripcion, UsaInventario = true, Activo = true };
                        else if (otroArticulo) p.Descripcion = z.Descripcion;   // la descripción de Eldatro.
                        // The retail price is always copied. Every other field is copied only when
                        // it was mapped, so fields that were not mapped keep their current values.
                        p.Precio = z.Menudeo;
                        if (mapeados.Contains(CampoZ.Costo)) p.Costo = z.Costo;
                        // A price tier is copied only if both its price and its starting quantity
                        // were mapped; half a tier would leave PrecioPara with a price but no
                        // threshold.
                        if (mapeados.Contains(CampoZ.Medio) && mapeados.Contains(CampoZ.DesdeMedio)) { p.PrecioMedio = z.Medio; p.MedioDesde = z.DesdeMedio; }
                        if (mapeados.Contains(CampoZ.Mayoreo) && mapeados.Contains(CampoZ.DesdeMayoreo)) { p.PrecioMayoreo = z.Mayoreo; p.MayoreoDesde = z.DesdeMayoreo; }
                        if (mapeados.Contains(CampoZ.Unidad)) p.Granel = z.Granel;
                        if (mapeados.Contains(CampoZ.Proveedor) && z.Proveedor != "") p.Proveedor = z.Proveedor;
                        if (mapeados.Contains(CampoZ.Minimo) && z.Minimo != null) p.Minimo = z.Minimo.Value;
                        if (mapeados.Contains(CampoZ.Grupo) && z.Grupo != "")
                        {
                            long depId;
                            // Caches the department ids by name, ignoring case, so each group is
                            // looked up or created only once per import.
                            if (!depDeNombre.TryGetValue(z.Grupo, out depId)) { depId = DepartamentoRepo.ObtenerOCrear(cn, tr, z.Grupo); depDeNombre[z.Grupo] = depId; }
                            p.DepartamentoId = depId;
                        }
                        // A barcode already used as a code or second code by another product is
                        // not assigned; it is only counted. For a new product Id is 0, so every
                        // product is checked.
                        if (mapeados.Contains(CampoZ.Barras) && z.Barras != "" && p.Codigo2 != z.Barras)
                        {
                            long enUso = Convert.ToInt64(Db.Scalar(cn, tr, "SELECT COUNT(*) FROM productos WHERE id<>@p1 AND (codigo=@p0 OR (codigo2<>'' AND codigo2=@p0))", z.Barras, p.Id));
                            if (enUso > 0) r.BarrasRepetidos++;
                            else { p.Codigo2 = z.Barras; p.SinBarras = false; }
                        }
                        // A new product takes its stock directly. An existing product gets an
                        // AJUSTE movement for the difference instead, so the inventory history
                        // shows the change.
                        if (nuevo && mapeados.Contains(CampoZ.Existencia)) p.Existencia = z.Existencia ?? 0;
                        ProductoRepo.Guardar(cn, tr, p, usuarioId);
                        if (!p.SinBarras && p.Codigo2 != "") Db.Exec(cn, tr, "UPDATE productos SET sin_barras=0 WHERE id=@p0", p.Id);
                        if (!nuevo && op.ActualizarExistencias && mapeados.Contains(CampoZ.Existencia) && z.Existencia != null)
                        {
                            // The movement is the difference from the current stock. For example,
                            // current 7 and Eldatro 10 gives +3.
                            decimal actual = Db.Dec(Db.Scalar(cn, tr, "SELECT existencia FROM productos WHERE id=@p0", p.Id));
                            if (actual != z.Existencia.Value)
                                ProductoRepo.MoverExistencia(cn, tr, p.Id, z.Existencia.Value - actual, "AJUSTE", "Importación de Eldatro", usuarioId);
                        }
                        if (nuevo) r.Nuevos++; else r.Actualizados++;
                    }
                    catch (Exception ex) { r.Errores.Add(z.Codigo + " " + z.Descripcion + ": " + ex.Message); }
                }
                tr.Commit();
            }
            // Called after the transaction is closed.
            Respaldo.Pedir();
            return r;
        }

        /// <summary>Compara los dos nombres ya normalizados.</summary>
        private static bool MismoNombre(string a, string b) { return EldatroMapeo.Norm(a) == EldatroMapeo.Norm(b); }
    }
}
