/*
 * Overwrites an organization's six privacy and access flags, provided the current user is an admin
 * or owner of that organization. The handler loads the organization together with its members,
 * checks the caller's role against that loaded collection, copies every flag from the request and
 * saves.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Commands.Organizations;

/// <summary>
/// Every flag is a plain bool, so a field the caller omits defaults to false and is written as
/// false.
/// </summary>
public class UpdateOrganizationPrivacyCommand
{
    public Guid OrganizationId { get; set; }

    public bool AllowPublicView { get; set; }
    public bool AllowMemberDirectory { get; set; }
    public bool ShowInventoryToMembers { get; set; }
    public bool ShowLoanHistoryToMembers { get; set; }
    public bool RequireApprovalToJoin { get; set; }
    public bool AllowGuestCheckouts { get; set; }
}

public class UpdateOrganizationPrivacyCommandHandler
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public UpdateOrganizationPrivacyCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<Guid>> Handle(UpdateOrganizationPrivacyCommand request, CancellationToken cancellationToken)
    {
        // Members are loaded here so that the permission check below runs against the fetched
        // collection instead of a second query.
        var organization = await _context.Organizations
            .Include(o => o.Members)
            .FirstOrDefaultAsync(o => o.Id == request.OrganizationId, cancellationToken);

        // The organization id comes from the request, not from the tenant context, so the role
        // check below is what ties the caller to this organization.
        if (organization == null)
        {
            return Result<Guid>.Failure("Organization not found");
        }

        var membership = organization.Members.FirstOrDefault(m => m.UserId == _currentUser.UserId);
        if (membership == null || (membership.Role != OrganizationRole.Admin && membership.Role != OrganizationRole.Owner))
        {
            return Result<Guid>.Failure("You don't have permission to update privacy settings");
        }

        organization.AllowPublicView = request.AllowPublicView;
        organization.AllowMemberDirectory = request.AllowMemberDirectory;
        organization.ShowInventoryToMembers = request.ShowInventoryToMembers;
        organization.ShowLoanHistoryToMembers = request.ShowLoanHistoryToMembers;
        organization.RequireApprovalToJoin = request.RequireApprovalToJoin;
        organization.AllowGuestCheckouts = request.AllowGuestCheckouts;

        await _context.SaveChangesAsync(cancellationToken);

        return Result<Guid>.Success(organization.Id);
    }
}
