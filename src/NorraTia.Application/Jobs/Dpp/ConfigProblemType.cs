namespace NorraTia.Application.Jobs.Dpp;

/// <summary>
/// Kinds of configuration problems detected for a connected social or ad platform.
/// </summary>
public enum ConfigProblemType
{
    /// <summary>
    /// Members carry no explicit values, so numbers follow declaration order; new kinds belong at
    /// the end if the integers are ever stored.
    /// </summary>
    NotConfigured,
    Disabled,
    MissingClientId,
    MissingClientSecret,
    DecryptionFailed,
    TokenExpired,
    TokenExpiringSoon,
    InvalidCredentials,
    /// <summary>
    /// Members from here on are specific to a single platform, marked by their prefix.
    /// </summary>
    MetaAppNotReviewed,
    MetaAppReviewPending,
    MetaPermissionsMissing,
    MetaGroupsApiDeprecated,
    LinkedInCompanyNotVerified,
    LinkedInApiAccessLimited,
    TikTokReviewPending,
    TikTokSandboxMode,
    XFreeTier,
    XBasicTier,
    XApiAccessLimited,
    GoogleDeveloperTokenMissing,
    GoogleDeveloperTokenTestMode,
    MissingOrganizationAdminAccess
}
