using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>Role #5 — Operations Manager.</summary>
public record GetHosRiskCrewsQuery : IQuery<Result<IReadOnlyList<HosRiskCrewDto>>>
{
    /// <summary>"BioCircadian" or "FRA".</summary>
    public string EraCode { get; init; } = string.Empty;

    /// <summary>Optional territory filter.</summary>
    public string? Territory { get; init; }
}
