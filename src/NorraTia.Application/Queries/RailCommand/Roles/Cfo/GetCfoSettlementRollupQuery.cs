/*
 * Declares the parameterless query that requests the CFO settlement rollup.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cfo;

public record GetCfoSettlementRollupQuery : NorraTia.SharedKernel.IQuery<Result<CfoSettlementRollupDto>>;
