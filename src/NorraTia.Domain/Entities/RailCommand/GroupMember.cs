/*
 * Holds one asset's place in a group as a 1-based position, a facing flag and optional notes, set
 * by Create and changed afterward only through the mutators below. Each mutator validates before
 * assigning, so a rejected call leaves the member unchanged, and stamps UpdatedAt on success.
 * Remove only fills the deletion fields and does not detach the member from anything.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// One member of an ordered group composition (e.g. the cars of a train).
/// Position is 1-based. FacingDirection is 0 when facing forward and 1 when reversed.
/// </summary>
public class GroupMember : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid GroupId { get; private set; }
    public Guid AssetId { get; private set; }
    public int Position { get; private set; }
    /// <summary>
    /// Create maps facingForward true to 0 and false to 1, and FlipFacing toggles between those two
    /// values.
    /// </summary>
    public byte FacingDirection { get; private set; } // 0 = forward, 1 = reversed
    public DateTime AddedAt { get; private set; }
    public string? Notes { get; private set; }

    private GroupMember() { }

    public static GroupMember Create(
        Guid organizationId,
        Guid groupId,
        Guid assetId,
        int position,
        bool facingForward,
        string? notes = null)
    {
        if (position < 1)
            throw new ArgumentOutOfRangeException(nameof(position), position, "Position is 1-based.");
        if (notes is not null && notes.Length > 500)
            throw new ArgumentException("Notes max 500 chars.", nameof(notes));

        // AddedAt and CreatedAt each read DateTime.UtcNow separately, so the two can differ by a
        // tick.
        return new GroupMember
        {
            OrganizationId = organizationId,
            GroupId = groupId,
            AssetId = assetId,
            Position = position,
            FacingDirection = facingForward
                ? (byte)0
                : (byte)1,
            AddedAt = DateTime.UtcNow,
            Notes = notes,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Only this member's Position changes here, and other members of the group are not renumbered.
    /// </summary>
    public void MoveToPosition(int newPosition)
    {
        if (newPosition < 1)
            throw new ArgumentOutOfRangeException(nameof(newPosition), newPosition, "Position is 1-based.");
        Position = newPosition;
        UpdatedAt = DateTime.UtcNow;
    }

    public void FlipFacing()
    {
        // Any value other than 0 becomes 0, so a stored 1 flips to 0 and back to 1 on the next
        // call.
        FacingDirection = FacingDirection == 0
            ? (byte)1
            : (byte)0;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetNotes(string? notes)
    {
        if (notes is not null && notes.Length > 500)
            throw new ArgumentException("Notes max 500 chars.", nameof(notes));
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Remove(string deletedBy)
    {
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
        UpdatedAt = DateTime.UtcNow;
    }
}
