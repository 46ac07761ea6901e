/*
 * Copies four privacy flags from the command onto the organization and saves it, or returns a
 * failure Result naming the id when no organization matches. The names differ on each side:
 * IsProfilePublic sets AllowPublicView, ShowMemberList sets AllowMemberDirectory and ShowInventory
 * sets ShowInventoryToMembers.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Loans;

/// <summary>
/// Handler for UpdatePrivacySettingsCommand
/// </summary>
public class UpdatePrivacySettingsCommandHandler : ICommandHandler<UpdatePrivacySettingsCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;

    public UpdatePrivacySettingsCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<bool>> HandleAsync(
        UpdatePrivacySettingsCommand request,
        CancellationToken cancellationToken)
    {
        var organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.Id == request.OrganizationId, cancellationToken);

        if (organization == null)
        {
            return Result<bool>.Failure($"Organization {request.OrganizationId} not found");
        }

        organization.AllowPublicView = request.IsProfilePublic;
        organization.AllowMemberDirectory = request.ShowMemberList;
        organization.ShowInventoryToMembers = request.ShowInventory;
        organization.AllowGuestCheckouts = request.AllowGuestCheckouts;

        // Update marks the whole entity modified, so all of its columns are written rather than
        // only the four flags.
        _context.Organizations.Update(organization);
        await _context.SaveChangesAsync(cancellationToken);

        // Success always carries true; failure is signalled only by the not-found result above.
        return Result<bool>.Success(true);
    }
}
