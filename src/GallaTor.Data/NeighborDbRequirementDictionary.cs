/*
 * Named Dictionary of NeighborDbRequirement keyed by DBId; adds no members.
 */
using System.Collections.Generic;

namespace GallaTor.Data
{
    internal sealed class NeighborDbRequirementDictionary : Dictionary<DBId, NeighborDbRequirement>
    {
    }
}
