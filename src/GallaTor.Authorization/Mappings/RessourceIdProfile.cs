/*
 * Maps a RessourceId to a RessourceEntityKey by copying RessId into Id, and maps the key back by
 * passing its Id to the RessourceId constructor.
 */
using GallaTor.Authorization.Entities;
using GallaTor.Domain.Authorization.StrongIds;
using GallaTor.Mapping;

namespace GallaTor.Authorization.Mappings;

public sealed class RessourceIdProfile : MappingProfile<RessourceId, RessourceEntityKey>
{
    public RessourceIdProfile() : base(ProfileMode.Remap) { }
    protected override RessourceEntityKey ProcessMap(IMapper mapper, RessourceId src) => new RessourceEntityKey { Id = src.RessId };
    protected override RessourceId ProcessMapBack(IMapper mapper, RessourceEntityKey src) => new RessourceId(src.Id);
}
