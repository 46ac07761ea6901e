namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// CCO cross-organization health board: one RED/YELLOW/GREEN cell per
/// organization.
/// </summary>
public sealed class CcoTopCustomerHealthDto
{
    public Guid OrganizationId { get; init; }

    public string EraCode { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a board is treated as approximate unless the producer explicitly clears
    /// the flag.
    /// </summary>
    public bool IsApproximate { get; init; } = true;

    /// <summary>
    /// Defaults to an empty array so consumers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<CcoCustomerCellDto> Cells { get; init; } =
        Array.Empty<CcoCustomerCellDto>();
}
