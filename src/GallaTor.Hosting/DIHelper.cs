using Microsoft.Extensions.DependencyInjection;

namespace GallaTor.Hosting;

/// <summary>
/// Outils d'injection de dépendances.
/// </summary>
public static class DIHelper
{
    private static readonly IServiceProvider EmptyServiceProvider = new ServiceCollection().BuildServiceProvider();

    /// <summary>
    /// Un fournisseur de services qui ne fournit aucun service.
    /// </summary>
    public static IServiceProvider GetEmptyServiceProvider() => EmptyServiceProvider;
}
