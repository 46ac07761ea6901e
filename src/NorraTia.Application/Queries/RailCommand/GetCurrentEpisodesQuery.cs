/*
 * Parameterless query whose handler selects episodes by the current UTC date.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetCurrentEpisodesQuery : IQuery<DTOs.RailCommand.CurrentEpisodesDto>
{
}
