/*
 * Returns fixed disruption-detail content for a chosen alert. The query carries only an alert key
 * and label. The handler echoes the key, derives a title, and attaches a constant situation text,
 * four recovery options and four stakeholder quotes. No data source is read, and the result always
 * succeeds.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

/// <summary>
/// Both properties default to empty strings, so a query built without them still yields a detail
/// with an empty key and the default title.
/// </summary>
public record GetCooServiceDisruptionDetailQuery : IQuery<Result<CooServiceDisruptionDetailDto>>
{
    public string AlertKey { get; init; } = string.Empty;
    public string AlertLabel { get; init; } = string.Empty;
}

public class GetCooServiceDisruptionDetailQueryHandler
    : IQueryHandler<GetCooServiceDisruptionDetailQuery, Result<CooServiceDisruptionDetailDto>>
{
    public Task<Result<CooServiceDisruptionDetailDto>> HandleAsync(
        GetCooServiceDisruptionDetailQuery query, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace-only label falls back to the generic title; for example, a
        // label of "   " yields "Service disruption".
        var title = string.IsNullOrWhiteSpace(query.AlertLabel)
            ? "Service disruption"
            : query.AlertLabel;

        // The options and quotes are the same for every alert; only AlertKey and Title change with
        // the query, and the DTO is flagged as approximate.
        var dto = new CooServiceDisruptionDetailDto
        {
            AlertKey = query.AlertKey,
            Title = title,
            Situation = "Capacity is constrained on the affected division. Choose a recovery posture; each option trades throughput recovery against cost and service-commitment risk.",
            IsApproximate = true,
            Options = new[]
            {
                new CooDisruptionOptionDto("Hold and meter", "Lowest incremental cost; protects crew availability",
                    "Slowest recovery; dwell accumulates", "$ low", 55),
                new CooDisruptionOptionDto("Reroute via alternate division", "Restores fluidity fastest",
                    "Adds car-miles; shifts congestion downstream", "$$ medium", 70),
                new CooDisruptionOptionDto("Add recovery power + crews", "Highest recovery probability",
                    "Premium crew + power cost", "$$$ high", 80),
                new CooDisruptionOptionDto("Embargo new traffic", "Stops the backlog growing",
                    "Commercial impact; customer escalations", "$$ medium", 60)
            },
            Triangulation = new[]
            {
                new CooStakeholderQuoteDto("VpTransportation", "VP Transportation", "Reroute keeps the railroad moving; I can flex crews tonight."),
                new CooStakeholderQuoteDto("Cfo", "CFO", "Recovery power is the costliest option — justify the spend against the embargo's revenue hit."),
                new CooStakeholderQuoteDto("Cco", "CCO", "An embargo triggers customer escalations on the affected lanes — reroute if we can."),
                new CooStakeholderQuoteDto("Ceo", "CEO", "Protect the service commitment; choose the option that recovers fluidity without spooking shippers.")
            }
        };

        // Nothing is awaited, so the finished result is wrapped with Task.FromResult to meet the
        // asynchronous handler contract.
        return Task.FromResult(Result<CooServiceDisruptionDetailDto>.Success(dto));
    }
}
