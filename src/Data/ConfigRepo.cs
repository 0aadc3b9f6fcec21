/*
 * Static repositories over the SQLite tables config, usuarios and departamentos, built on the Db
 * helpers. Every method opens its own connection except ObtenerOCrear, which works inside the
 * caller's connection and transaction. Writes to config and usuarios call Respaldo.Pedir once the
 * data is stored; department writes do not. Passwords are never stored or compared in clear:
 * Validar and Guardar both pass them through Seguridad.Hash, so a stored clave_hash matches only
 * when the same hash is applied.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    public static class ConfigRepo
    {
        public static Dictionary<string, string> Todo()
        {
            // Keys are matched without regard to case, so a lookup of "Impresora" finds a row
            // stored as "impresora". If two rows differ only by case, the one read last wins in
            // the loop below.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Db.Lista("SELECT clave, valor FROM config",
                r => new KeyValuePair<string, string>(Db.S(r, "clave"), Db.S(r, "valor"))))
                d[kv.Key] = kv.Value;
            return d;
        }

        public static void Guardar(Dictionary<string, string> valores)
        {
            // All values are written in one transaction. If any insert throws, the using blocks
            // dispose the transaction without Commit and none of the values stay.
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                foreach (var kv in valores)
                    Db.Exec(cn, tx, "INSERT OR REPLACE INTO config(clave, valor) VALUES(@p0, @p1)", kv.Key, kv.Value);
                tx.Commit();
            }
            Respaldo.Pedir();
        }
    }

    public static class UsuarioRepo
    {
        public static Usuario Validar(string login, string clave)
        {
            // Matches on the trimmed login and on the hash of the password as typed (the password
            // is not trimmed), and only on active users.
            var l = Db.Lista("SELECT * FROM usuarios WHERE usuario=@p0 AND clave_hash=@p1 AND activo=1",
                Usuario.De, login.Trim(), Seguridad.Hash(clave));
            // A wrong password, an unknown login and an inactive user all give null alike.
            return l.Count > 0 ? l[0] : null;
        }
        public static List<Usuario> Todos() { return Db.Lista("SELECT * FROM usuarios ORDER BY nombre", Usuario.De); }
        public static Usuario Obtener(long id)
        {
            return Db.Lista("SELECT * FROM usuarios WHERE id=@p0", Usuario.De, id).FirstOrDefault();
        }
        public static void Guardar(Usuario u, string claveNueva)
        {
            // Id 0 marks a new user. The insert and last_insert_rowid run in one Scalar call, and
            // the new id is written back into u.
            if (u.Id == 0)
            {
                // A null claveNueva stores the hash of an empty string.
                u.Id = Convert.ToInt64(Db.Scalar("INSERT INTO usuarios(usuario,nombre,clave_hash,rol,activo,permisos) VALUES(@p0,@p1,@p2,@p3,@p4,@p5); SELECT last_insert_rowid();",
                    u.Login.Trim(), u.Nombre.Trim(), Seguridad.Hash(claveNueva ?? ""), u.Rol, u.Activo ? 1 : 0, u.Permisos ?? ""));
            }
            else
            {
                // The arguments line up with @p0..@p5 by position, so u.Id fills @p4 and Permisos
                // fills @p5 even though the SQL names them in another order.
                Db.Exec("UPDATE usuarios SET usuario=@p0, nombre=@p1, rol=@p2, activo=@p3, permisos=@p5 WHERE id=@p4",
                    u.Login.Trim(), u.Nombre.Trim(), u.Rol, u.Activo ? 1 : 0, u.Id, u.Permisos ?? "");
                // On update the hash changes only when a new password is given; null or empty
                // keeps the old one.
                if (!string.IsNullOrEmpty(claveNueva))
                    Db.Exec("UPDATE usuarios SET clave_hash=@p0 WHERE id=@p1", Seguridad.Hash(claveNueva), u.Id);
            }
            Respaldo.Pedir();
        }
        public static int AdminsActivos() { return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM usuarios WHERE rol='ADMIN' AND activo=1")); }
    }

    public static class DepartamentoRepo
    {
        public static List<Departamento> Todos()
        {
            return Db.Lista("SELECT id, nombre FROM departamentos ORDER BY nombre", r => new Departamento { Id = Db.L(r, "id"), Nombre = Db.S(r, "nombre") });
        }

        // Siempre cae en algo: el programa no tiene un departamento vacío.
        public static long ObtenerOCrear(SQLiteConnection cn, SQLiteTransaction tx, string nombre)
        {
            // Null, empty and blank names all fall back to "General", so they share one row.
            nombre = (nombre ?? "").Trim();
            if (nombre == "") nombre = "General";
            object v = Db.Scalar(cn, tx, "SELECT id FROM departamentos WHERE nombre=@p0", nombre);
            if (v != null) return Convert.ToInt64(v);
            // The row is created inside the caller's transaction and is undone with it if the
            // caller does not commit.
            return Db.InsertId(cn, tx, "INSERT INTO departamentos(nombre) VALUES(@p0)", nombre);
        }

        public static void Guardar(Departamento d)
        {
            if (d.Id == 0) Db.Exec("INSERT INTO departamentos(nombre) VALUES(@p0)", d.Nombre.Trim());
            else Db.Exec("UPDATE departamentos SET nombre=@p0 WHERE id=@p1", d.Nombre.Trim(), d.Id);
        }

        public static bool Eliminar(long id)
        {
            // A department still referenced by any product, active or not, is kept, and false is
            // returned.
            if (Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM productos WHERE departamento_id=@p0", id)) > 0) return false;
            Db.Exec("DELETE FROM departamentos WHERE id=@p0", id);
            return true;
        }
    }
}
