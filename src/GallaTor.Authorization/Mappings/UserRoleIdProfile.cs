/*
 * Converts the domain UserRoleId to and from UserRoleEntityKey field by field, UsrId to UserId and
 * RolId to RoleId; the reverse wraps each integer in UserId and RoleId before building UserRoleId.
 */
using GallaTor.Authorization.Entities;
using GallaTor.Domain.Authorization.StrongIds;
using GallaTor.Mapping;

namespace GallaTor.Authorization.Mappings;

public sealed class UserRoleIdProfile
    : MappingProfile<UserRoleId, UserRoleEntityKey>
{
    public UserRoleIdProfile()
        : base(ProfileMode.AutoMapBack)
    {
    }

    protected override UserRoleEntityKey ProcessMap(
        IMapper mapper,
        UserRoleId src)
        => new UserRoleEntityKey
        {
            UserId = src.UsrId,
            RoleId = src.RolId
        };

    protected override UserRoleId ProcessMapBack(
        IMapper mapper,
        UserRoleEntityKey src)
        => new UserRoleId(
            new UserId(src.UserId),
            new RoleId(src.RoleId));
}
