namespace LanleFen.Core
{
    /// <summary>Los campos del manifiesto, ya verificado por <see cref="VerificadorEnvelope"/>.</summary>
    public sealed class Manifiesto
    {
        /// <summary>Nombra la carpeta del release.</summary>
        public string Version { get; set; }

        /// <summary>64 dígitos hex en minúscula, como <see cref="Hash.Hex"/>.</summary>
        public string Sha256 { get; set; }

        public long Bytes { get; set; }

        /// <summary>CN del firmante Authenticode del instalador.</summary>
        public string Firmante { get; set; }
    }
}
