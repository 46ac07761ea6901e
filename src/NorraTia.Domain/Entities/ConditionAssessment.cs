/*
 * Records a dated grading of one rolling-stock item within an organization: an overall grade,
 * separate mechanical, cosmetic and operational grades, the era, who assessed it, and optional
 * notes and JSON text. Create validates the item id and the assessment time, then normalises the
 * optional inputs. Apart from OrganizationId, every value is set only through Create.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class ConditionAssessment : BaseEntity, ITenantEntity
{
    /// <summary>
    /// The only property with a public setter, so it is the only one that can be reassigned after
    /// creation.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; private set; }
    public RailroadEra Era { get; private set; }
    public DateTime AssessedAt { get; private set; }
    public Guid? AssessedByCertificationId { get; private set; }
    public string? AssessedByName { get; private set; }

    public ConditionGrade OverallGrade { get; private set; }
    public ConditionGrade MechanicalGrade { get; private set; }
    public ConditionGrade CosmeticGrade { get; private set; }
    public ConditionGrade OperationalGrade { get; private set; }

    public string? AssessmentNotes { get; private set; }
    public string? PhotoUrisJson { get; private set; }
    public string? RegulatoryCompliancePointsJson { get; private set; }

    private ConditionAssessment() { }

    public static ConditionAssessment Create(
        Guid organizationId,
        Guid rollingStockId,
        RailroadEra era,
        DateTime assessedAt,
        ConditionGrade overallGrade,
        ConditionGrade mechanicalGrade,
        ConditionGrade cosmeticGrade,
        ConditionGrade operationalGrade,
        Guid? assessedByCertificationId = null,
        string? assessedByName = null,
        string? assessmentNotes = null,
        string? photoUrisJson = null,
        string? regulatoryCompliancePointsJson = null,
        string? createdBy = null)
    {
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("RollingStockId is required", nameof(rollingStockId));
        // Allows five minutes of slack past the current UTC time: now plus 3 minutes passes, now
        // plus 6 minutes throws. The comparison uses raw ticks and ignores DateTime.Kind.
        if (assessedAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("AssessedAt cannot be in the future", nameof(assessedAt));

        // organizationId is not validated. An empty Guid for the certification id is stored as
        // null, and blank optional strings become null while the rest are trimmed. The JSON fields
        // are kept as text and are not parsed.
        return new ConditionAssessment
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            Era = era,
            AssessedAt = assessedAt,
            AssessedByCertificationId =
                assessedByCertificationId.HasValue && assessedByCertificationId.Value != Guid.Empty
                    ? assessedByCertificationId
                    : null,
            AssessedByName = NormaliseOptional(assessedByName),
            OverallGrade = overallGrade,
            MechanicalGrade = mechanicalGrade,
            CosmeticGrade = cosmeticGrade,
            OperationalGrade = operationalGrade,
            AssessmentNotes = NormaliseOptional(assessmentNotes),
            PhotoUrisJson = NormaliseOptional(photoUrisJson),
            RegulatoryCompliancePointsJson = NormaliseOptional(regulatoryCompliancePointsJson),
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, otherwise the trimmed text: "  Smith
    /// " becomes "Smith".
    /// </summary>
    private static string? NormaliseOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
