/*
 * Turns a ForeignKeyAction into its SQL referential action keyword, for example SetNull gives "SET
 * NULL"; any value outside the four listed, such as an undefined cast, throws
 * InvalidOperationException.
 */
using GallaTor.Extensions;

namespace GallaTor.Data
{
    public static class ForeignKeyHelper
    {
        public static string GiveSqlAction(ForeignKeyAction action)
        {
            return action switch
            {
                ForeignKeyAction.NoAction => "NO ACTION",
                ForeignKeyAction.Cascade => "CASCADE",
                ForeignKeyAction.SetNull => "SET NULL",
                ForeignKeyAction.SetDefaut => "SET DEFAULT",
                _ => throw new InvalidOperationException(CB_Data.ForeignKeyHelper_ActionNotSupported.ToFormatInvariant(action)),
            };
        }
    }
}
