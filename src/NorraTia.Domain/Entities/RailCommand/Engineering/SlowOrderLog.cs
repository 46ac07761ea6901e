/*
 * Records one speed restriction on a layout edge from issue to end. Create checks the speeds and
 * length and starts every order as Active, with IssuedAt defaulting to now. Lift and Supersede are
 * the only exits, and each requires Active, so an order ends once. Both write the end time into
 * LiftedAt, and Status tells which exit happened.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// Lifecycle and actuals of a TSO/AV slow order.
/// </summary>
public class SlowOrderLog : BaseEntity, ITenantEntity
{
    public Guid LayoutId { get; private set; }

    public Guid EdgeId { get; private set; }
    public virtual LayoutGraphEdge Edge { get; private set; } = null!;

    public int RestrictedSpeedMph { get; private set; }
    public int NormalSpeedMph { get; private set; }
    public decimal AffectedLengthFt { get; private set; }

    public SlowOrderCause Cause { get; private set; }
    public SlowOrderStatus Status { get; private set; }

    public DateTime IssuedAt { get; private set; }
    public DateTime? LiftedAt { get; private set; }
    public Guid? IssuedByUserId { get; private set; }
    public string? Reason { get; private set; }

    public Guid OrganizationId { get; set; }

    private SlowOrderLog() { }

    public static SlowOrderLog Create(
        Guid organizationId,
        Guid layoutId,
        Guid edgeId,
        int restrictedSpeedMph,
        int normalSpeedMph,
        decimal affectedLengthFt,
        SlowOrderCause cause,
        DateTime? issuedAt = null,
        Guid? issuedByUserId = null,
        string? reason = null)
    {
        if (restrictedSpeedMph < 0) throw new ArgumentException("RestrictedSpeedMph must be >= 0", nameof(restrictedSpeedMph));
        if (normalSpeedMph <= 0) throw new ArgumentException("NormalSpeedMph must be > 0", nameof(normalSpeedMph));
        // Together these checks require 0 <= restricted < normal. For example, normal 40 with
        // restricted 10 passes, restricted 40 or 45 throws, and restricted 0 is allowed.
        if (restrictedSpeedMph >= normalSpeedMph) throw new ArgumentException("RestrictedSpeedMph must be below NormalSpeedMph", nameof(restrictedSpeedMph));
        // A zero affected length is accepted.
        if (affectedLengthFt < 0) throw new ArgumentException("AffectedLengthFt must be >= 0", nameof(affectedLengthFt));

        // A blank or whitespace reason is stored as null; any other reason is trimmed.
        return new SlowOrderLog
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            EdgeId = edgeId,
            RestrictedSpeedMph = restrictedSpeedMph,
            NormalSpeedMph = normalSpeedMph,
            AffectedLengthFt = affectedLengthFt,
            Cause = cause,
            Status = SlowOrderStatus.Active,
            IssuedAt = issuedAt ?? DateTime.UtcNow,
            IssuedByUserId = issuedByUserId,
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Lift(DateTime? liftedAt = null)
    {
        if (Status != SlowOrderStatus.Active)
            throw new InvalidOperationException("Only an active slow order can be lifted");
        Status = SlowOrderStatus.Lifted;
        // The lift time is taken as given and is not checked against IssuedAt.
        LiftedAt = liftedAt ?? DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Supersede(DateTime? supersededAt = null)
    {
        if (Status != SlowOrderStatus.Active)
            throw new InvalidOperationException("Only an active slow order can be superseded");
        Status = SlowOrderStatus.Superseded;
        // No reference to a replacing order is stored; only the status and end time change.
        LiftedAt = supersededAt ?? DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
