/*
 * Asks for the switching context of one locomotive within the given organization.
 */
namespace NorraTia.Application.Queries.RailCommand;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

public sealed record GetSwitchingContextQuery(Guid OrganizationId, Guid LocomotiveId) : IQuery<SwitchingContextDto>;
