/*
 * Edits the commodity, hazmat, routing, trip count and notes of an existing waybill, but only
 * while it is still pending. The organization comes from the tenant service, not the command. The
 * lookup filters by id, that organization and a null DeletedAt, so a waybill of another
 * organization or a soft-deleted one reads as not found. All setters run on the tracked entity,
 * and a single SaveChangesAsync persists them together. Every outcome, exceptions included, comes
 * back as an UpdateWaybillResult with a success flag and an error message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Interfaces;

namespace NorraTia.Application.Commands.Waybills
{
    public class UpdateWaybillCommandHandler : ICommandHandler<UpdateWaybillCommand, UpdateWaybillResult>
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;
        private readonly ILogger<UpdateWaybillCommandHandler> _logger;

        public UpdateWaybillCommandHandler(
            IApplicationDbContext context,
            ITenantService tenantService,
            ILogger<UpdateWaybillCommandHandler> logger)
        {
            _context = context;
            _tenantService = tenantService;
            _logger = logger;
        }

        public async Task<UpdateWaybillResult> HandleAsync(UpdateWaybillCommand command, CancellationToken cancellationToken = default)
        {
            try
            {
                var tenantId = _tenantService.CurrentTenantId;
                // Without a current tenant nothing is queried.
                if (!tenantId.HasValue)
                {
                    return new UpdateWaybillResult
                    {
                        Success = false,
                        ErrorMessage = "Organization context not found"
                    };
                }

                var waybill = await _context.Waybills
                    .FirstOrDefaultAsync(w => w.Id == command.Id &&
                                             w.OrganizationId == tenantId.Value &&
                                             w.DeletedAt == null, cancellationToken);

                if (waybill == null)
                {
                    return new UpdateWaybillResult
                    {
                        Success = false,
                        ErrorMessage = "Waybill not found"
                    };
                }

                // Any status other than Pending blocks the edit before any field is changed.
                if (waybill.Status != WaybillStatus.Pending)
                {
                    return new UpdateWaybillResult
                    {
                        Success = false,
                        ErrorMessage = "Can only update pending waybills"
                    };
                }

                // Update editable fields
                waybill.SetCommodity(command.Commodity, command.Priority);
                waybill.SetCommodityDetails(command.CommodityCode, command.WeightTons, command.CarRequirements);
                waybill.SetHazmatInfo(command.IsHazmat, command.HazmatClass);
                waybill.SetRoutingInstructions(command.RoutingInstructions, command.SpecialHandling);
                waybill.SetTripCount(command.TripCount);
                waybill.UpdateNotes(command.Notes);

                // Writes all the setter changes in one call. If a setter above throws, this line
                // is never reached, so none of the edits are written.
                await _context.SaveChangesAsync(cancellationToken);

                _logger.LogInformation("Updated waybill {WaybillId}", command.Id);

                return new UpdateWaybillResult { Success = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating waybill {WaybillId}", command.Id);
                // The exception detail goes only to the log; the caller gets a fixed message.
                return new UpdateWaybillResult
                {
                    Success = false,
                    ErrorMessage = "An error occurred while updating the waybill"
                };
            }
        }
    }
}
