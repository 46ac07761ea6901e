using System;
using System.Collections.Generic;

namespace NorraTia.Domain.Organizations
{
    /// <summary>
    /// Auto-approval classifier for museum CLAIM submissions.
    ///
    /// A claim is auto-approved when the domain of the submitter's email
    /// QUALIFIES against the museum's own web domain or email domain.
    /// Free-mail providers (Gmail, Outlook, ...) never auto-approve regardless
    /// of match, so person-to-person claims are never silently approved.
    ///
    /// This helper is pure (no DB, no clock, no config reads) so the qualifying
    /// logic is unit-testable.
    /// </summary>
    public static class MuseumClaimVerifier
    {
        /// <summary>
        /// Free-mail providers (lowercase, registrable-domain only). A match
        /// against any entry here NEVER auto-approves a claim, because it
        /// represents a person rather than an organization. Matching is on the
        /// exact normalized host only, per the scope decision (subdomains of a
        /// free-mail provider are treated as distinct hosts - strict).
        /// </summary>
        private static readonly HashSet<string> FreeMailDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com",
            "msn.com", "yahoo.com", "ymail.com", "aol.com", "icloud.com", "me.com",
            "mac.com", "proton.me", "protonmail.com", "pm.me", "gmx.com", "gmx.net",
            "mail.com", "zoho.com", "yandex.com", "fastmail.com"
        };

        /// <summary>
        /// Accepts a full email address OR a bare URL and returns the lowercased
        /// host without a leading www., or null when nothing usable can be extracted.
        ///   museum.example                          -> museum.example
        ///   https://WWW.Museum.example/path         -> museum.example
        ///   info@museum.example                     -> museum.example
        ///   (garbage)                               -> null
        /// </summary>
        public static string NormalizeDomain(string emailOrUrl)
        {
            // Null, empty or whitespace input yields null.
            if (string.IsNullOrWhiteSpace(emailOrUrl))
            {
                return null;
            }

            string candidate = emailOrUrl.Trim();
            string host;

            // LastIndexOf takes the domain after the final '@'.
            int atIndex = candidate.LastIndexOf('@');
            if (atIndex >= 0)
            {
                // Email address: everything after the LAST '@' is the domain.
                host = candidate.Substring(atIndex + 1);
            }
            else
            {
                // Bare URL or host: prepend a scheme so Uri can extract the host.
                if (!candidate.Contains("://"))
                {
                    // Without a scheme Uri.TryCreate would not parse a bare host as an absolute
                    // URI.
                    candidate = "https://" + candidate;
                }

                if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri uri))
                {
                    return null;
                }

                host = uri.Host;
            }

            // A trailing dot is removed so "museum.example." equals "museum.example".
            host = host.Trim().TrimEnd('.').ToLowerInvariant();

            // Strip the leading www. (max one) so an apex-vs-www mismatch
            // never fails to match.
            if (host.StartsWith("www."))
            {
                host = host.Substring(4);
            }

            // An input such as "user@" leaves an empty host and returns null.
            return string.IsNullOrEmpty(host) ? null : host;
        }

        public static bool IsFreeMailDomain(string domain)
        {
            // Matching is exact on the whole host, so a subdomain of a free-mail provider is not
            // listed.
            return domain != null && FreeMailDomains.Contains(domain);
        }

        /// <summary>
        /// Exact, or a is a subdomain of b (a is never matched as a parent of b):
        ///   a == b                                   -> true
        ///   mail.museum.example vs museum.example    -> true
        ///   museum.example vs evil.com               -> false
        /// </summary>
        public static bool DomainsMatch(string a, string b)
        {
            // A missing domain never matches, including two missing domains.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }

            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The leading dot keeps "badmuseum.example" from matching "museum.example";
            // "mail.museum.example" does match.
            return a.EndsWith("." + b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Composes the gates: the claimant email must be present and valid,
        /// the claimant domain must NOT be a free-mail provider, and the
        /// claimant domain must match the museum's website domain OR the
        /// museum's own email domain. Returns false on any missing or malformed
        /// input.
        /// </summary>
        public static bool QualifiesForAutoApproval(string claimantEmail, string museumWebsite, string museumEmail)
        {
            // An unparseable claimant address rejects the claim before any other check.
            string claimantDomain = NormalizeDomain(claimantEmail);
            if (claimantDomain == null)
            {
                return false;
            }

            // The free-mail check runs before matching, so a claimant on "gmail.com" is rejected
            // even if the museum also uses it.
            if (IsFreeMailDomain(claimantDomain))
            {
                return false;
            }

            // A null or bad website normalizes to null, and DomainsMatch then returns false, so
            // the email domain is still tried.
            if (DomainsMatch(claimantDomain, NormalizeDomain(museumWebsite)))
            {
                return true;
            }

            string museumDomain = NormalizeDomain(museumEmail);
            // A free-mail museum email domain is skipped so matching it cannot approve a claim.
            if (museumDomain != null && !IsFreeMailDomain(museumDomain) && DomainsMatch(claimantDomain, museumDomain))
            {
                return true;
            }

            return false;
        }
    }
}
