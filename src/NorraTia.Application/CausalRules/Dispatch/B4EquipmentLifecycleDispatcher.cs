/*
 * Turns a successful rule evaluation into one equipment-lifecycle row. It finds a subject asset
 * from the directive or the triggering signal. The directive's action picks a bad order, a
 * maintenance record or a condition assessment, which is added and saved. The method returns 1
 * after a write and 0 when no subject id can be found.
 */
namespace NorraTia.Application.CausalRules.Dispatch;

using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Application.CausalRules.Triggers;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// <b>B4 — Equipment-lifecycle dispatcher.</b> A matched rule records a
/// <see cref="BadOrder"/>, a <see cref="MaintenanceRecord"/> or a field
/// <see cref="ConditionAssessment"/> against a rolling-stock / track-edge
/// subject (ADR-0175 §7.5). When no subject is resolvable the dispatcher
/// returns without writing (H5).
/// </summary>
public sealed class B4EquipmentLifecycleDispatcher : BridgeDispatcherBase
{
    /// <summary>
    /// This is the same entity-type string the causal event emitter sets on its signals, so a
    /// slow-order or red-track signal resolves its edge as the subject.
    /// </summary>
    private const string TrackEdgeEntityType = "TrackEdge";

    public B4EquipmentLifecycleDispatcher(IApplicationDbContext db) : base(db) { }

    public override BridgeKind BridgeKind => BridgeKind.EquipmentLifecycle;

    protected override async Task<int> WriteSinkAsync(
        CausalRule rule,
        DispatchDirective directive,
        IBehaviorTreeContext ctx,
        TriggerSignal signal,
        CancellationToken ct)
    {
        // A missing organization does not stop the write: when neither the directive nor the
        // signal supplies one, rows are created under Guid.Empty.
        var organizationId = directive.Guid("organizationId") ?? signal.OrganizationId ?? Guid.Empty;

        // Resolve the subject asset id: an explicit directive id, else the
        // trigger's own rolling-stock / track-edge entity.
        var assetId = directive.Guid("rollingStockId")
            ?? (signal.EntityType == "RollingStock" ? signal.EntityId : null)
            ?? (signal.EntityType == TrackEdgeEntityType ? signal.EntityId : null);
        // An empty Guid from any source counts as no subject, so nothing is added or saved.
        if (assetId is not { } subjectId || subjectId == Guid.Empty)
        {
            return 0;
        }

        // Any action string other than the two named cases, including a misspelled one, falls
        // through to the condition-assessment branch.
        var action = directive.Str("action") ?? "ConditionAssessment";
        var era = directive.Enum("era", RailroadEra.OnScreen1994);

        switch (action)
        {
            case "BadOrder":
                Db.BadOrders.Add(BadOrder.Create(
                    organizationId,
                    subjectId,
                    directive.Enum("defectCategory", BadOrderCategory.Other),
                    directive.Str("defectDescription") ?? $"Causal rule {rule.Slug} flagged a defect",
                    directive.Enum("badOrderSeverity", BadOrderSeverity.Minor),
                    era: era,
                    createdBy: $"causal:{rule.Slug}"));
                break;

            case "MaintenanceRecord":
                // The estimated cost divides the microcent directive value by 1,000,000m, so
                // 2,500,000 becomes 2.5; a zero or negative value leaves it null.
                Db.MaintenanceRecords.Add(MaintenanceRecord.Create(
                    organizationId,
                    subjectId,
                    directive.Enum("maintenanceType", MaintenanceType.Inspection),
                    directive.Str("maintenanceDescription") ?? $"Causal rule {rule.Slug} scheduled maintenance",
                    scheduledDate: signal.SimTimeUtc,
                    estimatedCost: directive.Long("estimatedCostMicroCents", 0) is { } c && c > 0
                        ? c / 1_000_000m
                        : null));
                break;

            default: // "ConditionAssessment"
                // One grade is passed for all four grade arguments of the assessment.
                var grade = directive.Enum("assessmentGrade", ConditionGrade.Fair);
                Db.ConditionAssessments.Add(ConditionAssessment.Create(
                    organizationId,
                    subjectId,
                    era,
                    signal.SimTimeUtc,
                    grade,
                    grade,
                    grade,
                    grade,
                    assessmentNotes: directive.Str("assessmentNotes") ?? $"Recorded by causal rule {rule.Slug}",
                    createdBy: $"causal:{rule.Slug}"));
                break;
        }

        // There is a single save per dispatch, and the count is 1 whichever branch ran.
        await Db.SaveChangesAsync(ct);
        return 1;
    }
}
