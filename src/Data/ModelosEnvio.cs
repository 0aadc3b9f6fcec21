/*
 * Data shapes passed between the envío code and its callers: detail lines, the processing result
 * with its alerts and summary, rows for sent and received envío lists, a probe result and an input
 * row for stock intake.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    /// <summary>
    /// One detail line. Campo holds a field's wire name or its title depending on who built the
    /// line, and ProductoId 0 means there is no product row.
    /// </summary>
    public class LineaEnvio
    {
        public long ProductoId;
        public decimal Cantidad;
        public string Tipo = "", Codigo = "", Producto = "";
        public string Campo = "", Antes = "", Despues = "", Nota = "";
    }

    public class ResultadoEnvio
    {
        public string EnvioId = "", Oficina = "", Usuario = "", Fecha = "";
        public long Num;
        public string Respaldo = "";
        public List<LineaEnvio> Lineas = new List<LineaEnvio>();
        public List<string> Alertas = new List<string>();
        public bool YaAplicado;
        public bool PrimerEnvio;

        /// <summary>
        /// Counts distinct products per type, keyed by code and name, so a product whose precio and
        /// precio_medio both changed counts once.
        /// </summary>
        int Productos(string tipo) { return Lineas.Where(l => l.Tipo == tipo).Select(l => l.Codigo + "|" + l.Producto).Distinct().Count(); }
        /// <summary>
        /// Returns null for zero so that piece drops out of the summary.
        /// </summary>
        static string N(int n, string uno, string varios) { return n == 0 ? null : n + " " + (n == 1 ? uno : varios); }

        public int Problemas { get { return Lineas.Count(l => l.Tipo == "Problema"); } }

        /// <summary>
        /// Example: two Precio lines of one product plus one Entrada give "1 precio  ·  1 entrada
        /// de mercancía". No counted lines give the no-changes text.
        /// </summary>
        public string Resumen
        {
            get
            {
                var piezas = new[] {
                    N(Productos("Precio"), "precio", "precios"),
                    N(Productos("Costo"), "costo", "costos"),
                    N(Productos("Entrada"), "entrada de mercancía", "entradas de mercancía"),
                    N(Productos("Salida"), "salida de mercancía", "salidas de mercancía"),
                    N(Productos("Nuevo"), "nuevo", "nuevos"),
                    N(Productos("Dato"), "con otros datos", "con otros datos"),
                    N(Productos("Reactivado"), "reactivado", "reactivados"),
                    N(Productos("Baja"), "dado de baja", "dados de baja"),
                    N(Problemas, "PROBLEMA", "PROBLEMAS") };
                string txt = string.Join("  ·  ", piezas.Where(x => x != null).ToArray());
                return txt == "" ? "Sin cambios: la tienda ya estaba igual" : txt;
            }
        }
    }

    public class EnvioHecho
    {
        public string Id, Fecha, Usuario, Resumen, Estado, Archivo, Aplicado, Problemas;
        public long Num, Desde, Hasta;
    }

    public class EnvioRecibido
    {
        public string Id, FechaEnvio, Fecha, Usuario, Resumen, Estado, OficinaId;
        public long Orden, Num;
    }

    public class NovedadEnvio
    {
        public long Num, Hasta;
        public int Cambios;
    }

    public class RenglonMercancia
    {
        public long ProductoId;
        public decimal Cantidad;
        /// <summary>
        /// null leaves the product's cost as it is.
        /// </summary>
        public decimal? Costo;
    }
}
