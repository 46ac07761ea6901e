/*
 * Query message with no parameters, whose declared result is a List of RcRollingStockDto items.
 */
using System.Collections.Generic;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand
{
    public class GetRcRollingStockQuery : IQuery<List<RcRollingStockDto>>
    {
        public GetRcRollingStockQuery() { }
    }
}
