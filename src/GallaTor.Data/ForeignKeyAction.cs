/*
 * Referential actions for a foreign key, with explicit values zero to three.
 */
namespace GallaTor.Data;

public enum ForeignKeyAction
{
    NoAction = 0,
    Cascade = 1,
    SetNull = 2,
    SetDefaut = 3
}
