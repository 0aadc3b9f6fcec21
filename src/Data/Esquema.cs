using System;
using System.Data.SQLite;
using VentaFacil.Core;

namespace VentaFacil.Data
{
    /// <summary>El esquema de la base de datos (la estrena y la pone al día) y los datos de arranque.</summary>
    internal static class Esquema
    {
        // Todo se guarda en la base de datos (un solo archivo): ventas, productos, inventario, caja, usuarios.

        public static void Crear(SQLiteConnection cn)
        {
            // The whole script goes through one Exec call. Columns added later by Migrar
            // (proveedor, sin_barras, permisos, uid and others) are not in these CREATE
            // statements, so a fresh database only gets them once Migrar runs after this.
            Db.Exec(cn, null, @"
CREATE TABLE IF NOT EXISTS config (
    clave TEXT PRIMARY KEY,
    valor TEXT
);
CREATE TABLE IF NOT EXISTS usuarios (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    usuario TEXT NOT NULL UNIQUE COLLATE NOCASE,
    nombre TEXT NOT NULL,
    clave_hash TEXT NOT NULL,
    rol TEXT NOT NULL DEFAULT 'CAJERO',      -- ADMIN | CAJERO
    activo INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS departamentos (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    nombre TEXT NOT NULL UNIQUE COLLATE NOCASE
);
CREATE TABLE IF NOT EXISTS productos (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    codigo TEXT NOT NULL UNIQUE COLLATE NOCASE,
    codigo2 TEXT COLLATE NOCASE,
    descripcion TEXT NOT NULL,
    departamento_id INTEGER REFERENCES departamentos(id),
    precio REAL NOT NULL DEFAULT 0,
    costo REAL NOT NULL DEFAULT 0,
    precio_mayoreo REAL NOT NULL DEFAULT 0,
    mayoreo_desde REAL NOT NULL DEFAULT 0,
    granel INTEGER NOT NULL DEFAULT 0,        -- 1 = se vende por peso (kg)
    usa_inventario INTEGER NOT NULL DEFAULT 1,
    existencia REAL NOT NULL DEFAULT 0,
    minimo REAL NOT NULL DEFAULT 0,
    activo INTEGER NOT NULL DEFAULT 1,
    actualizado TEXT
);
CREATE INDEX IF NOT EXISTS ix_productos_codigo2 ON productos(codigo2);
CREATE INDEX IF NOT EXISTS ix_productos_desc ON productos(descripcion);

CREATE TABLE IF NOT EXISTS turnos (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    caja INTEGER NOT NULL DEFAULT 1,
    apertura TEXT NOT NULL,
    abierto_por INTEGER REFERENCES usuarios(id),
    fondo REAL NOT NULL DEFAULT 0,
    cierre TEXT,
    cerrado_por INTEGER REFERENCES usuarios(id),
    efectivo_declarado REAL,
    estado TEXT NOT NULL DEFAULT 'ABIERTO'    -- ABIERTO | CERRADO
);
CREATE TABLE IF NOT EXISTS ventas (
    id INTEGER PRIMARY KEY AUTOINCREMENT,     -- es el número de ticket
    turno_id INTEGER REFERENCES turnos(id),
    caja INTEGER NOT NULL DEFAULT 1,
    usuario_id INTEGER REFERENCES usuarios(id),
    fecha TEXT NOT NULL,
    articulos REAL NOT NULL DEFAULT 0,
    subtotal REAL NOT NULL DEFAULT 0,
    descuento REAL NOT NULL DEFAULT 0,
    total REAL NOT NULL DEFAULT 0,
    forma_pago TEXT NOT NULL DEFAULT 'EFECTIVO',
    pago_con REAL NOT NULL DEFAULT 0,
    cambio REAL NOT NULL DEFAULT 0,
    referencia TEXT,
    estado TEXT NOT NULL DEFAULT 'PAGADA',    -- PAGADA | CANCELADA
    cancelada_por INTEGER REFERENCES usuarios(id),
    cancelada_fecha TEXT,
    cancelada_turno INTEGER
);
CREATE INDEX IF NOT EXISTS ix_ventas_fecha ON ventas(fecha);
CREATE INDEX IF NOT EXISTS ix_ventas_turno ON ventas(turno_id);

CREATE TABLE IF NOT EXISTS venta_detalle (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    venta_id INTEGER NOT NULL REFERENCES ventas(id),
    producto_id INTEGER REFERENCES productos(id),
    codigo TEXT,
    descripcion TEXT,
    cantidad REAL NOT NULL,
    precio REAL NOT NULL,
    descuento REAL NOT NULL DEFAULT 0,
    importe REAL NOT NULL,
    costo REAL NOT NULL DEFAULT 0,
    granel INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_detalle_venta ON venta_detalle(venta_id);
CREATE INDEX IF NOT EXISTS ix_detalle_producto ON venta_detalle(producto_id);

CREATE TABLE IF NOT EXISTS movimientos_caja (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    turno_id INTEGER REFERENCES turnos(id),
    usuario_id INTEGER REFERENCES usuarios(id),
    fecha TEXT NOT NULL,
    tipo TEXT NOT NULL,                       -- ENTRADA | SALIDA
    monto REAL NOT NULL,
    concepto TEXT
);
CREATE TABLE IF NOT EXISTS movimientos_inv (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    producto_id INTEGER NOT NULL REFERENCES productos(id),
    fecha TEXT NOT NULL,
    tipo TEXT NOT NULL,                       -- VENTA | CANCELACION | ENTRADA | AJUSTE | SALIDA
    cantidad REAL NOT NULL,
    existencia REAL NOT NULL,
    referencia TEXT,
    usuario_id INTEGER
);
CREATE INDEX IF NOT EXISTS ix_movinv_prod ON movimientos_inv(producto_id);

CREATE TABLE IF NOT EXISTS suspendidas (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    fecha TEXT NOT NULL,
    usuario_id INTEGER,
    nota TEXT,
    total REAL NOT NULL DEFAULT 0,
    datos TEXT NOT NULL
);
");
        }

        /// <summary>
        /// usuarios.usuario is UNIQUE COLLATE NOCASE, so INSERT OR IGNORE skips the admin row if a
        /// user "admin" exists in any letter case, keeping that user's stored hash and role. The
        /// same rule keeps a second "General" department from being added.
        /// </summary>
        public static void DatosIniciales(SQLiteConnection cn)
        {
            Db.Exec(cn, null,
                "INSERT OR IGNORE INTO usuarios(usuario,nombre,clave_hash,rol) VALUES(@p0,@p1,@p2,'ADMIN')",
                "admin", "Administrador", Seguridad.Hash("admin"));
            Db.Exec(cn, null,
                "INSERT OR IGNORE INTO departamentos(nombre) VALUES('General')");
        }

        /// <summary>
        /// v is read once, and each step runs when v is below its number, so steps apply in order.
        /// For example, a database at version 2 skips steps 1 and 2, runs 3, 4, 5 and 6, and ends
        /// at user_version 6. Each step writes its version right after its own changes, so a
        /// failure in a later step leaves the earlier ones recorded.
        /// </summary>
        public static void Migrar(SQLiteConnection cn)
        {
            object uv = Db.Scalar(cn, null, "PRAGMA user_version");
            // A new SQLite database reports user_version 0. A null result is treated the same way.
            long v = uv == null ? 0 : Convert.ToInt64(uv);
            if (v < 1)
            {
                // Version 1 changes nothing but the number, because the base tables already come
                // from Crear.
                Db.Exec(cn, null, "PRAGMA user_version = 1");
            }
            if (v < 2)
            {
                // SQLite's ALTER TABLE ADD COLUMN has no IF NOT EXISTS, so each column is tried on
                // its own and a SQLiteException is taken to mean that one already exists. NOT NULL
                // needs a DEFAULT here so that rows already in the table get a value.
                foreach (string col in new[] { "proveedor TEXT NOT NULL DEFAULT ''", "costo_bulto REAL NOT NULL DEFAULT 0",
                                               "cant_bulto REAL NOT NULL DEFAULT 0", "precio_medio REAL NOT NULL DEFAULT 0",
                                               "medio_desde REAL NOT NULL DEFAULT 0", "orden INTEGER NOT NULL DEFAULT 0" })
                {
                    try { Db.Exec(cn, null, "ALTER TABLE productos ADD COLUMN " + col); }
                    catch (SQLiteException) { /* ya existe */ }
                }
                Db.Exec(cn, null, "PRAGMA user_version = 2");
            }
            if (v < 3)
            {
                // Producto «sin código de barras»: solo tiene el código interno de la tienda.
                try { Db.Exec(cn, null, "ALTER TABLE productos ADD COLUMN sin_barras INTEGER NOT NULL DEFAULT 0"); }
                catch (SQLiteException) { /* ya existe */ }
                Db.Exec(cn, null, "PRAGMA user_version = 3");
            }
            if (v < 4)
            {
                // Permisos por usuario (el rol se sigue manejando aparte).
                if (Convert.ToInt64(Db.Scalar(cn, null, "SELECT COUNT(*) FROM pragma_table_info('usuarios') WHERE name='permisos'")) == 0)
                    Db.Exec(cn, null, "ALTER TABLE usuarios ADD COLUMN permisos TEXT NOT NULL DEFAULT ''");
                Db.Exec(cn, null, "PRAGMA user_version = 4");
            }
            // An existing product first gets uid '' from the column default. The UPDATE then gives
            // it 32 lowercase hex characters from 16 random bytes. The unique index is created
            // only afterwards, because with two or more products still sharing '' it would fail.
            if (v < 5)
            {
                // Para la oficina y las sucursales: uid es la llave de un producto, igual en todas las cajas.
                if (Convert.ToInt64(Db.Scalar(cn, null, "SELECT COUNT(*) FROM pragma_table_info('productos') WHERE name='uid'")) == 0)
                    Db.Exec(cn, null, "ALTER TABLE productos ADD COLUMN uid TEXT NOT NULL DEFAULT ''");
                // Los productos que ya existían reciben su uid.
                Db.Exec(cn, null, "UPDATE productos SET uid=lower(hex(randomblob(16))) WHERE uid=''");
                // antes and despues have no declared type, so each keeps the type of the value the
                // triggers insert. seq is AUTOINCREMENT, so change numbers only grow and are never
                // reused after a delete.
                Db.Exec(cn, null, @"
CREATE UNIQUE INDEX IF NOT EXISTS ix_productos_uid ON productos(uid);
CREATE TABLE IF NOT EXISTS enlace (clave TEXT PRIMARY KEY, valor TEXT);      -- rol OFICINA | TIENDA, llaves y con quién está enlazada
-- En la OFICINA: cada cambio de producto, numerado. Se llena solo con los disparadores de abajo
CREATE TABLE IF NOT EXISTS cambios (
    seq INTEGER PRIMARY KEY AUTOINCREMENT,
    uid TEXT NOT NULL DEFAULT (lower(hex(randomblob(16)))),
    fecha TEXT NOT NULL DEFAULT (datetime('now','localtime')),
    producto_uid TEXT NOT NULL,
    campo TEXT NOT NULL,                      -- alta | eliminado | existencia | el nombre de la columna
    antes, despues,
    cantidad REAL NOT NULL DEFAULT 0,         -- solo existencia: lo que se suma (o se resta)
    referencia TEXT
);
CREATE TABLE IF NOT EXISTS envios (           -- en la OFICINA: envíos creados
    id TEXT PRIMARY KEY, num INTEGER NOT NULL, fecha TEXT NOT NULL, usuario TEXT, desde INTEGER NOT NULL, hasta INTEGER NOT NULL,
    archivo TEXT, resumen TEXT, estado TEXT NOT NULL DEFAULT 'CREADO',       -- CREADO | APLICADO | DESHECHO
    aplicado TEXT, problemas TEXT
);
CREATE TABLE IF NOT EXISTS recibidos (seq INTEGER PRIMARY KEY, uid TEXT NOT NULL, envio_id TEXT NOT NULL);   -- en la TIENDA: cambios ya aplicados
CREATE TABLE IF NOT EXISTS envios_aplicados ( -- en la TIENDA
    orden INTEGER PRIMARY KEY AUTOINCREMENT,
    id TEXT NOT NULL, num INTEGER NOT NULL, oficina_id TEXT NOT NULL, fecha_envio TEXT, fecha TEXT NOT NULL, usuario_id INTEGER, usuario TEXT,
    resumen TEXT, estado TEXT NOT NULL DEFAULT 'APLICADO', respaldo TEXT     -- APLICADO | DESHECHO
);
CREATE TABLE IF NOT EXISTS envio_detalle (
    id INTEGER PRIMARY KEY AUTOINCREMENT, orden INTEGER NOT NULL REFERENCES envios_aplicados(orden), producto_id INTEGER,
    tipo TEXT NOT NULL, codigo TEXT, producto TEXT, campo TEXT, antes TEXT, despues TEXT, cantidad REAL NOT NULL DEFAULT 0, nota TEXT
);
CREATE INDEX IF NOT EXISTS ix_envdet ON envio_detalle(orden);");
                Db.Exec(cn, null, "PRAGMA user_version = 5");
            }
            // This step only adds tables and an index on cambios. It touches no existing rows.
            if (v < 6)
            {
                // La oficina guarda lo que cada caja le manda, para verlo entero (ficha, ventas, cortes).
                Db.Exec(cn, null, @"
CREATE TABLE IF NOT EXISTS tienda_productos (uid TEXT PRIMARY KEY, codigo TEXT, descripcion TEXT, precio REAL, costo REAL, existencia REAL, minimo REAL, usa_inventario INTEGER, activo INTEGER, ficha TEXT);
CREATE TABLE IF NOT EXISTS tienda_dias (dia TEXT PRIMARY KEY, tickets INTEGER, total REAL, efectivo REAL, descuento REAL, canceladas INTEGER);
CREATE TABLE IF NOT EXISTS tienda_ventas (dia TEXT NOT NULL, uid TEXT, codigo TEXT, descripcion TEXT, cantidad REAL, importe REAL, costo REAL);
CREATE INDEX IF NOT EXISTS ix_tienda_ventas ON tienda_ventas(dia);
CREATE INDEX IF NOT EXISTS ix_cambios_producto ON cambios(producto_uid);
CREATE TABLE IF NOT EXISTS tienda_cortes (id INTEGER PRIMARY KEY, caja INTEGER, apertura TEXT, cierre TEXT, abrio TEXT, cerro TEXT, declarado REAL, tickets INTEGER, ventas REAL, esperado REAL);");
                Db.Exec(cn, null, "PRAGMA user_version = 6");
            }
            // This runs on every Migrar call, outside the version steps, and after step 5 has made
            // enlace and productos.uid, which the triggers read. With CREATE TRIGGER IF NOT
            // EXISTS, a trigger already stored under the same name stays as it is, even if its
            // text here differs.
            Disparadores(cn);
        }

        /// <summary>
        /// Los triggers que dan de alta los cambios (tabla «cambios»): altas, bajas, existencias y cada campo del producto.
        /// Solo registran en la oficina. Es la huella de los cambios que se le mandan a las sucursales (envios).
        /// </summary>
        private static void Disparadores(SQLiteConnection cn)
        {
            // Cualquier producto creado es un cambio «alta». El departamento se guarda como nombre.
            Db.Exec(cn, null, @"CREATE TRIGGER IF NOT EXISTS tr_prod_alta AFTER INSERT ON productos BEGIN
                UPDATE productos SET uid=lower(hex(randomblob(16))) WHERE id=NEW.id AND uid='';
                INSERT INTO cambios(producto_uid,campo,despues) SELECT uid,'alta',NEW.descripcion FROM productos WHERE id=NEW.id AND (SELECT valor FROM enlace WHERE clave='rol')='OFICINA';
                INSERT INTO cambios(producto_uid,campo,cantidad,referencia) SELECT uid,'existencia',NEW.existencia,'Alta de producto' FROM productos WHERE id=NEW.id AND NEW.existencia<>0 AND NEW.usa_inventario=1 AND (SELECT valor FROM enlace WHERE clave='rol')='OFICINA'; END");
            // Unlike tr_prod_alta above, this trigger is gated by WHEN. tr_prod_alta puts the rol
            // check inside each INSERT instead, because its first statement, filling an empty uid,
            // must run on store databases too. The deleted product is recorded by its uid, with
            // its description and code.
            Db.Exec(cn, null, @"CREATE TRIGGER IF NOT EXISTS tr_prod_baja AFTER DELETE ON productos WHEN (SELECT valor FROM enlace WHERE clave='rol')='OFICINA'
                BEGIN INSERT INTO cambios(producto_uid,campo,antes,referencia) VALUES(OLD.uid,'eliminado',OLD.descripcion,OLD.codigo); END");
            // One trigger is made per entry in Envios.Campos, named tr_prod_ plus Nombre. It fires
            // only on UPDATE OF that column, and only when the value really changes. IS NOT
            // compares NULLs, so going from NULL to a value counts as a change, while writing the
            // same value back records nothing.
            foreach (Envios.Campo c in Envios.Campos)
            {
                // {0} is later replaced by OLD or NEW. For the department field, the recorded
                // before and after values are department names looked up by id rather than the ids
                // themselves. For any other field, a Columna of x yields OLD.x and NEW.x.
                string donde = c.Nombre == "departamento" ? "(SELECT nombre FROM departamentos WHERE id={0}.departamento_id)" : "{0}." + c.Columna;
                Db.Exec(cn, null, "CREATE TRIGGER IF NOT EXISTS tr_prod_" + c.Nombre + " AFTER UPDATE OF " + c.Columna + " ON productos WHEN OLD." + c.Columna + " IS NOT NEW." + c.Columna
                    + " AND (SELECT valor FROM enlace WHERE clave='rol')='OFICINA' BEGIN INSERT INTO cambios(producto_uid,campo,antes,despues) VALUES(NEW.uid,'" + c.Nombre + "'," + string.Format(donde, "OLD") + "," + string.Format(donde, "NEW") + "); END");
            }
            // Renaming a department writes one 'departamento' change for each product that belongs
            // to it, so the new name reaches every product just as a direct edit would. A
            // department with no products records nothing.
            Db.Exec(cn, null, @"CREATE TRIGGER IF NOT EXISTS tr_depto_nombre AFTER UPDATE OF nombre ON departamentos WHEN OLD.nombre IS NOT NEW.nombre AND (SELECT valor FROM enlace WHERE clave='rol')='OFICINA'
                BEGIN INSERT INTO cambios(producto_uid,campo,antes,despues) SELECT uid,'departamento',OLD.nombre,NEW.nombre FROM productos WHERE departamento_id=NEW.id; END");
        }
    }
}
