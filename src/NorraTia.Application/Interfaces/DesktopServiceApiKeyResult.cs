using System;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of generating (or regenerating) a desktop-service API key.
/// <para>
/// <see cref="ApiKey"/> is the plaintext key returned at generation time.
/// </para>
/// </summary>
public record DesktopServiceApiKeyResult(
    Guid RegistrationId,
    Guid ApiKeyId,
    string ApiKey,
    string KeyPrefix,
    DateTime ExpiresAt);
