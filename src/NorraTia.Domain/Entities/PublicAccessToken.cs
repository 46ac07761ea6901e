/*
 * Maps a short random PublicId to an EntityType and EntityId pair owned by an organization,
 * keeping its own Id and timestamps. Create assigns both ids and starts the token active with no
 * recorded accesses. RecordAccess counts uses, while Deactivate, Activate and Delete change
 * availability. IsValid combines the active flag, soft deletion and expiry into one check.
 */
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Domain-agnostic public sharing mechanism that generates short public identifiers
/// for any entity type that needs public URL access.
/// </summary>
/// <remarks>
/// Does not extend BaseEntity — exposes a random PublicId so shared entities
/// cannot be enumerated.
/// </remarks>
public class PublicAccessToken
{
    public Guid Id { get; private set; }
    public string PublicId { get; private set; } = string.Empty;
    public string EntityType { get; private set; } = string.Empty;
    public Guid EntityId { get; private set; }
    public Guid OrganizationId { get; private set; }
    public Guid CreatedById { get; private set; }
    public bool IsActive { get; private set; } = true;
    public DateTime? ExpiresAt { get; private set; }
    public int AccessCount { get; private set; }
    public DateTime? LastAccessedAt { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? UpdatedAt { get; private set; }
    public DateTime? DeletedAt { get; private set; }

    public virtual Organization Organization { get; private set; } = null!;
    public virtual ApplicationUser CreatedBy { get; private set; } = null!;

    /// <summary>
    /// Constants for EntityType.
    /// </summary>
    public static class EntityTypes
    {
        public const string MarketplaceListing = "MarketplaceListing";
        public const string Gallery = "Gallery";
        public const string UserProfile = "UserProfile";
        public const string SharedAsset = "SharedAsset";
        public const string ClubPage = "ClubPage";
        public const string MuseumPage = "MuseumPage";
        public const string PublicCollection = "PublicCollection";
    }

    private PublicAccessToken() { }

    public static PublicAccessToken Create(
        string entityType,
        Guid entityId,
        Guid organizationId,
        Guid createdById,
        DateTime? expiresAt = null)
    {
        return new PublicAccessToken
        {
            Id = Guid.NewGuid(),
            PublicId = GeneratePublicId(),
            EntityType = entityType,
            EntityId = entityId,
            OrganizationId = organizationId,
            CreatedById = createdById,
            IsActive = true,
            ExpiresAt = expiresAt,
            AccessCount = 0,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Does not consult IsValid, so an expired or inactive token is counted the same way.
    /// </summary>
    public void RecordAccess()
    {
        AccessCount++;
        LastAccessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A soft delete that sets DeletedAt and deactivates the token. Activate later sets IsActive
    /// again, but IsValid still returns false because DeletedAt stays set.
    /// </summary>
    public void Delete()
    {
        DeletedAt = DateTime.UtcNow;
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public bool IsValid()
    {
        if (!IsActive || DeletedAt.HasValue)
            return false;

        // Expiry is compared against the UTC clock, so ExpiresAt is expected in UTC; a token whose
        // ExpiresAt equals the current instant still passes.
        if (ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow)
            return false;

        return true;
    }

    /// <summary>
    /// Fills the requested number of bytes from the cryptographic random generator, Base64-encodes
    /// them and keeps that many characters. With the default 10, the 10 bytes encode to 16 Base64
    /// characters ending in "==", 14 remain after trimming, and 10 are kept.
    /// </summary>
    private static string GeneratePublicId(int length = 10)
    {
        var randomBytes = new byte[length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(randomBytes);
        var base64 = Convert.ToBase64String(randomBytes);
        // Uses the URL-safe Base64 alphabet without padding, so the id needs no escaping in a URL.
        var urlSafe = base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        return urlSafe.Substring(0, Math.Min(length, urlSafe.Length));
    }
}
