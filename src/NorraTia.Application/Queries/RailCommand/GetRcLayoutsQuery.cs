/*
 * Query for the list of layouts; it carries no filter parameters.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetRcLayoutsQuery : IQuery<List<RcLayoutDto>>
{
}
