namespace GallaTor.Domain.Entities;

/// <summary>
/// Une clé identifiant une entité du domaine.
/// </summary>
public interface IEntityKey;
