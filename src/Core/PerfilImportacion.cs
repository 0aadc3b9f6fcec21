/*
 * Builds, loads, saves and applies import profiles for a cash-register system. Cargar always puts
 * the built-in Eldatro profile first, then parses each .json in the folder through Desde, in name
 * order ignoring case, and records any file that fails instead of stopping. DesdeMapeo turns the
 * columns a person chose into a profile, and ComoJson writes it back with the same keys Desde
 * reads. ArchivoPara gives it a file name. PuntajeTabla ranks tables against Tablas, and Sugerir
 * picks one column per CampoZ from the profile's candidates, or from the generic suggestion when
 * the profile does not name that field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace VentaFacil.Core
{
    /// <summary>
    /// Perfil de importación de un sistema de caja — DATOS, no código.
    ///
    /// Un perfil es un .json en la carpeta Perfiles\, o el archivo que el asistente escribe
    /// cuando la caja trae un nombre que no conoce. El perfil integrado de Eldatro va siempre
    /// primero.
    /// </summary>
    public class PerfilImportacion
    {
        public string Nombre = "", Descripcion = "";
        public string Base = "", TablaProveedores = "", Origen = "";
        public List<string> Tablas = new List<string>();
        /// <summary>
        /// Each field maps to candidate column names in order of preference; Sugerir uses them as
        /// given.
        /// </summary>
        public Dictionary<CampoZ, List<string>> Columnas = new Dictionary<CampoZ, List<string>>();
        public bool SumarAlmacenes = true;
        /// <summary>
        /// Stays null unless the JSON's reglas carries unidadesGranel, and ComoJson writes it only
        /// when not null, so null and an empty list stay distinct.
        /// </summary>
        public List<string> UnidadesGranel;

        /// <summary>
        /// Only Eldatro sets Origen to "integrado"; Desde sets Origen to the file path, so a loaded
        /// profile never counts as built-in.
        /// </summary>
        public bool Integrado => Origen == "integrado";
        public override string ToString() => Nombre + (Integrado ? "  (incluido)" : "");

        // ---- perfil integrado: Eldatro 2008 ---------------------------------------------
        //
        // Los nombres de columna son candidatos en orden de preferencia; se confirman en pantalla.
        public static PerfilImportacion Eldatro() => new PerfilImportacion
        {
            Nombre  = "Eldatro 2008 (smartdatabase)",
            Descripcion = "Suite Eldatro 2008: base smartdatabase, tabla ZFRADMARTICULOS. Los nombres de columnas salen de sus reportes; se confirman en pantalla.",
            Base    = "smartdatabase",
            TablaProveedores = "ZFRADMPROVEEDORES",
            Origen  = "integrado",
            Tablas  = { "ZFRADMARTICULOS", "*ARTICULO*" },
            Columnas = new Dictionary<CampoZ, List<string>>
            {
                { CampoZ.Codigo,      new List<string>{ "CodigoProducto", "Codigo", "CodigoArticulo", "CodArt", "Clave" } },
                { CampoZ.Barras,      new List<string>{ "CodigoAlterno", "CodigoBarras", "CodBarras", "Barras", "EAN" } },
                { CampoZ.Descripcion, new List<string>{ "Descripcion", "NombreProducto", "Nombre", "Articulo" } },
                { CampoZ.Grupo,       new List<string>{ "Departamento", "Familia", "Linea", "Grupo", "Categoria" } },
                { CampoZ.Proveedor,   new List<string>{ "NombreProveedor", "Proveedor", "NumProveedor", "CodigoProveedor" } },
                { CampoZ.Unidad,      new List<string>{ "Unidad", "UnidadVenta" } },
                { CampoZ.Costo,       new List<string>{ "UltimoCosto", "Costo1", "Costo" } },
                { CampoZ.Menudeo,     new List<string>{ "PrecioNormal", "Precio1", "Precio" } },
                { CampoZ.Medio,       new List<string>{ "Precio2" } },
                { CampoZ.Mayoreo,     new List<string>{ "Precio3" } },
                { CampoZ.Existencia,  new List<string>{ "Existencia", "ExistenciaActual" } },
                { CampoZ.Minimo,      new List<string>{ "Minimo", "ExistenciaMinima", "StockMinimo" } },
                { CampoZ.Almacen,     new List<string>{ "NumAlmacen", "Almacen" } },
            },
        };

        // ---- .json de la carpeta Perfiles\ --------------------------------------------------

        static string Txt(IDictionary<string, object> d, string clave)
            => d.TryGetValue(clave, out var v) && v is string s ? s.Trim() : "";

        /// <summary>
        /// Accepts a single string or an array; entries are trimmed and blank ones dropped, and any
        /// other value, such as a number, yields an empty list.
        /// </summary>
        static List<string> Lista(object v)
        {
            var r = new List<string>();
            if (v is string s) { if (s.Trim() != "") r.Add(s.Trim()); }
            else if (v is IEnumerable<object> e)
                foreach (var x in e) if (x is string t && t.Trim() != "") r.Add(t.Trim());
            return r;
        }

        public static PerfilImportacion Desde(string json, string origen)
        {
            // Anything other than a JSON object at the root, including an array, is rejected here.
            var raiz = JsonMini.Leer(json) as Dictionary<string, object>;
            if (raiz == null) throw new FormatException("El perfil debe ser un objeto { … }.");
            var p = new PerfilImportacion { Origen = origen };
            p.Nombre = Txt(raiz, "nombre");
            // Without "nombre" the file name is used, so "Perfiles\Caja.json" gives "Caja".
            if (p.Nombre == "") p.Nombre = Path.GetFileNameWithoutExtension(origen ?? "") ?? "Perfil";
            p.Descripcion    = Txt(raiz, "descripcion");
            p.Base           = Txt(raiz, "base");
            p.TablaProveedores = Txt(raiz, "tablaProveedores");
            // Tablas is replaced only when the key is present; otherwise it stays empty and
            // PuntajeTabla returns 0 for every table.
            if (raiz.TryGetValue("tablas", out var tb)) p.Tablas = Lista(tb);
            if (raiz.TryGetValue("columnas", out var co))
            {
                if (!(co is Dictionary<string, object> cd))
                    throw new FormatException("«columnas» debe ser un objeto { \"Codigo\": [\"…\"], … }.");
                // Enum.TryParse also accepts numeric text such as "99", which is why IsDefined is
                // checked as well; keys are matched ignoring case.
                foreach (var kv in cd)
                {
                    // Una clave desconocida rechaza el perfil y dice cuáles son las válidas.
                    if (!Enum.TryParse(kv.Key, true, out CampoZ c) || !Enum.IsDefined(typeof(CampoZ), c))
                        throw new FormatException("«" + kv.Key + "» no es un dato de VentaFácil. " +
                            "Los válidos son: " + string.Join(", ", Enum.GetNames(typeof(CampoZ))) + ".");
                    // "codigo" and "Codigo" parse to the same field, so the later key overwrites
                    // the earlier one.
                    p.Columnas[c] = Lista(kv.Value);
                }
            }
            // Unlike columnas, a reglas value that is not an object is ignored silently, and a
            // non-boolean sumarAlmacenes keeps the default true.
            if (raiz.TryGetValue("reglas", out var rv) && rv is Dictionary<string, object> rd)
            {
                if (rd.TryGetValue("sumarAlmacenes", out var sa) && sa is bool sumar) p.SumarAlmacenes = sumar;
                if (rd.TryGetValue("unidadesGranel", out var ug)) p.UnidadesGranel = Lista(ug);
            }
            return p;
        }

        public static List<PerfilImportacion> Cargar(string carpeta, out List<string> problemas)
        {
            problemas = new List<string>();
            var r = new List<PerfilImportacion> { Eldatro() };   // siempre, y siempre el primero
            // With no folder, the result is just the built-in profile and no problems.
            if (string.IsNullOrEmpty(carpeta) || !Directory.Exists(carpeta)) return r;
            var archivos = Directory.GetFiles(carpeta, "*.json");
            // Sorting gives a stable load order regardless of how the file system lists files.
            Array.Sort(archivos, StringComparer.OrdinalIgnoreCase);
            foreach (var f in archivos)
            {
                // A bad file is reported as its name plus the exception message; the other files
                // still load.
                try { r.Add(Desde(File.ReadAllText(f, Encoding.UTF8), f)); }
                catch (Exception ex) { problemas.Add(Path.GetFileName(f) + ": " + ex.Message); }
            }
            return r;
        }

        /// <summary>
        /// Lo que el asistente escribe cuando la caja trae un nombre que no conoce: el mapeo
        /// que eligió la persona, una columna por dato.
        /// </summary>
        public static PerfilImportacion DesdeMapeo(string nombre, Dictionary<CampoZ, string> mapeo, bool sumarAlmacenes)
        {
            // Origen stays "" and Tablas empty, so this profile is not built-in and scores 0 for
            // every table until Tablas is filled.
            var p = new PerfilImportacion
            {
                Nombre = nombre, SumarAlmacenes = sumarAlmacenes,
                Descripcion = "Creado desde el asistente de importación.",
            };
            // Fields left without a column are omitted, so Sugerir later falls back to the generic
            // suggestion for them.
            foreach (var kv in mapeo) if (!string.IsNullOrEmpty(kv.Value)) p.Columnas[kv.Key] = new List<string> { kv.Value };
            return p;
        }

        /// <summary>
        /// Empty strings and lists are omitted, Origen is never written, and reglas always carries
        /// sumarAlmacenes, so reading the output with Desde yields the same settings.
        /// </summary>
        public string ComoJson()
        {
            var raiz = new Dictionary<string, object>();
            raiz["nombre"] = Nombre;
            if (Descripcion != "") raiz["descripcion"] = Descripcion;
            if (Base != "") raiz["base"] = Base;
            if (Tablas.Count > 0) raiz["tablas"] = Tablas.Cast<object>().ToList();
            if (TablaProveedores != "") raiz["tablaProveedores"] = TablaProveedores;
            var cols = new Dictionary<string, object>();
            // Walking the enum, not the dictionary, gives a fixed key order and writes member
            // names that Desde parses back.
            foreach (CampoZ c in Enum.GetValues(typeof(CampoZ)))
                if (Columnas.TryGetValue(c, out var l) && l.Count > 0) cols[c.ToString()] = l.Cast<object>().ToList();
            raiz["columnas"] = cols;
            var reglas = new Dictionary<string, object>();
            reglas["sumarAlmacenes"] = SumarAlmacenes;
            if (UnidadesGranel != null) reglas["unidadesGranel"] = UnidadesGranel.Cast<object>().ToList();
            raiz["reglas"] = reglas;
            return JsonMini.Escribir(raiz) + "\n";
        }

        /// <summary>Nombre de archivo seguro desde un nombre libre; "perfil.json" si no queda nada.</summary>
        public static string ArchivoPara(string nombre)
        {
            var sb = new StringBuilder();
            // Invalid file-name characters and dots become '_', so "Caja 2.0/Sur" gives "Caja
            // 2_0_Sur" and the only dot is the one before json.
            foreach (var ch in (nombre ?? "").Trim())
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 || ch == '.' ? '_' : ch);
            // A name made only of dots or invalid characters trims to "" and becomes
            // "perfil.json".
            var s = sb.ToString().Trim('_', ' ');
            return (s == "" ? "perfil" : s) + ".json";
        }

        /// <summary>
        /// Cuánto se parece una tabla a las que el perfil espera: nombre exacto (100 menos su
        /// posición), patrón "*texto*" contenido en el nombre (50 menos su posición), o 0.
        /// </summary>
        public int PuntajeTabla(string nombreTabla)
        {
            // The first matching entry wins, and earlier entries score higher: with Eldatro,
            // "ZFRADMARTICULOS" scores 100 and "INVARTICULOS" matches "*ARTICULO*" at index 1 for
            // 49.
            for (int i = 0; i < Tablas.Count; i++)
            {
                string t = Tablas[i];
                // Length above 2 makes "*" and "**" count as exact names, not as empty patterns
                // that would match every table.
                if (t.Length > 2 && t.StartsWith("*") && t.EndsWith("*"))
                {
                    if ((nombreTabla ?? "").IndexOf(t.Trim('*'), StringComparison.OrdinalIgnoreCase) >= 0) return 50 - i;
                }
                else if (string.Equals(t, nombreTabla, StringComparison.OrdinalIgnoreCase)) return 100 - i;
            }
            return 0;
        }

        /// <summary>
        /// Una columna por cada dato de VentaFácil: las que el perfil nombra, y la sugerencia
        /// genérica para los datos que el perfil no nombra.
        /// </summary>
        public Dictionary<CampoZ, string> Sugerir(DataTable t)
        {
            var r = new Dictionary<CampoZ, string>();
            // The generic suggestion is computed once and used only for fields the profile does
            // not list.
            var generica = EldatroMapeo.Sugerir(t);
            foreach (CampoZ c in Enum.GetValues(typeof(CampoZ)))
            {
                // If the profile lists a field but none of its candidates exist in the table, the
                // field stays unset with no generic fallback; the third argument marks numeric
                // fields.
                if (Columnas.TryGetValue(c, out var puestas))
                {
                    var columna = EldatroMapeo.ElegirColumna(t, puestas, EldatroMapeo.EsCampoNumerico(c));
                    if (columna != null) r[c] = columna;
                }
                else if (generica.TryGetValue(c, out var g)) r[c] = g;
            }
            return r;
        }

        /// <summary>
        /// Only UnidadesGranel is copied, overwriting the option even with null, and the same
        /// object is returned so calls can be chained.
        /// </summary>
        public OpcionesZ AplicarA(OpcionesZ op) { op.UnidadesGranel = UnidadesGranel; return op; }
    }
}
