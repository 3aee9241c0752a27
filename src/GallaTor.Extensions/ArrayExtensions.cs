namespace GallaTor.Extensions;

/// <summary>
/// Extensions des tableaux.
/// </summary>
public static class ArrayExtensions
{
    /// <summary>
    /// Retourne un nouveau tableau : les valeurs données, puis celles du tableau.
    /// </summary>
    public static object[] JoinBefore(this object[] array, params object[] values)
    {
        return [.. values, .. array];
    }
}
