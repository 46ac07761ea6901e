/*
 * Returns one page of the current organization's transfer requests, with a total count of all
 * matches. The organization is read from the current user, and one query over requests that are
 * not soft-deleted is narrowed by direction, status and actionability. That query is counted, then
 * paged newest first into DTOs. A second query loads the sender and recipient user ids for the
 * paged rows, and one user lookup turns those ids into names, so it must run after the page is
 * loaded.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Transfers;

public class GetTransferRequestsQueryHandler : IQueryHandler<GetTransferRequestsQuery, GetTransferRequestsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetTransferRequestsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<GetTransferRequestsResult> HandleAsync(GetTransferRequestsQuery query, CancellationToken cancellationToken = default)
    {
        var orgId = _currentUserService.OrganizationId;
        // A user with no organization gets an empty result without any database query.
        if (orgId == Guid.Empty) return new GetTransferRequestsResult();

        // A request is held under its sender's tenant, so the filters are bypassed and the rows
        // are read by the sender and recipient organizations below.
        IQueryable<TransferRequest> transfersQueryable = _context.TransferRequests
            .IgnoreQueryFilters()
            .Include(t => t.SenderOrganization)
            .Include(t => t.RecipientOrganization)
            .Where(t => t.DeletedAt == null);

        // Incoming keeps requests the organization receives and Outgoing keeps requests it sends.
        // Any other direction value keeps both.
        switch (query.Direction)
        {
            case TransferDirection.Incoming:
                transfersQueryable = transfersQueryable.Where(t => t.RecipientOrganizationId == orgId);
                break;
            case TransferDirection.Outgoing:
                transfersQueryable = transfersQueryable.Where(t => t.SenderOrganizationId == orgId);
                break;
            default:
                transfersQueryable = transfersQueryable.Where(t => t.SenderOrganizationId == orgId || t.RecipientOrganizationId == orgId);
                break;
        }

        if (query.Status.HasValue)
        {
            transfersQueryable = transfersQueryable.Where(t => t.Status == query.Status.Value);
        }

        if (query.ActionableOnly)
        {
             // If Status is also set to anything but Pending, this filter leaves no rows. A
             // request whose ExpiresAt equals the current UTC time already counts as expired.
             transfersQueryable = transfersQueryable.Where(t => t.Status == TransferRequestStatus.Pending && (t.ExpiresAt == null || t.ExpiresAt > DateTime.UtcNow));
        }

        // The count is taken before Skip and Take, so TotalCount covers every match and not just
        // this page.
        var totalCount = await transfersQueryable.CountAsync(cancellationToken);

        // PageNumber is 1-based: page 3 with size 20 skips 40 rows and returns rows 41 to 60.
        // IsActionable repeats the ActionableOnly rule for each row.
        var transfers = await transfersQueryable
            .OrderByDescending(t => t.CreatedAt)
            .Skip((query.PageNumber - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(t => new TransferRequestDto
            {
                Id = t.Id,
                PublicId = t.PublicId,
                RollingStockId = t.RollingStockId,
                ItemName = t.ItemName,
                ItemDescription = t.ItemDescription,
                Status = t.Status.ToString(),
                TransferType = t.TransferType.ToString(),
                Message = t.Message,
                Notes = t.Notes,
                CreatedAt = t.CreatedAt,
                ExpiresAt = t.ExpiresAt,
                RespondedAt = t.RespondedAt,
                DeclineReason = t.DeclineReason,
                IsActionable = t.Status == TransferRequestStatus.Pending && (t.ExpiresAt == null || t.ExpiresAt > DateTime.UtcNow),
                
                SenderOrganizationId = t.SenderOrganizationId,
                SenderOrganizationName = t.SenderOrganization != null ? t.SenderOrganization.Name : "",
                SenderUserName = "", // Fetch later 
                
                RecipientOrganizationId = t.RecipientOrganizationId,
                RecipientOrganizationName = t.RecipientOrganization != null ? t.RecipientOrganization.Name : "",
                RecipientUserName = "", // Fetch later

                IsIncoming = t.RecipientOrganizationId == orgId,
            })
            .ToListAsync(cancellationToken);

        // These are the transfer ids of the current page. The DTO carries no user ids, so they are
        // used to reload each row's sender and recipient user ids.
        var userIds = transfers.Select(i => i.Id).ToList();
        
        var transferUsers = await _context.TransferRequests
             .IgnoreQueryFilters()
             .Where(t => userIds.Contains(t.Id))
             .Select(t => new { t.Id, t.SenderUserId, t.RecipientUserId })
             .ToListAsync(cancellationToken);

        // Distinct keeps a user who appears in several rows, or on both sides, to a single entry
        // in the lookup.
        var allUserIds = transferUsers.SelectMany(t => new[] { t.SenderUserId, t.RecipientUserId }).Distinct().ToList();
        
        var usersDict = await _context.Users
            .Where(u => allUserIds.Contains(u.Id))
            .Select(u => new { u.Id, u.DisplayName, u.Email })
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName ?? u.Email ?? "Unknown", cancellationToken);

        foreach (var item in transfers)
        {
            // When a transfer id has no match here, both user names stay as the empty strings set
            // in the projection.
            var transferUser = transferUsers.FirstOrDefault(t => t.Id == item.Id);
            if (transferUser != null)
            {
                // A user id with no matching user row gets "Unknown".
                item.SenderUserName = usersDict.GetValueOrDefault(transferUser.SenderUserId, "Unknown");
                item.RecipientUserName = usersDict.GetValueOrDefault(transferUser.RecipientUserId, "Unknown");
            }
        }

        return new GetTransferRequestsResult 
        { 
            Items = transfers, 
            TotalCount = totalCount 
        };
    }
}
