#!/usr/bin/env python3
# STAND-IN (sustituto de prueba) de Microsoft SQL Server para la importación de Eldatro de
# VentaFácil (Data/EldatroSql.cs, Data/EldatroBk.cs; issue 9). NO es SQL Server: es un servidor
# TDS 7.2-7.4 mínimo (sin cifrado, un solo usuario SQL) que contesta solo las órdenes que manda el
# programa, con datos reales de archivos SQLite de su carpeta; cualquier otra cosa da error TDS.
#
# Uso:  python3 stubs/sqlserver/tds.py --port 14330 --folder /tmp/sqldata \
#               --version 15.0.2000.5 --user sa --password 'Clave.123'
# Escucha solo en 127.0.0.1:<port>; en el programa el servidor es «127.0.0.1,14330».
# Datos de prueba: python3 stubs/sqlserver/datos.py /tmp/sqldata
#
# Cada base es <folder>/<nombre>.mdf (un archivo SQLite; master no tiene archivo y está vacía);
# sus tablas y vistas son las del archivo, todas en el esquema dbo. Un respaldo (.BK/.BAK) es
# también un archivo SQLite: un respaldo completo de la base que se llama como el archivo.
# Lo que contesta:
#   login SQL (contraseña errónea: 18456; base inexistente: 4060), USE, SET TRANSACTION ISOLATION
#   LEVEL READ UNCOMMITTED;
#   SELECT name FROM sys.databases WHERE database_id > 4 AND HAS_DBACCESS(name) = 1 ORDER BY name
#   SELECT name|1 FROM master.dbo.sysdatabases WHERE name LIKE '...' | name = N'...'
#   la consulta de tablas de EldatroSql.Tablas (sys.objects/sys.schemas/sys.partitions) y su
#   respaldo con INFORMATION_SCHEMA.TABLES; SELECT TOP n * FROM [dbo].[tabla]
#   SELECT CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(50))
#   SELECT TOP 1 RTRIM(filename) FROM master.dbo.sysfiles ORDER BY fileid  (C:\<folder>\master.mdf)
#   RESTORE HEADERONLY | FILELISTONLY FROM DISK = N'...' [WITH FILE = 1]
#   RESTORE DATABASE [x] FROM DISK = N'...' WITH FILE = 1, MOVE ..., REPLACE, STATS = n
#     (copia el respaldo a <folder>/x.mdf; los porcentajes van como mensajes de información)
#   IF EXISTS (SELECT ...) BEGIN ... END, ALTER DATABASE [x] SET SINGLE_USER ..., DROP DATABASE [x]
# Las rutas C:\a\b se leen como /a/b (como SQL Server en Linux). Errores reales: 3201 (no se
# puede abrir el respaldo), 3241 (no es un respaldo), 3234 (MOVE con nombre lógico ajeno),
# 208, 911, 3701, 3702, 3708 y 5011.

import argparse
import contextlib
import datetime
import decimal
import os
import re
import socket
import socketserver
import sqlite3
import struct
import sys
import time

COLACION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])   # SQL_Latin1_General_CP1_CI_AS
SISTEMA = ["master", "tempdb", "model", "msdb"]
SERVIDOR = socket.gethostname().upper()
PAQUETE = 4096
A = None    # argumentos de la línea de órdenes

# La consulta de EldatroSql.Tablas, tal cual llega (espacios ya juntados).
SQL_OBJETOS = (
    "SELECT s.name AS esquema, o.name AS nombre, "
    "CASE o.type WHEN 'U' THEN 'Tabla' ELSE 'Vista' END AS tipo, "
    "ISNULL((SELECT SUM(p.rows) FROM sys.partitions p WHERE p.object_id = o.object_id AND p.index_id IN (0, 1)), 0) AS filas "
    "FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id "
    "WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0 ORDER BY o.name")

CITADO = r"(\[(?:[^\]]|\]\])+\])"
TEXTO = r"N?'(?:[^']|'')*'"
LITERAL = "(" + TEXTO + ")"


