using System.IO;

namespace LanleFen.Core
{
    /// <summary>Lo que devuelve <see cref="Descargador.EjecutarAsync"/>.</summary>
    public sealed class ResultadoInstalar
    {
        public bool Ok { get; set; }

        /// <summary>Ruta del POSSetup.exe verificado; solo si <see cref="Ok"/>.</summary>
        public string RutaVerificada { get; set; }

        /// <summary>Detalle técnico para la bitácora y soporte.</summary>
        public string Detalle { get; set; }

        /// <summary>
        /// El archivo verificado queda abierto (solo lectura compartida) para que nadie lo cambie
        /// antes de lanzarlo; quien llama lo libera.
        /// </summary>
        public FileStream Retencion { get; set; }

        /// <summary>La causa, cuando no es <see cref="Ok"/>.</summary>
        public FalloInstalar? Fallo { get; set; }

        /// <summary>El mensaje para el usuario, cuando no es <see cref="Ok"/>.</summary>
        public string Mensaje { get; set; }

        public static ResultadoInstalar Falla(FalloInstalar fallo, string mensaje, string detalle)
            => new ResultadoInstalar { Fallo = fallo, Mensaje = mensaje, Detalle = detalle };
    }
}
