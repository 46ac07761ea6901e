/*
 * Records a dated milestone of a capital program, linked by ProgramId with a navigation to the
 * program and ordered by SortOrder. It carries its own percent complete. Create starts it at 0
 * percent with no ActualDate, and UpdateProgress and Complete change progress and refresh
 * UpdatedAt.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// A milestone marker on a CapitalProgram, for Gantt-style rendering.
/// </summary>
public class CapitalProgramMilestone : BaseEntity, ITenantEntity
{
    public Guid ProgramId { get; private set; }
    public virtual CapitalProgram Program { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public DateTime PlannedDate { get; private set; }
    public DateTime? ActualDate { get; private set; }

    /// <summary>0..100.</summary>
    public int PctComplete { get; private set; }

    public int SortOrder { get; private set; }

    public Guid OrganizationId { get; set; }

    private CapitalProgramMilestone() { }

    public static CapitalProgramMilestone Create(
        Guid organizationId,
        Guid programId,
        string name,
        DateTime plannedDate,
        int sortOrder = 0)
    {
        // Only the name is checked; the planned date and sort order are taken as given, and
        // sortOrder defaults to 0.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));

        return new CapitalProgramMilestone
        {
            OrganizationId = organizationId,
            ProgramId = programId,
            Name = name.Trim(),
            PlannedDate = plannedDate,
            SortOrder = sortOrder,
            PctComplete = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateProgress(int pctComplete)
    {
        if (pctComplete < 0 || pctComplete > 100) throw new ArgumentException("PctComplete must be in [0, 100]", nameof(pctComplete));
        PctComplete = pctComplete;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Complete(DateTime? actualDate = null)
    {
        // No prior state is checked, so calling Complete again replaces ActualDate. A later
        // UpdateProgress can lower PctComplete while ActualDate stays set.
        PctComplete = 100;
        ActualDate = actualDate ?? DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
