namespace GallaTor.Data
{
    /// <summary>
    /// Version du schéma d'une base de données (ex: la classe Migrate0001To0002 passe de la version 1 à la version 2).
    /// </summary>
    /// <param name="Number">Le numéro de version.</param>
    public sealed record VersionDb(int Number) : IComparable<VersionDb>
    {
        /// <summary>
        /// Version inconnue : aucun nom de classe de migration ne la donne.
        /// </summary>
        public static readonly VersionDb None = new(-1);

        /// <summary>
        /// Lets a plain int stand for a version, as in AddNeighborDbRequirement(B.Id, 2) or {
        /// [B.Id] = 1 }.
        /// </summary>
        public static implicit operator VersionDb(int number) => new(number);

        /// <summary>
        /// The left operand must not be null: CompareTo is called on it.
        /// </summary>
        public static bool operator <(VersionDb left, VersionDb right) => left.CompareTo(right) < 0;

        public static bool operator >(VersionDb left, VersionDb right) => left.CompareTo(right) > 0;

        public static bool operator <=(VersionDb left, VersionDb right) => left.CompareTo(right) <= 0;

        public static bool operator >=(VersionDb left, VersionDb right) => left.CompareTo(right) >= 0;

        /// <summary>
        /// Every version sorts after null, and otherwise Number decides. So None (-1) sorts below
        /// every real version, e.g. None &lt; 1.
        /// </summary>
        public int CompareTo(VersionDb? other) => other is null ? 1 : Number.CompareTo(other.Number);

        /// <summary>
        /// Invariant culture gives "-1" for None and "3" for version 3 whatever the thread culture.
        /// </summary>
        public override string ToString() => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
