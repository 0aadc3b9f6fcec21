using System;
using System.Collections.Generic;
using System.Data;

namespace VentaFacil.Data
{
    public class Usuario
    {
        public long Id;
        public string Login = "";
        public string Nombre = "";
        public string Rol = "CAJERO";   // ADMIN | CAJERO
        public string Permisos = "";     // claves de permiso del usuario
        public bool Activo = true;
        /// <summary>
        /// Compared exactly: only the upper-case "ADMIN" counts as admin.
        /// </summary>
        public bool EsAdmin { get { return Rol == "ADMIN"; } }

        internal static Usuario De(IDataRecord r)
        {
            return new Usuario
            {
                Id = Db.L(r, "id"), Login = Db.S(r, "usuario"), Nombre = Db.S(r, "nombre"),
                Rol = Db.S(r, "rol"), Permisos = Db.S(r, "permisos"), Activo = Db.B(r, "activo")
            };
        }
    }

    public class Departamento { public long Id; public string Nombre = ""; public override string ToString() { return Nombre; } }

    public class Producto
    {
        public long Id;
        public string Codigo = "";
        public string Codigo2 = "";
        public string Descripcion = "";
        public long DepartamentoId;
        public string Departamento = "";   // nombre (join)
        public decimal Precio;
        public decimal Costo;
        public decimal PrecioMayoreo;     // precio por mayoreo (0 = no hay)
        public decimal MayoreoDesde;      // cantidad a partir de la cual aplica el mayoreo

        // El precio según la cantidad: primero el de mayoreo, luego el medio y si no, el de lista.
        public decimal PrecioPara(decimal cantidad)
        {
            // The wholesale price comes first, so when both tiers apply it wins. A tier counts
            // only when both its price and its starting quantity are above 0. For example, Precio
            // 10, PrecioMedio 9 from 6, PrecioMayoreo 8 from 12: 5 units give 10, 6 give 9, and 12
            // give 8.
            if (PrecioMayoreo > 0 && MayoreoDesde > 0 && cantidad >= MayoreoDesde) return PrecioMayoreo;
            if (PrecioMedio > 0 && MedioDesde > 0 && cantidad >= MedioDesde) return PrecioMedio;
            return Precio;
        }
        // Precio medio, con la cantidad desde la que aplica, y datos de compra.
        public decimal PrecioMedio;
        public decimal MedioDesde;
        public string Proveedor = "";
        public decimal CostoBulto;        // costo por bulto
        public decimal CantBulto;         // piezas por bulto
        public long Orden;                // orden en la lista
        public bool UsaInventario = true;
        public bool Granel;
        public decimal Existencia;
        public decimal Minimo;
        public bool Activo = true;
        public bool SinBarras;            // «sin código de barras»: solo tiene el código interno de la tienda

        internal static Producto De(IDataRecord r)
        {
            Producto p = new Producto
            {
                Id = Db.L(r, "id"), Codigo = Db.S(r, "codigo"), Codigo2 = Db.S(r, "codigo2"),
                Descripcion = Db.S(r, "descripcion"), DepartamentoId = Db.L(r, "departamento_id"),
                Precio = Db.D(r, "precio"), Costo = Db.D(r, "costo"),
                PrecioMayoreo = Db.D(r, "precio_mayoreo"), MayoreoDesde = Db.D(r, "mayoreo_desde"),
                Granel = Db.B(r, "granel"), UsaInventario = Db.B(r, "usa_inventario"),
                Existencia = Db.D(r, "existencia"), Minimo = Db.D(r, "minimo"), Activo = Db.B(r, "activo"),
                PrecioMedio = Db.D(r, "precio_medio"), MedioDesde = Db.D(r, "medio_desde"),
                Proveedor = Db.S(r, "proveedor"),
                CostoBulto = Db.D(r, "costo_bulto"), CantBulto = Db.D(r, "cant_bulto"), Orden = Db.L(r, "orden")
            };
            // The column "departamento" only exists in queries that add it, so a reader without it
            // leaves the name empty instead of failing.
            try { p.Departamento = Db.S(r, "departamento"); } catch (IndexOutOfRangeException) { /* no vino del join */ }
            // Rows read before migration 3 have no sin_barras column; SinBarras then stays false.
            try { p.SinBarras = Db.B(r, "sin_barras"); } catch (IndexOutOfRangeException) { /* antes de la migración */ }
            return p;
        }
    }

