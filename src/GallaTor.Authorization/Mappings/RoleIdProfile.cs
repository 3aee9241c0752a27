/*
 * Two-way conversion between RoleId and RoleEntityKey: RolId becomes the key's Id, and the key's
 * Id becomes a new RoleId.
 */
using GallaTor.Authorization.Entities;
using GallaTor.Domain.Authorization.StrongIds;
using GallaTor.Mapping;

namespace GallaTor.Authorization.Mappings;

public sealed class RoleIdProfile : MappingProfile<RoleId, RoleEntityKey>
{
    public RoleIdProfile() : base(ProfileMode.Remap) { }
    protected override RoleEntityKey ProcessMap(IMapper mapper, RoleId src) => new RoleEntityKey { Id = src.RolId };
    protected override RoleId ProcessMapBack(IMapper mapper, RoleEntityKey src) => new RoleId(src.Id);
}
