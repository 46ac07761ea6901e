/*
 * Requests the list of consists as ConsistDto items, with no filter parameters.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.Application.Queries.RailCommand;

public class GetConsistsQuery : IQuery<List<ConsistDto>>
{
}
