/*
 * Keeps one session string encrypted on disk between launches and returns it on request. SaveAsync
 * UTF-8 encodes the payload, encrypts it with AES-GCM under a 32-byte key from GetOrCreateKey, and
 * writes the nonce, tag and ciphertext as one file. LoadAsync reverses this with LoadKey and
 * returns null when a file is missing, too short, or fails to decrypt. The key file is written
 * once and then reused: on Windows its bytes pass through DPAPI for the current user, and
 * elsewhere they are stored raw and limited by Unix file mode. One semaphore serializes the three
 * public operations within an instance.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorraTia.App.Desktop.Backend;

/// <summary>
/// Persists the session JSON across launches under
/// <c>%LOCALAPPDATA%\RailCommand\auth\</c>. On Windows the random AES-GCM key is stored
/// DPAPI-protected via <see cref="ProtectedData"/> (CurrentUser scope).
/// Elsewhere the key sits in an owner-only (0600) file. The session ciphertext is
/// AES-GCM with a fresh 12-byte nonce and 16-byte tag each save.
/// </summary>
public sealed class EncryptedFileTokenStore : ITokenStore
{
    private readonly string _sessionPath;
    private readonly string _keyPath;
    /// <summary>
    /// Single-slot semaphore. Each public method waits on it and releases it in finally, so save,
    /// load and clear on the same instance never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public EncryptedFileTokenStore(string? baseDirectory = null)
    {
        // With no base directory given, files go under the local application data folder in
        // RailCommand\auth. The directory is created up front so later writes need not check for
        // it.
        var root = baseDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RailCommand", "auth");
        Directory.CreateDirectory(root);
        _sessionPath = Path.Combine(root, "session.bin");
        _keyPath = Path.Combine(root, "tokenkey.bin");
    }

    // Layout of the session file: nonce(12) | tag(16) | ciphertext.
    private const int KeySize = 32;
    /// <summary>
    /// The header is 12 + 16 = 28 bytes, so a 10-byte payload produces a 38-byte file.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public async Task SaveAsync(string payload, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Creates and persists a key on the first save. A key file that exists but cannot be
            // unprotected is replaced by a new key, which leaves any earlier session unreadable.
            var key = GetOrCreateKey();
            var plaintext = Encoding.UTF8.GetBytes(payload);
            // A fresh random nonce on each save keeps nonces from repeating under the long-lived
            // key.
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            // GCM ciphertext has the same length as the plaintext, and the tag is kept in its own
            // buffer.
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[TagSize];

            using (var aes = new AesGcm(key, TagSize))
            {
                aes.Encrypt(nonce, plaintext, ciphertext, tag);
            }

            var blob = new byte[NonceSize + TagSize + ciphertext.Length];
            Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
            Buffer.BlockCopy(tag, 0, blob, NonceSize, TagSize);
            Buffer.BlockCopy(ciphertext, 0, blob, NonceSize + TagSize, ciphertext.Length);

            await File.WriteAllBytesAsync(_sessionPath, blob, cancellationToken);
            RestrictToOwner(_sessionPath);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Without either file nothing can be decrypted, so this counts as no stored session.
            if (!File.Exists(_sessionPath) || !File.Exists(_keyPath))
            {
                return null;
            }

            var blob = await File.ReadAllBytesAsync(_sessionPath, cancellationToken);
            // Anything shorter than the 28-byte header cannot hold a nonce and tag. A file of
            // exactly 28 bytes decrypts to an empty string.
            if (blob.Length < NonceSize + TagSize)
            {
                return null;
            }

            // A key file that exists but cannot be read or unprotected also yields no session.
            var key = LoadKey();
            if (key is null)
            {
                return null;
            }

            var nonce = blob.AsSpan(0, NonceSize).ToArray();
            var tag = blob.AsSpan(NonceSize, TagSize).ToArray();
            var ciphertext = blob.AsSpan(NonceSize + TagSize).ToArray();
            var plaintext = new byte[ciphertext.Length];

            using var aes = new AesGcm(key, TagSize);
            // Decrypt verifies the tag first and throws CryptographicException on a mismatch,
            // which the catch below turns into null.
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
            return Encoding.UTF8.GetString(plaintext);
        }
        catch (CryptographicException)
        {
            // Tampered or wrong-key ciphertext — treat as no session rather than crashing.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (File.Exists(_sessionPath))
            {
                // Only the session file is removed. The key file stays, so the next save reuses
                // the same key.
                File.Delete(_sessionPath);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private byte[] GetOrCreateKey()
    {
        var existing = LoadKey();
        if (existing is not null)
        {
            return existing;
        }

        var key = RandomNumberGenerator.GetBytes(KeySize);
        File.WriteAllBytes(_keyPath, ProtectKey(key));
        RestrictToOwner(_keyPath);
        return key;
    }

    private byte[]? LoadKey()
    {
        if (!File.Exists(_keyPath))
        {
            return null;
        }

        try
        {
            // Any failure while reading or unprotecting yields null, which both callers treat as
            // having no key.
            return UnprotectKey(File.ReadAllBytes(_keyPath));
        }
        catch
        {
            return null;
        }
    }

    private static byte[] ProtectKey(byte[] key) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Protect(key, optionalEntropy: null, DataProtectionScope.CurrentUser)
            : key;

    private static byte[] UnprotectKey(byte[] stored) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(stored, optionalEntropy: null, DataProtectionScope.CurrentUser)
            : stored;

    private static void RestrictToOwner(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // DPAPI already ties the key to the current user.
            return;
        }

        try
        {
            // Sets mode 0600, which gives read and write to the owner only.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (PlatformNotSupportedException)
        {
            // File systems without Unix modes can't set them; nothing more to do.
        }
    }
}
