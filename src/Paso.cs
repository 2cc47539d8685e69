namespace LanleFen.Core
{
    /// <summary>La fase del flujo que se reporta en <see cref="Descargador.Progreso"/>.</summary>
    public enum Paso
    {
        Consultando,
        Descargando,
        Verificando,
    }
}
