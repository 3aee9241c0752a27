/*
 * Entity key for a user, carrying one integer Id.
 */
using GallaTor.Domain.Entities;

namespace GallaTor.Authorization.Entities;

public class UserEntityKey : IEntityKey
{
    public int Id { get; set; }
}
