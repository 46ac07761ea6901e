/*
 * Encrypts and decrypts strings with one ASP.NET Core Data Protection protector. Null or empty
 * input passes through unchanged in every method.
 */
using Microsoft.AspNetCore.DataProtection;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

public class EncryptionService : IEncryptionService
{
    private readonly IDataProtector _protector;

    /// <summary>
    /// Ciphertext can only be unprotected by a protector with the same purpose string, so changing
    /// it makes stored values unreadable.
    /// </summary>
    public EncryptionService(IDataProtectionProvider dataProtectionProvider)
    {
        // Use a distinct purpose string to isolate these secrets
        // This ensures keys won't interfere with other encrypted data (like cookies or antiforgery tokens)
        _protector = dataProtectionProvider.CreateProtector("NorraTia.DppSecrets.v1");
    }

    public string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return plainText;
        return _protector.Protect(plainText);
    }

    public string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return cipherText;
        // Unprotect throws on tampered payloads or when the key is not available. TryDecrypt is
        // the non-throwing alternative.
        return _protector.Unprotect(cipherText);
    }

    public bool TryDecrypt(string cipherText, out string plainText)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            plainText = cipherText;
            // Null or empty input counts as a successful decryption and is returned as given.
            return true;
        }

        try
        {
            plainText = _protector.Unprotect(cipherText);
            return true;
        }
        catch
        {
            // Any failure yields false with a null output, even though the parameter type is
            // non-nullable.
            plainText = null!;
            return false;
        }
    }
}
