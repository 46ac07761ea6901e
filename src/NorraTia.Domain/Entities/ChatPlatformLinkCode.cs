using System.Security.Cryptography;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Temporary linking code to connect chat platform identity with NorraTia account
    /// </summary>
    public class ChatPlatformLinkCode
    {
        private static readonly char[] CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".ToCharArray();
        private const int CODE_LENGTH = 6;
        /// <summary>
        /// Together with IsExpired, this gives a code a 10-minute lifetime from creation.
        /// </summary>
        private const int EXPIRY_MINUTES = 10;

        public Guid Id { get; private set; }
        
        /// <summary>
        /// Chat platform the code was requested from
        /// </summary>
        public ChatPlatform Platform { get; private set; }
        
        /// <summary>
        /// User's ID on the chat platform (e.g., Telegram user ID)
        /// </summary>
        public string PlatformUserId { get; private set; } = string.Empty;
        
        /// <summary>
        /// Chat ID where link was initiated (e.g., Telegram chat ID)
        /// </summary>
        public string PlatformChatId { get; private set; } = string.Empty;
        
        /// <summary>
        /// The 6-character alphanumeric code (e.g., "K7B2C3")
        /// </summary>
        public string Code { get; private set; } = string.Empty;
        
        /// <summary>
        /// Platform username (e.g., @username)
        /// </summary>
        public string? PlatformUsername { get; private set; }
        
        /// <summary>
        /// User's first name from platform
        /// </summary>
        public string? FirstName { get; private set; }
        
        /// <summary>
        /// User's last name from platform
        /// </summary>
        public string? LastName { get; private set; }
        
        public DateTime CreatedAt { get; private set; }
        
        /// <summary>
        /// Code expires 10 minutes after creation
        /// </summary>
        public DateTime ExpiresAt { get; private set; }
        
        /// <summary>
        /// Whether the code has been used to complete linking
        /// </summary>
        public bool IsUsed { get; private set; }
        
        /// <summary>
        /// When the code was used to complete linking
        /// </summary>
        public DateTime? UsedAt { get; private set; }
        
        /// <summary>
        /// User ID that claimed this code
        /// </summary>
        public Guid? UsedByUserId { get; private set; }
        
        /// <summary>
        /// IP address of the user who used the code (for security audit)
        /// </summary>
        public string? UsedFromIpAddress { get; private set; }

        /// <summary>
        /// Whether the code is expired
        /// </summary>
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;
        
        /// <summary>
        /// Whether the code can still be used
        /// </summary>
        public bool IsValid => !IsUsed && !IsExpired;

        // Private constructor for EF Core
        private ChatPlatformLinkCode() { }

        /// <summary>
        /// Factory method to create new linking code
        /// </summary>
        public static ChatPlatformLinkCode Create(
            ChatPlatform platform,
            string platformUserId,
            string platformChatId,
            string? username = null,
            string? firstName = null,
            string? lastName = null)
        {
            // Both IDs are required here because the code must remember where the link request
            // came from, even though the link itself treats chat ID as optional.
            if (string.IsNullOrWhiteSpace(platformUserId))
                throw new ArgumentException("Platform user ID is required", nameof(platformUserId));
            if (string.IsNullOrWhiteSpace(platformChatId))
                throw new ArgumentException("Platform chat ID is required", nameof(platformChatId));
                
            return new ChatPlatformLinkCode
            {
                Id = Guid.NewGuid(),
                Platform = platform,
                PlatformUserId = platformUserId.Trim(),
                PlatformChatId = platformChatId.Trim(),
                PlatformUsername = username?.Trim(),
                FirstName = firstName?.Trim(),
                LastName = lastName?.Trim(),
                Code = GenerateCode(),
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddMinutes(EXPIRY_MINUTES),
                IsUsed = false
            };
        }

        /// <summary>
        /// Mark the code as used to complete linking
        /// </summary>
        public void MarkUsed(Guid userId, string? ipAddress = null)
        {
            // The two checks run in this order so that a used code reports "already used" even
            // after it expires. Either failure throws and leaves the state unchanged.
            if (IsUsed)
                throw new InvalidOperationException("Code has already been used");
            if (IsExpired)
                throw new InvalidOperationException("Code has expired");
                
            IsUsed = true;
            UsedAt = DateTime.UtcNow;
            UsedByUserId = userId;
            UsedFromIpAddress = ipAddress;
        }

        /// <summary>
        /// Generate a random 6-character alphanumeric code
        /// Avoids confusing characters: 0/O, 1/I/l
        /// </summary>
        private static string GenerateCode()
        {
            var chars = new char[CODE_LENGTH];
            
            for (int i = 0; i < CODE_LENGTH; i++)
            {
                // RandomNumberGenerator.GetInt32 picks each character uniformly from a
                // cryptographic source, so codes are hard to guess and have no modulo bias.
                chars[i] = CodeChars[RandomNumberGenerator.GetInt32(CodeChars.Length)];
            }
            
            return new string(chars);
        }
        
        /// <summary>
        /// Get platform-specific identifier for routing
        /// </summary>
        public string GetPlatformIdentifier()
        {
            return $"{Platform.ToString().ToLowerInvariant()}:{PlatformUserId}";
        }
    }
}
