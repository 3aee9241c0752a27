/*
 * Lists two database kinds as enum values: SqlServer and Sqlite.
 */
namespace GallaTor.Data;

public enum DatabaseType
{
    SqlServer,
    Sqlite
}
