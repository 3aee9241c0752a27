/*
 * Entity key for a Ressource, carrying one integer Id.
 */
using GallaTor.Domain.Entities;

namespace GallaTor.Authorization.Entities;

public class RessourceEntityKey : IEntityKey
{
    public int Id { get; set; }
}
