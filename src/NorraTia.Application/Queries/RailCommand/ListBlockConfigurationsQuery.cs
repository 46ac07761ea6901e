/*
 * Requests the block configurations for one layout, returned as a list of BlockConfigurationDto.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.Application.Queries.RailCommand;

public class ListBlockConfigurationsQuery : IQuery<List<BlockConfigurationDto>>
{
    public Guid LayoutId { get; set; }
}
