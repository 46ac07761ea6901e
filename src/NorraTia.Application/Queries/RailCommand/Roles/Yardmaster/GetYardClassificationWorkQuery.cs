/*
 * Query record that asks for yard classification cuts on a single layout, identified by its layout
 * id.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

public record GetYardClassificationWorkQuery : IQuery<Result<IReadOnlyList<YardClassificationCutDto>>>
{
    public Guid LayoutId { get; init; }
}
