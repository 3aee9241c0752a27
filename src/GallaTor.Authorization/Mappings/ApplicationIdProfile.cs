/*
 * Converts between the ApplicationId strong identifier and its entity key: mapping copies AppId
 * into the key's Id, and mapping back wraps the key's Id in a new ApplicationId.
 */
using GallaTor.Authorization.Entities;
using GallaTor.Domain.Authorization.StrongIds;
using GallaTor.Mapping;

namespace GallaTor.Authorization.Mappings;

public sealed class ApplicationIdProfile : MappingProfile<ApplicationId, ApplicationEntityKey>
{
    public ApplicationIdProfile() : base(ProfileMode.Remap) { }
    protected override ApplicationEntityKey ProcessMap(IMapper mapper, ApplicationId src) => new ApplicationEntityKey { Id = src.AppId };
    protected override ApplicationId ProcessMapBack(IMapper mapper, ApplicationEntityKey src) => new ApplicationId(src.Id);
}