class ErrorSql(Exception):
    """Uno o más errores (número, texto) para mandar al cliente; el primero es el que ve SqlException.Number."""
    def __init__(self, *errores):
        self.errores = errores


def bvar(s):
    b = s.encode("utf-16-le")
    return bytes([len(b) // 2]) + b


def usvar(s):
    b = s.encode("utf-16-le")
    return struct.pack("<H", len(b) // 2) + b


def ident(s):
    return s[1:-1].replace("]]", "]")


def lit(s):
    return s[s.index("'") + 1:-1].replace("''", "'")


def local(ruta):
    """Ruta de Windows (C:\\a\\b) a ruta de esta máquina (/a/b)."""
    if re.match(r"^[A-Za-z]:[\\/]", ruta):
        ruta = ruta[2:]
    return ruta.replace("\\", "/")


def carpeta_sql():
    return "C:" + os.path.abspath(A.folder).replace("/", "\\")


def partes_version():
    return [int(x) for x in (A.version.split(".") + ["0"] * 4)[:4]]


def archivo(nombre):
    return os.path.join(A.folder, nombre + ".mdf")


def bases():
    return sorted((f[:-4] for f in os.listdir(A.folder)
                   if f.lower().endswith(".mdf") and f[:-4].lower() not in SISTEMA), key=str.lower)


def base_real(nombre):
    """El nombre de la base tal como existe (sin distinguir mayúsculas), o None."""
    for b in SISTEMA[:1] + bases():
        if b.lower() == nombre.lower():
            return b
    return None


def como(patron):
    """LIKE de T-SQL a expresión regular (%, _ y [..])."""
    rx = "".join(".*" if t == "%" else "." if t == "_" else
                 "[" + t[1:-1].replace("\\", "\\\\") + "]" if t.startswith("[") else re.escape(t)
                 for t in re.findall(r"\[[^\]]*\]|.", patron))
    return re.compile(rx + r"\Z", re.I | re.S)


# ---- tipos de columna: ('i', bytes) ('f',) ('m',) ('d', precisión, escala) ('dt',) ('b',) ('t', largo)

def tipo_de(decl):
    """Tipo T-SQL declarado en la tabla SQLite → tipo de columna TDS."""
    d = (decl or "").upper()
    m = re.search(r"\((\d+)(?:\s*,\s*(\d+))?\)", d)
    if "BIGINT" in d: return ("i", 8)
    if "SMALLINT" in d: return ("i", 2)
    if "TINYINT" in d: return ("i", 1)
    if "INT" in d: return ("i", 4)
    if d.startswith("BIT"): return ("b",)
    if "MONEY" in d: return ("m",)
    if "DEC" in d or "NUMERIC" in d: return ("d", int(m.group(1)) if m else 18, int(m.group(2) or 0) if m else 0)
    if "FLOAT" in d or "REAL" in d or "DOUBLE" in d: return ("f",)
    if "DATE" in d or "TIME" in d: return ("dt",)
    return ("t", min(int(m.group(1)), 4000) if m else 4000)


def info_tipo(t):
    k = t[0]
    if k == "i": return bytes([0x26, t[1]])
    if k == "f": return b"\x6D\x08"
    if k == "m": return b"\x6E\x08"
    if k == "d": return bytes([0x6A, 17, t[1], t[2]])
    if k == "dt": return b"\x6F\x08"
    if k == "b": return b"\x68\x01"
    return b"\xE7" + struct.pack("<H", t[1] * 2) + COLACION


def valor(t, v):
    k = t[0]
    if v is None:
        return b"\xFF\xFF" if k == "t" else b"\x00"
    if k == "i":
        return bytes([t[1]]) + int(v).to_bytes(t[1], "little", signed=t[1] > 1)
    if k == "f":
        return b"\x08" + struct.pack("<d", float(v))
    if k == "m":
        n = int((decimal.Decimal(str(v)) * 10000).to_integral_value())
        return b"\x08" + struct.pack("<iI", n >> 32, n & 0xFFFFFFFF)
    if k == "d":
        n = int(decimal.Decimal(str(v)).scaleb(t[2]).to_integral_value())
        return bytes([17, 1 if n >= 0 else 0]) + abs(n).to_bytes(16, "little")
    if k == "dt":
        d = v if isinstance(v, datetime.datetime) else datetime.datetime.fromisoformat(str(v))
        r = d - datetime.datetime(1900, 1, 1)
        return b"\x08" + struct.pack("<iI", r.days, round((r.seconds + r.microseconds / 1e6) * 300))
    if k == "b":
        return b"\x01" + bytes([1 if int(v) else 0])
    b = str(v).encode("utf-16-le")[:t[1] * 2]
    return struct.pack("<H", len(b)) + b


class Sesion(socketserver.BaseRequestHandler):
    """Una conexión: PRELOGIN, LOGIN7 y luego lotes SQL."""

    def handle(self):
        self.db = "master"
        self.salida = bytearray()
        self.ultimo_done = None
        while True:
            tipo, datos = self.leer()
            if tipo is None:
                return
            if tipo == 0x12:        # PRELOGIN: versión y ENCRYPT_NOT_SUP
                v = partes_version()
                opciones = [(0, struct.pack(">BBHH", v[0], v[1], v[2], 0)), (1, b"\x02"), (2, b"\x00"),
                            (3, b""), (4, b"\x00")]
                pos, cab, cuerpo = 5 * len(opciones) + 1, b"", b""
                for tok, dato in opciones:
                    cab += struct.pack(">BHH", tok, pos + len(cuerpo), len(dato))
                    cuerpo += dato
                self.salida += cab + b"\xFF" + cuerpo
                self.enviar()
            elif tipo == 0x10:
                if not self.login(datos):
                    return
            elif tipo == 0x01:
                self.lote(datos)
            elif tipo == 0x06:      # atención (cancelar): no hay nada en curso
                self.done(0x20)
                self.enviar()
            else:
                self.error(ErrorSql((4002, "The incoming tabular data stream (TDS) protocol stream is incorrect.")))
                self.enviar()
                return

    # ---- paquetes

    def recibir(self, n):
        b = b""
        while len(b) < n:
            t = self.request.recv(n - len(b))
            if not t:
                return None
            b += t
        return b

    def leer(self):
        tipo, datos = None, b""
        while True:
            cab = self.recibir(8)
            if cab is None:
                return None, None
            tipo, estado, largo = struct.unpack(">BBH", cab[:4])
            cuerpo = self.recibir(largo - 8)
            if cuerpo is None:
                return None, None
            datos += cuerpo
            if estado & 1:
                return tipo, datos

    def enviar(self):
        if self.ultimo_done is not None:        # el último DONE del lote no lleva «más»
            self.salida[self.ultimo_done + 1] &= 0xFE
        datos, n = bytes(self.salida), 1
        for i in range(0, max(len(datos), 1), PAQUETE - 8):
            trozo = datos[i:i + PAQUETE - 8]
            fin = i + PAQUETE - 8 >= len(datos)
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 1 if fin else 0, len(trozo) + 8, 0, n & 0xFF, 0) + trozo)
            n += 1
        self.salida = bytearray()
        self.ultimo_done = None

    # ---- fichas (tokens)

    def done(self, estado=0, filas=0, orden=0):
        self.ultimo_done = len(self.salida)
        self.salida += b"\xFD" + struct.pack("<HHQ", estado | 0x01, orden, filas)

    def mensaje(self, numero, texto, clase=0, estado=1):
        cuerpo = struct.pack("<iBB", numero, estado, clase) + usvar(texto) + bvar(SERVIDOR) + bvar("") + \
            struct.pack("<i", 1)
        self.salida += bytes([0xAA if clase > 10 else 0xAB]) + struct.pack("<H", len(cuerpo)) + cuerpo

    def error(self, e, clase=16):
        for numero, texto in e.errores:
            self.mensaje(numero, texto, clase)
        self.done(0x02)

    def cambio(self, tipo, nuevo, viejo):
        cuerpo = bytes([tipo]) + nuevo + viejo
        self.salida += b"\xE3" + struct.pack("<H", len(cuerpo)) + cuerpo

    def usar_base(self, nombre):
        self.cambio(1, bvar(nombre), bvar(self.db))
        self.mensaje(5701, "Changed database context to '%s'." % nombre, 0, 2)
        self.db = nombre

    # ---- login

    def login(self, d):
        def campo(i):
            pos, n = struct.unpack_from("<HH", d, 36 + 4 * i)
            return d[pos:pos + 2 * n]

        usuario = campo(1).decode("utf-16-le")
        clave = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in campo(2)).decode("utf-16-le")
        pedida = campo(8).decode("utf-16-le") or "master"
        fallo = (18456, "Login failed for user '%s'." % usuario)
        if usuario != A.user or clave != A.password:
            self.error(ErrorSql(fallo), 14)
        elif base_real(pedida) is None:
            self.error(ErrorSql((4060, 'Cannot open database "%s" requested by the login. The login failed.' % pedida), fallo), 14)
        else:
            self.usar_base(base_real(pedida))
            self.cambio(7, bytes([5]) + COLACION, b"\x00")
            v = partes_version()
            ack = b"\x01" + d[4:8][::-1] + bvar("Microsoft SQL Server") + bytes([v[0], v[1], v[2] >> 8, v[2] & 0xFF])
            self.salida += b"\xAD" + struct.pack("<H", len(ack)) + ack
            self.cambio(4, bvar(str(PAQUETE)), bvar(str(PAQUETE)))
            self.done()
            self.enviar()
            return True
        self.enviar()
        return False

    # ---- lotes

    def lote(self, d):
        sql = d[struct.unpack_from("<I", d)[0]:].decode("utf-16-le")    # sin ALL_HEADERS
        print("lote:", " ".join(sql.split())[:200], file=sys.stderr, flush=True)
        saltar = False
        try:
            for orden in partir(sql):
                m = re.fullmatch(r"IF EXISTS \((SELECT .*)\) BEGIN (.*)", orden, re.I)
                if m:
                    saltar = not self.consultar(m.group(1))
                    orden = m.group(2)
                elif orden.upper() == "END":
                    saltar = False
                    continue
                if not saltar:
                    self.ejecutar(orden)
        except ErrorSql as e:
            self.error(e)
        except Exception as e:              # p. ej. un dato que no cabe en su tipo
            self.error(ErrorSql((50000, "%s: %s" % (type(e).__name__, e))))
        if self.ultimo_done is None:
            self.done()
        self.enviar()

    def consultar(self, sql):
        """Las filas de un SELECT de IF EXISTS (sin mandarlas)."""
        guardado = len(self.salida)
        self.ejecutar(sql)
        filas = self.filas_ultima
        del self.salida[guardado:]
        self.ultimo_done = None
        return filas

    def ejecutar(self, orden):
        self.filas_ultima = 0
        for patron, metodo in ORDENES:
            m = re.fullmatch(patron, orden, re.I | re.S)
            if m:
                metodo(self, *m.groups())
                return
        raise ErrorSql((102, "Incorrect syntax near '%s'. (Este sustituto de SQL Server solo contesta lo que manda VentaFácil.)" % orden[:60]))

    def resultado(self, columnas, filas):
        """Un resultado: columnas [(nombre, tipo)], filas [[valor]]."""
        out = bytearray(b"\x81" + struct.pack("<H", len(columnas)))
        for nombre, t in columnas:
            out += struct.pack("<I", 0) + b"\x01\x00" + info_tipo(t) + bvar(nombre)
        for f in filas:
            out += b"\xD1" + b"".join(valor(t, v) for (_, t), v in zip(columnas, f))
        self.salida += out
        self.filas_ultima = len(filas)
        self.done(0x10, len(filas), 0xC1)

    # ---- órdenes

    def nada(self):
        self.done()

    def usar(self, nombre):
        real = base_real(nombre.strip("[]"))
        if real is None:
            raise ErrorSql((911, "Database '%s' does not exist. Make sure that the name is entered correctly." % nombre.strip("[]")))
        self.usar_base(real)
        self.done()

    def sys_databases(self):
        self.resultado([("name", ("t", 128))], [[b] for b in bases()])

    def sysdatabases(self, que, op, patron):
        patron = lit(patron)
        coincide = como(patron).match if op.upper() == "LIKE" else (lambda n: n.lower() == patron.lower())
        nombres = [b for b in SISTEMA + bases() if coincide(b)]
        self.resultado([("name" if que == "name" else "", ("t", 128) if que == "name" else ("i", 4))],
                       [[b if que == "name" else 1] for b in nombres])

    def abrir(self):
        return contextlib.closing(sqlite3.connect("file:%s?mode=ro" % archivo(self.db), uri=True))

    def objetos(self):
        """[(nombre, 'table'|'view', filas)] de la base actual."""
        if self.db == "master":
            return []
        with self.abrir() as cn:
            lista = cn.execute("SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') "
                               "AND name NOT LIKE 'sqlite%' ORDER BY name COLLATE NOCASE").fetchall()
            return [(n, t, cn.execute('SELECT COUNT(*) FROM "%s"' % n.replace('"', '""')).fetchone()[0] if t == "table" else 0)
                    for n, t in lista]

    def sys_objects(self):
        self.resultado([("esquema", ("t", 128)), ("nombre", ("t", 128)), ("tipo", ("t", 5)), ("filas", ("i", 8))],
                       [["dbo", n, "Tabla" if t == "table" else "Vista", f] for n, t, f in self.objetos()])

    def information_schema(self):
        self.resultado([("TABLE_SCHEMA", ("t", 128)), ("TABLE_NAME", ("t", 128)), ("TABLE_TYPE", ("t", 10))],
                       [["dbo", n, "BASE TABLE" if t == "table" else "VIEW"] for n, t, _ in self.objetos()])

    def top(self, n, esquema, nombre):
        esquema, nombre = ident(esquema), ident(nombre)
        real = [o[0] for o in self.objetos() if o[0].lower() == nombre.lower()]
        if esquema.lower() != "dbo" or not real:
            raise ErrorSql((208, "Invalid object name '%s.%s'." % (esquema, nombre)))
        q = '"%s"' % real[0].replace('"', '""')
        with self.abrir() as cn:
            decl = {c[1]: c[2] for c in cn.execute("PRAGMA table_info(%s)" % q)}
            cur = cn.execute("SELECT * FROM %s LIMIT %d" % (q, int(n)))
            columnas = [(c[0], tipo_de(decl.get(c[0]))) for c in cur.description]
            self.resultado(columnas, cur.fetchall())

    def version(self):
        self.resultado([("", ("t", 50))], [[A.version]])

    def sysfiles(self):
        self.resultado([("", ("t", 260))], [[carpeta_sql() + "\\master.mdf"]])

    def respaldo(self, ruta, orden):
        """Revisa el respaldo: (nombre de su base, tamaño, fecha) o los errores de SQL Server."""
        fin = (3013, "%s is terminating abnormally." % orden)
        try:
            with open(local(ruta), "rb") as f:
                cabecera = f.read(16)
        except (FileNotFoundError, NotADirectoryError):
            raise ErrorSql((3201, "Cannot open backup device '%s'. Operating system error 2(The system cannot find the file specified.)." % ruta), fin)
        except OSError:
            raise ErrorSql((3201, "Cannot open backup device '%s'. Operating system error 5(Access is denied.)." % ruta), fin)
        if cabecera != b"SQLite format 3\x00":
            raise ErrorSql((3241, "The media family on device '%s' is incorrectly formed. SQL Server cannot process this media family." % ruta), fin)
        st = os.stat(local(ruta))
        nombre = os.path.splitext(os.path.basename(local(ruta)))[0]
        return nombre, st.st_size, datetime.datetime.fromtimestamp(int(st.st_mtime))

    def revisar(self, que, ruta, posicion):
        nombre, tam, fecha = self.respaldo(lit(ruta), "RESTORE " + que.upper())
        if que.upper() == "HEADERONLY":
            v = partes_version()
            self.resultado(
                [("BackupName", ("t", 128)), ("BackupType", ("i", 2)), ("Position", ("i", 2)),
                 ("ServerName", ("t", 128)), ("DatabaseName", ("t", 128)), ("BackupSize", ("d", 20, 0)),
                 ("BackupStartDate", ("dt",)), ("BackupFinishDate", ("dt",)), ("CompatibilityLevel", ("i", 1)),
                 ("SoftwareVersionMajor", ("i", 4)), ("SoftwareVersionMinor", ("i", 4)), ("SoftwareVersionBuild", ("i", 4))],
                [[nombre + "-Full Database Backup", 1, 1, SERVIDOR, nombre, tam, fecha, fecha, v[0] * 10, v[0], v[1], v[2]]])
        else:
            self.resultado(
                [("LogicalName", ("t", 128)), ("PhysicalName", ("t", 260)), ("Type", ("t", 1)),
                 ("FileGroupName", ("t", 128)), ("Size", ("d", 20, 0)), ("FileId", ("i", 8))],
                [[nombre, carpeta_sql() + "\\" + nombre + ".mdf", "D", "PRIMARY", tam, 1],
                 [nombre + "_log", carpeta_sql() + "\\" + nombre + "_log.ldf", "L", None, 0, 2]])

    def restaurar(self, destino, ruta, opciones):
        destino, ruta = ident(destino), lit(ruta)
        orden = "RESTORE DATABASE"
        nombre, tam, _ = self.respaldo(ruta, orden)
        for logico, _ in re.findall(r"MOVE %s TO %s" % (LITERAL, LITERAL), opciones, re.I):
            if lit(logico).lower() not in (nombre.lower(), nombre.lower() + "_log"):
                raise ErrorSql((3234, "Logical file '%s' is not part of database '%s'. Use RESTORE FILELISTONLY to list the logical file names." % (lit(logico), destino)),
                               (3013, "%s is terminating abnormally." % orden))
        if destino.lower() in SISTEMA:
            raise ErrorSql((3108, "To restore the master database, the server must be running in single-user mode."))
        paso = int(re.search(r"STATS = (\d+)", opciones, re.I).group(1))
        siguiente, hecho, inicio = paso, 0, time.time()
        with open(local(ruta), "rb") as fi, open(archivo(destino) + ".tmp", "wb") as fo:
            while True:
                trozo = fi.read(max(1, tam * paso // 100))
                if not trozo:
                    break
                fo.write(trozo)
                hecho += len(trozo)
                while siguiente <= hecho * 100 // tam:
                    self.mensaje(3211, "%d percent processed." % siguiente)
                    siguiente += paso
        os.replace(archivo(destino) + ".tmp", archivo(destino))
        paginas = (tam + 8191) // 8192
        self.mensaje(4035, "Processed %d pages for database '%s', file '%s' on file 1." % (paginas, destino, nombre))
        self.mensaje(4035, "Processed 0 pages for database '%s', file '%s_log' on file 1." % (destino, nombre))
        segundos = max(time.time() - inicio, 0.001)
        self.mensaje(3014, "RESTORE DATABASE successfully processed %d pages in %.3f seconds (%.3f MB/sec)."
                     % (paginas, segundos, tam / 1048576 / segundos))
        self.done()

    def alterar(self, nombre):
        if base_real(ident(nombre)) is None:
            raise ErrorSql((5011, "User does not have permission to alter database '%s', the database does not exist, or the database is not in a state that allows access checks." % ident(nombre)),
                           (5069, "ALTER DATABASE statement failed."))
        self.done()

    def borrar(self, nombre):
        nombre = ident(nombre)
        real = base_real(nombre)
        if real is None:
            raise ErrorSql((3701, "Cannot drop the database '%s', because it does not exist or you do not have permission." % nombre))
        if real.lower() in SISTEMA:
            raise ErrorSql((3708, "Cannot drop the database '%s' because it is a system database." % real))
        if real == self.db:
            raise ErrorSql((3702, "Cannot drop database \"%s\" because it is currently in use." % real))
        os.remove(archivo(real))
        self.done()


ORDENES = [
    (r"SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED", Sesion.nada),
    (r"USE (\[?\w+\]?)", Sesion.usar),
    (r"SELECT name FROM sys\.databases WHERE database_id > 4 AND HAS_DBACCESS\(name\) = 1 ORDER BY name", Sesion.sys_databases),
    (r"SELECT (name|1) FROM master\.dbo\.sysdatabases WHERE name (LIKE|=) " + LITERAL, Sesion.sysdatabases),
    (re.escape(SQL_OBJETOS), Sesion.sys_objects),
    (r"SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA\.TABLES ORDER BY TABLE_NAME", Sesion.information_schema),
    (r"SELECT TOP (\d+) \* FROM %s\.%s" % (CITADO, CITADO), Sesion.top),
    (r"SELECT CAST\(SERVERPROPERTY\('ProductVersion'\) AS NVARCHAR\(50\)\)", Sesion.version),
    (r"SELECT TOP 1 RTRIM\(filename\) FROM master\.dbo\.sysfiles ORDER BY fileid", Sesion.sysfiles),
    (r"RESTORE (HEADERONLY|FILELISTONLY) FROM DISK = %s(?: WITH FILE = (1))?" % LITERAL, Sesion.revisar),
    (r"RESTORE DATABASE %s FROM DISK = %s WITH (FILE = 1(?:, MOVE %s TO %s)*, REPLACE, STATS = \d+)"
     % (CITADO, LITERAL, TEXTO, TEXTO), Sesion.restaurar),
    (r"ALTER DATABASE %s SET SINGLE_USER WITH ROLLBACK IMMEDIATE" % CITADO, Sesion.alterar),
    (r"DROP DATABASE %s" % CITADO, Sesion.borrar),
]


def partir(sql):
    """Separa el lote en órdenes por «;» (fuera de '...' y [...]) y junta los espacios."""
    ordenes, actual, dentro = [], [], None
    for ch in sql:
        if dentro:
            actual.append(ch)
            if ch == dentro:
                dentro = None
        elif ch in "'[":
            dentro = "'" if ch == "'" else "]"
            actual.append(ch)
        elif ch == ";":
            ordenes.append("".join(actual).strip())
            actual = []
        elif ch.isspace():
            if actual and actual[-1] != " ":
                actual.append(" ")
        else:
            actual.append(ch)
    ordenes.append("".join(actual).strip())
    return [o for o in ordenes if o]


class Servidor(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    p = argparse.ArgumentParser(description="Stand-in de SQL Server (TDS) para la importación de VentaFácil.")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--folder", required=True)
    p.add_argument("--version", required=True, help="p. ej. 15.0.2000.5")
    p.add_argument("--user", required=True)
    p.add_argument("--password", required=True)
    A = p.parse_args()
    os.makedirs(A.folder, exist_ok=True)
    with Servidor(("127.0.0.1", A.port), Sesion) as s:
        print("SQL Server (stand-in) %s en 127.0.0.1,%d, carpeta %s" % (A.version, A.port, os.path.abspath(A.folder)),
              file=sys.stderr, flush=True)
        s.serve_forever()
