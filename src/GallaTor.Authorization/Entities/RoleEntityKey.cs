/*
 * Entity key for a role, carrying one integer Id.
 */
using GallaTor.Domain.Entities;

namespace GallaTor.Authorization.Entities;

public class RoleEntityKey : IEntityKey
{
    public int Id { get; set; }
}
