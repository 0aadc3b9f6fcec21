using System;
using System.Collections.Generic;
using System.Linq;
using VentaFacil.Data;

namespace VentaFacil.Core
{
    /// <summary>
    /// Permisos del operador y el cálculo EFECTIVO.
    ///
    /// Cadena de resolución:  administrador > permiso del usuario > permiso DE FÁBRICA.
    ///
    ///   - Un usuario SIN dato de permisos responde con los de FÁBRICA, que dependen de la
    ///     casilla de Configuración que deja al cajero cancelar y dar descuentos.
    ///   - "*" = todos los permisos.
    ///   - Un usuario CON dato propio ("=" + lista): lo que marcó es exactamente lo que hace;
    ///     la casilla general NO lo afecta.
    /// </summary>
    public static class Permisos
    {
        public const string Turno = "turno";
        public const string Movimientos = "movimientos";
        public const string Cajon = "cajon";
        public const string Descuentos = "descuentos";
        public const string Cancelar = "cancelar";
        public const string CorteCaja = "corte_caja";
        public const string CorteZ = "corte_z";
        public const string Envios = "envios";
        public const string Catalogo = "catalogo";
        public const string Almacen = "almacen";
        public const string Resultados = "resultados";
        public const string Ajustes = "ajustes";
        public const string SoloAdmin = "solo_admin";

        const string Encargado = "*";

        public const string PerfilCajero = "Cajero", PerfilEncargado = "Encargado",
                            PerfilPersonalizado = "Personalizado", PerfilAdmin = "Administrador";

        /// <summary>De fábrica: lo marcado para el cajero, más cancelar y descuentos si la configuración lo permite.</summary>
        static bool DeFabrica(string clave, bool cajeroPuedeCancelar)
        {
            if ((clave == Descuentos || clave == Cancelar) && cajeroPuedeCancelar) return true;
            return Todos.Any(p => p.Clave == clave && p.Cajero);
        }

        public static bool Tiene(Usuario u, string clave)
            => Tiene(u, clave, Config.Actual != null && Config.Actual.CajeroPuedeCancelar);

        /// <param name="cajeroPuedeCancelar">Configuración.CajeroPuedeCancelar: con ella el cajero cancela directo (de fábrica).</param>
        public static bool Tiene(Usuario u, string clave, bool cajeroPuedeCancelar)
        {
            if (u == null || !u.Activo) return false;
            if (u.EsAdmin) return true;
            // An unknown key is refused even for "*" and factory users; only administrators get
            // past before this check.
            if (!Todos.Any(p => p.Clave == clave)) return false;       // clave desconocida → no
            var raw = u.Permisos ?? "";
            // "*" grants every key without needing to list them, so permissions added later are
            // granted automatically.
            if (raw == "*") return true;
            // Sin dato propio de permisos se aplican los de fábrica.
            if (!raw.StartsWith("=", StringComparison.Ordinal))
                return DeFabrica(clave, cajeroPuedeCancelar);
            // Con dato propio, el operador decide a mano y la casilla general no lo afecta.
            return raw.Substring(1).Split(new[] { ',' }).Contains(clave);
        }

        /// <summary>Lo que marca un perfil a secas; null si es personalizado.</summary>
        public static List<string> DePerfil(string perfil, bool cajeroPuedeCancelar)
        {
            // The Cajero profile follows the current switch, so the same user can map to a
            // different list when the configuration changes.
            if (perfil == PerfilCajero) return Todos.Where(p => DeFabrica(p.Clave, cajeroPuedeCancelar)).Select(p => p.Clave).ToList();
            // Encargado y Administrador llevan lo mismo: TODAS las claves marcadas.
            if (perfil == PerfilEncargado || perfil == PerfilAdmin)
                return Todos.Select(p => p.Clave).ToList();
            return null;                                     // personalizado
        }

        public static string PerfilDe(ICollection<string> marcados, bool cajeroPuedeCancelar)
        {
            // Todas las claves marcadas = Encargado; exactamente las de fábrica = Cajero.
            if (Todos.All(p => marcados.Contains(p.Clave))) return PerfilEncargado;
            if (Todos.All(p => marcados.Contains(p.Clave) == DeFabrica(p.Clave, cajeroPuedeCancelar)))
                return PerfilCajero;
            return PerfilPersonalizado;
        }

        public static string PerfilDe(Usuario u, bool cajeroPuedeCancelar)
        {
            // Un administrador responde como Administrador aunque tenga dato de permisos propio.
            if (u.EsAdmin) return PerfilAdmin;
            // The copy is used because Tiene refuses inactive users and admits administrators; the
            // copy has the default Activo and EsAdmin flags, so only the stored permissions are
            // read.
            var copia = new Usuario { Rol = u.Rol, Permisos = u.Permisos };
            return PerfilDe(Todos.Where(p => Tiene(copia, p.Clave, cajeroPuedeCancelar))
                .Select(p => p.Clave).ToList(), cajeroPuedeCancelar);
        }

        /// <summary>
        /// Cómo se guarda lo marcado. "" significa "de fábrica": así un permiso nuevo que
        /// salga en una versión futura le llega al operador sin que nadie tenga que recordarlo.
        /// Con todas las claves puestas, "*" (sin "=").
        /// </summary>
        public static string Guardar(ICollection<string> marcados, bool cajeroPuedeCancelar)
        {
            // The all-keys test comes first, so a set that is both complete and equal to the
            // factory set is stored as "*" rather than "".
            if (Todos.All(p => marcados.Contains(p.Clave))) return "*";
            // The result depends on the switch at save time; when the switch later changes, a user
            // saved as "" follows the new factory set.
            if (Todos.All(p => marcados.Contains(p.Clave) == DeFabrica(p.Clave, cajeroPuedeCancelar))) return "";
            // The "=" prefix marks an explicit list even when nothing is marked, so "=" alone
            // means no permissions rather than factory defaults.
            return "=" + string.Join(",", Todos.Where(p => marcados.Contains(p.Clave)).Select(p => p.Clave).ToArray());
        }

        // Etiquetas visibles y listado completo en el orden natural
        public static readonly Info[] Todos =
        {
            new Info { Clave = Turno,        Nombre = "Módulo Turno",           Cajero = true },
            new Info { Clave = Catalogo,     Nombre = "Módulo Catálogo" },
            new Info { Clave = Almacen,      Nombre = "Módulo Almacén" },
            new Info { Clave = Resultados,   Nombre = "Módulo Resultados" },
            new Info { Clave = Ajustes,      Nombre = "Módulo Ajustes" },
            new Info { Clave = Movimientos,  Nombre = "Entradas y salidas",     Cajero = true },
            new Info { Clave = Cajon,        Nombre = "Abrir el cajón",         Cajero = true },
            new Info { Clave = Descuentos,   Nombre = "Descuentos y precio" },
            new Info { Clave = Cancelar,     Nombre = "Cancelar tickets" },
            new Info { Clave = CorteCaja,    Nombre = "Corte X de caja y otros" },
            new Info { Clave = CorteZ,       Nombre = "Corte Z (cierre)" },
            new Info { Clave = Envios,       Nombre = "Envíos y reporte",       Cajero = true },
        };

        public class Info
        {
            public string Clave, Nombre;
            public bool Cajero;
        }
    }

}
