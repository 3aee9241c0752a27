using System.Net;
using GallaTor.Domain.Entities;
using GallaTor.Domain.Primitives;
using GallaTor.Domain.Repositories;

namespace GallaTor.Domain.Errors;

/// <summary>
/// Classe utilitaire pour les messages d'erreurs dans le domaine.
/// </summary>
public static class EntityErrors
{
    #region Méthodes

    /// <summary>
    /// <para>
    /// Crée un résultat d'échec avec un message d'erreur type à utiliser lors d'erreurs
    /// pendant la mise à jour d'une entité sans clé primaire connue.
    /// </para>
    /// <code>"La mise à jour (UPDATE) d'une entité issue de la base de données de type 'Produit' a échouée."</code>
    /// </summary>
    /// <typeparam name="TEntity">Une entité du domaine.</typeparam>
    /// <param name="op">L'opération qui produit le message.</param>
    /// <param name="entity">L'entité concernée.</param>
    /// <returns>Une erreur technique.</returns>
    public static Erreur SaveError<TEntity>(RepositoryOperations op, TEntity entity)
        where TEntity : IEntity
    {
        // With no id, BuildMessage uses the wording for an entity without a known key.
        return BuildMessage(op, entity);
    }

    /// <summary>
    /// <para>
    /// Crée un résultat d'échec avec un message d'erreur type à utiliser lors d'erreurs
    /// pendant la mise à jour d'une entité dont la clé primaire est connue.
    /// </para>
    /// <code>"La mise à jour (UPDATE) de l'entité issue de la base données de type 'Produit' identifiée '1234' a échouée."</code>
    /// </summary>
    /// <typeparam name="TEntity">Une entité du domaine.</typeparam>
    /// <typeparam name="TKey">L'entité sert de id à une entité dans la base de données.</typeparam>
    /// <param name="op">L'opération qui produit le message.</param>
    /// <param name="entity">L'entité concernée.</param>
    /// <param name="id">La clé de l'entité dans la base de données.</param>
    /// <returns>Une erreur technique.</returns>
    public static Erreur SaveError<TEntity, TKey>(RepositoryOperations op, TEntity entity, TKey id)
        where TEntity : IEntity
        where TKey : IEntityKey
    {
        // The key is boxed to object. A null key falls back to the keyless wording.
        return BuildMessage(op, entity, id);
    }

    private static Erreur BuildMessage<TEntity>(RepositoryOperations op, TEntity entity, object? id = null)
        where TEntity : IEntity
    {
        // The runtime type is used, so a derived entity reports its own name rather than TEntity.
        // A null entity throws NullReferenceException here.
        var entityTypeName = entity.GetType().Name;
        var entityFullTypeName = entity.GetType().FullName;
        // The operation is printed by its enum name, e.g. "(INSERT)", inside the same "mise à
        // jour" sentence. The id is formatted with its ToString().
        var description = id == null
            ? $"La mise à jour ({op}) d'une entité issue de la base de données de type '{entityTypeName}' a échouée."
            : $"La mise à jour ({op}) de l'entité issue de la base données de type '{entityTypeName}' identifiée '{id}' a échouée.";
        // The error code is the full type name plus ":SaveError", e.g. "Shop.Produit:SaveError".
        // Every such error is reported with HTTP 400.
        return Erreur.CreateAppError(entityFullTypeName + ":SaveError", description, HttpStatusCode.BadRequest);
    }
    #endregion
}
