using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VentaFacil.Core;
using VentaFacil.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VentaFacil.Tests
{
    /// <summary>Una carpeta de datos nueva (datos/ junto a las pruebas), como la primera vez que arranca el programa; y los archivos de las pruebas (carpetas temporales, lo impreso).</summary>
    static class Datos
    {
        static string _maquina;

        public static void Nueva()
        {
            Db.PrepararRutas();
            Quieto(delegate
            {
                Borrar(Db.Carpeta);
                Borrar(Maquinas);
            });
            _maquina = null;
        }

        /// <summary>
        /// Con el respaldo continuo en marcha (lo arranca el inicio del programa), la carpeta de
        /// datos solo se cambia mientras no está copiando: se toma el mismo candado que él usa, y
        /// la base queda creada antes de soltarlo (una copia pendiente que abriera la base antes
        /// la dejaría vacía, sin los datos iniciales).
        /// </summary>
        static void Quieto(Action cambio)
        {
            object candado = typeof(Respaldo).GetField("_cerrojo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            lock (candado)
            {
                System.Data.SQLite.SQLiteConnection.ClearAllPools();
                cambio();
                Db.Inicializar();
            }
            Config.Cargar();
            Sesion.Usuario = UsuarioRepo.Validar("admin", "admin");
        }

        /// <summary>Un hilo de fondo de la prueba anterior (la bitácora, el buzón) puede estar
        /// escribiendo todavía ahí: se reintenta.</summary>
        static void Borrar(string carpeta)
        {
            for (int i = 0; Directory.Exists(carpeta); i++)
            {
                try { Directory.Delete(carpeta, true); }
                catch (IOException) when (i < 50) { System.Threading.Thread.Sleep(100); }
            }
        }

        static string Maquinas { get { return Path.Combine(Path.GetDirectoryName(Db.Carpeta), "maquinas"); } }

        /// <summary>
        /// Otra computadora (la oficina, la tienda): su propia carpeta de datos. La de la que se
        /// viene se guarda aparte y vuelve intacta cuando se le pide otra vez.
        /// </summary>
        public static void Maquina(string nombre)
        {
            Quieto(delegate
            {
                Directory.CreateDirectory(Maquinas);
                if (_maquina != null) Directory.Move(Db.Carpeta, Path.Combine(Maquinas, _maquina));
                else Borrar(Db.Carpeta);
                string suya = Path.Combine(Maquinas, nombre);
                if (Directory.Exists(suya)) Directory.Move(suya, Db.Carpeta);
                _maquina = nombre;
            });
        }

        /// <summary>
        /// Una oficina y su tienda: la tienda (A1 y A2) crea el archivo de enlace en
        /// <paramref name="usb"/> y la oficina, recién instalada, lo toma. Queda abierta la oficina.
        /// </summary>
        public static void Enlazar(string usb)
        {
            Nueva();
            Maquina("tienda");
            Producto("A1", "ARROZ 1KG", 20m);
            Producto("A2", "AZÚCAR 1KG", 30m);
            string enlace = Path.Combine(usb, "enlace.vfenlace");
            Assert.Equal(2, Envios.CrearEnlace(enlace, "secreto123", "ABARROTES ÑU"));
            Assert.True(Envios.EsTienda);
            Maquina("oficina");
            Assert.Equal(2, Envios.ConvertirEnOficina(enlace, "secreto123"));
            Assert.True(Envios.EsOficina);
        }

        /// <summary>Enlazar, y la oficina hace los cambios del primer envío.</summary>
        public static void EnlazarConCambios(string usb) { Enlazar(usb); CambiosDeLaOficina(); }

        /// <summary>En la oficina: A1 cambia de precio a 22.50.</summary>
        public static void NuevoPrecioA1()
        {
            Producto a1 = ProductoRepo.PorCodigo("A1");
            a1.Precio = 22.5m;
            ProductoRepo.Guardar(a1, Sesion.Usuario.Id);
        }

        /// <summary>Lo que el primer envío lleva: la oficina da de alta B1 (con 10) y sube A1.</summary>
        public static void CambiosDeLaOficina()
        {
            Producto("B1", "CAFÉ 250 G · MOLIDO", 55.5m, existencia: 10);
            NuevoPrecioA1();
        }

        /// <summary>En la tienda, después de aplicar ese envío.</summary>
        public static void Recibido()
        {
            Assert.Equal(22.5m, ProductoRepo.PorCodigo("A1").Precio);
            Producto b1 = ProductoRepo.PorCodigo("B1");
            Assert.Equal("CAFÉ 250 G · MOLIDO", b1.Descripcion);
            Assert.Equal(10m, b1.Existencia);
        }

        public static Producto Producto(string codigo, string nombre, decimal precio, bool granel = false, decimal existencia = 10)
        {
            var p = new Producto { Codigo = codigo, Descripcion = nombre, Precio = precio, Costo = precio / 2, Granel = granel, Existencia = existencia };
            ProductoRepo.Guardar(p, Sesion.Usuario.Id);
            return ProductoRepo.PorCodigo(codigo);
        }

        public static LineaVenta Linea(Producto p, decimal cantidad)
        {
            return new LineaVenta { ProductoId = p.Id, Codigo = p.Codigo, Descripcion = p.Descripcion, Cantidad = cantidad,
                PrecioLista = p.Precio, Precio = p.PrecioPara(cantidad), Costo = p.Costo, Granel = p.Granel };
        }

        /// <summary>El producto con <paramref name="cambio"/> guardado, leído de nuevo.</summary>
        public static Producto Con(Producto p, Action<Producto> cambio)
        {
            cambio(p);
            ProductoRepo.Guardar(p, Sesion.Usuario.Id);
            return ProductoRepo.Obtener(p.Id);
        }

        /// <summary>Una venta de <paramref name="cantidad"/> de <paramref name="p"/> en el turno, pagada justa en efectivo; su número.</summary>
        public static long Vender(Turno t, Producto p, decimal cantidad)
        {
            decimal total = cantidad * p.Precio;
            return VentaRepo.Guardar(new Venta { TurnoId = t.Id, Caja = t.Caja, UsuarioId = Sesion.Usuario.Id, Cajero = "Admin",
                Lineas = new List<LineaVenta> { Linea(p, cantidad) }, Articulos = cantidad, Subtotal = total, Total = total, PagoCon = total }, Sesion.Usuario.Id);
        }

        /// <summary>Una carpeta vacía con ese nombre en vf-pruebas (en la temporal): la USB, la de respaldos.</summary>
        public static string Carpeta(string nombre)
        {
            string r = Path.Combine(Path.GetTempPath(), "vf-pruebas", nombre);
            if (Directory.Exists(r)) Directory.Delete(r, true);
            Directory.CreateDirectory(r);
            return r;
        }

        /// <summary>Dónde guardar un archivo en vf-pruebas (en la temporal): la carpeta existe, el archivo todavía no.</summary>
        public static string Ruta(string nombre)
        {
            string r = Path.Combine(Path.GetTempPath(), "vf-pruebas", nombre);
            Directory.CreateDirectory(Path.GetDirectoryName(r));
            File.Delete(r);
            return r;
        }

        static readonly string Salida = Environment.GetEnvironmentVariable("VF_IMPRESORA_SALIDA");

        /// <summary>Lo que imprime <paramref name="imprimir"/>: el trabajo nuevo que deja la cola POS80 de stubs/impresora (en VF_IMPRESORA_SALIDA).</summary>
        public static byte[] Trabajo(Action imprimir)
        {
            var antes = new HashSet<string>(Directory.GetFiles(Salida));
            imprimir();
            for (int i = 0; i < 100; i++)
            {
                string nuevo = Directory.GetFiles(Salida).FirstOrDefault(x => !antes.Contains(x) && x.EndsWith(".prn"));
                if (nuevo != null) return File.ReadAllBytes(nuevo);
                System.Threading.Thread.Sleep(100);
            }
            throw new TimeoutException("La impresora no recibió el trabajo.");
        }
    }
}
