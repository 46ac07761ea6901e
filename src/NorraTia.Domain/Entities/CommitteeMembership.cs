/*
 * Records one organization membership's seat on a club committee, with a free-text role, a join
 * time and an optional leave time. Create stamps JoinedAt and CreatedAt, and each later mutator
 * refreshes UpdatedAt. Leave closes the seat without removing the row, so IsActive checks both
 * LeftAt and the inherited DeletedAt.
 */
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class CommitteeMembership : BaseEntity
{
    public Guid CommitteeId { get; private set; }
    public Guid MembershipId { get; private set; }
    public string Role { get; private set; } = "Member";
    public DateTime JoinedAt { get; private set; }
    public DateTime? LeftAt { get; private set; }
    public string? Notes { get; private set; }

    public virtual ClubCommittee Committee { get; private set; } = null!;
    public virtual OrganizationMembership Membership { get; private set; } = null!;

    /// <summary>
    /// Private so that code builds instances through Create, while the attribute still lets JSON
    /// deserialization construct one.
    /// </summary>
    [JsonConstructor]
    private CommitteeMembership() { }

    /// <summary>
    /// Nothing is validated here: empty ids or a blank role are stored as given, and UpdatedAt is
    /// left unset.
    /// </summary>
    public static CommitteeMembership Create(
        Guid committeeId,
        Guid membershipId,
        string role = "Member",
        string? notes = null) => new CommitteeMembership
        {
            CommitteeId = committeeId,
            MembershipId = membershipId,
            Role = role,
            JoinedAt = DateTime.UtcNow,
            Notes = notes,
            CreatedAt = DateTime.UtcNow
        };

    public void UpdateRole(string role)
    {
        Role = role;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Nothing checks the prior state, so a second call overwrites LeftAt with the later time.
    /// </summary>
    public void Leave()
    {
        LeftAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateNotes(string? notes)
    {
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// True only while the seat has not been left and the row has not been soft-deleted.
    /// </summary>
    public bool IsActive => LeftAt == null && DeletedAt == null;
}
