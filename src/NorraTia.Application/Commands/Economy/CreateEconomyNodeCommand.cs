/*
 * Carries the input for creating an economy node: its mode and node type, location, era validity
 * range, optional operating carrier, external source references and owning organization.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Economy;

public record CreateEconomyNodeCommand : ICommand<Result<CreateEconomyNodeResult>>
{
    public EconomyMode Mode { get; init; }
    public EconomyNodeType NodeType { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal Latitude { get; init; }
    public decimal Longitude { get; init; }
    public string CountryCode { get; init; } = string.Empty;
    public string? RegionCode { get; init; }
    public string ValidFromEra { get; init; } = string.Empty;
    public string? ValidToEra { get; init; }
    public Guid? OperatingCarrierId { get; init; }
    /// <summary>
    /// Both external source fields are nullable, so a node may carry neither reference, one of them
    /// or both.
    /// </summary>
    public string? ExternalSourceCode { get; init; }
    public string? ExternalSourceId { get; init; }
    public bool IsSynthesized { get; init; }
    public Guid? OrganizationId { get; init; }
}
