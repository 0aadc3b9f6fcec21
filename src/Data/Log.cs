using System;
using System.IO;

namespace VentaFacil.Data
{
    /// <summary>Bitácora de errores: una línea fechada por error en la carpeta de datos.</summary>
    public static class Log
    {
        static readonly object Candado = new object();

        /// <summary>Nunca lanza: un error al escribir la bitácora no debe tumbar al que avisa.</summary>
        public static void Error(Exception ex, string contexto)
        {
            try
            {
                // Mientras Db no tiene carpeta, la bitácora va a los datos compartidos.
                string carpeta = Db.Carpeta ?? Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), "VentaFacil");
                string linea = Db.Ahora() + "  " + contexto +
                    (ex == null ? "" : "  " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace) +
                    Environment.NewLine;
                lock (Candado)
                {
                    Directory.CreateDirectory(carpeta);
                    File.AppendAllText(Path.Combine(carpeta, "errores.log"), linea);
                }
            }
            catch (Exception) { }
        }
    }
}
