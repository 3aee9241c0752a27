using GallaTor.Domain.DataModels;
using GallaTor.Domain.Entities;
using GallaTor.Mapping;

namespace GallaTor.Domain.Mapping;

/// <summary>
/// Base mapping profile that maps update tracking fields between DataModel and Entity
/// </summary>
/// <typeparam name="TEntity">The entity type that implements IUpdateTrackingEntity</typeparam>
/// <typeparam name="TDataModel">The data model type that implements IUpdateTrackingDataModel</typeparam>
public abstract class BaseUpdateTrackingMappingProfile<TEntity, TDataModel> : MappingProfile<TEntity, TDataModel>
    where TEntity : class, IUpdateTrackingEntity
    where TDataModel : class, IUpdateTrackingDataModel
{
    protected BaseUpdateTrackingMappingProfile(ProfileMode mode) : base(mode)
    {
    }

    /// <summary>
    /// Maps update tracking fields from DataModel to Entity
    /// </summary>
    protected void InternalMapUpdateTrackingFields(TDataModel src, TEntity dest)
    {
        // A null source or a missing creation user leaves all four tracking fields on the
        // destination untouched, so any values it already holds are kept.
        if (src == null || src.UserCreation == null)
        {
            return;
        }

        // The entity stores only the user ids, not the user objects.
        dest.UCre = src.UserCreation.UsrId;
        dest.DCre = src.DateCreation;
        dest.UMaj = src.UserModification.UsrId;
        dest.DMaj = src.DateModification;
    }
}
