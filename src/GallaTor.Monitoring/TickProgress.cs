namespace GallaTor.Monitoring;

/// <summary>
/// Signale l'avancement d'un traitement, un pas à la fois, à celui qui l'a créé.
/// </summary>
public sealed class TickProgress
{
    private readonly Action _onTick;

    /// <param name="onTick">L'action appelée à chaque pas.</param>
    public TickProgress(Action onTick)
    {
        _onTick = onTick;
    }

    /// <summary>
    /// Signale un pas.
    /// </summary>
    public void Report() => _onTick();
}
