/*
 * Converts between the domain UserId and UserEntityKey: ProcessMap copies UsrId into Id, and, with
 * the profile in AutoMapBack mode, ProcessMapBack wraps Id in a new UserId.
 */
using GallaTor.Authorization.Entities;
using GallaTor.Domain.Authorization.StrongIds;
using GallaTor.Mapping;

namespace GallaTor.Authorization.Mappings;

public sealed class UserIdProfile
    : MappingProfile<UserId, UserEntityKey>
{
    public UserIdProfile()
        : base(ProfileMode.AutoMapBack)
    {
    }

    protected override UserEntityKey ProcessMap(
        IMapper mapper,
        UserId src)
        => new UserEntityKey
        {
            Id = src.UsrId
        };

    protected override UserId ProcessMapBack(
        IMapper mapper,
        UserEntityKey src)
        => new UserId(src.Id);
}
