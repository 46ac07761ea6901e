/*
 * Follows one piece of rolling stock through a museum restoration, holding its schedule, four
 * money figures, scope, notes and milestone JSON. Create requires a name, description and scope,
 * and always begins in Planning status and the Assessment phase. Each Update or Set method
 * replaces one group of fields wholesale and refreshes UpdatedAt. Status and phase are set
 * independently of each other, and only UpdateStatus with Completed fills ActualCompletionDate.
 */
using NorraTia.Domain.Enums.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Maintenance;

/// <summary>
/// A restoration project for a museum or heritage organization, tracking a piece of rolling stock
/// through assessment, planning, restoration, and interpretation phases.
/// </summary>
public class RestorationProject : BaseEntity, ITenantEntity
{
    // ITenantEntity
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid EquipmentId { get; private set; }
    public virtual RollingStock Equipment { get; private set; } = null!;

    public string ProjectName { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public RestorationProjectStatus Status { get; private set; }
    public RestorationPhase CurrentPhase { get; private set; }

    public DateTime StartDate { get; private set; }
    public DateTime? EstimatedCompletionDate { get; private set; }
    public DateTime? ActualCompletionDate { get; private set; }

    // Budget
    public decimal EstimatedCost { get; private set; }
    /// <summary>
    /// Actual cost, donations and grants start at decimal's default of 0 and change only through
    /// UpdateBudget.
    /// </summary>
    public decimal ActualCost { get; private set; }
    public decimal DonationsReceived { get; private set; }
    public decimal GrantsReceived { get; private set; }

    public Guid ProjectManagerId { get; private set; }

    public string ScopeOfWork { get; private set; } = string.Empty;
    public string? ProgressNotes { get; private set; }

    // JSON string of milestone definitions: [{ name, targetDate, completedDate, status }]
    public string? MilestonesJson { get; private set; }

    // Navigation
    public virtual ICollection<MaintenanceRecord> MaintenanceRecords { get; private set; } = new List<MaintenanceRecord>();
    /// <summary>
    /// Initialised to an empty list, so a new, unloaded project reports no photos instead of null.
    /// </summary>
    public virtual ICollection<RestorationPhoto> Photos { get; private set; } = new List<RestorationPhoto>();

    // EF Core
    private RestorationProject() { }

    public static RestorationProject Create(
        Guid organizationId,
        Guid equipmentId,
        string projectName,
        string description,
        DateTime startDate,
        Guid projectManagerId,
        string scopeOfWork,
        decimal estimatedCost = 0m,
        DateTime? estimatedCompletionDate = null)
    {
        if (string.IsNullOrWhiteSpace(projectName))
            throw new ArgumentException("Project name is required", nameof(projectName));
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description is required", nameof(description));
        if (string.IsNullOrWhiteSpace(scopeOfWork))
            throw new ArgumentException("Scope of work is required", nameof(scopeOfWork));

        // estimatedCost defaults to 0 and is not checked for sign, and the completion estimate may
        // be null.
        return new RestorationProject
        {
            OrganizationId = organizationId,
            EquipmentId = equipmentId,
            ProjectName = projectName,
            Description = description,
            Status = RestorationProjectStatus.Planning,
            CurrentPhase = RestorationPhase.Assessment,
            StartDate = startDate,
            EstimatedCompletionDate = estimatedCompletionDate,
            EstimatedCost = estimatedCost,
            ProjectManagerId = projectManagerId,
            ScopeOfWork = scopeOfWork,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateDetails(string projectName, string description, string scopeOfWork)
    {
        // Each argument is checked for null only, and fields are assigned in order, so a null
        // scope throws after name and description are already replaced.
        ProjectName = projectName ?? throw new ArgumentException("Project name is required", nameof(projectName));
        Description = description ?? throw new ArgumentException("Description is required", nameof(description));
        ScopeOfWork = scopeOfWork ?? throw new ArgumentException("Scope of work is required", nameof(scopeOfWork));
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateStatus(RestorationProjectStatus status)
    {
        Status = status;
        // Setting Completed stamps the current UTC time on every call, so repeating it moves the
        // date; switching to another status keeps any earlier completion date.
        if (status == RestorationProjectStatus.Completed)
            ActualCompletionDate = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Any phase may be set, including an earlier one; the method does not compare it with
    /// CurrentPhase or Status.
    /// </summary>
    public void AdvancePhase(RestorationPhase phase)
    {
        CurrentPhase = phase;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// All four figures are replaced together, so a caller changing one must pass the current
    /// values of the other three.
    /// </summary>
    public void UpdateBudget(decimal estimatedCost, decimal actualCost, decimal donationsReceived, decimal grantsReceived)
    {
        EstimatedCost = estimatedCost;
        ActualCost = actualCost;
        DonationsReceived = donationsReceived;
        GrantsReceived = grantsReceived;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The string is stored as given, with no JSON parsing or validation.
    /// </summary>
    public void UpdateMilestones(string milestonesJson)
    {
        MilestonesJson = milestonesJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateProgressNotes(string notes)
    {
        ProgressNotes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A null estimatedCompletionDate clears any existing estimate, and the start date is not
    /// compared with it.
    /// </summary>
    public void UpdateTimeline(DateTime startDate, DateTime? estimatedCompletionDate)
    {
        StartDate = startDate;
        EstimatedCompletionDate = estimatedCompletionDate;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetProjectManager(Guid projectManagerId)
    {
        ProjectManagerId = projectManagerId;
        UpdatedAt = DateTime.UtcNow;
    }
}
