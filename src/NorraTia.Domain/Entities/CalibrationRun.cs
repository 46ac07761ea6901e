/*
 * A per-tenant record of one calibration run on a rolling stock item, holding the organization,
 * the rolling stock id, a free-text method label and when it ran. Create stores the values exactly
 * as given and stamps CreatedAt with the current UTC time.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class CalibrationRun : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; private set; }
    public string Method { get; private set; } = default!;
    public DateTime RunAt { get; private set; }

    private CalibrationRun() { }

    public static CalibrationRun Create(Guid organizationId, Guid rollingStockId, string method, DateTime runAt)
        => new()
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            Method = method,
            RunAt = runAt,
            CreatedAt = DateTime.UtcNow
        };
}
