using System;

namespace VentaFacil.Core
{
    /// <summary>El estado de la licencia en este equipo, como lo muestran las pantallas.</summary>
    public class InfoLicencia
    {
        public EstadoLicencia Estado;
        public int DiasRestantes;
        public DateTime? Vence;
        /// <summary>La línea que se muestra cuando la licencia no vale; nunca null.</summary>
        public string Motivo = "";
    }
}
