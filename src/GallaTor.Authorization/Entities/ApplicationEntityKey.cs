/*
 * Entity key for an application, carrying one integer Id.
 */
using GallaTor.Domain.Entities;

namespace GallaTor.Authorization.Entities;

public class ApplicationEntityKey : IEntityKey
{
    public int Id { get; set; }
}
