/*
 * Query naming one rolling stock item whose decoder configuration is requested.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetDecoderConfigQuery : IQuery<DTOs.RailCommand.DecoderConfigDto?>
{
    public Guid RollingStockId { get; set; }
}
