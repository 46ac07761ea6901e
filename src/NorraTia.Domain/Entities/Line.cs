using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Line - Community/Affiliation container (formerly "Affiliation Group")
    /// Represents a community option like "I'm a Fan of Short Line Model Railroading"
    /// </summary>
    public class Line : BaseEntity
    {
        /// <summary>
        /// Public identifier for URLs (short, URL-safe)
        /// </summary>
        public string PublicId { get; private set; } = string.Empty;

        /// <summary>
        /// Line name (e.g., "Short Line Model Railroading")
        /// </summary>
        public string Name { get; private set; } = string.Empty;

        /// <summary>
        /// URL-friendly slug
        /// </summary>
        public string Slug { get; private set; } = string.Empty;

        /// <summary>
        /// Description of the line
        /// </summary>
        public string? Description { get; private set; }

        /// <summary>
        /// Line rules and guidelines
        /// </summary>
        public string? Rules { get; private set; }

        /// <summary>
        /// Cover image URL
        /// </summary>
        public string? CoverImageUrl { get; private set; }

        /// <summary>
        /// Icon/avatar URL
        /// </summary>
        public string? IconUrl { get; private set; }

        /// <summary>
        /// Theme color (hex)
        /// </summary>
        public string? ThemeColor { get; private set; }

        /// <summary>
        /// Line type (General, Custom, Private, Restricted)
        /// </summary>
        public string LineType { get; private set; } = "General";

        /// <summary>
        /// Category (e.g., "Model Railroading", "HO Scale", "N Scale")
        /// </summary>
        public string? Category { get; private set; }

        /// <summary>
        /// Geographic region
        /// </summary>
        public string? Region { get; private set; }

        /// <summary>
        /// Railroad era/period
        /// </summary>
        public string? Era { get; private set; }

        /// <summary>
        /// Line owner user ID
        /// </summary>
        public Guid OwnerId { get; private set; }

        /// <summary>
        /// Navigation property to owner
        /// </summary>
        public virtual ApplicationUser Owner { get; set; } = null!;

        /// <summary>
        /// Moderator user IDs (JSON array)
        /// </summary>
        public string? ModeratorIds { get; private set; }

        /// <summary>
        /// Whether the line is private (invitation-only)
        /// </summary>
        public bool IsPrivate { get; private set; }

        /// <summary>
        /// Whether joining requires owner approval
        /// </summary>
        public bool RequiresApproval { get; private set; }

        /// <summary>
        /// Whether guests can view the line feed without joining
        /// </summary>
        public bool AllowGuestViewing { get; private set; } = true;

        /// <summary>
        /// Whether members can post wires in this line
        /// </summary>
        public bool AllowWirePosts { get; private set; } = true;

        /// <summary>
        /// Whether members can upload photos in this line
        /// </summary>
        public bool AllowPhotoPosts { get; private set; } = true;

        /// <summary>
        /// Whether members can participate in discussions
        /// </summary>
        public bool AllowDiscussions { get; private set; } = true;

        /// <summary>
        /// Additional settings (JSON)
        /// </summary>
        public string? Settings { get; private set; }

        /// <summary>
        /// Additional metadata (JSON)
        /// </summary>
        public string? Metadata { get; private set; }

        /// <summary>
        /// Statistics
        /// </summary>
        public int MemberCount { get; private set; }
        public int WireCount { get; private set; }
        public int ActiveMemberCount { get; private set; }

        /// <summary>
        /// Whether the line is featured
        /// </summary>
        public bool IsFeatured { get; private set; }

        /// <summary>
        /// Whether the line is verified
        /// </summary>
        public bool IsVerified { get; private set; }

        /// <summary>
        /// Whether the line is active
        /// </summary>
        public bool IsActive { get; private set; } = true;

        /// <summary>
        /// Navigation properties
        /// </summary>
        public virtual ICollection<LineMembership> Memberships { get; set; } = new List<LineMembership>();
        public virtual ICollection<WireLine> WireLines { get; set; } = new List<WireLine>();

        // Factory method
        public static Line Create(
            Guid ownerId,
            string name,
            string lineType = "General",
            string? description = null)
        {
            // Slug and PublicId are derived at creation; PublicId never changes afterwards, but
            // UpdateDetails rebuilds the slug.
            var slug = GenerateSlug(name);
            var publicId = GeneratePublicId();

            return new Line
            {
                Id = Guid.NewGuid(),
                OwnerId = ownerId,
                PublicId = publicId,
                Name = name,
                Slug = slug,
                Description = description,
                LineType = lineType,
                IsPrivate = false,
                RequiresApproval = false,
                AllowGuestViewing = true,
                AllowWirePosts = true,
                AllowPhotoPosts = true,
                AllowDiscussions = true,
                MemberCount = 0,
                WireCount = 0,
                ActiveMemberCount = 0,
                IsActive = true,
                IsFeatured = false,
                IsVerified = false,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        public void UpdateDetails(string name, string? description, string? rules, string? category, string? region, string? era)
        {
            Name = name;
            // Renaming rewrites the slug, so any URL built from the old slug stops matching.
            Slug = GenerateSlug(name);
            Description = description;
            Rules = rules;
            Category = category;
            Region = region;
            Era = era;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateVisuals(string? coverImageUrl, string? iconUrl, string? themeColor)
        {
            CoverImageUrl = coverImageUrl;
            IconUrl = iconUrl;
            ThemeColor = themeColor;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetPrivacy(bool isPrivate, bool requiresApproval, bool allowGuestViewing)
        {
            IsPrivate = isPrivate;
            RequiresApproval = requiresApproval;
            AllowGuestViewing = allowGuestViewing;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetFeatures(bool allowWirePosts, bool allowPhotoPosts, bool allowDiscussions)
        {
            AllowWirePosts = allowWirePosts;
            AllowPhotoPosts = allowPhotoPosts;
            AllowDiscussions = allowDiscussions;
            UpdatedAt = DateTime.UtcNow;
        }

        public void AddModerator(Guid userId)
        {
            // Moderators live as a JSON array string in ModeratorIds; each change reads, edits and
            // reserializes the whole list.
            var moderatorIds = GetModeratorIds();
            // A duplicate add is a no-op and leaves UpdatedAt untouched.
            if (!moderatorIds.Contains(userId))
            {
                moderatorIds.Add(userId);
                ModeratorIds = System.Text.Json.JsonSerializer.Serialize(moderatorIds);
                UpdatedAt = DateTime.UtcNow;
            }
        }

        public void RemoveModerator(Guid userId)
        {
            var moderatorIds = GetModeratorIds();
            if (moderatorIds.Remove(userId))
            {
                // Removing the last moderator stores null rather than "[]", so an empty list is
                // never persisted.
                ModeratorIds = moderatorIds.Count > 0
                    ? System.Text.Json.JsonSerializer.Serialize(moderatorIds)
                    : null;
                UpdatedAt = DateTime.UtcNow;
            }
        }

        public List<Guid> GetModeratorIds()
        {
            if (string.IsNullOrWhiteSpace(ModeratorIds))
                return new List<Guid>();

            // Malformed JSON is treated as no moderators instead of throwing, and the next
            // AddModerator overwrites it.
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<List<Guid>>(ModeratorIds) ?? new List<Guid>();
            }
            catch
            {
                return new List<Guid>();
            }
        }

        public void IncrementMemberCount()
        {
            MemberCount++;
            UpdatedAt = DateTime.UtcNow;
        }

        public void DecrementMemberCount()
        {
            // Keeps MemberCount from going below zero; UpdatedAt still changes even when nothing
            // is decremented.
            if (MemberCount > 0)
            {
                MemberCount--;
            }
            UpdatedAt = DateTime.UtcNow;
        }

        public void IncrementWireCount()
        {
            WireCount++;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetFeatured(bool isFeatured)
        {
            IsFeatured = isFeatured;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetVerified(bool isVerified)
        {
            IsVerified = isVerified;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Activate()
        {
            IsActive = true;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Deactivate()
        {
            IsActive = false;
            UpdatedAt = DateTime.UtcNow;
        }

        private static string GeneratePublicId()
        {
            // A Guid is 16 bytes, giving 24 Base64 characters ending in "=="; after stripping '+',
            // '/' and '=' at least 12 usually remain, but a Guid whose encoding holds many '+' or
            // '/' could leave fewer and make Substring throw.
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                .Replace("+", "")
                .Replace("/", "")
                .Replace("=", "")
                .Substring(0, 12)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Example: "Short Line &amp; N Scale!" becomes "short-line-and-n-scale".
        /// </summary>
        private static string GenerateSlug(string name)
        {
            var slug = name.ToLowerInvariant()
                .Replace(" ", "-")
                .Replace("&", "and");
            // char.IsLetterOrDigit accepts non-ASCII letters, so accented or non-Latin names keep
            // those characters.
            slug = new string(slug.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
            // Collapses runs left by removed characters, e.g. "a - b" → "a---b" → "a-b".
            while (slug.Contains("--"))
            {
                slug = slug.Replace("--", "-");
            }
            // A name with no letters or digits yields an empty slug.
            return slug.Trim('-');
        }
    }
}
