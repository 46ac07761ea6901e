/*
 * Links one power district to one edge by ID; Create stores both IDs unchecked, and no method here
 * changes them later.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class PowerDistrictEdge : BaseEntity
{
    public Guid PowerDistrictId { get; private set; }
    public Guid EdgeId { get; private set; }

    private PowerDistrictEdge() { }

    public static PowerDistrictEdge Create(Guid powerDistrictId, Guid edgeId)
    {
        return new PowerDistrictEdge
        {
            PowerDistrictId = powerDistrictId,
            EdgeId = edgeId,
            CreatedAt = DateTime.UtcNow
        };
    }
}
