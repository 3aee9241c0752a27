/*
 * Decides whether a type's name contains Migrate, four digits, To, four digits; the pattern is
 * unanchored, so Migrate0001To0002Extra matches while Migrate1To2 does not.
 */
using System.Text.RegularExpressions;

namespace GallaTor.Data
{
    internal sealed partial class MigrationClassValidator
    {
        [GeneratedRegex(@"Migrate\d{4}To\d{4}", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
        private static partial Regex MatchIfMigrationClass();

        public static bool IsMigrationClass(Type type)
        {
            ArgumentNullException.ThrowIfNull(type, nameof(type));
            return MatchIfMigrationClass().IsMatch(type.Name);
        }
    }
}
