/*
 * Adds a domain to the whitelist, either globally or for one organization. It follows the same
 * steps as the blocked-domain handler: validate the format, reject duplicates, then save a
 * lowercased active row and return it. Its duplicate check differs in that it compares only the
 * lowercased domain and the scope organization, not the global flag. The request's Reason is
 * stored in the entity's Description.
 */
namespace NorraTia.Application.Features.Moderation.Commands;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

/// <summary>
/// Command for adding a whitelisted domain.
/// </summary>
public record AddWhitelistedDomainCommand : ICommand<Result<WhitelistedDomain>>
{
    public string Domain { get; init; } = string.Empty;
    public WhitelistedDomainCategory Category { get; init; }
    /// <summary>
    /// Copied into the stored entity's Description, not into a Reason field.
    /// </summary>
    public string? Reason { get; init; }
    public bool IsGlobal { get; init; }
    /// <summary>
    /// Replaced by null when IsGlobal is true.
    /// </summary>
    public Guid? OrganizationId { get; init; }
}

/// <summary>
/// Handler for adding a whitelisted domain.
/// </summary>
public class AddWhitelistedDomainCommandHandler : ICommandHandler<AddWhitelistedDomainCommand, Result<WhitelistedDomain>>
{
    private readonly IApplicationDbContext _context;

    public AddWhitelistedDomainCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<WhitelistedDomain>> HandleAsync(AddWhitelistedDomainCommand request, CancellationToken cancellationToken = default)
    {
        // Validate domain format
        if (string.IsNullOrWhiteSpace(request.Domain))
        {
            return Result<WhitelistedDomain>.Failure("Domain is required");
        }

        if (!IsValidDomain(request.Domain))
        {
            return Result<WhitelistedDomain>.Failure("Invalid domain format");
        }

        // Check if domain already exists in the same scope
        var scopeOrganizationId = request.IsGlobal ? null : request.OrganizationId;
        // Only rows that are not soft-deleted count. A global request has a null scope, so it
        // matches any existing row with no organization, whatever that row's IsGlobal value is. An
        // organization request matches only rows for that organization, so the same domain can
        // exist both globally and per organization.
        var existingDomain = await _context.WhitelistedDomains
            .AnyAsync(d => d.Domain == request.Domain.ToLower() && d.OrganizationId == scopeOrganizationId && d.DeletedAt == null, cancellationToken);

        if (existingDomain)
        {
            return Result<WhitelistedDomain>.Failure("Domain already whitelisted");
        }

        // Create whitelisted domain
        var whitelistedDomain = new WhitelistedDomain
        {
            Domain = request.Domain.ToLower(),
            Category = request.Category,
            Description = request.Reason,
            OrganizationId = request.IsGlobal ? null : request.OrganizationId,
            IsActive = true,
            IsGlobal = request.IsGlobal,
            CreatedAt = DateTime.UtcNow,
        };

        _context.WhitelistedDomains.Add(whitelistedDomain);
        // The entity is persisted here, and this same instance is returned to the caller.
        await _context.SaveChangesAsync(cancellationToken);

        return Result<WhitelistedDomain>.Success(whitelistedDomain);
    }

    /// <summary>
    /// Same rules as the blocked-domain check: at least two parts after splitting on '.', with no
    /// part empty or all whitespace. For example, "a.b" passes and "a..b" fails.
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
