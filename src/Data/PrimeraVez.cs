/*
 * Decides whether this install is still fresh, builds the checklist of pending setup items, and
 * validates the data for a new account. EsInstalacionNueva and HayQuePreguntar both read
 * Config.Actual.VersionVista, and MarcarVista writes it, so the question comes up again only when
 * a different version string is passed. Revision returns its points in a fixed order: three shared
 * points, then either one office point or three store points. RevisarCuenta returns the first
 * failing message, or null when every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    // "La primera vez que se prende el programa": saber si la instalación está recién hecha y revisar
    // lo que falta configurar. Se pregunta una sola vez por cada versión.
    public static class PrimeraVez
    {
        /// <summary>
        /// Runs a single-value query and converts the result to long; every caller passes a
        /// COUNT(*) query.
        /// </summary>
        private static long Contar(string sql) { return Convert.ToInt64(Db.Scalar(sql)); }
        public static bool EsInstalacionNueva()
        {
            // The checks short-circuit in order, so the config test runs before any query. Fresh
            // means: no version marked as seen, no sales, no products, exactly one user,
            // admin/admin still accepted, and the equipment linked neither as office nor as store.
            return Config.Actual.VersionVista == ""
                && Contar("SELECT COUNT(*) FROM ventas") == 0
                && Contar("SELECT COUNT(*) FROM productos") == 0
                && Contar("SELECT COUNT(*) FROM usuarios") == 1
                && ClaveDeFabrica()
                && !Envios.EsOficina
                && !Envios.EsTienda;
        }

        /// <summary>
        /// UsuarioRepo.Validar is treated as succeeding when it returns non-null, so true means the
        /// factory login still works.
        /// </summary>
        public static bool ClaveDeFabrica() { return UsuarioRepo.Validar("admin", "admin") != null; }

        // Sólo administradores activos.
        public static bool HayQuePreguntar(string version, Usuario u)
        {
            // A null user yields false without being dereferenced. Once MarcarVista stores this
            // same version, the result stays false until a different version is passed.
            return u != null && u.EsAdmin && u.Activo && Config.Actual.VersionVista != version;
        }
        /// <summary>
        /// Sets the version on the object returned by Copia and calls Guardar on it; Config.Actual
        /// is not reassigned here.
        /// </summary>
        public static void MarcarVista(string version) { var c = Config.Actual.Copia(); c.VersionVista = version; c.Guardar(); }

        /// <summary>
        /// Bien marks the point as resolved, and Texto holds whichever of the two messages matches
        /// that state.
        /// </summary>
        public class Punto { public bool Bien; public string Texto; }

        // "Bien" es que ya está resuelto.
        public static List<Punto> Revision(bool comoOficina = false)
        {
            var c = Config.Actual;

            bool oficina = comoOficina || Envios.EsOficina;
            var puntos = new List<Punto>();
            // Each call appends one Punto. For example, punto(true, "A", "B") adds Bien=true with
            // Texto "A", and punto(false, "A", "B") adds Texto "B".
            Action<bool, string, string> punto = (bien, si, no) => puntos.Add(new Punto { Bien = bien, Texto = bien ? si : no });

            // The check is inverted: the point is resolved only when admin/admin no longer
            // validates.
            punto(!ClaveDeFabrica(), "La contraseña de fábrica ya no sirve", "admin / admin todavía sirve: cambie esa contraseña");
            // A blank name or the exact text "MI NEGOCIO" counts as missing. The comparison is
            // case-sensitive and applied to the untrimmed name.
            punto(c.NegocioNombre.Trim() != "" && c.NegocioNombre != "MI NEGOCIO", "Negocio: " + c.NegocioNombre, "Falta el nombre del negocio (sale en el ticket)");
            // An empty path gives false without touching the disk, and any exception while
            // checking leaves carpeta false.
            bool carpeta = false; try { carpeta = c.CarpetaRespaldo != "" && Directory.Exists(c.CarpetaRespaldo); } catch { }
            punto(carpeta, "Respaldos en: " + c.CarpetaRespaldo, "La carpeta de respaldos no existe o no está conectada");

            // When comoOficina is true, the office list is built even if this equipment is not yet
            // linked, and then the link point shows as missing.
            if (oficina)
            {
                punto(Envios.EsOficina, "Este equipo es la oficina de " + Envios.Dato("negocio"), "Falta enlazar la oficina con la caja de la tienda");
                // The office list ends here with four points; the store points below are skipped.
                return puntos;
            }

            // Counts only active users whose role is not ADMIN.
            long cajeras = Contar("SELECT COUNT(*) FROM usuarios WHERE activo=1 AND rol<>'ADMIN'");
            punto(cajeras > 0, "Usuarios además del administrador: " + cajeras, "Falta crear el usuario de la cajera");
            // Depends only on the stored ImpresoraRevisada flag; an empty printer name is shown as
            // the Windows default.
            punto(c.ImpresoraRevisada, "Impresora: " + (c.Impresora == "" ? "la predeterminada de Windows" : c.Impresora), "Falta elegir y probar la impresora");
            long prods = Contar("SELECT COUNT(*) FROM productos WHERE activo=1");
            punto(prods > 0, "Productos: " + prods, "Todavía no hay productos");
            return puntos;
        }

        /// <summary>
        /// The checks run in order and the first one that fails sets the message, so a blank login
        /// is reported before a short password.
        /// </summary>
        public static string RevisarCuenta(string login, string nombre, string clave, string repetida)
        {
            if ((login ?? "").Trim() == "") return "Escriba el usuario con el que va a entrar.";
            if ((nombre ?? "").Trim() == "") return "Escriba su nombre.";
            // A null password is treated as empty and is rejected here, so the later checks can
            // use clave without a null test.
            if ((clave ?? "").Length < 4) return "La contraseña debe tener al menos 4 caracteres.";
            // login cannot be null here because the first check already returned for null.
            // Example: login " caja " with clave "CAJA" passes the length check but matches the
            // trimmed login ignoring case, so it is rejected.
            if (string.Equals(clave, "admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(clave, login.Trim(), StringComparison.OrdinalIgnoreCase)) return "Elija una contraseña distinta del usuario y de la de fábrica.";
            // Exact, case-sensitive comparison with the repeated entry.
            if (clave != repetida) return "Las contraseñas no coinciden.";
            return null;
        }
    }
}
