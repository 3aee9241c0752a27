namespace GallaTor.Data;

/// <summary>
/// Shrinking mode decision: do we shrink, what mode?.
/// </summary>
public enum DatabaseShrinkMode
{
    /// <summary>
    /// None is the zero value, so an unset mode means no shrink.
    /// </summary>
    None,
    Full,
    DataOnly,
    LogOnly
}
