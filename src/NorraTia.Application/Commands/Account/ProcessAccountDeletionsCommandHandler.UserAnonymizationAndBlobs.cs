/*
 * Supports account deletion by anonymizing a user record in place and by removing an
 * organization's photo blobs from storage. AnonymizeUserAsync overwrites the user's name and email
 * with random placeholder values, clears the password and phone number, rotates the security stamp
 * and locks the account, then saves through the user manager. It logs the result and does not
 * throw when the save fails. DeleteOrganizationBlobsAsync loads the organization's photo URLs and
 * parses each one with ExtractBlobInfo into a container and a blob path before deleting it. It
 * logs and counts per-photo failures so the loop goes on to the next photo.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Account;

public partial class ProcessAccountDeletionsCommandHandler : ICommandHandler<ProcessAccountDeletionsCommand, ProcessAccountDeletionsResult>
{
    private async Task AnonymizeUserAsync(ApplicationUser user)
    {
        // Strip identifiable data while keeping the Id
        var suffix = Guid.NewGuid().ToString("N")[..12];
        // The suffix is 12 hex characters from a new Guid, which keeps each anonymized email and
        // username distinct from other anonymized users.
        user.Email = $"deleted-{suffix}@deleted.example";
        // The normalized copies are kept in step with the new values so that lookups by normalized
        // name or email match them.
        user.NormalizedEmail = user.Email.ToUpperInvariant();
        user.UserName = $"deleted-{suffix}";
        user.NormalizedUserName = user.UserName.ToUpperInvariant();
        user.PasswordHash = null;
        user.PhoneNumber = null;
        // A new stamp makes anything validated against the old stamp fail.
        user.SecurityStamp = Guid.NewGuid().ToString();
        // Permanently lock so they can never log in
        user.LockoutEnd = DateTimeOffset.MaxValue;
        // LockoutEnd only blocks sign-in while LockoutEnabled is true, so both must be set.
        user.LockoutEnabled = true;

        // A failed update is only logged, and the method returns normally either way.
        var result = await _userManager.UpdateAsync(user);
        if (result.Succeeded)
        {
            _logger.LogWarning("Anonymized ApplicationUser {UserId} as fallback (hard-delete failed)", user.Id);
        }
        else
        {
            _logger.LogError("Failed to anonymize ApplicationUser {UserId}: {Errors}",
                user.Id, string.Join(", ", result.Errors.Select(e => e.Description)));
        }
    }

    private async Task DeleteOrganizationBlobsAsync(Guid orgId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Phase 1: Deleting blob storage for org {OrgId}", orgId);

        // IgnoreQueryFilters also returns rows that global filters would hide, so their blobs are
        // removed too; only the Id and URL are fetched.
        var photos = await _context.Photos
            .IgnoreQueryFilters()
            .Where(p => p.OrganizationId == orgId)
            .Select(p => new { p.Id, p.StorageUrl })
            .ToListAsync(cancellationToken);

        var deleted = 0;
        var errors = 0;
        foreach (var photo in photos)
        {
            if (string.IsNullOrEmpty(photo.StorageUrl))
            {
                continue;
            }

            try
            {
                var (container, blob) = ExtractBlobInfo(photo.StorageUrl);
                // Unparseable URLs are skipped and counted as neither deleted nor errors.
                if (string.IsNullOrEmpty(container) || string.IsNullOrEmpty(blob))
                {
                    continue;
                }

                await _storageAdminService.DeleteBlobAsync(container, blob, cancellationToken);
                deleted++;
            }
            catch (Exception ex)
            {
                errors++;
                _logger.LogWarning(ex, "Failed to delete blob for photo {PhotoId}: {Url}", photo.Id, photo.StorageUrl);
            }
        }

        _logger.LogInformation("Phase 1 complete: {Deleted} blobs deleted, {Errors} errors for org {OrgId}", deleted, errors, orgId);
    }

    /// <summary>
    /// Extract container name and blob path from a Blob Storage URL.
    /// </summary>
    private static (string Container, string Blob) ExtractBlobInfo(string storageUrl)
    {
        try
        {
            var uri = new Uri(storageUrl);
            // Path format: /{container}/{blobpath...}
            var parts = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Split('/', 2, StringSplitOptions.None);
            // For example, path "/photos/org/a%20b.jpg" is unescaped, trimmed and split once into
            // ("photos", "org/a b.jpg"), while "/photos" gives one part and falls through to the
            // empty result.
            if (parts.Length >= 2)
            {
                return (parts[0], parts[1]);
            }
        }
        catch
        {
            // Not a valid URI
        }

        // Fallback: return empty so caller skips blob deletion
        return (string.Empty, string.Empty);
    }
}
