/*
 * Tracks the progress and cost of one batch of vision jobs for a tenant. Create counts every job
 * as Processing. Each success or failure moves one job out of Processing, and a success also adds
 * its cost. IsComplete only reports progress, and MarkCompleted just stamps the completion time,
 * so the caller decides when to call it.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class VisionBatch : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public DateTime StartedAtUtc { get; private set; }
    public DateTime? CompletedAtUtc { get; private set; }

    public int Total { get; private set; }
    public int Processing { get; private set; }
    public int Succeeded { get; private set; }
    public int Failed { get; private set; }

    public int EstimatedCostInCents { get; private set; }
    public int ActualCostInCents { get; private set; }

    private VisionBatch() { }

    public static VisionBatch Create(Guid orgId, int total, int estimatedCost)
    {
        return new VisionBatch
        {
            Id = Guid.NewGuid(),
            OrganizationId = orgId,
            StartedAtUtc = DateTime.UtcNow,
            Total = total,
            Processing = total,
            Succeeded = 0,
            Failed = 0,
            EstimatedCostInCents = estimatedCost,
            ActualCostInCents = 0,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void IncrementSucceeded(int costCents)
    {
        Succeeded++;
        // Clamped so that extra reports never drive Processing below zero.
        Processing = Math.Max(0, Processing - 1);
        ActualCostInCents += costCents;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementFailed()
    {
        Failed++;
        Processing = Math.Max(0, Processing - 1);
        UpdatedAt = DateTime.UtcNow;
    }

    public bool IsComplete()
    {
        // With a Total of 3, two successes and one failure give 3, which counts as complete. The
        // >= also holds if more results arrive than Total.
        return Succeeded + Failed >= Total;
    }

    public void MarkCompleted()
    {
        CompletedAtUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}
