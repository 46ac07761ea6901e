/*
 * Records one asset moving between groups as part of a movement event, for one organization.
 * Create is the only way to build one, and it checks that the source group, the destination group
 * and the destination position agree before anything is stored. AttachWaybill can link a waybill
 * afterwards.
 */
namespace NorraTia.Domain.Entities.RailCommand;

using NorraTia.SharedKernel;
using NorraTia.Domain.Enums.RailCommand;

public class AssetTransfer : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid MovementEventId { get; private set; }
    public Guid AssetId { get; private set; }
    public Guid? FromGroupId { get; private set; }
    public Guid? ToGroupId { get; private set; }
    public int? PositionInDestination { get; private set; }
    public AssetTransferReason Reason { get; private set; }
    public Guid? WaybillId { get; private set; }
    public string? Notes { get; private set; }

    private AssetTransfer() { }

    public static AssetTransfer Create(
        Guid organizationId,
        Guid movementEventId,
        Guid assetId,
        Guid? fromGroupId,
        Guid? toGroupId,
        int? positionInDestination,
        AssetTransferReason reason,
        string? notes = null)
    {
        // At least one side must be set. From only means the asset leaves a group, to only means
        // it is placed into one, and both means a move between groups.
        if (fromGroupId == null && toGroupId == null)
            throw new ArgumentException("AssetTransfer must move SOMETHING; both FromGroupId and ToGroupId are null.", nameof(fromGroupId));

        // A position and a destination must come together. For example, toGroupId set with
        // position 3 passes, toGroupId set with a null position throws, and a position with no
        // destination throws at the next check.
        if (toGroupId != null && positionInDestination == null)
            throw new ArgumentException("PositionInDestination is required when ToGroupId is set.", nameof(positionInDestination));

        if (toGroupId == null && positionInDestination != null)
            throw new ArgumentException("PositionInDestination must be null when ToGroupId is null.", nameof(positionInDestination));

        // Positions count from 1, so 0 or a negative value throws ArgumentOutOfRangeException.
        if (positionInDestination != null && positionInDestination < 1)
            throw new ArgumentOutOfRangeException(nameof(positionInDestination), positionInDestination, "Position is 1-based.");

        if (notes != null && notes.Length > 500)
            throw new ArgumentException("Notes max 500 chars.", nameof(notes));

        return new AssetTransfer
        {
            OrganizationId = organizationId,
            MovementEventId = movementEventId,
            AssetId = assetId,
            FromGroupId = fromGroupId,
            ToGroupId = toGroupId,
            PositionInDestination = positionInDestination,
            Reason = reason,
            Notes = notes,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces any waybill already attached, without checking the id.
    /// </summary>
    public void AttachWaybill(Guid waybillId)
    {
        WaybillId = waybillId;
    }
}
