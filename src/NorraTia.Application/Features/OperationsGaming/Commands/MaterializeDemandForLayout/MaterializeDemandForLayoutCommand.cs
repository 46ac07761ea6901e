/*
 * Carries the layout, its owning organization, the game date and the era code for materializing
 * demand; EraCode defaults to empty, which the handler rejects, so callers must set it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands.MaterializeDemandForLayout;

public record MaterializeDemandForLayoutCommand : ICommand<Result<MaterializeDemandResult>>
{
    public Guid LayoutId { get; init; }
    public Guid OrganizationId { get; init; }
    public DateTime GameDate { get; init; }
    public string EraCode { get; init; } = string.Empty;
}
