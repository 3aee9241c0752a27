using System.Reflection;

namespace GallaTor.Extensions;

/// <summary>
/// Extensions des assemblies.
/// </summary>
public static class AssemblyExtensions
{
    /// <summary>
    /// Charge les assemblies .NET du dossier de l'assembly dont le nom de fichier correspond à l'un des filtres (ex: "*.*", "MonAppli*.dll").
    /// Les fichiers qui ne sont pas des assemblies .NET chargeables (bibliothèques natives, ...) sont ignorés.
    /// </summary>
    public static IEnumerable<Assembly> GetSameDirectoryAssemblies(this Assembly assembly, params string[] filters)
    {
        string directory = Path.GetDirectoryName(assembly.Location) ?? AppContext.BaseDirectory;
        var assemblies = new List<Assembly>();

        foreach (string file in filters.SelectMany(filter => Directory.EnumerateFiles(directory, filter)).Distinct())
        {
            string extension = Path.GetExtension(file);
            if (!extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                assemblies.Add(Assembly.Load(AssemblyName.GetAssemblyName(file)));
            }
            catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or FileNotFoundException)
            {
                // Bibliothèque native ou assembly non chargeable : ignorée.
            }
        }

        return assemblies;
    }

    /// <summary>
    /// Le nom court de l'assembly, suivi de sa version si demandé.
    /// </summary>
    public static string GetCompactName(this Assembly assembly, bool withVersion)
    {
        AssemblyName name = assembly.GetName();
        return withVersion ? $"{name.Name} {name.Version}" : name.Name ?? string.Empty;
    }

    /// <summary>
    /// Les classes de l'assembly qui dérivent de <typeparamref name="T"/> ou l'implémentent.
    /// </summary>
    public static IEnumerable<Type> DiscoverClasses<T>(this Assembly assembly)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Certains types dépendent d'assemblies absentes : seuls les types chargés sont examinés.
            types = [.. ex.Types.OfType<Type>()];
        }

        return types.Where(type => type.IsClass && type != typeof(T) && typeof(T).IsAssignableFrom(type));
    }
}
