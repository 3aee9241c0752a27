namespace GallaTor.Extensions;

/// <summary>
/// Extensions des types.
/// </summary>
public static class TypeExtensions
{
    /// <summary>
    /// Crée une instance du type avec son constructeur qui prend le fournisseur de services.
    /// </summary>
    public static object CreateInstance(this Type type, IServiceProvider serviceProvider)
    {
        return Activator.CreateInstance(type, serviceProvider)!;
    }
}
