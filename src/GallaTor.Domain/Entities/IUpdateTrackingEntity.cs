namespace GallaTor.Domain.Entities;

/// <summary>
/// Interface for entities that track update metadata (creation/modification)
/// Uses existing DCre/DMaj DateTime fields and UCre/UMaj user ID fields
/// </summary>
public interface IUpdateTrackingEntity
{
    /// <summary>
    /// Creator and last-updater user ids, each paired with its date field.
    /// </summary>
    int UCre { get; set; }
    DateTime DCre { get; set; }
    int UMaj { get; set; }
    DateTime DMaj { get; set; }
}
