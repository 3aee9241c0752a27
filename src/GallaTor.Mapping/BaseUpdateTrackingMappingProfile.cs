using GallaTor.Domain.DataModels;
using GallaTor.Domain.Entities;

namespace GallaTor.Mapping;

/// <summary>
/// Une classe de base pour les entités ouvertes en mode <see cref="GallaTor.Domain.Repositories.RepositoryOperations.UPDATE"/>
/// qui implémentent <see cref="IUpdateTrackingEntity"/> et <see cref="IUpdateTrackingDataModel"/>.
/// </summary>
/// <typeparam name="TEntity">Type des entités qui implémentent <see cref="IUpdateTrackingEntity"/>.</typeparam>
/// <typeparam name="TDataModel">Type des modèles de données qui implémentent <see cref="IUpdateTrackingDataModel"/>.</typeparam>
/// <remarks>Constructeur.</remarks>
/// <param name="mode">Le mode d'ouverture.</param>
public abstract class BaseUpdateTrackingMappingProfile<TEntity, TDataModel>(ProfileMode mode)
    : MappingProfile<TEntity, TDataModel>(mode)
    where TEntity : class, IUpdateTrackingEntity
    where TDataModel : class, IUpdateTrackingDataModel
{
    #region Méthodes

    /// <summary>
    /// Ajoute des propriétés des entités s'il s'agit d'une mise à jour ou d'une recherche, automatique UCre, DCre, UMaj, DMaj.
    /// </summary>
    /// <param name="src">La donnée (Data-Model) source.</param>
    /// <param name="dest">La donnée (Entity) de destination.</param>
    protected void InternalMapUpdateTrackingFields(TDataModel src, TEntity dest)
    {
        // A null source or a missing creator leaves all four tracking fields on dest unchanged,
        // not just UCre.
        if (src == null || src.UserCreation == null) return;
        dest.UCre = src.UserCreation.UsrId;
        dest.DCre = src.DateCreation;
        // UserModification is dereferenced without its own null check, so it must be set whenever
        // UserCreation is set.
        dest.UMaj = src.UserModification.UsrId;
        dest.DMaj = src.DateModification;
    }
    #endregion
}
