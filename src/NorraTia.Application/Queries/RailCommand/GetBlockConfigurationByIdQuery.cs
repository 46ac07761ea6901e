using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Query to get block configuration by cell ID.
/// </summary>
public class GetBlockConfigurationByIdQuery : IQuery<BlockConfigurationDto>
{
    /// <summary>
    /// Gets or sets the cell ID (unique identifier for block configuration).
    /// </summary>
    public Guid CellId { get; set; }
}
