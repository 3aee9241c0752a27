namespace GallaTor.Core;

/// <summary>
/// Classe de base des objets libérables : les classes dérivées libèrent leurs ressources en surchargeant <see cref="Dispose(bool)"/>.
/// </summary>
public abstract class DisposableObject : IDisposable
{
    /// <inheritdoc/>
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Libère les ressources de l'objet.
    /// </summary>
    /// <param name="disposing">true pour libérer les ressources managées et non managées ; false pour les seules ressources non managées.</param>
    protected virtual void Dispose(bool disposing)
    {
    }
}
