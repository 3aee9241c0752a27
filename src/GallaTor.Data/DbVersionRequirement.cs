/*
 * Kinds of database version requirement: at least, exactly, or at most.
 */
namespace GallaTor.Data;

public enum DbVersionRequirement
{
    RequireMinimumVersion,
    RequireExactVersion,
    RequireMaximumVersion
}
