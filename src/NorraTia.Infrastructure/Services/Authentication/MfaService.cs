/*
 * Sets up, checks and tears down time-based one-time-password sign-in for an ApplicationUser,
 * keeping the Base32 secret on the user and hashed recovery codes as an authentication token
 * through UserManager. Setup runs in order: GenerateMfaSecretAsync saves a fresh secret and
 * returns a QR code and typed key, then EnableMfaAsync turns MFA on only after a code computed
 * from that secret checks out, and hands back plaintext recovery codes. DisableMfaAsync also
 * demands a valid code before clearing the secret and the recovery token. Codes are checked by
 * recomputing them with HMAC-SHA1 over nearby 30-second time steps, and a recovery code is spent
 * by deleting its hash from the stored list.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using QRCoder;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Services.Authentication;

public class MfaService : IMfaService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IConfiguration _configuration;
    private readonly ILogger<MfaService> _logger;
    /// <summary>
    /// Used both as the label prefix and as the issuer parameter in the otpauth URI.
    /// </summary>
    private const string Issuer = "NorraTia";
    private const int RecoveryCodeCount = 8;
    private const int TotpCodeLength = 6;
    /// <summary>
    /// These values feed both the expected-code calculation and the otpauth URI given to the app,
    /// so changing either makes apps enrolled with the old URI produce codes that no longer match.
    /// </summary>
    private const int TotpIntervalSeconds = 30;

    public MfaService(
        UserManager<ApplicationUser> userManager,
        IConfiguration configuration,
        ILogger<MfaService> logger)
    {
        _userManager = userManager;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Saves a new secret without enabling MFA; calling it again replaces the secret, so an app
    /// enrolled with the previous one stops producing accepted codes.
    /// </summary>
    public async Task<MfaSetupInfo> GenerateMfaSecretAsync(ApplicationUser user)
    {
        // Generate a 20-byte secret (160 bits for TOTP)
        var secretBytes = GenerateSecret();
        // 20 bytes are 160 bits, exactly 32 Base32 characters, so no '=' padding lands in the
        // secret or the URI.
        var secret = Base32Encode(secretBytes);

        // Store secret
        user.MfaSecret = secret;
        // Saved now so ValidateMfaCodeAsync can read it when EnableMfaAsync confirms the first
        // code.
        await _userManager.UpdateAsync(user);

        // Generate TOTP URI
        var totpUri = $"otpauth://totp/{Issuer}:{user.Email}?secret={secret}&issuer={Issuer}&digits={TotpCodeLength}&period={TotpIntervalSeconds}";

        // Generate QR code
        using var qrGenerator = new QRCodeGenerator();
        // Error-correction level Q lets the QR code still scan with roughly a quarter of it
        // damaged or obscured.
        using var qrCodeData = qrGenerator.CreateQrCode(totpUri, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrCodeData);
        // 10 pixels per QR module.
        var qrCodeBytes = qrCode.GetGraphic(10);

        var dataUrl = $"data:image/png;base64,{Convert.ToBase64String(qrCodeBytes)}";

        _logger.LogInformation("Generated MFA secret for user {UserId}", user.Id);

        return new MfaSetupInfo
        {
            Secret = secret,
            QrCodeDataUrl = dataUrl,
            ManualEntryKey = FormatSecretForDisplay(secret)
        };
    }

    /// <summary>
    /// Returns false rather than throwing when no secret is stored, the code is wrong, or decoding
    /// fails; the code is compared as text, so it must be the six-digit string with leading zeros.
    /// </summary>
    public Task<bool> ValidateMfaCodeAsync(ApplicationUser user, string code)
    {
        if (string.IsNullOrEmpty(user.MfaSecret))
        {
            _logger.LogWarning("MFA validation attempted for user {UserId} without MFA secret", user.Id);
            return Task.FromResult(false);
        }

        try
        {
            var secretBytes = Base32Decode(user.MfaSecret);
            // The previous, current and next steps are all accepted, about 30 s of clock skew
            // either way. Example: at Unix time 95 the step is 3, so codes for steps 2, 3 and 4
            // are tried.
            var currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            
            // Check current and adjacent time windows to account for clock drift
            var timeSteps = new[]
            {
                (currentTime / TotpIntervalSeconds) - 1,
                currentTime / TotpIntervalSeconds,
                (currentTime / TotpIntervalSeconds) + 1
            };

            foreach (var timeStep in timeSteps)
            {
                var expectedCode = GenerateTotpCode(secretBytes, timeStep);
                if (expectedCode == code)
                {
                    _logger.LogInformation("MFA code validated successfully for user {UserId}", user.Id);
                    return Task.FromResult(true);
                }
            }

            _logger.LogWarning("Invalid MFA code for user {UserId}", user.Id);
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            // An invalid character in the stored secret makes Base32Decode throw, which ends here
            // as a failed validation.
            _logger.LogError(ex, "Error validating MFA code for user {UserId}", user.Id);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns null both for a wrong code and for a failed update; recovery codes are made only
    /// after the update succeeds, and their plaintext is returned this once while only hashes are
    /// stored.
    /// </summary>
    public async Task<List<string>?> EnableMfaAsync(ApplicationUser user, string code)
    {
        if (!await ValidateMfaCodeAsync(user, code))
        {
            return null;
        }

        user.IsMfaEnabled = true;
        // Sets both the app's own flag and Identity's TwoFactorEnabled; DisableMfaAsync clears the
        // two together.
        user.TwoFactorEnabled = true;
        var result = await _userManager.UpdateAsync(user);

        if (result.Succeeded)
        {
            // Generate recovery codes
            var recoveryCodes = await GenerateRecoveryCodesAsync(user);
            _logger.LogInformation("MFA enabled for user {UserId}", user.Id);
            return recoveryCodes;
        }

        _logger.LogError("Failed to enable MFA for user {UserId}: {Errors}", 
            user.Id, string.Join(", ", result.Errors.Select(e => e.Description)));
        return null;
    }

    /// <summary>
    /// The code check must come before the secret is cleared, since without a secret
    /// ValidateMfaCodeAsync returns false.
    /// </summary>
    public async Task<bool> DisableMfaAsync(ApplicationUser user, string code)
    {
        if (!await ValidateMfaCodeAsync(user, code))
        {
            return false;
        }

        user.IsMfaEnabled = false;
        user.TwoFactorEnabled = false;
        user.MfaSecret = null;
        var result = await _userManager.UpdateAsync(user);

        if (result.Succeeded)
        {
            // Remove recovery codes
            await _userManager.RemoveAuthenticationTokenAsync(user, _userManager.Options.Tokens.AuthenticatorTokenProvider, "RecoveryCodes");
            _logger.LogInformation("MFA disabled for user {UserId}", user.Id);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Overwrites any stored set, so earlier recovery codes stop working once this runs.
    /// </summary>
    public async Task<List<string>> GenerateRecoveryCodesAsync(ApplicationUser user)
    {
        var recoveryCodes = new List<string>();
        
        for (int i = 0; i < RecoveryCodeCount; i++)
        {
            // Generate 10-character alphanumeric code
            var bytes = new byte[6];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
                // 6 bytes are 48 bits, giving 10 Base32 characters (the last zero-filled) plus six
                // '=' that pad to 16 and are trimmed here; FormatRecoveryCode then yields
                // XXXX-XXXXXX.
                var code = Base32Encode(bytes).TrimEnd('=');
                recoveryCodes.Add(FormatRecoveryCode(code));
            }
        }

        // Store hashed recovery codes
        var hashedCodes = recoveryCodes.Select(code => HashRecoveryCode(code)).ToArray();
        // Base64 output never contains ';', so joining with it keeps the list splittable.
        await _userManager.SetAuthenticationTokenAsync(user, _userManager.Options.Tokens.AuthenticatorTokenProvider, "RecoveryCodes", 
            string.Join(";", hashedCodes));

        _logger.LogInformation("Generated {Count} recovery codes for user {UserId}", RecoveryCodeCount, user.Id);
        return recoveryCodes;
    }

    /// <summary>
    /// Spends a matching code by deleting its hash from the token, so each code works only once.
    /// </summary>
    public async Task<bool> ValidateRecoveryCodeAsync(ApplicationUser user, string code)
    {
        var storedCodes = await _userManager.GetAuthenticationTokenAsync(user, 
            _userManager.Options.Tokens.AuthenticatorTokenProvider, "RecoveryCodes");

        if (string.IsNullOrEmpty(storedCodes))
        {
            return false;
        }

        var codeList = storedCodes.Split(';').ToList();
        var hashedInput = HashRecoveryCode(code);

        if (codeList.Contains(hashedInput))
        {
            // Remove used recovery code
            codeList.Remove(hashedInput);
            
            // When the last code is spent the token is removed rather than stored empty; either
            // way a later call finds nothing and returns false.
            if (codeList.Any())
            {
                await _userManager.SetAuthenticationTokenAsync(user, 
                    _userManager.Options.Tokens.AuthenticatorTokenProvider, "RecoveryCodes", 
                    string.Join(";", codeList));
            }
            else
            {
                await _userManager.RemoveAuthenticationTokenAsync(user, 
                    _userManager.Options.Tokens.AuthenticatorTokenProvider, "RecoveryCodes");
            }

            _logger.LogWarning("Recovery code used for user {UserId}", user.Id);
            return true;
        }

        return false;
    }

    #region Helper Methods

    private static byte[] GenerateSecret()
    {
        var secret = new byte[20]; // 160 bits
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(secret);
        }
        return secret;
    }

    /// <summary>
    /// HMAC-SHA1 of the 8-byte big-endian time step, then dynamic truncation: the low four bits of
    /// the last hash byte pick an offset from 0 to 15, and the four bytes from there form a 31-bit
    /// integer, top bit masked so it stays non-negative.
    /// </summary>
    private string GenerateTotpCode(byte[] secret, long timeStep)
    {
        var timeStepBytes = BitConverter.GetBytes(timeStep);
        // The counter must be hashed big-endian, so the bytes are reversed on little-endian
        // machines.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(timeStepBytes);
        }

        using (var hmac = new HMACSHA1(secret))
        {
            var hash = hmac.ComputeHash(timeStepBytes);
            var offset = hash[^1] & 0x0F;
            
            var binaryCode = ((hash[offset] & 0x7F) << 24) |
                           ((hash[offset + 1] & 0xFF) << 16) |
                           ((hash[offset + 2] & 0xFF) << 8) |
                           (hash[offset + 3] & 0xFF);

            // Keeps the last six decimal digits: 1357901234 gives 901234, and 1001234 gives 1234,
            // padded to 001234.
            var code = binaryCode % (int)Math.Pow(10, TotpCodeLength);
            return code.ToString().PadLeft(TotpCodeLength, '0');
        }
    }

    /// <summary>
    /// Packs input bits into 5-bit groups, most significant first, each mapped to one alphabet
    /// letter; a final group under 5 bits is zero-filled on the right and '=' pads the result to a
    /// multiple of 8 characters.
    /// </summary>
    private static string Base32Encode(byte[] data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new StringBuilder();
        int buffer = 0;
        int bitsLeft = 0;
        int count = 0;

        while (count < data.Length || bitsLeft > 0)
        {
            if (bitsLeft < 5)
            {
                if (count < data.Length)
                {
                    buffer = (buffer << 8) | data[count++];
                    bitsLeft += 8;
                }
                else
                {
                    // Out of input with 1 to 4 bits left: shifting left supplies the missing low
                    // bits of the last group as zeros.
                    buffer <<= 5 - bitsLeft;
                    bitsLeft = 5;
                }
            }

            if (bitsLeft >= 5)
            {
                int index = (buffer >> (bitsLeft - 5)) & 0x1F;
                result.Append(alphabet[index]);
                bitsLeft -= 5;
            }
        }

        // Pad with '=' to make length multiple of 8
        while (result.Length % 8 != 0)
        {
            result.Append('=');
        }

        return result.ToString();
    }

    /// <summary>
    /// Accepts lowercase and trailing '=', throws ArgumentException on any other character, and
    /// drops leftover bits short of a byte; the 32-character secret yields 160 bits, exactly 20
    /// bytes.
    /// </summary>
    private static byte[] Base32Decode(string base32)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        base32 = base32.TrimEnd('=').ToUpper();
        
        var bytes = new List<byte>();
        int buffer = 0;
        int bitsLeft = 0;

        foreach (var c in base32)
        {
            var val = alphabet.IndexOf(c);
            if (val < 0)
            {
                throw new ArgumentException($"Invalid base32 character: {c}");
            }

            buffer = (buffer << 5) | val;
            bitsLeft += 5;

            if (bitsLeft >= 8)
            {
                bytes.Add((byte)(buffer >> (bitsLeft - 8)));
                bitsLeft -= 8;
            }
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// The 32-character secret becomes eight space-separated groups of four; a shorter final group
    /// is kept as is.
    /// </summary>
    private string FormatSecretForDisplay(string secret)
    {
        // Format as groups of 4 with spaces for easier manual entry
        var formatted = new StringBuilder();
        for (int i = 0; i < secret.Length; i += 4)
        {
            if (i > 0) formatted.Append(' ');
            formatted.Append(secret.Substring(i, Math.Min(4, secret.Length - i)));
        }
        return formatted.ToString();
    }

    /// <summary>
    /// Codes of four characters or fewer come back unchanged.
    /// </summary>
    private string FormatRecoveryCode(string code)
    {
        // Format as XXXX-XXXXXX for readability
        if (code.Length <= 4) return code;
        
        return code.Substring(0, 4) + "-" + code.Substring(4);
    }

    /// <summary>
    /// SHA-256 as Base64, so the same code always yields the same string and can be found by plain
    /// equality in the stored list.
    /// </summary>
    private string HashRecoveryCode(string code)
    {
        using (var sha256 = SHA256.Create())
        {
            var bytes = Encoding.UTF8.GetBytes(code);
            var hash = sha256.ComputeHash(bytes);
            return Convert.ToBase64String(hash);
        }
    }

    #endregion
}

/// <summary>
/// Returned by GenerateMfaSecretAsync: the raw Base32 secret, a PNG data URL of the otpauth QR
/// code, and the secret spaced for typing.
/// </summary>
public class MfaSetupInfo
{
    public string Secret { get; set; } = string.Empty;
    public string QrCodeDataUrl { get; set; } = string.Empty;
    public string ManualEntryKey { get; set; } = string.Empty;
}
