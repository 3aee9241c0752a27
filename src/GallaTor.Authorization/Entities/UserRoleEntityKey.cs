/*
 * Composite entity key that pairs a user Id with a role Id.
 */
using GallaTor.Domain.Entities;

namespace GallaTor.Authorization.Entities;

public class UserRoleEntityKey : IEntityKey
{
    public int UserId { get; set; }
    public int RoleId { get; set; }
}
