/*
 * Reads one organization by ID and maps four of its stored flags onto the settings DTO under
 * different names, wrapping the result in a Result. A missing organization becomes a failure
 * result with a message instead of an exception, and no soft-delete or active check is applied.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Organizations;
using NorraTia.Application.Queries.Organizations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Loans;

public class GetOrganizationSettingsQueryHandler : IQueryHandler<GetOrganizationSettingsQuery, Result<OrganizationSettingsDto>>
{
    private readonly IApplicationDbContext _context;

    public GetOrganizationSettingsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<OrganizationSettingsDto>> HandleAsync(
        GetOrganizationSettingsQuery request,
        CancellationToken cancellationToken)
    {
        var org = await _context.Organizations
            .FirstOrDefaultAsync(o => o.Id == request.OrganizationId, cancellationToken);

        if (org == null)
        {
            return Result<OrganizationSettingsDto>.Failure("Organization not found");
        }

        // Names differ between entity and DTO: AllowPublicView feeds IsProfilePublic and
        // AllowMemberDirectory feeds ShowMemberList, so renaming either side means updating this
        // mapping.
        var dto = new OrganizationSettingsDto
        {
            OrganizationId = org.Id,
            IsProfilePublic = org.AllowPublicView,
            ShowMemberList = org.AllowMemberDirectory,
            ShowInventory = org.ShowInventoryToMembers,
            AllowGuestCheckouts = org.AllowGuestCheckouts
        };

        return Result<OrganizationSettingsDto>.Success(dto);
    }
}
