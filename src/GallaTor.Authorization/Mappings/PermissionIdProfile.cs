/*
 * Converts between PermissionId and PermissionEntityKey in both directions: forward copies PermId
 * into the key's Id, and back constructs a new PermissionId from that Id.
 */
using GallaTor.Authorization.Entities;
using GallaTor.Domain.Authorization.StrongIds;
using GallaTor.Mapping;

namespace GallaTor.Authorization.Mappings;

public sealed class PermissionIdProfile : MappingProfile<PermissionId, PermissionEntityKey>
{
    public PermissionIdProfile() : base(ProfileMode.Remap) { }
    protected override PermissionEntityKey ProcessMap(IMapper mapper, PermissionId src) => new PermissionEntityKey { Id = src.PermId };
    protected override PermissionId ProcessMapBack(IMapper mapper, PermissionEntityKey src) => new PermissionId(src.Id);
}
