using System.Security.Cryptography;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Temporary code generated when a user runs /start in Telegram.
/// The user enters this code in desktop Settings to link their account.
/// Codes expire after 10 minutes.
/// </summary>
public class TelegramLinkCode : BaseEntity
{
    /// <summary>
    /// Six characters from the 31-symbol alphabet give 31^6, about 887 million, possible codes.
    /// Uniqueness is not checked here.
    /// </summary>
    public string Code { get; private set; } = string.Empty;
    
    /// <summary>
    /// Telegram user info (captured when they ran /start)
    /// </summary>
    public long TelegramUserId { get; private set; }
    public long TelegramChatId { get; private set; }
    public string? TelegramUsername { get; private set; }
    public string? TelegramFirstName { get; private set; }
    public string? TelegramLastName { get; private set; }
    
    /// <summary>
    /// When this code expires (UTC)
    /// </summary>
    public DateTime ExpiresAt { get; private set; }
    
    /// <summary>
    /// Whether this code has been used to link an account
    /// </summary>
    public bool IsUsed => UsedAt.HasValue;
    public DateTime? UsedAt { get; private set; }
    public Guid? UsedByUserId { get; private set; }
    
    /// <summary>
    /// Check if code is still valid
    /// </summary>
    public bool IsExpired => DateTime.UtcNow > ExpiresAt;
    /// <summary>
    /// Both checks read the clock on every access, so a code can turn invalid between two reads.
    /// </summary>
    public bool IsValid => !IsUsed && !IsExpired;
    
    private TelegramLinkCode() { } // EF Core
    
    /// <summary>
    /// expiryMinutes is not range-checked. A zero or negative value creates a code that has already
    /// expired, or expires at once.
    /// </summary>
    public static TelegramLinkCode Create(
        long telegramUserId,
        long telegramChatId,
        string? telegramUsername = null,
        string? telegramFirstName = null,
        string? telegramLastName = null,
        int expiryMinutes = 10)
    {
        return new TelegramLinkCode
        {
            Code = GenerateCode(),
            TelegramUserId = telegramUserId,
            TelegramChatId = telegramChatId,
            TelegramUsername = telegramUsername,
            TelegramFirstName = telegramFirstName,
            TelegramLastName = telegramLastName,
            ExpiresAt = DateTime.UtcNow.AddMinutes(expiryMinutes),
            CreatedAt = DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// The used check comes before the expiry check, so a code that is both used and expired
    /// reports "already used".
    /// </summary>
    public void MarkUsed(Guid userId)
    {
        if (IsUsed)
            throw new InvalidOperationException("Link code has already been used.");
        if (IsExpired)
            throw new InvalidOperationException("Link code has expired.");
            
        UsedAt = DateTime.UtcNow;
        UsedByUserId = userId;
        UpdatedAt = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Generate a 6-character uppercase alphanumeric code.
    /// Omits ambiguous characters (0, O, I, 1, L).
    /// </summary>
    private static string GenerateCode()
    {
        // RandomNumberGenerator.GetInt32 draws each character uniformly from the alphabet without
        // modulo bias.
        const string chars = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        return new string(Enumerable.Range(0, 6)
            .Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)])
            .ToArray());
    }
}
