/*
 * Reduces a composite user-role key to its RoleId and drops UserId; the profile is ForwardOnly and
 * defines no ProcessMapBack, so it offers no reverse mapping.
 */
using GallaTor.Authorization.Entities;
using GallaTor.Domain.Authorization.StrongIds;
using GallaTor.Mapping;

namespace GallaTor.Authorization.Mappings;

// Adapter from persistence to domain: Entity -> Domain
public sealed class UserRoleEntityKeyProfile
    : MappingProfile<UserRoleEntityKey, RoleId>
{
    public UserRoleEntityKeyProfile()
        : base(ProfileMode.ForwardOnly)
    {
    }

    protected override RoleId ProcessMap(
        IMapper mapper,
        UserRoleEntityKey src)
        => new RoleId(src.RoleId);
}
