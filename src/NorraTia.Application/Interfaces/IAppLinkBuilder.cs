/*
 * Declares synchronous builders that return strings, with no cancellation. Links that need context
 * take it as parameters: email and token for verification and reset, a gift code, a checkout
 * session id, or a slug, vanity URL or subdomain for public pages.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Builds absolute links into the application for emails, payments and public pages.
/// </summary>
public interface IAppLinkBuilder
{
    string GetBaseUrl();
    string BuildLoginUrl();
    string BuildVerifyEmailUrl(string email, string token);
    string BuildResetPasswordUrl(string email, string token);
    string BuildSecuritySettingsUrl();
    string BuildSubscriptionSettingsUrl();
    string BuildPricingUrl();
    string BuildPrivacyUrl();
    string BuildUnsubscribeUrl();
    string BuildRedemptionUrl(string giftCode);
    string BuildGiftSuccessUrl(string sessionId);
    string BuildGiftCancelUrl();
    string BuildMarketplaceSuccessUrl(string sessionId);
    string BuildMarketplaceCancelUrl();
    string BuildPublicRailroadUrl(string slug);
    string BuildPublicVanityUrl(string vanityUrl);
    string BuildPublicSubdomainUrl(string subdomain);
    string GetPublicPageUrlPrefix();
    string GetBaseDomain();
}
