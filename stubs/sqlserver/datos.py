#!/usr/bin/env python3
# Datos de prueba del STAND-IN de Microsoft SQL Server (tds.py) para la importación de Eldatro de
# VentaFácil: crea la base «smartdatabase» con la tabla de artículos de Eldatro (ZFRADMARTICULOS,
# columnas que reconoce Core/EldatroMapeo.cs) y una vista, como archivo SQLite en la carpeta del
# servidor (<carpeta>/smartdatabase.mdf) y como respaldo (<carpeta>/smartdatabase.BK), que
# tds.py sabe revisar y restaurar.
#
# Uso:  python3 stubs/sqlserver/datos.py /tmp/sqldata
#       python3 stubs/sqlserver/tds.py --port 14330 --folder /tmp/sqldata --version 15.0.2000.5 --user sa --password 'Clave.123'

import os
import shutil
import sqlite3
import sys

ARTICULOS = [
    # id, código, código alterno, descripción, departamento, unidad, último costo, precio normal,
    # precio 2, precio 3, existencia, mínimo, alta, activo
    (1, "1001", "7501000111111", "Café molido 500 g", "Abarrotes", "PZA", 52.30, 74.90, 71.00, 68.50, 24, 6, "2019-03-04 09:15:00", 1),
    (2, "1002", "7501000222222", "Azúcar estándar", "Abarrotes", "KG", 21.10, 29.50, None, None, 37.5, 10, "2019-03-04 09:16:30", 1),
    (3, "1003", "0", "Jabón de tocador almendra", "Limpieza", "PZA", 11.85, 17.00, 16.00, 15.00, 60, None, "2020-11-21 17:40:00", 1),
    (4, "1004", None, "Piñata mediana «Estrella»", "Fiesta", "PZA", 95.00, 149.00, None, None, 3, 1, "2021-06-01 12:00:00", 1),
    (5, "1005", "8410000333333", "Aceite de oliva español 1 L", "Abarrotes", "PZA", 138.40, 189.90, 182.00, None, 0, 2, None, 0),
    (6, "A-06", "7501000444444", "Chiles jalapeños en lata 220 g", "Enlatados", "PZA", 14.25, 21.50, 20.00, 19.50, 48, 12, "2022-01-15 08:05:10", 1),
]

if __name__ == "__main__":
    carpeta = sys.argv[1] if len(sys.argv) > 1 else "."
    os.makedirs(carpeta, exist_ok=True)
    base = os.path.join(carpeta, "smartdatabase.mdf")
    if os.path.exists(base):
        os.remove(base)
    cn = sqlite3.connect(base)
    cn.executescript("""
        CREATE TABLE ZFRADMARTICULOS (
            IdArticulo BIGINT PRIMARY KEY, CodigoProducto NVARCHAR(20) NOT NULL, CodigoAlterno NVARCHAR(30),
            Descripcion NVARCHAR(100), Departamento NVARCHAR(50), Unidad NVARCHAR(10),
            UltimoCosto MONEY, PrecioNormal DECIMAL(18,2), Precio2 DECIMAL(18,2), Precio3 FLOAT,
            Existencia FLOAT, Minimo INT, FechaAlta DATETIME, Activo BIT);
        CREATE VIEW VARTICULOSACTIVOS AS SELECT CodigoProducto, Descripcion, PrecioNormal FROM ZFRADMARTICULOS WHERE Activo = 1;
    """)
    cn.executemany("INSERT INTO ZFRADMARTICULOS VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?)", ARTICULOS)
    cn.commit()
    cn.close()
    shutil.copyfile(base, os.path.join(carpeta, "smartdatabase.BK"))
    print(base)
    print(os.path.join(carpeta, "smartdatabase.BK"))
