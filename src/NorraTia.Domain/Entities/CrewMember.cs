/*
 * Models a tenant-scoped crew member whose status moves between Available, OnDuty and OffDuty
 * through the assignment hooks, and whose role and territory qualifications are kept as string
 * lists. Create validates and trims the name and callsign, starts the member as Available, and
 * stores each role by its enum name. OnAssigned sets OnDuty and records the assignment and
 * throttle, and OnReleased clears both and sets OffDuty, so the two bracket an assignment.
 * Qualification lookups compare case-insensitively, so a stored name matches whatever casing it
 * was saved with.
 */
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A crew member available for assignment in the Rail Command Center.
/// Seniority data is tracked at the domain level so roster management
/// and seniority auditing can build on it.
/// </summary>
public class CrewMember : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public string Name { get; private set; } = string.Empty;
    public string Callsign { get; private set; } = string.Empty;

    /// <summary>Seniority date — the date the crew member's seniority takes effect.</summary>
    public DateTime? SeniorityDate { get; private set; }

    public CrewStatus Status { get; private set; }

    /// <summary>Roles this crew member is qualified to fill (see <see cref="CrewRole"/>).</summary>
    public List<string> QualifiedRoles { get; private set; } = new();

    /// <summary>Territories (e.g., branch lines, yards) the crew member is qualified to work.</summary>
    public List<string> QualifiedTerritories { get; private set; } = new();

    /// <summary>Throttle currently claimed via the throttle-claim API.</summary>
    public Guid? ConnectedThrottleId { get; private set; }

    /// <summary>Current active assignment (UserOnDuty, etc.), if any.</summary>
    public Guid? ActiveAssignmentId { get; private set; }

    /// <summary>Optional link to the tenant user account.</summary>
    public Guid? UserId { get; private set; }

    public string? Notes { get; private set; }

    public virtual ICollection<CrewAssignment> Assignments { get; private set; } = new List<CrewAssignment>();

    private CrewMember() { }

    public static CrewMember Create(
        Guid organizationId,
        string name,
        string callsign,
        IEnumerable<CrewRole>? qualifiedRoles = null,
        IEnumerable<string>? qualifiedTerritories = null,
        DateTime? seniorityDate = null,
        Guid? userId = null,
        string? notes = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(callsign)) throw new ArgumentException("Callsign is required", nameof(callsign));

        var member = new CrewMember
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Callsign = callsign.Trim(),
            SeniorityDate = seniorityDate,
            UserId = userId,
            Notes = notes,
            Status = CrewStatus.Available
        };

        if (qualifiedRoles is not null)
        {
            // Roles are stored as role.ToString(), so a CrewRole member named Engineer becomes
            // "Engineer"; duplicates in the input are added as many times as they appear, unlike
            // in AddQualifiedRole.
            foreach (var role in qualifiedRoles) member.QualifiedRoles.Add(role.ToString());
        }

        if (qualifiedTerritories is not null)
        {
            // Blank or whitespace-only territory entries are skipped and the rest trimmed, so "
            // Yard A " is stored as "Yard A".
            foreach (var t in qualifiedTerritories.Where(t => !string.IsNullOrWhiteSpace(t)))
                member.QualifiedTerritories.Add(t.Trim());
        }

        return member;
    }

    public void UpdateProfile(string name, string callsign, string? notes = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(callsign)) throw new ArgumentException("Callsign is required", nameof(callsign));

        Name = name.Trim();
        Callsign = callsign.Trim();
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ChangeStatus(CrewStatus newStatus)
    {
        // Returning early on an unchanged status leaves UpdatedAt untouched.
        if (Status == newStatus) return;
        Status = newStatus;
        UpdatedAt = DateTime.UtcNow;
    }

    public void OnAssigned(Guid assignmentId, Guid? throttleId = null)
    {
        // Overwrites any earlier assignment and throttle without checking the current status, and
        // a null throttleId clears a previously connected throttle.
        Status = CrewStatus.OnDuty;
        ActiveAssignmentId = assignmentId;
        ConnectedThrottleId = throttleId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void OnReleased()
    {
        // Release goes to OffDuty rather than Available, so IsAvailableForAssignment stays false
        // until ChangeStatus(CrewStatus.Available) is called.
        Status = CrewStatus.OffDuty;
        ActiveAssignmentId = null;
        ConnectedThrottleId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AddQualifiedRole(CrewRole role)
    {
        var roleName = role.ToString();
        // The case-insensitive check keeps this method from adding a second copy, and UpdatedAt
        // only changes when a role is actually added.
        if (!QualifiedRoles.Contains(roleName, StringComparer.OrdinalIgnoreCase))
        {
            QualifiedRoles.Add(roleName);
            UpdatedAt = DateTime.UtcNow;
        }
    }

    public void RemoveQualifiedRole(CrewRole role)
    {
        var roleName = role.ToString();
        // RemoveAll drops every matching entry regardless of casing, including any duplicates that
        // Create stored.
        var removed = QualifiedRoles.RemoveAll(r => string.Equals(r, roleName, StringComparison.OrdinalIgnoreCase));
        if (removed > 0) UpdatedAt = DateTime.UtcNow;
    }

    public bool IsQualifiedFor(CrewRole role) =>
        QualifiedRoles.Contains(role.ToString(), StringComparer.OrdinalIgnoreCase);

    public bool IsQualifiedForTerritory(string territory)
    {
        // A blank territory always yields false; otherwise matching ignores case, so "yard a"
        // matches a stored "Yard A".
        return !string.IsNullOrWhiteSpace(territory) && QualifiedTerritories.Contains(territory, StringComparer.OrdinalIgnoreCase);
    }

    public bool IsAvailableForAssignment => Status == CrewStatus.Available;
}
