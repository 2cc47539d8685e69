namespace LanleFen.Core
{
    /// <summary>Por qué no se obtuvo un instalador verificado.</summary>
    public enum FalloInstalar
    {
        ErrorLocal,
        DiscoInsuficiente,
        SinConexion,
        VerificacionFallida,
        ServidorPublicando,
        LimiteDeIntentos,
        InstaladorObsoleto,
    }
}
