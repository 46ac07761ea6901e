using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Service for validating URLs and protecting against Server-Side Request Forgery (SSRF) attacks.
    /// Blocks access to cloud metadata endpoints, private IP ranges, and internal services.
    /// </summary>
    public interface ISsrfProtectionService
    {
        /// <summary>
        /// Validates that a URL is safe to fetch by checking:
        /// - URL format and scheme (only HTTP/HTTPS allowed)
        /// - DNS resolution to IP address
        /// - Against blocked metadata endpoints
        /// - Against private IP ranges
        /// </summary>
        /// <param name="url">The URL to validate</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>The validated URI if safe, or an error result if blocked</returns>
        Task<Result<Uri>> ValidateUrlAsync(string url, CancellationToken ct = default);

        /// <summary>
        /// Safely fetches an external URL after SSRF validation
        /// </summary>
        /// <param name="url">The URL to fetch</param>
        /// <param name="method">HTTP method to use (default GET)</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>HTTP response message if successful</returns>
        Task<Result<HttpResponseMessage>> SafeFetchAsync(
            string url,
            HttpMethod? method = null,
            CancellationToken ct = default);

        /// <summary>
        /// Checks if an IP address is blocked (private range, metadata endpoint, or internal service)
        /// </summary>
        bool IsBlockedIpAddress(string ipAddress);
    }
}
