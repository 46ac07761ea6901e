/*
 * Carries the exhibit, organization and requesting user ids for an archive request, whose handler
 * answers with a Result wrapping an UpdateExhibitResult.
 */
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Exhibits;

/// <summary>
/// Archive exhibit command
/// </summary>
public class ArchiveExhibitCommand : ICommand<Result<UpdateExhibitResult>>
{
    public Guid ExhibitId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
}
