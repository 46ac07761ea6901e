/*
 * Parameters for listing restoration projects, optionally narrowed to one piece of equipment and
 * to a status given as text.
 */
using NorraTia.Application.Commands.Maintenance;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Enums.Maintenance;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Maintenance;

public class ListRestorationProjectsQuery : IQuery<List<RestorationProjectDto>>
{
    public Guid? EquipmentId { get; init; }
    public string? Status { get; init; }
}
