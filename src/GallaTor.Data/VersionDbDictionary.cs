namespace GallaTor.Data
{
    /// <summary>
    /// La version courante de chaque base de données connue.
    /// </summary>
    public sealed class VersionDbDictionary : Dictionary<DBId, VersionDb>
    {
    }
}
