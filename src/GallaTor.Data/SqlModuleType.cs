/*
 * Kind of module a SqlCheckCommand checks; Unknown is the zero default.
 */
namespace GallaTor.Data;

public enum SqlModuleType
{
    Unknown,
    Procedure,
    View,
    Function
}
