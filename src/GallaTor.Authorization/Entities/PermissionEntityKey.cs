/*
 * Entity key for a permission, carrying one integer Id.
 */
using GallaTor.Domain.Entities;

namespace GallaTor.Authorization.Entities;

public class PermissionEntityKey : IEntityKey
{
    public int Id { get; set; }
}
