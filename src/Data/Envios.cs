/*
 * Moves catalogue changes from an office database to a store database through files, and brings
 * acknowledgements back. On the office side, the code reads the change journal (cambios) after the
 * last sequence the store confirmed. It packs those entries with the current full record of each
 * touched product, and LeerAcuse later moves the confirmed point to what the store reports. On the
 * store side, Procesar checks the file and compares already-received sequences by uid. It then
 * applies deletions, record updates and stock moves in one transaction, logging each outcome as a
 * LineaEnvio. The enlace table holds the role, ids, keys and counters both sides depend on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    /// <summary>
    /// Envíos de la oficina a la tienda y acuses de vuelta.
    ///
    /// La oficina apunta en un diario cada alta, cambio, baja y entrada de mercancía. Un envío
    /// lleva lo que la tienda todavía no confirma, firmado y cifrado con la clave del enlace. La
    /// tienda lo aplica en orden, sin saltarse cambios, y devuelve un acuse con lo que aplicó, los
    /// problemas que tuvo y su reporte de ventas.
    /// </summary>
    public static class Envios
    {
        /// <summary>
        /// One product field that travels in envíos. Clase drives conversion in Valor and
        /// ParaGuardar. 'T' and 'D' compare as trimmed text, 'B' as "1"/"0" and 'N' as a number.
        /// 'D' is stored as a department id but exchanged by department name. Tipo becomes the
        /// LineaEnvio.Tipo of a change to the field, except for activo (see TipoDe), and
        /// ResultadoEnvio.Resumen counts those types.
        /// </summary>
        public class Campo
        {
            public string Nombre;   // como lo identifica el envío
            public string Columna;  // en la tabla productos
            public string Titulo;   // como se le dice al usuario
            public string Tipo;     // se apunta en el historial
            public char Clase;      // como se guarda y se compara
        }

        /// <summary>
        /// The order matters. Ficha builds the dictionary, Insertar the column list and
        /// Aplicador.Ficha its comparisons in this order. Only departamento names a different
        /// column (departamento_id); every other field uses its Nombre as column.
        /// </summary>
        public static readonly Campo[] Campos = new[]
        {
            C("codigo",         "Código",                 'T'),
            C("codigo2",        "Código de barras",       'T'),
            C("descripcion",    "Nombre",                 'T'),
            C("departamento",   "Grupo",                  'D', columna: "departamento_id"),
            C("precio",         "Precio",                 'N', "Precio"),
            C("precio_medio",   "Precio medio mayoreo",   'N', "Precio"),
            C("medio_desde",    "Medio mayoreo desde",    'N', "Precio"),
            C("precio_mayoreo", "Precio mayoreo",         'N', "Precio"),
            C("mayoreo_desde",  "Mayoreo desde",          'N', "Precio"),
            C("costo",          "Costo",                  'N', "Costo"),
            C("costo_bulto",    "Costo del bulto",        'N', "Costo"),
            C("cant_bulto",     "Trae el bulto",          'N', "Costo"),
            C("granel",         "A granel",               'B'),
            C("usa_inventario", "Controla existencia",    'B'),
            C("minimo",         "Mínimo",                 'N'),
            C("proveedor",      "Proveedor",              'T'),
            C("orden",          "Orden en la lista",      'N'),
            C("sin_barras",     "Sin código de barras",   'B'),
            C("activo",         "Activo",                 'B', "Baja"),
        };

        /// <summary>
        /// Columna falls back to the name, so columna is only given when the table column differs.
        /// tipo defaults to "Dato", which the summary counts as "con otros datos".
        /// </summary>
        private static Campo C(string nombre, string titulo, char clase, string tipo = "Dato", string columna = null)
        {
            return new Campo { Nombre = nombre, Columna = columna ?? nombre, Titulo = titulo, Clase = clase, Tipo = tipo };
        }

        /// <summary>
        /// Matches the wire name only. Journal entries such as alta, existencia or eliminado return
        /// null, which callers use to tell field edits from other entries.
        /// </summary>
        internal static Campo BuscarCampo(string nombre)
        {
            return Campos.FirstOrDefault(c => c.Nombre == nombre);
        }

        /// <summary>
        /// Tries the wire name before the user title, so "precio" and "Precio" both resolve to the
        /// same field.
        /// </summary>
        private static Campo PorNombreOTitulo(string n)
        {
            return BuscarCampo(n) ?? Campos.FirstOrDefault(c => c.Titulo == n);
        }

        // ------------------------------------------------------------------ enlace

        public static string Dato(string clave)
        {
            // A missing key reads as an empty string, which the role, key and office checks treat
            // as not set.
            return Convert.ToString(Db.Scalar("SELECT valor FROM enlace WHERE clave=@p0", clave)) ?? "";
        }

        private static string Dato(SQLiteConnection cn, SQLiteTransaction tx, string clave)
        {
            // Same read as the public overload, but inside the caller's transaction, so it sees
            // values written earlier by Poner in that transaction.
            return Convert.ToString(Db.Scalar(cn, tx, "SELECT valor FROM enlace WHERE clave=@p0", clave)) ?? "";
        }

        internal static void Poner(SQLiteConnection cn, SQLiteTransaction tx, string clave, string valor)
        {
            // Writes or overwrites one key of the link settings. The role, ids, keys, confirmado
            // and acuse_fecha all live in this table.
            Db.Exec(cn, tx, "INSERT OR REPLACE INTO enlace(clave,valor) VALUES(@p0,@p1)", clave, valor);
        }

        /// <summary>
        /// Each access queries the table again. A database with no rol is neither office nor store.
        /// </summary>
        public static bool EsOficina { get { return Dato("rol") == "OFICINA"; } }
        public static bool EsTienda { get { return Dato("rol") == "TIENDA"; } }

        /// <summary>
        /// The link key is kept as Base64 text; malformed text makes Convert.FromBase64String throw
        /// FormatException.
        /// </summary>
        private static byte[] Clave(string b64)
        {
            return Convert.FromBase64String(b64);
        }

        /// <summary>
        /// La tienda escribe el archivo de enlace: su catálogo y la clave de los envíos, protegidos
        /// con contraseña. Sin este archivo no hay envíos posibles: la clave no viaja por ningún otro lado.
        /// </summary>
        public static int CrearEnlace(string ruta, string contrasena, string negocio)
        {
            // Only a non-office database may create the link; a database with no rol yet is
            // allowed.
            if (EsOficina) throw new InvalidOperationException("Este equipo es la oficina.");
            if ((contrasena ?? "").Length < 6) throw new InvalidOperationException("La contraseña del enlace debe tener al menos 6 caracteres.");
            // An existing store id is reused (QuitarEnlace keeps it), but a fresh key is generated
            // on every call and replaces the stored one below.
            string tienda = Dato("tienda_id");
            string clave = Convert.ToBase64String(EnvioArchivo.NuevaClave());
            if (tienda == "") tienda = EnvioArchivo.NuevoId();
            List<object> productos;
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                // The catalogue is read in the same Sel/Ficha shape that ConvertirEnOficina
                // inserts with Insertar, so each product keeps its uid on both sides.
                productos = Db.Lista<object>(cn, tx, Sel + "ORDER BY p.orden, p.id", r => Ficha(r));
                tx.Commit();
            }
            var d = new Dictionary<string, object>
            {
                { "version", "1" }, { "tiendaId", tienda }, { "clave", clave },
                { "negocio", negocio ?? "" }, { "fecha", Db.Ahora() }, { "productos", productos },
            };
            // The file is written before any setting changes, so if writing throws, the database
            // keeps its previous link settings.
            EnvioArchivo.Guardar(ruta, EnvioArchivo.Cerrar(EnvioArchivo.Enlace, tienda, JsonMini.Escribir(d), null, null, contrasena));
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                Poner(cn, tx, "rol", "TIENDA");
                Poner(cn, tx, "tienda_id", tienda);
                Poner(cn, tx, "clave", clave);
                // Clearing the office id and public key makes the next applied envío count as the
                // first one, and Procesar then adopts the public key it carries.
                Poner(cn, tx, "oficina_id", "");
                Poner(cn, tx, "oficina_pub", "");
                // Emptying recibidos restarts the received sequence at 0, matching the office
                // journal that ConvertirEnOficina restarts at 1.
                Db.Exec(cn, tx, "DELETE FROM recibidos");
                tx.Commit();
            }
            Respaldo.Pedir();
            // Returns how many products went into the file.
            return productos.Count;
        }

        /// <summary>
        /// La oficina recibe el archivo de enlace y toma de él su catálogo: solo sirve en una base sin
        /// ventas, o sea, en una instalación nueva de VentaFácil en la oficina.
        /// </summary>
        public static int ConvertirEnOficina(string ruta, string contrasena)
        {
            // TiendaDe returning null for the Enlace kind rejects files that are not link files;
            // the password is only needed to open the contents afterwards.
            byte[] archivo = EnvioArchivo.Cargar(ruta);
            if (EnvioArchivo.TiendaDe(archivo, EnvioArchivo.Enlace) == null)
                throw new EnvioInvalidoException("Ese no es un archivo de enlace de VentaFácil.");
            var d = JsonMini.Leer(EnvioArchivo.Abrir(archivo, EnvioArchivo.Enlace, null, null, contrasena)) as IDictionary<string, object>;
            if (d == null || T(d, "version") != "1")
                throw new EnvioInvalidoException("El archivo de enlace es de otra versión de VentaFácil.");
            // Any sale in this database stops the conversion before anything is deleted.
            if (Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM ventas")) > 0)
                throw new InvalidOperationException("Esta base ya tiene ventas, así que es de una caja. La oficina debe ser una instalación nueva en otra computadora.");
            // La llave privada se crea aquí y no viaja por ningún otro lado: firma lo que la tienda recibe.
            string privada = EnvioArchivo.NuevaLlavePrivada();
            Db.Respaldar();
            int n = 0;
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                // Clears the link settings, every synchronization table and the whole catalogue,
                // so the office starts with exactly the store's products and an empty journal.
                Db.Exec(cn, tx, "DELETE FROM enlace");
                foreach (string t in new[] { "cambios", "envios", "envio_detalle", "envios_aplicados", "recibidos",
                    "movimientos_inv", "suspendidas", "productos", "tienda_productos", "tienda_dias", "tienda_ventas", "tienda_cortes" })
                    Db.Exec(cn, tx, "DELETE FROM " + t);
                // Each product is inserted under the store's uid, so later envíos name the same
                // products on both sides.
                foreach (IDictionary<string, object> p in (List<object>)d["productos"])
                {
                    Insertar(cn, tx, T(p, "uid"), p);
                    n++;
                }
                Poner(cn, tx, "tienda_id", T(d, "tiendaId"));
                Poner(cn, tx, "clave", T(d, "clave"));
                Poner(cn, tx, "negocio", T(d, "negocio"));
                Poner(cn, tx, "oficina_id", EnvioArchivo.NuevoId());
                Poner(cn, tx, "privada", privada);
                // Nothing is confirmed yet, so the first envío carries every change from sequence
                // 1 onward.
                Poner(cn, tx, "confirmado", "0");
                Poner(cn, tx, "rol", "OFICINA");
                // Resets the AUTOINCREMENT counter of cambios. The first journal entry then gets
                // seq 1, which is the ultimo + 1 that a store with empty recibidos expects.
                Db.Exec(cn, tx, "DELETE FROM sqlite_sequence WHERE name='cambios'");
                tx.Commit();
            }
            Respaldo.Pedir();
            // Returns the number of products imported.
            return n;
        }

        public static void QuitarEnlace()
        {
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                // Keeps only tienda_id, so a later CrearEnlace reuses the same store id. The role,
                // key, office id and public key are dropped.
                Db.Exec(cn, tx, "DELETE FROM enlace WHERE clave<>'tienda_id'");
                // With recibidos empty, the received sequence starts again at 0 for the next link.
                Db.Exec(cn, tx, "DELETE FROM recibidos");
                tx.Commit();
            }
            Respaldo.Pedir();
        }

        // ------------------------------------------------------------------ oficina: cambios

        /// <summary>
        /// Entrada de mercancía en la oficina. La cantidad se apunta en el diario para que viaje a
        /// la tienda; el costo, si viene, se cambia en el producto.
        /// </summary>
        public static void RegistrarMercancia(List<RenglonMercancia> renglones, string referencia)
        {
            // Each row is journalled and updated inside one transaction, so a failure on any row
            // leaves none of them applied.
            if (!EsOficina) throw new InvalidOperationException("Este equipo no es la oficina.");
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                foreach (RenglonMercancia r in renglones)
                {
                    // Zero quantities add no journal entry. The INSERT … SELECT takes the uid from
                    // productos, so a ProductoId with no product row adds nothing.
                    if (r.Cantidad != 0)
                        Db.Exec(cn, tx, "INSERT INTO cambios(producto_uid,campo,cantidad,referencia) SELECT uid,'existencia',@p0,@p1 FROM productos WHERE id=@p2",
                            r.Cantidad, referencia ?? "", r.ProductoId);
                    if (r.Costo.HasValue)
                        Db.Exec(cn, tx, "UPDATE productos SET costo=@p0, actualizado=@p1 WHERE id=@p2",
                            r.Costo.Value, Db.Ahora(), r.ProductoId);
                }
                tx.Commit();
            }
            Respaldo.Pedir();
        }

        /// <summary>
        /// One journal entry, read from cambios or rebuilt from an envío's list. Uid identifies the
        /// entry itself, and Procesar and LeerAcuse compare it per seq. Producto is the product's
        /// uid. Antes is the value before the change, normalized by Valor for its field.
        /// </summary>
        private class Cambio
        {
            public long Seq;
            public string Uid;
            public string Producto;
            public string CampoNombre;
            public string Antes;
            public decimal Cantidad;
            public string Ref;
            public string Fecha;
        }

        /// <summary>
        /// Returns the entries strictly after desdeSeq, ordered by seq. Crear relies on that order
        /// for desde and hasta, and VistaPendientes relies on it to take the oldest Antes of each
        /// field.
        /// </summary>
        private static List<Cambio> Pendientes(SQLiteConnection cn, SQLiteTransaction tx, long desdeSeq)
        {
            return Db.Lista(cn, tx, "SELECT * FROM cambios WHERE seq>@p0 ORDER BY seq",
                r => new Cambio { Seq = Db.L(r, "seq"), Uid = Db.S(r, "uid"), Producto = Db.S(r, "producto_uid"),
                                  CampoNombre = Db.S(r, "campo"), Antes = Valor(BuscarCampo(Db.S(r, "campo")), r["antes"]),
                                  Cantidad = Db.D(r, "cantidad"), Ref = Db.S(r, "referencia"), Fecha = Db.S(r, "fecha") }, desdeSeq);
        }

        /// <summary>
        /// The highest seq the store acknowledged. A missing or non-numeric value counts as 0,
        /// meaning nothing is confirmed.
        /// </summary>
        internal static long Confirmado(SQLiteConnection cn, SQLiteTransaction tx)
        {
            long v;
            return long.TryParse(Dato(cn, tx, "confirmado"), out v) ? v : 0;
        }

        /// <summary>Lo que la tienda todavía no confirma, leído como se vería al aplicarlo en la tienda.</summary>
        public static ResultadoEnvio VistaPendientes()
        {
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                var r = new ResultadoEnvio();
                long desde = Confirmado(cn, tx);
                // Groups pending entries by product and compares them with the product as it is
                // now, so the view shows net effects rather than every journal step.
                foreach (var grupo in Pendientes(cn, tx, desde).GroupBy(c => c.Producto))
                {
                    // f is null when the product no longer exists in the office.
                    var f = FichaDe(cn, tx, grupo.Key);
                    int primeraLinea = r.Lineas.Count;
                    // For a deleted product, the code falls back to the last non-empty reference
                    // among its entries, and the name to the Antes of its eliminado entry.
                    string codigo = f != null ? T(f, "codigo") : (grupo.Select(c => c.Ref).LastOrDefault(x => !String.IsNullOrEmpty(x)) ?? "");
                    string nombre = f != null ? T(f, "descripcion") : (grupo.Where(c => c.CampoNombre == "eliminado").Select(c => c.Antes).FirstOrDefault() ?? "");
                    bool nuevo = grupo.Any(c => c.CampoNombre == "alta");
                    // A missing product that was also added in this batch was added and removed
                    // before sending, so it gets no line. Any other missing product shows as a
                    // Baja.
                    if (f == null)
                    {
                        if (!nuevo) r.Lineas.Add(new LineaEnvio { Tipo = "Baja", Codigo = codigo, Producto = nombre });
                        continue;
                    }
                    // A new product gets one line with its price instead of one line per field.
                    if (nuevo) r.Lineas.Add(new LineaEnvio { Tipo = "Nuevo", Codigo = codigo, Producto = nombre, Campo = "Precio", Despues = T(f, "precio") });
                    else
                    {
                        // Only real field entries count. For each field, the oldest Antes is
                        // compared with the current value, so an edit reverted within the batch
                        // (precio 10 → 12 → 10) shows nothing.
                        foreach (var cs in grupo.Where(c => BuscarCampo(c.CampoNombre) != null).GroupBy(c => c.CampoNombre))
                        {
                            Campo campo = BuscarCampo(cs.Key);
                            string antes = cs.First().Antes, ahora = T(f, cs.Key);
                            if (antes == ahora) continue;
                            r.Lineas.Add(new LineaEnvio { Tipo = TipoDe(campo, ahora), Codigo = codigo, Producto = nombre, Campo = campo.Titulo, Antes = antes, Despues = ahora });
                        }
                    }
                    // Stock entries are summed: +10 and -4 give one Entrada of 6, while +5 and -5
                    // give no line.
                    decimal mov = grupo.Where(c => c.CampoNombre == "existencia").Sum(c => c.Cantidad);
                    if (mov != 0)
                        r.Lineas.Add(new LineaEnvio { Tipo = mov > 0 ? "Entrada" : "Salida", Codigo = codigo, Producto = nombre, Cantidad = mov, Nota = Refs(grupo) });
                    // Alerts look only at this product's lines, from primeraLinea onward.
                    Alertar(r, f, primeraLinea);
                }
                AlertarBajas(r);
                return r;
            }
        }

        /// <summary>
        /// sinConfirmar counts every entry after the confirmed point. yaEnviados counts those
        /// already placed in some envío file, up to the highest hasta. Example: confirmado 10,
        /// highest hasta 15 and a journal up to 20 give 10 and 5.
        /// </summary>
        public static void ContarPendientes(out long sinConfirmar, out long yaEnviados)
        {
            using (SQLiteConnection cn = Db.Abrir())
            {
                long conf = Confirmado(cn, null);
                sinConfirmar = Convert.ToInt64(Db.Scalar(cn, null, "SELECT COUNT(*) FROM cambios WHERE seq>@p0", conf));
                yaEnviados = Convert.ToInt64(Db.Scalar(cn, null, "SELECT COUNT(*) FROM cambios WHERE seq>@p0 AND seq<=(SELECT IFNULL(MAX(hasta),0) FROM envios)", conf));
            }
        }

        /// <summary>
        /// Prepara el envío: el diario pendiente y la ficha completa de cada producto tocado, para
        /// que la tienda pueda darlo de alta si es nuevo allá.
        /// </summary>
        public static string Crear(string carpeta, string usuario)
        {
            if (!EsOficina) throw new InvalidOperationException("Este equipo no es la oficina.");
            // The view is built first, on its own connection, only to supply the summary stored
            // with the envío record.
            ResultadoEnvio vista = VistaPendientes();
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                // Everything after the confirmed point is sent again, including entries already in
                // unacknowledged files. A store can therefore catch up from the newest envío
                // alone, because Procesar skips entries it already holds.
                long conf = Confirmado(cn, tx);
                List<Cambio> cambios = Pendientes(cn, tx, conf);
                if (cambios.Count == 0) throw new InvalidOperationException("No hay cambios por enviar.");
                // Envío numbers continue from the highest stored, starting at 1.
                long num = Convert.ToInt64(Db.Scalar(cn, tx, "SELECT IFNULL(MAX(num),0)+1 FROM envios"));
                string id = EnvioArchivo.NuevoId();
                string tienda = Dato(cn, tx, "tienda_id"), privada = Dato(cn, tx, "privada");
                string fecha = Db.Ahora();
                var fichas = new Dictionary<string, object>();
                foreach (string uid in cambios.Select(c => c.Producto).Distinct())
                {
                    Dictionary<string, object> f = FichaDe(cn, tx, uid);
                    if (f != null) fichas[uid] = f; // sin ficha: la tienda lo da de baja
                }
                // Each journal entry becomes a list of eight strings in the order Procesar reads
                // back: seq, uid, product uid, field, antes, cantidad, referencia, fecha. desde
                // and hasta are the first and last seq because Pendientes orders by seq.
                var datos = new Dictionary<string, object>
                {
                    { "version", "1" }, { "id", id }, { "num", num.ToString() }, { "fecha", fecha },
                    { "usuario", usuario ?? "" }, { "tiendaId", tienda }, { "oficinaId", Dato(cn, tx, "oficina_id") },
                    { "oficina", Dato(cn, tx, "negocio") }, { "publica", EnvioArchivo.Publica(privada) },
                    { "desde", cambios[0].Seq.ToString() }, { "hasta", cambios[cambios.Count - 1].Seq.ToString() },
                    { "cambios", cambios.Select(c => (object)new List<object> { c.Seq.ToString(), c.Uid, c.Producto, c.CampoNombre, c.Antes, Num(c.Cantidad), c.Ref, c.Fecha }).ToList() },
                    { "fichas", fichas },
                };
                // Example: negocio "Café Río 2" and num 7 give ENVIO_CAFE-RIO-2_0007_ followed by
                // today's local date and .vfenvio.
                string ruta = Path.Combine(carpeta, "ENVIO_" + Limpio(Dato(cn, tx, "negocio")) + "_" + num.ToString("0000") + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".vfenvio");
                // Sealed for the store id with the link key and the office's private key; no
                // password is used here.
                EnvioArchivo.Guardar(ruta, EnvioArchivo.Cerrar(EnvioArchivo.Envio, tienda, JsonMini.Escribir(datos), Clave(Dato(cn, tx, "clave")), privada, null));
                // Stores the seq range so Reenviar and ContarPendientes can find it later.
                Db.Exec(cn, tx, "INSERT INTO envios(id,num,fecha,usuario,desde,hasta,archivo,resumen) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)",
                    id, num, fecha, usuario ?? "", cambios[0].Seq, cambios[cambios.Count - 1].Seq, Path.GetFileName(ruta), vista.Resumen);
                tx.Commit();
                Respaldo.Pedir();
                return ruta;
            }
        }

        /// <summary>
        /// Builds a file-name tag. FormD splits accents off and they are dropped; ASCII letters and
        /// digits are upper-cased; anything else becomes '-'. Edge dashes are trimmed and the
        /// result is capped at 24 characters. Example: "Café Río 2" → "CAFE-RIO-2". An empty or
        /// all-symbol name gives "TIENDA".
        /// </summary>
        private static string Limpio(string s)
        {
            var sb = new System.Text.StringBuilder();
            string quitado = (s ?? "").Trim().Normalize(System.Text.NormalizationForm.FormD);
            foreach (char c in quitado)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c < 128 && char.IsLetterOrDigit(c) ? Char.ToUpperInvariant(c) : '-');
            string t = sb.ToString().Trim('-');
            return t == "" ? "TIENDA" : (t.Length > 24 ? t.Substring(0, 24) : t);
        }

        /// <summary>
        /// The latest 200 envíos, newest number first.
        /// </summary>
        public static List<EnvioHecho> Hechos()
        {
            return Db.Lista("SELECT * FROM envios ORDER BY num DESC LIMIT 200",
                r => new EnvioHecho { Id = Db.S(r, "id"), Num = Db.L(r, "num"), Fecha = Db.S(r, "fecha"), Usuario = Db.S(r, "usuario"),
                                      Resumen = Db.S(r, "resumen"), Estado = Db.S(r, "estado"), Archivo = Db.S(r, "archivo"),
                                      Aplicado = Db.S(r, "aplicado"), Problemas = Db.S(r, "problemas"),
                                      Desde = Db.L(r, "desde"), Hasta = Db.L(r, "hasta") });
        }

        /// <summary>Reenviar: la tanda vuelve a salir en el siguiente envío aunque la tienda ya la haya confirmado.</summary>
        public static void Reenviar(string envioId)
        {
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                // When the query yields null for an unknown id, desde becomes 1 and the whole
                // journal turns pending.
                long desde = Convert.ToInt64(Db.Scalar(cn, tx, "SELECT desde FROM envios WHERE id=@p0", envioId) ?? 1L);
                // Only moves the confirmed point back, never forward. With confirmado 30, an envío
                // starting at 21 sets it to 20, while with confirmado 15 it stays 15.
                if (desde - 1 < Confirmado(cn, tx)) Poner(cn, tx, "confirmado", (desde - 1).ToString());
                tx.Commit();
            }
            Respaldo.Pedir();
        }

        // ------------------------------------------------------------------ oficina: acuse

        public static string LeerAcuse(string ruta)
        {
            if (!EsOficina) throw new InvalidOperationException("Este equipo no es la oficina.");
            byte[] archivo = EnvioArchivo.Cargar(ruta);
            // The acuse must come from this office's store and, once opened with the link key,
            // name this office's id.
            if (EnvioArchivo.TiendaDe(archivo, EnvioArchivo.Acuse) != Dato("tienda_id"))
                throw new EnvioInvalidoException("El acuse es de otra tienda.");
            var d = JsonMini.Leer(EnvioArchivo.Abrir(archivo, EnvioArchivo.Acuse, Clave(Dato("clave")), null, null)) as IDictionary<string, object>;
            if (d == null || T(d, "oficinaId") != Dato("oficina_id"))
                throw new EnvioInvalidoException("El acuse es de otra oficina.");
            // An older acuse returns its message before anything is written. A tie with the stored
            // date is accepted here, unlike in AcuseNuevo.
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                // Un acuse solo cuenta si no es más viejo que el último que se leyó.
                if (String.CompareOrdinal(T(d, "fecha"), Dato(cn, tx, "acuse_fecha")) < 0)
                    return "Ese acuse es más viejo que el último que se leyó; no se usó.";
                // The store's last received seq must name the same journal entry here, checked by
                // uid. A different uid means the office journal no longer matches the store's;
                // ultimo 0 skips the check.
                long ultimo = long.Parse(T(d, "ultimo"), CultureInfo.InvariantCulture);
                if (ultimo > 0 && Convert.ToString(Db.Scalar(cn, tx, "SELECT uid FROM cambios WHERE seq=@p0", ultimo)) != T(d, "ultimoUid"))
                    throw new EnvioInvalidoException("El acuse no corresponde a esta base. Si la oficina se restauró de un respaldo, hay que volver a enlazarla con la tienda.");
                // confirmado is set to exactly what the store reports, which can also lower it.
                // After the store undoes an envío its recibidos shrink, those entries become
                // pending again, and the next Crear resends them.
                Poner(cn, tx, "confirmado", ultimo.ToString());
                Poner(cn, tx, "acuse_fecha", T(d, "fecha"));
                int problemas = 0;
                // Each listed envío updates its own row by id; ids this office never created match
                // no row. Problems are counted only for envíos in state APLICADO, so undone ones
                // don't add to the message.
                foreach (IDictionary<string, object> e in (List<object>)d["envios"])
                {
                    string[] p = ((List<object>)e["problemas"]).Select(Convert.ToString).ToArray();
                    if (T(e, "estado") == "APLICADO") problemas += p.Length;
                    Db.Exec(cn, tx, "UPDATE envios SET estado=@p0, aplicado=@p1, problemas=@p2 WHERE id=@p3",
                        T(e, "estado"), T(e, "fecha") + " · " + T(e, "usuario"), String.Join("\n", p), T(e, "id"));
                }
                object o;
                // The sales report is optional; without it the acuse still updates confirmado and
                // the envío states.
                bool reporte = d.TryGetValue("reporte", out o) && o is IDictionary<string, object>;
                if (reporte) ReporteTienda.Guardar(cn, tx, (IDictionary<string, object>)o, T(d, "fecha"));
                // faltan counts journal entries beyond what the store reported, for the message
                // only.
                long faltan = Convert.ToInt64(Db.Scalar(cn, tx, "SELECT COUNT(*) FROM cambios WHERE seq>@p0", ultimo));
                tx.Commit();
                Respaldo.Pedir();
                return "Acuse leído. " + (faltan == 0 ? "La tienda está al día." : "Quedan " + faltan + " cambios por enviar.")
                    + (reporte ? "\nSe actualizaron las ventas y existencias de la tienda (F5 Resultados)." : "")
                    + (problemas > 0 ? "\n\nLa tienda reportó " + problemas + " problema(s): véalos en el historial." : "");
            }
        }

        /// <summary>Cuántos cambios nuevos trae un envío, sin aplicarlo; null si no trae nada nuevo o no sirve.</summary>
        public static NovedadEnvio Novedad(string ruta)
        {
            // Any failure (wrong role, no key, a file for another store, unreadable content)
            // returns null instead of throwing.
            try
            {
                string tienda = Dato("tienda_id"), clave = Dato("clave"), pub = Dato("oficina_pub");
                if (!EsTienda || clave == "") return null;
                byte[] archivo = EnvioArchivo.Cargar(ruta);
                if (EnvioArchivo.TiendaDe(archivo, EnvioArchivo.Envio) != tienda) return null;
                // Before the first envío no office public key is stored, so null is passed for it.
                var d = JsonMini.Leer(EnvioArchivo.Abrir(archivo, EnvioArchivo.Envio, Clave(clave), pub == "" ? null : pub, null)) as IDictionary<string, object>;
                if (d == null) return null;
                long ultimo = Convert.ToInt64(Db.Scalar("SELECT IFNULL(MAX(seq),0) FROM recibidos"));
                // Counts entries above the highest seq already received. Example: received up to
                // 40 and a file carrying 35..52 gives 12.
                int nuevos = ((List<object>)d["cambios"]).Count(o => long.Parse((string)((List<object>)o)[0], CultureInfo.InvariantCulture) > ultimo);
                return nuevos == 0 ? null : new NovedadEnvio
                {
                    Num = long.Parse(T(d, "num"), CultureInfo.InvariantCulture),
                    Hasta = long.Parse(T(d, "hasta"), CultureInfo.InvariantCulture),
                    Cambios = nuevos,
                };
            }
            catch (Exception) { return null; }
        }

        /// <summary>Hay un acuse de la tienda más reciente que el último que se leyó.</summary>
        public static bool AcuseNuevo(string ruta)
        {
            try
            {
                // Returns false on any failure. It needs a date strictly later than the last acuse
                // read, so the same acuse is not reported as new twice.
                if (!EsOficina) return false;
                byte[] archivo = EnvioArchivo.Cargar(ruta);
                if (EnvioArchivo.TiendaDe(archivo, EnvioArchivo.Acuse) != Dato("tienda_id")) return false;
                var d = JsonMini.Leer(EnvioArchivo.Abrir(archivo, EnvioArchivo.Acuse, Clave(Dato("clave")), null, null)) as IDictionary<string, object>;
                return d != null && T(d, "oficinaId") == Dato("oficina_id")
                    && String.CompareOrdinal(T(d, "fecha"), Dato("acuse_fecha")) > 0;
            }
            catch (Exception) { return false; }
        }

        // ------------------------------------------------------------------ tienda: aplicar

        /// <summary>Solo leer: muestra lo que haría el envío sin cambiar nada.</summary>
        public static ResultadoEnvio Revisar(string ruta)
        {
            // Runs the full processing with deVeras false: every write happens and is rolled back
            // at the end, so the result matches what Aplicar would produce.
            return Procesar(ruta, 0, "", false);
        }

        public static ResultadoEnvio Aplicar(string ruta, long usuarioId, string usuario)
        {
            // usuarioId and usuario are recorded in envios_aplicados, and usuarioId also goes into
            // every stock movement.
            return Procesar(ruta, usuarioId, usuario, true);
        }

        /// <summary>
        /// Checks run in order: role and link, a file addressed to this store, content opened with
        /// the link key, version and store id, then office identity. The database is not touched
        /// until all of them pass.
        /// </summary>
        private static ResultadoEnvio Procesar(string ruta, long usuarioId, string usuario, bool deVeras)
        {
            string tienda = Dato("tienda_id"), clave = Dato("clave"), pub = Dato("oficina_pub");
            if (EsOficina) throw new InvalidOperationException("Este equipo es la oficina: los envíos se aplican en la caja.");
            if (!EsTienda || clave == "") throw new InvalidOperationException("Esta caja todavía no está enlazada con su oficina (Ajustes → Envíos).");
            byte[] archivo = EnvioArchivo.Cargar(ruta);
            string de = EnvioArchivo.TiendaDe(archivo, EnvioArchivo.Envio);
            if (de == null) throw new EnvioInvalidoException("Ese archivo no es un envío de VentaFácil o está incompleto.");
            if (de != tienda) throw new EnvioInvalidoException("Este envío es para otra tienda. No se usó.");
            var d = JsonMini.Leer(EnvioArchivo.Abrir(archivo, EnvioArchivo.Envio, Clave(clave), pub == "" ? null : pub, null)) as IDictionary<string, object>;
            if (d == null || T(d, "version") != "1") throw new EnvioInvalidoException("El envío es de otra versión de VentaFácil. Actualice el programa en la caja.");
            if (T(d, "tiendaId") != tienda) throw new EnvioInvalidoException("Este envío es para otra tienda. No se usó.");
            string oficina = T(d, "oficinaId");
            bool primero = pub == "";
            // On the first envío, the public key comes from the file itself and is only checked
            // against the file's signature. It is stored with the office id at the end, and later
            // envíos must carry that same office id.
            if (primero)
            {
                pub = T(d, "publica");
                if (!EnvioArchivo.FirmaValida(archivo, pub)) throw new EnvioInvalidoException("El archivo no está bien firmado. No se usó.");
            }
            else if (oficina != Dato("oficina_id"))
                throw new EnvioInvalidoException("Este envío es de otra oficina. No se usó.");

            var r = new ResultadoEnvio { EnvioId = T(d, "id"), Num = long.Parse(T(d, "num"), CultureInfo.InvariantCulture),
                                         Oficina = T(d, "oficina"), Usuario = T(d, "usuario"), Fecha = T(d, "fecha"), PrimerEnvio = primero };
            var cambios = new List<Cambio>();
            // Reads each entry's eight strings in the order Crear writes them. A malformed list
            // makes the casts or parse throw before the transaction starts.
            foreach (List<object> c in (List<object>)d["cambios"])
                cambios.Add(new Cambio { Seq = long.Parse((string)c[0], CultureInfo.InvariantCulture), Uid = (string)c[1],
                    Producto = (string)c[2], CampoNombre = (string)c[3], Antes = (string)c[4], Cantidad = Leer((string)c[5]),
                    Ref = (string)c[6], Fecha = (string)c[7] });
            IDictionary<string, object> fichas = (IDictionary<string, object>)d["fichas"];
            // yaHay is read outside the transaction only to decide whether to call Db.Respaldar;
            // the checks below use ultimo, read inside the transaction.
            long yaHay = Convert.ToInt64(Db.Scalar("SELECT IFNULL(MAX(seq),0) FROM recibidos"));
            if (deVeras && cambios.Any(x => x.Seq > yaHay)) r.Respaldo = Db.Respaldar();
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                long ultimo = Convert.ToInt64(Db.Scalar(cn, tx, "SELECT IFNULL(MAX(seq),0) FROM recibidos"));
                // Entries the store already has must carry the same uid it recorded. Any mismatch
                // means the two histories diverged, and the exception stops everything before any
                // write.
                foreach (Cambio x in cambios.Where(x => x.Seq <= ultimo))
                    if (Convert.ToString(Db.Scalar(cn, tx, "SELECT uid FROM recibidos WHERE seq=@p0", x.Seq)) != x.Uid)
                        throw new EnvioInvalidoException("El historial de la oficina no coincide con el de esta tienda (¿se restauró un respaldo en la oficina?). No se aplicó nada. Hay que volver a enlazarlas.");
                // Example: received up to 40 and a file with 35..52. Entries 35..40 are checked
                // above and 41..52 are applied. A file starting at 45 fails with the missing-envío
                // message, and a gap such as 41, 42, 44 fails as incomplete.
                var nuevos = cambios.Where(x => x.Seq > ultimo).OrderBy(x => x.Seq).ToList();
                // With nothing new, no record is written and YaAplicado tells the caller.
                if (nuevos.Count == 0) { r.YaAplicado = true; return r; }
                if (nuevos[0].Seq != ultimo + 1)
                    throw new EnvioInvalidoException("Falta un envío anterior: este empieza en el cambio " + nuevos[0].Seq + " y la tienda va en el " + ultimo + ". No se aplicó nada.\n\nLleve a la oficina el acuse de esta tienda y vuelvan a crear el envío.");
                for (int i = 1; i < nuevos.Count; i++)
                    if (nuevos[i].Seq != nuevos[i - 1].Seq + 1) throw new EnvioInvalidoException("El envío está incompleto. No se aplicó nada.");

                // orden is the new row's id. It ties the detail lines and recibidos rows to this
                // application, and Deshacer and EscribirAcuse work from it.
                long orden = Db.InsertId(cn, tx, "INSERT INTO envios_aplicados(id,num,oficina_id,fecha_envio,fecha,usuario_id,usuario,respaldo) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)",
                    r.EnvioId, r.Num, oficina, r.Fecha, Db.Ahora(), usuarioId, usuario ?? "", r.Respaldo);
                var ap = new Aplicador { Cn = cn, Tx = tx, R = r, UsuarioId = usuarioId, Referencia = "Envío " + r.Num };
                var grupos = nuevos.GroupBy(x => x.Producto).ToList();
                // Order matters. Bajas come first, so codes of products now inactive can be taken
                // by altas through Liberar. Records come next. Stock comes last, so Mercancia
                // finds products added in this envío and the reasons for failed altas.
                foreach (var g in grupos.Where(x => !fichas.ContainsKey(x.Key))) ap.Baja(g.Key);
                foreach (var g in grupos.Where(x => fichas.ContainsKey(x.Key))) ap.Ficha(g.Key, (IDictionary<string, object>)fichas[g.Key], g.ToList());
                foreach (var g in grupos) ap.Mercancia(g.Key, fichas.ContainsKey(g.Key) ? (IDictionary<string, object>)fichas[g.Key] : null, g.ToList());
                AlertarBajas(r);
                // Lines are stored as built so Detalle and Deshacer can read them back in the same
                // order.
                foreach (LineaEnvio l in r.Lineas)
                    Db.Exec(cn, tx, "INSERT INTO envio_detalle(orden,producto_id,tipo,codigo,producto,campo,antes,despues,cantidad,nota) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9)",
                        orden, l.ProductoId, l.Tipo, l.Codigo, l.Producto, l.Campo, l.Antes, l.Despues, l.Cantidad, l.Nota);
                // Each applied entry is recorded under this orden; Deshacer deletes them by it,
                // which lowers the received seq.
                foreach (Cambio x in nuevos)
                    Db.Exec(cn, tx, "INSERT INTO recibidos(seq,uid,envio_id) VALUES(@p0,@p1,@p2)", x.Seq, x.Uid, orden.ToString());
                // The summary is computed only now, after every line exists.
                Db.Exec(cn, tx, "UPDATE envios_aplicados SET resumen=@p0 WHERE orden=@p1", r.Resumen, orden);
                if (primero) { Poner(cn, tx, "oficina_id", oficina); Poner(cn, tx, "oficina_pub", pub); }
                // In a preview the rollback drops every write above, including the first-envío
                // office settings.
                if (!deVeras) { tx.Rollback(); return r; }
                tx.Commit();
            }
            Respaldo.Pedir();
            return r;
        }

        /// <summary>
        /// The latest 200 applications, newest first. The same envío id can appear more than once
        /// if it was undone and applied again.
        /// </summary>
        public static List<EnvioRecibido> Recibidos()
        {
            return Db.Lista("SELECT * FROM envios_aplicados ORDER BY orden DESC LIMIT 200",
                r => new EnvioRecibido { Orden = Db.L(r, "orden"), Id = Db.S(r, "id"), Num = Db.L(r, "num"), FechaEnvio = Db.S(r, "fecha_envio"),
                                         Fecha = Db.S(r, "fecha"), Usuario = Db.S(r, "usuario"), Resumen = Db.S(r, "resumen"),
                                         Estado = Db.S(r, "estado"), OficinaId = Db.S(r, "oficina_id") });
        }

        public static List<LineaEnvio> Detalle(long orden)
        {
            using (SQLiteConnection cn = Db.Abrir())
            {
                // Opens its own connection; the private overload lets Deshacer read inside its
                // transaction.
                return Detalle(cn, null, orden);
            }
        }

        private static List<LineaEnvio> Detalle(SQLiteConnection cn, SQLiteTransaction tx, long orden)
        {
            // ORDER BY id gives insertion order, which Deshacer reverses.
            return Db.Lista(cn, tx, "SELECT * FROM envio_detalle WHERE orden=@p0 ORDER BY id",
                r => new LineaEnvio { Tipo = Db.S(r, "tipo"), ProductoId = Db.L(r, "producto_id"), Codigo = Db.S(r, "codigo"),
                                      Producto = Db.S(r, "producto"), Campo = Db.S(r, "campo"), Antes = Db.S(r, "antes"),
                                      Despues = Db.S(r, "despues"), Cantidad = Db.D(r, "cantidad"), Nota = Db.S(r, "nota") }, orden);
        }

        /// <summary>
        /// Deja la tienda como estaba antes de ese envío: los productos vuelven a tener sus datos de
        /// entonces, las altas se desactivan y la existencia se corrige con un ajuste. Si un producto
        /// ya no se puede tocar (ya no existe, cambió otra vez o su código ya es de otro) no se
        /// toca: queda apuntado.
        /// </summary>
        public static List<string> Deshacer(long orden, long usuarioId)
        {
            var sinCambiar = new List<string>();
            Db.Respaldar();
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                // Only the newest still-applied envío from the current office qualifies; an older
                // or already undone one is refused.
                long ultimo = Convert.ToInt64(Db.Scalar(cn, tx, "SELECT IFNULL(MAX(orden),0) FROM envios_aplicados WHERE estado='APLICADO' AND oficina_id=@p0", Dato(cn, tx, "oficina_id")));
                if (ultimo == 0 || ultimo != orden)
                    throw new InvalidOperationException("Solo se puede deshacer el último envío aplicado.");
                string num = Convert.ToString(Db.Scalar(cn, tx, "SELECT num FROM envios_aplicados WHERE orden=@p0", orden));
                List<LineaEnvio> lineas = Detalle(cn, tx, orden);
                // Reversed so the last change made by the envío is undone first.
                lineas.Reverse();
                foreach (LineaEnvio l in lineas)
                {
                    // Problem lines changed nothing, and lines without a product row have nothing
                    // to revert.
                    if (l.Tipo == "Problema" || l.ProductoId == 0) continue;
                    if (Convert.ToInt64(Db.Scalar(cn, tx, "SELECT COUNT(*) FROM productos WHERE id=@p0", l.ProductoId)) == 0)
                    { sinCambiar.Add(l.Producto + ": ya no existe"); continue; }
                    if (l.Campo == "existencia")
                    {
                        // Stock is reverted by moving the same quantity the other way, even if
                        // stock has moved since: an Entrada of 6 becomes an AJUSTE of -6.
                        ProductoRepo.MoverExistencia(cn, tx, l.ProductoId, -l.Cantidad, "AJUSTE", "Deshacer envío " + num, usuarioId);
                        continue;
                    }
                    if (l.Campo == "alta")
                    {
                        // Products added by the envío are deactivated, not deleted.
                        Db.Exec(cn, tx, "UPDATE productos SET activo=0, actualizado=@p0 WHERE id=@p1", Db.Ahora(), l.ProductoId);
                        continue;
                    }
                    // Remaining lines hold a field's wire name, so BuscarCampo finds the field.
                    // This includes codes that Liberar freed on inactive products, which go back
                    // the same way when no other product holds them.
                    Campo c = BuscarCampo(l.Campo);
                    if (c == null) continue;
                    string ahora = Valor(c, Db.Scalar(cn, tx, c.Clase == 'D'
                        ? "SELECT d.nombre FROM productos p JOIN departamentos d ON d.id=p.departamento_id WHERE p.id=@p0"
                        : "SELECT " + c.Columna + " FROM productos WHERE id=@p0", l.ProductoId));
                    // A value changed again after the envío is left alone and reported. Example:
                    // the envío set the price to 12 and the store later set 13.
                    if (ahora != l.Despues)
                    { sinCambiar.Add(l.Producto + ": " + c.Titulo + " se cambió después (" + ahora + "); no se tocó"); continue; }
                    // Restoring an old code is skipped when another product now holds it as main
                    // code or barcode.
                    if ((c.Nombre == "codigo" || c.Nombre == "codigo2") && l.Antes != "" &&
                        Convert.ToInt64(Db.Scalar(cn, tx, "SELECT COUNT(*) FROM productos WHERE id<>@p1 AND (codigo=@p0 OR (codigo2<>'' AND codigo2=@p0))", l.Antes, l.ProductoId)) > 0)
                    { sinCambiar.Add(l.Producto + ": el código " + l.Antes + " ya lo tiene otro producto"); continue; }
                    Escribir(cn, tx, l.ProductoId, c, l.Antes);
                }
                // Removing this envío's recibidos lowers the received seq. The next acuse makes
                // the office resend these entries, and the same file can be applied again.
                Db.Exec(cn, tx, "DELETE FROM recibidos WHERE envio_id=@p0", orden.ToString());
                Db.Exec(cn, tx, "UPDATE envios_aplicados SET estado='DESHECHO' WHERE orden=@p0", orden);
                tx.Commit();
            }
            Respaldo.Pedir();
            return sinCambiar;
        }

        public static string EscribirAcuse(string carpeta)
        {
            string tienda = Dato("tienda_id");
            // ultimo and its uid let the office check that both sides mean the same journal entry.
            long ultimo = Convert.ToInt64(Db.Scalar("SELECT IFNULL(MAX(seq),0) FROM recibidos"));
            // Recibidos is newest first, so grouping by id and taking the first keeps the latest
            // application of each envío. At most 30 are reported, each with its problem lines as
            // text.
            var envios = Recibidos().Where(e => e.OficinaId == Dato("oficina_id")).GroupBy(e => e.Id).Select(g => g.First()).Take(30)
                .Select(e => (object)new Dictionary<string, object>
                {
                    { "id", e.Id }, { "estado", e.Estado }, { "fecha", e.Fecha }, { "usuario", e.Usuario },
                    { "problemas", Detalle(e.Orden).Where(l => l.Tipo == "Problema").Select(l => (object)(((l.Codigo + " " + l.Producto).Trim()) + ": " + l.Nota)).ToList() },
                }).ToList();
            var d = new Dictionary<string, object>
            {
                { "version", "1" }, { "tiendaId", tienda }, { "oficinaId", Dato("oficina_id") },
                { "fecha", Db.Ahora() }, { "ultimo", ultimo.ToString() },
                { "ultimoUid", Convert.ToString(Db.Scalar("SELECT uid FROM recibidos WHERE seq=@p0", ultimo)) ?? "" },
                { "envios", envios },
            };
            // Lo que la tienda vendió, para el reporte de la oficina. Un fallo al armarlo no
            // detiene el acuse: se apunta en el registro.
            try { d["reporte"] = ReporteTienda.Armar(); }
            catch (Exception ex) { Log.Error(ex, "Reporte para la oficina"); }
            // The name depends only on the store id, so every acuse from this store gets the same
            // file name.
            string ruta = Path.Combine(carpeta, "ACUSE_" + tienda.Substring(0, 6).ToUpperInvariant() + ".vfacuse");
            // Sealed with the link key only; no private key or password.
            EnvioArchivo.Guardar(ruta, EnvioArchivo.Cerrar(EnvioArchivo.Acuse, tienda, JsonMini.Escribir(d), Clave(Dato("clave")), null, null));
            return ruta;
        }

        // ------------------------------------------------------------------ alertas

        private static void Alertar(ResultadoEnvio r, IDictionary<string, object> f, int desde)
        {
            // Alerts for one product, taken from the lines at index desde onward and the ficha's
            // final price and cost.
            decimal precio = Leer(T(f, "precio")), costo = Leer(T(f, "costo"));
            string nombre = T(f, "codigo") + " " + T(f, "descripcion");
            var lineas = r.Lineas.Skip(desde).ToList();
            // The below-cost alert needs a changed price or cost, or a new product, and a positive
            // price.
            if (lineas.Any(l => l.Tipo == "Precio" || l.Tipo == "Costo" || l.Tipo == "Nuevo") && precio > 0 && costo > precio)
                r.Alertas.Add(nombre + ": el precio " + Fmt.Dinero(precio) + " queda por debajo del costo " + Fmt.Dinero(costo));
            // Matches both "precio" (Aplicador lines carry the field name) and "Precio"
            // (VistaPendientes lines carry the title). Other price fields such as precio_medio are
            // not checked for jumps.
            foreach (LineaEnvio l in lineas.Where(l => (l.Campo == "precio" || l.Campo == "Precio") && l.Tipo == "Precio"))
            {
                decimal antes = Leer(l.Antes), ahora = Leer(l.Despues);
                // Example: 100 → 140 is a 0.40 change, above 0.30, so it alerts "sube 40 %". 100 →
                // 120 gives no alert, and a previous price of 0 skips the percentage check.
                if (ahora <= 0) r.Alertas.Add(nombre + ": el precio queda en cero");
                else if (antes > 0 && Math.Abs(ahora - antes) / antes > 0.30m)
                    r.Alertas.Add(nombre + ": de " + Fmt.Dinero(antes) + " a " + Fmt.Dinero(ahora) + " (" + (ahora > antes ? "sube " : "baja ") + Math.Round(Math.Abs(ahora - antes) / antes * 100) + " %)");
            }
        }

        private static void AlertarBajas(ResultadoEnvio r)
        {
            // Only more than 10 bajas alert; exactly 10 does not.
            int n = r.Lineas.Count(l => l.Tipo == "Baja");
            if (n > 10) r.Alertas.Add("Se dan de baja " + n + " productos");
        }

        /// <summary>
        /// Expects a row shaped by Sel. 'D' fields read the joined department name; the others read
        /// their own column. Each value goes through Valor, so it compares as text with Actual and
        /// with the journal's Antes.
        /// </summary>
        internal static Dictionary<string, object> Ficha(IDataRecord r)
        {
            var f = new Dictionary<string, object> { { "uid", Db.S(r, "uid") } };
            foreach (Campo c in Campos) f[c.Nombre] = Valor(c, r[c.Clase == 'D' ? "departamento" : c.Columna]);
            return f;
        }

        private static Dictionary<string, object> FichaDe(SQLiteConnection cn, SQLiteTransaction tx, string uid)
        {
            // null when no product has that uid.
            return Db.Lista(cn, tx, Sel + "WHERE p.uid=@p0", r => Ficha(r), uid).FirstOrDefault();
        }

        /// <summary>
        /// The LEFT JOIN keeps products without a department, with an empty name. The trailing
        /// space lets callers append WHERE or ORDER BY directly.
        /// </summary>
        internal const string Sel = "SELECT p.*, IFNULL(d.nombre,'') AS departamento FROM productos p LEFT JOIN departamentos d ON d.id=p.departamento_id ";

        /// <summary>
        /// A missing key, a null value and a null dictionary all read as an empty string; numbers
        /// format with the invariant culture.
        /// </summary>
        internal static string T(IDictionary<string, object> d, string clave)
        {
            object v;
            return d != null && d.TryGetValue(clave, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// At most six decimals, no trailing zeros and an invariant point: 12.50 → "12.5", 3 → "3".
        /// </summary>
        internal static string Num(decimal v) { return v.ToString("0.######", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Empty or unparsable text reads as 0. Thousands separators are accepted, so "1,234.5" →
        /// 1234.5.
        /// </summary>
        internal static decimal Leer(string s) { decimal v; return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : 0; }

        private static string Valor(Campo c, object v)
        {
            // Null becomes "" for text-like or unknown fields and "0" for numbers and flags. A
            // NULL number and a stored 0 therefore compare equal.
            if (v == null || v is DBNull) return c == null || c.Clase == 'T' || c.Clase == 'D' ? "" : "0";
            if (c == null || c.Clase == 'T' || c.Clase == 'D') return Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            // Any non-zero number becomes the flag "1".
            if (c.Clase == 'B') return Convert.ToInt64(v) != 0 ? "1" : "0";
            return Num(Db.Dec(v));
        }

        /// <summary>
        /// Formats a stored value for display. Lines for alta carry a price, so they format as
        /// precio; unknown fields return the value unchanged.
        /// </summary>
        public static string Bonito(string campo, string v)
        {
            Campo c = PorNombreOTitulo(campo == "alta" ? "precio" : campo);
            return c == null ? v : Bonito(c, v);
        }

        private static string Bonito(Campo c, string v)
        {
            // Flags show Sí or No, and empty stays empty. Fields whose name starts with precio or
            // costo show as money, which includes precio_medio and costo_bulto but not
            // medio_desde.
            if (c.Clase == 'B') return v == "1" ? "Sí" : (v == "" ? "" : "No");
            return (c.Nombre.StartsWith("precio") || c.Nombre.StartsWith("costo")) ? (v == "" ? "" : Fmt.Dinero(Leer(v))) : v;
        }

        public static string TituloCampo(string campo)
        {
            Campo c = BuscarCampo(campo);
            // Gives titles to the journal-only entries alta and existencia; any other unknown name
            // is returned as is.
            return c != null ? c.Titulo : (campo == "alta" ? "Precio" : campo == "existencia" ? "Existencia" : campo);
        }

        private static string TipoDe(Campo c, string nuevo)
        {
            // activo chooses between Reactivado and Baja by the new value; other fields use their
            // Tipo.
            return c.Nombre == "activo" ? (nuevo == "1" ? "Reactivado" : "Baja") : c.Tipo;
        }

        private static string Refs(IEnumerable<Cambio> cs)
        {
            // Up to three distinct non-empty references from stock entries, joined with commas.
            return String.Join(", ", cs.Where(c => c.CampoNombre == "existencia" && !String.IsNullOrEmpty(c.Ref)).Select(c => c.Ref).Distinct().Take(3).ToArray());
        }

        internal static void Escribir(SQLiteConnection cn, SQLiteTransaction tx, long id, Campo c, string valor)
        {
            // The column name comes from the field table, and ParaGuardar converts the value
            // according to Clase.
            Db.Exec(cn, tx, "UPDATE productos SET " + c.Columna + "=@p0 WHERE id=@p1", ParaGuardar(cn, tx, c, valor), id);
        }

        private static object ParaGuardar(SQLiteConnection cn, SQLiteTransaction tx, Campo c, string valor)
        {
            // Department names go through DepartamentoRepo.ObtenerOCrear, and an empty name stores
            // NULL. Numbers parse with Leer, so bad text becomes 0. Flags are 1 only for "1".
            if (c.Clase == 'D') return valor == "" ? (object)null : DepartamentoRepo.ObtenerOCrear(cn, tx, valor);
            if (c.Clase == 'N') return Leer(valor);
            if (c.Clase == 'B') return valor == "1" ? 1 : 0;
            return valor;
        }

        internal static void Insertar(SQLiteConnection cn, SQLiteTransaction tx, string uid, IDictionary<string, object> f)
        {
            // The columns are uid, actualizado, then each field's column in table order, with
            // parameters @p0, @p1… in the same order. A field missing from the ficha is stored as
            // its empty value: 0, NULL department or "".
            var cols = new List<string> { "uid", "actualizado" };
            var vals = new List<object> { uid, Db.Ahora() };
            foreach (Campo c in Campos) { cols.Add(c.Columna); vals.Add(ParaGuardar(cn, tx, c, T(f, c.Nombre))); }
            Db.Exec(cn, tx, "INSERT INTO productos(" + String.Join(",", cols.ToArray()) + ") VALUES(" + String.Join(",", vals.Select((v, i) => "@p" + i).ToArray()) + ")", vals.ToArray());
        }

        /// <summary>
        /// Applies one envío's product groups on the caller's connection and transaction, appending
        /// lines to R. _fallidos keeps, per product uid, why its alta failed, so Mercancia (run
        /// after Ficha) can give that reason.
        /// </summary>
        private class Aplicador
        {
            public SQLiteConnection Cn;
            public SQLiteTransaction Tx;
            public ResultadoEnvio R;
            public long UsuarioId;
            public string Referencia;
            readonly Dictionary<string, string> _fallidos = new Dictionary<string, string>();

            Producto Buscar(string uid)
            {
                // The department is not joined here; the departamento column is left empty.
                return Db.Lista(Cn, Tx, "SELECT p.*, '' AS departamento FROM productos p WHERE p.uid=@p0", Producto.De, uid).FirstOrDefault();
            }

            void Linea(string tipo, Producto p, string campo = "", string antes = "", string despues = "", decimal cantidad = 0, string nota = "")
            {
                // A null product gives ProductoId 0, which Deshacer skips.
                R.Lineas.Add(new LineaEnvio { Tipo = tipo, ProductoId = p == null ? 0 : p.Id, Codigo = p == null ? "" : p.Codigo,
                    Producto = p == null ? "" : p.Descripcion, Campo = campo, Antes = antes, Despues = despues, Cantidad = cantidad, Nota = nota });
            }

            /// <summary>
            /// Si el código lo tiene un producto dado de baja, se le quita: al código principal se
            /// le agrega ~id y el de barras se vacía. Devuelve el producto activo que tiene el
            /// código, o null si queda libre.
            /// </summary>
            Producto Liberar(string codigo, long excluir)
            {
                // Each pass frees one inactive holder. Dueno returns active rows first, so an
                // inactive result means no active product holds the code. After 20 passes, a final
                // lookup decides.
                for (int i = 0; i < 20; i++)
                {
                    Producto otro = Dueno(codigo, excluir);
                    if (otro == null || otro.Activo) return otro;
                    // On a case-insensitive match of the main code, ~id is appended, so ABC on
                    // product 57 becomes ABC~57. Otherwise the match was the barcode, which is
                    // cleared.
                    if (String.Equals(otro.Codigo, codigo, StringComparison.OrdinalIgnoreCase))
                    {
                        string sufijo = otro.Codigo + "~" + otro.Id;
                        Db.Exec(Cn, Tx, "UPDATE productos SET codigo=@p0 WHERE id=@p1", sufijo, otro.Id);
                        // Logged as a Dato line on the freed product so Deshacer can try to put
                        // the code back.
                        Linea("Dato", otro, "codigo", otro.Codigo, sufijo, 0, "Estaba dado de baja; se liberó su código");
                    }
                    else
                    {
                        Db.Exec(Cn, Tx, "UPDATE productos SET codigo2='' WHERE id=@p0", otro.Id);
                        Linea("Dato", otro, "codigo2", otro.Codigo2, "", 0, "Estaba dado de baja; se liberó su código");
                    }
                }
                return Dueno(codigo, excluir);
            }

            Producto Dueno(string codigo, long excluir)
            {
                // Excludes the product being edited (0 excludes none) and checks both codes,
                // ignoring empty barcodes.
                return Db.Lista(Cn, Tx, "SELECT p.*, '' AS departamento FROM productos p WHERE p.id<>@p1 AND (p.codigo=@p0 OR (p.codigo2<>'' AND p.codigo2=@p0)) ORDER BY p.activo DESC LIMIT 1", Producto.De, codigo, excluir).FirstOrDefault();
            }

            public void Baja(string uid)
            {
                Producto p = Buscar(uid);
                // Missing or already inactive products produce no line.
                if (p == null || !p.Activo) return;
                Db.Exec(Cn, Tx, "UPDATE productos SET activo=0, actualizado=@p0 WHERE id=@p1", Db.Ahora(), p.Id);
                // Logged as field activo going 1 → 0, so Deshacer restores it through the normal
                // field path.
                Linea("Baja", p, "activo", "1", "0");
            }

            public void Ficha(string uid, IDictionary<string, object> f, List<Cambio> cambios)
            {
                Producto p = Buscar(uid);
                // desde marks where this product's lines start, for Alertar.
                int desde = R.Lineas.Count;
                bool nuevo = cambios.Any(c => c.CampoNombre == "alta");
                if (p == null)
                {
                    // When every entry is a stock move and there is no alta, the product is not
                    // created. The reason is kept so Mercancia reports it.
                    if (!nuevo && cambios.All(c => c.CampoNombre == "existencia")) { _fallidos[uid] = "El producto no existe en la tienda"; return; }
                    Producto otro = Dueno(T(f, "codigo"), 0);
                    // Mismo código y mismo nombre que uno que ya existe en la tienda: es el mismo
                    // producto, y toma el uid de la oficina.
                    if (otro != null && String.Equals(otro.Codigo, T(f, "codigo"), StringComparison.OrdinalIgnoreCase)
                        && EldatroMapeo.Norm(otro.Descripcion) == EldatroMapeo.Norm(T(f, "descripcion")))
                    {
                        // The existing product takes the office uid and is treated as new, so
                        // every field below is synced from the ficha.
                        Db.Exec(Cn, Tx, "UPDATE productos SET uid=@p0 WHERE id=@p1", uid, otro.Id);
                        p = Buscar(uid);
                        nuevo = true;
                    }
                    // Si el código lo tiene un producto activo de la tienda, el alta no se hace.
                    else
                    {
                        // Inactive holders of the code are freed first. An active holder blocks
                        // the alta, and the reason is kept for Mercancia.
                        otro = Liberar(T(f, "codigo"), 0);
                        if (otro != null) { _fallidos[uid] = "El código " + T(f, "codigo") + " ya es de «" + otro.Descripcion + "» en la tienda"; R.Lineas.Add(new LineaEnvio { Tipo = "Problema", Codigo = T(f, "codigo"), Producto = T(f, "descripcion"), Campo = "alta", Nota = _fallidos[uid] + ": no se agregó" }); return; }
                        // Si el código de barras ya es de otro producto activo, el nuevo se da de
                        // alta sin código de barras.
                        string nota = "";
                        string cb = T(f, "codigo2");
                        if (cb != "")
                        {
                            Producto dueno = Liberar(cb, 0);
                            if (dueno != null)
                            {
                                nota = "Sin código de barras: " + cb + " ya es de «" + dueno.Descripcion + "»";
                                // A copy of the ficha is changed, so the received dictionary stays
                                // as it came.
                                f = new Dictionary<string, object>(f); f["codigo2"] = "";
                            }
                        }
                        Insertar(Cn, Tx, uid, f);
                        p = Buscar(uid);
                        // The Nuevo line uses field alta, which Deshacer undoes by deactivating
                        // the product.
                        Linea("Nuevo", p, "alta", "", T(f, "precio"), 0, nota);
                        Alertar(R, f, desde);
                        return;
                    }
                }
                bool tocado = false;
                foreach (Campo c in Campos)
                {
                    // Fields without entries are skipped, unless the product is new or adopted;
                    // then every field is compared.
                    var quiere = cambios.Where(x => x.CampoNombre == c.Nombre).ToList();
                    if (quiere.Count == 0 && !nuevo) continue;
                    // The value written is the ficha's final one, so several entries for one field
                    // collapse into a single change.
                    string ahora = Actual(p.Id, c), despues = T(f, c.Nombre);
                    if (ahora == despues) continue;
                    if ((c.Nombre == "codigo" || c.Nombre == "codigo2") && despues != "")
                    {
                        // A code held by an active product leaves this field unchanged and records
                        // a Problem; the other fields still apply.
                        Producto otro = Liberar(despues, p.Id);
                        if (otro != null)
                        { Linea("Problema", p, c.Nombre, ahora, despues, 0, c.Titulo + " " + despues + " ya es de «" + otro.Descripcion + "»: se quedó " + (ahora == "" ? "vacío" : ahora)); continue; }
                    }
                    Escribir(Cn, Tx, p.Id, c, despues);
                    // When the store's value differs from the office's first Antes, the store had
                    // its own edit, and it is overwritten. Example: office 10 → 12 while the store
                    // had 11 writes 12 with this note.
                    string nota = quiere.Count > 0 && quiere[0].Antes != ahora ? "En la tienda se había cambiado; queda lo de la oficina" : "";
                    // Antes is the store's previous value, which Deshacer restores.
                    Linea(TipoDe(c, despues), p, c.Nombre, ahora, despues, 0, nota);
                    tocado = true;
                }
                // actualizado and the alerts are applied only when something was written.
                if (tocado) { Db.Exec(Cn, Tx, "UPDATE productos SET actualizado=@p0 WHERE id=@p1", Db.Ahora(), p.Id); Alertar(R, f, desde); }
            }

            public void Mercancia(string uid, IDictionary<string, object> f, List<Cambio> cambios)
            {
                // Net stock change for the product in this envío; +5 and -5 cancel and nothing
                // happens.
                decimal suma = cambios.Where(c => c.CampoNombre == "existencia").Sum(c => c.Cantidad);
                if (suma == 0) return;
                Producto p = Buscar(uid);
                // No product, no ficha and an alta in the batch means the product was added and
                // removed at the office in the same batch, so nothing is reported.
                if (p == null && f == null)
                    if (cambios.Any(c => c.CampoNombre == "alta")) return; // lo trajo y lo quitó en la misma tanda
                // A missing product, or one without stock control, reports a Problem with the full
                // quantity. With a null ficha, T returns empty text for code and name.
                if (p == null || !p.UsaInventario)
                {
                    // Si el alta de este mismo envío falló, se da su motivo.
                    string r;
                    string razon = p != null ? "El producto no controla existencia" : (_fallidos.TryGetValue(uid, out r) ? r : "El producto no existe en la tienda");
                    R.Lineas.Add(new LineaEnvio { Tipo = "Problema", ProductoId = p == null ? 0 : p.Id, Codigo = p != null ? p.Codigo : T(f, "codigo"), Producto = p != null ? p.Descripcion : T(f, "descripcion"), Campo = "existencia", Cantidad = suma, Nota = razon + ": no se " + (suma > 0 ? "sumaron " : "restaron ") + Fmt.Dec(Math.Abs(suma)) });
                    return;
                }
                decimal antes = p.Existencia;
                string refs = Refs(cambios);
                // The movement reference is "Envío 7" with no references, or "Envío 7: " followed
                // by up to three references.
                decimal ahora = ProductoRepo.MoverExistencia(Cn, Tx, p.Id, suma, suma > 0 ? "ENTRADA" : "SALIDA", Referencia + (refs == "" ? "" : ": " + refs), UsuarioId);
                // Antes and Despues hold stock before and after. A negative result is noted, not
                // prevented.
                Linea(suma > 0 ? "Entrada" : "Salida", p, "existencia", Num(antes), Num(ahora), suma, refs + (ahora < 0 ? "  (queda negativa)" : ""));
            }

            string Actual(long id, Campo c)
            {
                // The department is read through an inner join, so a product with no department
                // reads as "". Valor normalizes the result so it compares with the ficha's text.
                return Valor(c, Db.Scalar(Cn, Tx, c.Clase == 'D'
                    ? "SELECT d.nombre FROM productos p JOIN departamentos d ON d.id=p.departamento_id WHERE p.id=@p0"
                    : "SELECT " + c.Columna + " FROM productos WHERE id=@p0", id));
            }
        }
    }
}
