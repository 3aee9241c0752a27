namespace GallaTor.Data
{
    /// <summary>
    /// Identifiant unique d'une base de données enregistrée dans le <see cref="DBStore"/>.
    /// </summary>
    /// <param name="Id">Le code de la base de données.</param>
    public sealed record DBId(string Id)
    {
        /// <summary>
        /// Aucune base de données.
        /// </summary>
        public static readonly DBId None = new(string.Empty);

        /// <summary>
        /// Le libellé de la base de données pour les messages.
        /// </summary>
        public string ToLitteralString() => $"DBId '{Id}'";
    }
}
