/*
 * Query for the COO network state, carrying an era code that defaults to empty.
 */
namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

/// <summary>Read COO Network State.</summary>
public record GetCooNetworkStateQuery : SharedKernel.IQuery<Common.Result<DTOs.RailCommand.Roles.CooNetworkStateDto>>
{
    public string EraCode { get; init; } = string.Empty;
}
