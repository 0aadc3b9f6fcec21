using System;

namespace VentaFacil.Data
{
    /// <summary>La base no pasó la revisión de integridad al iniciar.</summary>
    public class BaseDanadaException : Exception
    {
        public BaseDanadaException(string mensaje) : base(mensaje) { }
    }
}
