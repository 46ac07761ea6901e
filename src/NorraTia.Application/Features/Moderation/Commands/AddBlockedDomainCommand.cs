/*
 * Adds a domain to the blocked list, scoped either globally or to one organization. The handler
 * first checks that the text is present and has at least two dot-separated parts. It then rejects
 * the request if a row that is not soft-deleted already has the same lowercased domain, the same
 * global flag and the same scope organization. Otherwise it saves a new active row with the domain
 * in lowercase and returns the saved entity.
 */
namespace NorraTia.Application.Features.Moderation.Commands;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

/// <summary>
/// Command for adding a blocked domain.
/// </summary>
public record AddBlockedDomainCommand : ICommand<Result<BlockedDomain>>
{
    /// <summary>
    /// Defaults to an empty string, so a request that never sets it fails with "Domain is
    /// required".
    /// </summary>
    public string Domain { get; init; } = string.Empty;
    public BlockedDomainCategory Category { get; init; }
    public string? Reason { get; init; }
    public bool IsGlobal { get; init; }
    /// <summary>
    /// Ignored when IsGlobal is true: both the duplicate check and the stored row use null instead.
    /// </summary>
    public Guid? OrganizationId { get; init; }
}

/// <summary>
/// Handler for adding a blocked domain.
/// </summary>
public class AddBlockedDomainCommandHandler : ICommandHandler<AddBlockedDomainCommand, Result<BlockedDomain>>
{
    private readonly IApplicationDbContext _context;

    public AddBlockedDomainCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<BlockedDomain>> HandleAsync(AddBlockedDomainCommand request, CancellationToken cancellationToken = default)
    {
        // Validate domain format
        if (string.IsNullOrWhiteSpace(request.Domain))
        {
            return Result<BlockedDomain>.Failure("Domain is required");
        }

        // Checks only the dot structure, not which characters are used.
        if (!IsValidDomain(request.Domain))
        {
            return Result<BlockedDomain>.Failure("Invalid domain format");
        }

        // Check if domain already exists
        var scopeOrganizationId = request.IsGlobal ? null : request.OrganizationId;
        // Lowercases the same way the insert does, so "Example.COM" matches a stored
        // "example.com". Rows with DeletedAt set are not counted, so a soft-deleted domain can be
        // blocked again. A global request looks only at global rows with no organization.
        var existingDomain = await _context.BlockedDomains
            .AnyAsync(d => d.Domain == request.Domain.ToLower() && d.IsGlobal == request.IsGlobal && d.OrganizationId == scopeOrganizationId && d.DeletedAt == null, cancellationToken);

        if (existingDomain)
        {
            return Result<BlockedDomain>.Failure("Domain already blocked");
        }

        // Create blocked domain
        var blockedDomain = new BlockedDomain
        {
            Domain = request.Domain.ToLower(),
            Category = request.Category,
            Reason = request.Reason,
            OrganizationId = request.IsGlobal ? null : request.OrganizationId,
            IsActive = true,
            IsGlobal = request.IsGlobal,
            CreatedAt = DateTime.UtcNow,
        };

        _context.BlockedDomains.Add(blockedDomain);
        await _context.SaveChangesAsync(cancellationToken);

        return Result<BlockedDomain>.Success(blockedDomain);
    }

    /// <summary>
    /// Worked cases: "a.b" passes, "localhost" has one part and fails, "a..b" and "example.com."
    /// each produce an empty part and fail. "exa mple.com" passes, because only parts that are
    /// empty or all whitespace are rejected.
    /// </summary>
    private bool IsValidDomain(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return false;
        }

        // Basic domain validation
        var parts = domain.Split('.');
        if (parts.Length < 2)
        {
            return false;
        }

        // Check each part is valid
        return parts.All(p => !string.IsNullOrWhiteSpace(p));
    }
}
