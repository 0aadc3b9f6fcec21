/*
 * Data-only types with no behaviour except one computed property: field descriptions, import
 * options, one record per product row, and a result that gathers products, warnings, the set of
 * mapped fields and per-problem counters.
 */
using System.Collections.Generic;
using System.Data.OleDb;

namespace VentaFacil.Core
{
    public class InfoCampoZ
    {
        public CampoZ Campo;
        public string Nombre;
        public string Ayuda;
        public bool Obligatorio;
    }

    public class OpcionesZ
    {
        public Dictionary<string, string> ProveedoresPorClave;
        public bool SumarAlmacenes = true;
        public string AlmacenElegido = "";
        public ICollection<string> UnidadesGranel;
    }

    public class ProductoZ
    {
        public int Fila;
        public string Codigo = "";
        public string Barras = "";
        public string Descripcion = "";
        public string Grupo = "";
        public string Proveedor = "";
        public bool Granel;
        public decimal Costo, Menudeo, Medio, DesdeMedio, Mayoreo, DesdeMayoreo;
        /// <summary>
        /// Nullable so an absent value stays null instead of becoming zero like the other decimals.
        /// </summary>
        public decimal? Existencia, Minimo;
    }

    public class ResultadoZ
    {
        public List<ProductoZ> Productos = new List<ProductoZ>();
        public List<string> Avisos = new List<string>();
        /// <summary>
        /// A set, so each CampoZ is recorded at most once.
        /// </summary>
        public HashSet<CampoZ> Mapeados = new HashSet<CampoZ>();
        public int Filas, SinCodigo, SinDescripcion, SinPrecio,
                   CodigosRepetidos, NivelesSinCantidad, PrecioBajoCosto, BarrasIgnorados;
        /// <summary>
        /// True only when at least one product was collected; warnings and counters have no effect
        /// on it.
        /// </summary>
        public bool Valido { get { return Productos.Count > 0; } }
    }
}
