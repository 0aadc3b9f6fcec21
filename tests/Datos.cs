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
        public static void Nueva()
        {
            Db.PrepararRutas();
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            if (Directory.Exists(Db.Carpeta)) Directory.Delete(Db.Carpeta, true);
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