    public class LineaVenta
    {
        public long ProductoId;
        public string Codigo = "";
        public string Descripcion = "";
        public decimal Cantidad;      // kg en granel
        public decimal PrecioLista;   // precio de catálogo
        public decimal Precio;        // precio de venta de la línea
        public decimal Descuento;     // importe de descuento en la línea
        public decimal Costo;         // costo unitario (se guarda al vender)
        public bool Granel;
        public bool PrecioManual;     // true si el cajero cambió el precio base
        /// <summary>
        /// The line discount is an amount, not a percentage, and it is taken off before rounding to
        /// cents, with halves rounded away from zero. For example, 1.235 kg × 20.00 − 0.50 = 24.20.
        /// </summary>
        public decimal Importe { get { return Math.Round(Cantidad * Precio - Descuento, 2, MidpointRounding.AwayFromZero); } }
    }

    public class Venta
    {
        public long Id;              // = ticket
        public long TurnoId;
        public int Caja;
        public long UsuarioId;
        public string Cajero = "";
        public DateTime Fecha;
        public decimal Articulos;
        public decimal Subtotal;
        public decimal Descuento;
        public decimal Total;
        public string FormaPago = "EFECTIVO";
        public decimal PagoCon;
        public decimal Cambio;
        public string Referencia = "";
        public string Estado = "PAGADA";   // PAGADA | CANCELADA
        public List<LineaVenta> Lineas = new List<LineaVenta>();
    }

    public class Turno
    {
        public long Id;
        public int Caja;
        public DateTime Apertura;
        public long AbiertoPor;
        public decimal Fondo;
        public DateTime? Cierre;
        public decimal? EfectivoDeclarado;
        public string Estado = "ABIERTO";

        internal static Turno De(IDataRecord r)
        {
            Turno t = new Turno
            {
                Id = Db.L(r, "id"), Caja = (int)Db.L(r, "caja"), Apertura = Db.F(r, "apertura"),
                AbiertoPor = Db.L(r, "abierto_por"), Fondo = Db.D(r, "fondo"), Estado = Db.S(r, "estado"),
            };
            // cierre and efectivo_declarado stay NULL while the shift is open, so the nullable
            // fields stay null.
            if (r["cierre"] != DBNull.Value) t.Cierre = Db.F(r, "cierre");
            if (r["efectivo_declarado"] != DBNull.Value) t.EfectivoDeclarado = Db.D(r, "efectivo_declarado");
            return t;
        }
    }

    /// <summary>Resumen de un turno o de un rango de fechas (corte / reporte).</summary>
    public class ResumenCorte
    {
        public long TurnoId;          // 0 = reporte por fechas
        public string Titulo = "";
        public DateTime Desde;
        public DateTime Hasta;
        public string Cajero = "";
        public decimal Fondo;
        public int NumVentas;
        public int NumCanceladas;
        public decimal VentasBrutas;    // suma de ventas pagadas
        public decimal Canceladas;      // suma de ventas canceladas (para informar)
        public decimal VentasNetas;
        public decimal Descuentos;
        public Dictionary<string, decimal> PorFormaPago = new Dictionary<string, decimal>();
        /// <summary>
        /// Sales with no "EFECTIVO" entry count as 0. The key must match exactly, including case.
        /// </summary>
        public decimal VentasEfectivo { get { decimal v; return PorFormaPago.TryGetValue("EFECTIVO", out v) ? v : 0; } }
        public decimal Entradas;        // movimientos de caja tipo ENTRADA
        public decimal Salidas;         // movimientos de caja tipo SALIDA
        public decimal Costo;           // costo de la mercancía vendida
        /// <summary>
        /// For example, Fondo 500 + cash sales 1200 + Entradas 100 − Salidas 300 gives 1500
        /// expected in the drawer. Payments in other forms are not counted.
        /// </summary>
        public decimal EfectivoEsperado { get { return Fondo + VentasEfectivo + Entradas - Salidas; } }
        public decimal Ganancia { get { return VentasNetas - Costo; } }
        public long TicketInicial;
        public long TicketFinal;
        public List<KeyValuePair<string, decimal>> PorDepartamento = new List<KeyValuePair<string, decimal>>();
    }
}
