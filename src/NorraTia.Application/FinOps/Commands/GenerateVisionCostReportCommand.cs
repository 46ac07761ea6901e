/*
 * Builds a CSV text export of the newest vision batches. The handler clamps the requested row
 * count, reads that many batches without change tracking, newest first, and writes one header line
 * followed by one comma-separated line per batch.
 */
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.FinOps.Commands;

/// <summary>
/// Vision batch cost CSV export of the most recent batches.
/// </summary>
public sealed record GenerateVisionCostReportCommand(int MaxRows) : ICommand<string>;

public sealed class GenerateVisionCostReportCommandHandler : ICommandHandler<GenerateVisionCostReportCommand, string>
{
    private readonly IUnitOfWork _uow;

    public GenerateVisionCostReportCommandHandler(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<string> HandleAsync(GenerateVisionCostReportCommand command, CancellationToken cancellationToken)
    {
        // A non-positive MaxRows falls back to 50, and larger values are capped at 500. For
        // example, 0 gives 50, 120 stays 120 and 1000 gives 500.
        var max = command.MaxRows <= 0 ? 50 : Math.Min(command.MaxRows, 500);
        var batches = _uow.VisionBatches.QueryNoTracking()
            .OrderByDescending(b => b.CreatedAt)
            .Take(max)
            .ToList();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("BatchId,OrganizationId,StartedAtUtc,Total,Succeeded,Failed,EstimatedCents,ActualCents");
        foreach (var b in batches)
        {
            // Values are appended in the same order as the header columns, without quoting.
            // CreatedAt is written in the round-trip "O" format under the StartedAtUtc column.
            sb.Append(b.Id).Append(',')
              .Append(b.OrganizationId).Append(',')
              .Append(b.CreatedAt.ToString("O")).Append(',')
              .Append(b.Total).Append(',')
              .Append(b.Succeeded).Append(',')
              .Append(b.Failed).Append(',')
              .Append(b.EstimatedCostInCents.ToString()).Append(',')
              .Append(b.ActualCostInCents.ToString()).AppendLine();
        }
        return sb.ToString();
    }
}
