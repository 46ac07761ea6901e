namespace NorraTia.Application.Interfaces;

/// <summary>
/// Encrypts and decrypts sensitive PII fields (email, phone) at rest using AES-256-GCM.
/// Format: Base64(12-byte-nonce + ciphertext + 16-byte-tag)
/// </summary>
public interface IEncryptionService
{
    /// <summary>
    /// Encrypts plaintext to a Base64-encoded ciphertext string.
    /// Returns null or empty string unchanged.
    /// </summary>
    string Encrypt(string plainText);

    /// <summary>
    /// Decrypts a Base64-encoded ciphertext string to plaintext.
    /// Returns null for null/empty input; returns ciphertext unchanged if not encrypted (backward compat).
    /// </summary>
    string Decrypt(string cipherText);

    /// <summary>
    /// Attempts to decrypt a value. Returns false if the value is not valid ciphertext
    /// (e.g., legacy plaintext stored before encryption was enabled).
    /// </summary>
    bool TryDecrypt(string cipherText, out string plainText);
}
