using System.IO;
using VentaFacil.Core;
using VentaFacil.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VentaFacil.Tests
{
    /// <summary>Una carpeta de datos nueva (datos/ junto a las pruebas), como la primera vez que arranca el programa.</summary>
    static class Datos
    {
        static string _maquina;

        public static void Nueva()
        {
            Db.PrepararRutas();
            Quieto(delegate
            {
                if (Directory.Exists(Db.Carpeta)) Directory.Delete(Db.Carpeta, true);
                if (Directory.Exists(Maquinas)) Directory.Delete(Maquinas, true);
            });
            _maquina = null;
            Abrir();
        }

        /// <summary>
        /// Con el respaldo continuo en marcha (lo arranca el inicio del programa), la carpeta de
        /// datos solo se cambia mientras no está copiando: se toma el mismo candado que él usa.
        /// </summary>
        static void Quieto(System.Action cambio)
        {
            object candado = typeof(Respaldo).GetField("_cerrojo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            lock (candado)
            {
                System.Data.SQLite.SQLiteConnection.ClearAllPools();
                cambio();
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
                else Directory.Delete(Db.Carpeta, true);
                string suya = Path.Combine(Maquinas, nombre);
                if (Directory.Exists(suya)) Directory.Move(suya, Db.Carpeta);
            });
            _maquina = nombre;
            Abrir();
        }

        static void Abrir()
        {
            Db.Inicializar();
            Config.Cargar();
            Sesion.Usuario = UsuarioRepo.Validar("admin", "admin");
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
    }
}
