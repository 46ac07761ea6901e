using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Links external chat platform identities (Telegram, Discord, etc.) to NorraTia users
    /// </summary>
    public class ChatPlatformLink
    {
        public Guid Id { get; private set; }
        
        /// <summary>
        /// Which chat platform (Telegram, Discord, Slack, Web)
        /// </summary>
        public ChatPlatform Platform { get; private set; }
        
        /// <summary>
        /// Platform-specific user ID (e.g., Telegram user ID)
        /// </summary>
        public string PlatformUserId { get; private set; } = string.Empty;
        
        /// <summary>
        /// Platform-specific chat ID (e.g., Telegram chat ID where bot is active)
        /// </summary>
        public string? PlatformChatId { get; private set; }
        
        /// <summary>
        /// Linked NorraTia user ID
        /// </summary>
        public Guid UserId { get; private set; }
        
        /// <summary>
        /// Organization context (for multi-tenant filtering)
        /// </summary>
        public Guid OrganizationId { get; private set; }
        
        /// <summary>
        /// Platform username (e.g., Telegram @username)
        /// </summary>
        public string? PlatformUsername { get; private set; }
        
        /// <summary>
        /// Platform display name (first + last name or custom)
        /// </summary>
        public string? PlatformDisplayName { get; private set; }
        
        /// <summary>
        /// First name from platform
        /// </summary>
        public string? FirstName { get; private set; }
        
        /// <summary>
        /// Last name from platform
        /// </summary>
        public string? LastName { get; private set; }
        
        /// <summary>
        /// Profile photo URL from platform
        /// </summary>
        public string? AvatarUrl { get; private set; }
        
        /// <summary>
        /// Email address if shared by user
        /// </summary>
        public string? Email { get; private set; }
        
        /// <summary>
        /// Phone number if shared by user (E.164 format)
        /// </summary>
        public string? PhoneE164 { get; private set; }
        
        /// <summary>
        /// Whether this link is active (false = deactivated/banned)
        /// </summary>
        public bool IsActive { get; private set; } = true;
        
        /// <summary>
        /// Whether platform sent a webhook confirming verified identity
        /// </summary>
        public bool IsVerified { get; private set; }
        
        /// <summary>
        /// When this link was created
        /// </summary>
        public DateTime CreatedAt { get; private set; }
        
        /// <summary>
        /// Last time user sent a message via this platform
        /// </summary>
        public DateTime? LastUsedAt { get; private set; }
        
        /// <summary>
        /// Number of queries made through this link
        /// </summary>
        public int UsageCount { get; private set; }
        
        /// <summary>
        /// If deactivated, when and why
        /// </summary>
        public DateTime? DeactivatedAt { get; private set; }
        public string? DeactivationReason { get; private set; }
        
        /// <summary>
        /// Platform-specific metadata (stored as JSONB)
        /// e.g., {"is_premium": true, "language_code": "uk", "is_bot": false}
        /// </summary>
        public string? PlatformMetadata { get; private set; }
        
        /// <summary>
        /// User's preferred settings/preferences from platform
        /// e.g., {"notifications_enabled": true, "share_location": false}
        /// </summary>
        public string? UserPreferences { get; private set; }
        
        // Private constructor for EF Core
        private ChatPlatformLink() { }
        
        /// <summary>
        /// Factory method to create new platform link
        /// </summary>
        public static ChatPlatformLink Create(
            ChatPlatform platform,
            string platformUserId,
            Guid userId,
            Guid organizationId,
            string? platformChatId = null,
            string? platformUsername = null,
            string? platformDisplayName = null,
            string? firstName = null,
            string? lastName = null,
            string? email = null,
            string? phoneE164 = null,
            bool isVerified = false)
        {
            // Only the user ID is required; every optional field is trimmed if given, and the
            // email is also lowercased so later comparisons ignore case and padding.
            if (string.IsNullOrWhiteSpace(platformUserId))
                throw new ArgumentException("Platform user ID is required", nameof(platformUserId));
                
            // A new link always starts active with zero usage, whatever the caller passes;
            // isVerified is the only status the caller can set.
            return new ChatPlatformLink
            {
                Id = Guid.NewGuid(),
                Platform = platform,
                PlatformUserId = platformUserId.Trim(),
                PlatformChatId = platformChatId?.Trim(),
                UserId = userId,
                OrganizationId = organizationId,
                PlatformUsername = platformUsername?.Trim(),
                PlatformDisplayName = platformDisplayName?.Trim(),
                FirstName = firstName?.Trim(),
                LastName = lastName?.Trim(),
                Email = email?.Trim()?.ToLowerInvariant(),
                PhoneE164 = phoneE164?.Trim(),
                IsActive = true,
                IsVerified = isVerified,
                CreatedAt = DateTime.UtcNow,
                UsageCount = 0
            };
        }
        
        /// <summary>
        /// Update last used timestamp
        /// </summary>
        public void RecordUsage()
        {
            // The count and the timestamp move together, so UsageCount is how many times this
            // method has run, not how many messages were stored.
            LastUsedAt = DateTime.UtcNow;
            UsageCount++;
        }
        
        /// <summary>
        /// Update profile information from platform
        /// </summary>
        public void UpdateProfile(
            string? username = null,
            string? displayName = null,
            string? firstName = null,
            string? lastName = null,
            string? avatarUrl = null)
        {
            // Null means "leave unchanged", so a field can never be cleared back to null through
            // this method; an empty string does overwrite it.
            if (username != null) PlatformUsername = username.Trim();
            if (displayName != null) PlatformDisplayName = displayName.Trim();
            if (firstName != null) FirstName = firstName.Trim();
            if (lastName != null) LastName = lastName.Trim();
            if (avatarUrl != null) AvatarUrl = avatarUrl.Trim();
        }
        
        /// <summary>
        /// Update chat ID if user restarts conversation with bot
        /// </summary>
        public void UpdateChatId(string? chatId)
        {
            // Unlike UpdateProfile, null here does clear the stored chat ID.
            PlatformChatId = chatId?.Trim();
        }
        
        /// <summary>
        /// Mark identity as verified by platform webhook
        /// </summary>
        public void MarkVerified()
        {
            IsVerified = true;
        }
        
        /// <summary>
        /// Deactivate this link (user unlinked or banned)
        /// </summary>
        public void Deactivate(string reason)
        {
            // The reason is stored exactly as given, without trimming or a null check.
            IsActive = false;
            DeactivatedAt = DateTime.UtcNow;
            DeactivationReason = reason;
        }
        
        /// <summary>
        /// Reactivate a previously deactivated link
        /// </summary>
        public void Reactivate()
        {
            // Reactivation wipes the deactivation time and reason, so no record of the earlier
            // deactivation remains on this entity.
            IsActive = true;
            DeactivatedAt = null;
            DeactivationReason = null;
        }
        
        /// <summary>
        /// Set platform-specific metadata (JSONB)
        /// </summary>
        public void SetPlatformMetadata(string metadata)
        {
            // The string is stored as given; nothing here checks that it is valid JSON before it
            // reaches the JSONB column.
            PlatformMetadata = metadata;
        }
        
        /// <summary>
        /// Set user preferences from platform (JSONB)
        /// </summary>
        public void SetUserPreferences(string preferences)
        {
            UserPreferences = preferences;
        }
        
        /// <summary>
        /// Get friendly display name for this link
        /// </summary>
        public string GetDisplayName()
        {
            // Fallback order: display name, then first name with an optional last name, then
            // username, then the raw platform user ID. The last step cannot be empty because
            // Create rejects a blank user ID.
            if (!string.IsNullOrWhiteSpace(PlatformDisplayName))
                return PlatformDisplayName;
            
            if (!string.IsNullOrWhiteSpace(FirstName))
                return string.IsNullOrWhiteSpace(LastName) 
                    ? FirstName 
                    : $"{FirstName} {LastName}";
            
            if (!string.IsNullOrWhiteSpace(PlatformUsername))
                return PlatformUsername;
            
            return PlatformUserId;
        }
        
        /// <summary>
        /// Get platform-specific identifier for routing
        /// </summary>
        public string GetPlatformIdentifier()
        {
            // The enum name is lowercased, so Telegram with user 12345 gives "telegram:12345".
            // Renaming an enum member changes every identifier built from it.
            return $"{Platform.ToString().ToLowerInvariant()}:{PlatformUserId}";
        }
    }
}
