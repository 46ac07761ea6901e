using System.Net;
using System.Net.Sockets;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Security;

/// <summary>
/// SSRF protection service. Validates URLs and performs safe HTTP fetches
/// with DNS resolution checking, scheme blocking, and redirect-target validation.
/// </summary>
public class SsrfProtectionService : ISsrfProtectionService
{
    /// <summary>
    /// Block list of private, loopback, link-local, and reserved network ranges.
    /// Each entry is a (networkAddress, prefixLength) tuple.
    /// </summary>
    private static readonly (byte[] Network, int PrefixLength)[] BlockedIpv4Ranges =
    [
        // 10.0.0.0/8
        ([10, 0, 0, 0], 8),
        // 172.16.0.0/12
        ([172, 16, 0, 0], 12),
        // 192.168.0.0/16
        ([192, 168, 0, 0], 16),
        // 127.0.0.0/8 (loopback)
        ([127, 0, 0, 0], 8),
        // 169.254.0.0/16 (link-local — includes AWS metadata 169.254.169.254)
        ([169, 254, 0, 0], 16),
        // 0.0.0.0/8
        ([0, 0, 0, 0], 8),
        // 100.64.0.0/10 (CGNAT / shared address space)
        ([100, 64, 0, 0], 10),
        // 192.0.0.0/24 (IETF protocol assignments)
        ([192, 0, 0, 0], 24),
        // 198.18.0.0/15 (benchmarking)
        ([198, 18, 0, 0], 15),
        // 224.0.0.0/4 (multicast)
        ([224, 0, 0, 0], 4),
        // 240.0.0.0/4 (reserved / future use)
        ([240, 0, 0, 0], 4),
    ];

    /// <summary>
    /// IPv6 private/loopback patterns.
    /// </summary>
    private static readonly string[] BlockedIpv6Prefixes =
    [
        "::1",          // Loopback
        "fe80:",        // Link-local
        "fc00:",        // Unique local (fc00::/7)
        "fd00:",        // Unique local (fd00::/8)
        "ff00:",        // Multicast (ff00::/8)
        "::"            // Unspecified
    ];

    /// <summary>
    /// Maximum number of redirect hops to follow before aborting.
    /// </summary>
    private const int MaxRedirects = 5;

    /// <summary>
    /// HTTP request timeout.
    /// </summary>
    private const int RequestTimeoutSeconds = 10;

    private readonly ILogger<SsrfProtectionService> _logger;
    private readonly HttpClient _httpClient;

    public SsrfProtectionService(ILogger<SsrfProtectionService> logger)
    {
        _logger = logger;

        // Automatic redirects are off so that SafeFetchAsync sees every 3xx response and can
        // validate each Location before following it; if they were on, the handler would follow
        // hops without the URL-level checks.
        var handler = new SsrfSafeHandler(this, logger)
        {
            AllowAutoRedirect = false
        };

        // One client is shared across calls for the lifetime of the service, and the handler holds
        // a reference back to this instance; the timeout applies to each SendAsync, not to the
        // whole redirect chain.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds)
        };
    }

    /// <inheritdoc />
    public async Task<Result<Uri>> ValidateUrlAsync(string url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return Result<Uri>.Fail("URL cannot be empty");
        }

        // 1. Parse and validate URI structure
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            _logger.LogWarning("SSRF: Rejected malformed URL: {Url}", url);
            return Result<Uri>.Fail("Invalid URL format");
        }

        // 2. Block non-HTTP schemes (file://, ftp://, etc.)
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            _logger.LogWarning("SSRF: Blocked non-HTTP scheme {Scheme} in URL: {Url}", uri.Scheme, url);
            return Result<Uri>.Fail($"URL scheme '{uri.Scheme}' is not allowed. Only HTTP and HTTPS are permitted.");
        }

        // 3. Resolve DNS to check the target IP address BEFORE connecting
        IPAddress[] resolvedAddresses;
        try
        {
            resolvedAddresses = await Dns.GetHostAddressesAsync(uri.Host, ct);
        }
        catch (SocketException ex)
        {
            _logger.LogWarning(ex, "SSRF: DNS resolution failed for host: {Host}", uri.Host);
            return Result<Uri>.Fail($"Could not resolve hostname '{uri.Host}'");
        }

        if (resolvedAddresses.Length == 0)
        {
            _logger.LogWarning("SSRF: No addresses resolved for host: {Host}", uri.Host);
            return Result<Uri>.Fail($"No addresses found for hostname '{uri.Host}'");
        }

        // 4. Check ALL resolved addresses against the blocklist (mitigates DNS rebinding
        //    partially — callers should still use SafeFetchAsync which does its own check)
        foreach (var address in resolvedAddresses)
        {
            // A single blocked address rejects the whole host, even if other resolved addresses
            // are public, because the connection could land on any of them.
            if (IsBlockedAddress(address))
            {
                _logger.LogWarning(
                    "SSRF: Blocked request to {Url} — resolved to blocked IP {IpAddress}",
                    url, address);
                return Result<Uri>.Fail("URL resolves to a blocked internal network address");
            }
        }

        return Result<Uri>.Ok(uri);
    }

    /// <inheritdoc />
    public async Task<Result<HttpResponseMessage>> SafeFetchAsync(
        string url,
        HttpMethod? method = null,
        CancellationToken ct = default)
    {
        // Step 1 — validate the initial URL
        var validation = await ValidateUrlAsync(url, ct);
        if (!validation.IsSuccess)
        {
            return Result<HttpResponseMessage>.Fail(validation.Error!);
        }

        var currentUrl = validation.Value!;
        // Every hop reuses the same method, including after 303 SeeOther; no request body is ever
        // attached.
        var httpMethod = method ?? HttpMethod.Get;
        var redirectCount = 0;

        // Step 2 — follow redirects manually, validating each hop
        while (redirectCount <= MaxRedirects)
        {
            try
            {
                using var request = new HttpRequestMessage(httpMethod, currentUrl);
                request.Headers.UserAgent.ParseAdd("NorraTia/1.0 (Security Scanner)");

                // ResponseHeadersRead returns once headers arrive, so redirect bodies are never
                // read; a returned response then owns an open stream that the caller must dispose.
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

                // Handle redirect responses
                if (response.StatusCode is
                    HttpStatusCode.Moved or
                    HttpStatusCode.Found or
                    HttpStatusCode.SeeOther or
                    HttpStatusCode.TemporaryRedirect or
                    HttpStatusCode.PermanentRedirect)
                {
                    redirectCount++;
                    // With MaxRedirects = 5, five hops are followed and the sixth redirect
                    // response fails here, so the loop's own exit condition is not reached in
                    // practice.
                    if (redirectCount > MaxRedirects)
                    {
                        _logger.LogWarning("SSRF: Too many redirects ({Count}) for URL: {Url}", redirectCount, url);
                        response.Dispose();
                        return Result<HttpResponseMessage>.Fail($"Too many redirects (max {MaxRedirects})");
                    }

                    var redirectUrl = response.Headers.Location;
                    // The Location value is read before Dispose, and the response is disposed
                    // before any further await so its connection is not held during the next DNS
                    // lookup.
                    response.Dispose();

                    if (redirectUrl is null)
                    {
                        return Result<HttpResponseMessage>.Fail("Redirect response missing Location header");
                    }

                    // Resolve relative redirect URLs
                    var redirectUri = redirectUrl.IsAbsoluteUri
                        ? redirectUrl
                        : new Uri(currentUrl, redirectUrl);

                    // Validate the redirect target before following it
                    var redirectValidation = await ValidateUrlAsync(redirectUri.ToString(), ct);
                    if (!redirectValidation.IsSuccess)
                    {
                        _logger.LogWarning(
                            "SSRF: Blocked redirect from {OriginalUrl} to blocked target {RedirectUrl}",
                            currentUrl, redirectUri);
                        return Result<HttpResponseMessage>.Fail($"Redirect target blocked: {redirectValidation.Error}");
                    }

                    currentUrl = redirectValidation.Value!;
                    continue;
                }

                // Non-redirect response — return it
                return Result<HttpResponseMessage>.Ok(response);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("SSRF: Request timed out for URL: {Url}", currentUrl);
                return Result<HttpResponseMessage>.Fail("Request timed out");
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "SSRF: HTTP request failed for URL: {Url}", currentUrl);
                return Result<HttpResponseMessage>.Fail($"HTTP request failed: {ex.Message}");
            }
        }

        return Result<HttpResponseMessage>.Fail("Request processing error");
    }

    /// <inheritdoc />
    public bool IsBlockedIpAddress(string ipAddress)
    {
        // Empty or unparseable input counts as blocked, so callers get a fail-closed answer rather
        // than an exception.
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            return true; // Block empty/null as a precaution
        }

        if (!IPAddress.TryParse(ipAddress, out var address))
        {
            return true; // Un-parseable addresses are blocked
        }

        return IsBlockedAddress(address);
    }

    // ---- Private helpers ----

    /// <summary>
    /// Determines whether the given IP address falls within the block list.
    /// Handles both IPv4 and IPv6, including IPv4-mapped IPv6 addresses.
    /// Addresses of any other family are blocked.
    /// </summary>
    private static bool IsBlockedAddress(IPAddress address)
    {
        // Unwrap IPv4-mapped IPv6 addresses (e.g. ::ffff:127.0.0.1)
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            else
            {
                return IsBlockedIpv6(address);
            }
        }

        // Anything that is neither IPv4 nor IPv6 after unwrapping is blocked.
        return address.AddressFamily != AddressFamily.InterNetwork || IsBlockedIpv4(address);
    }

    private static bool IsBlockedIpv4(IPAddress address)
    {
        var addressBytes = address.GetAddressBytes();

        foreach (var (network, prefixLength) in BlockedIpv4Ranges)
        {
            if (IsInCidrRange(addressBytes, network, prefixLength))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsBlockedIpv6(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal || address.IsIPv6Multicast)
        {
            return true;
        }

        // The prefix match works on the textual form, so "::" matches any address whose text
        // begins with a double colon, including ::1 and compressed forms such as ::abcd.
        var addressString = address.ToString();

        foreach (var prefix in BlockedIpv6Prefixes)
        {
            if (addressString.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks whether an IPv4 address falls within a CIDR block defined by
    /// a network address and prefix length.
    /// </summary>
    private static bool IsInCidrRange(byte[] address, byte[] network, int prefixLength)
    {
        // Calculate how many full bytes and remaining bits to compare
        var fullBytes = prefixLength / 8;
        var remainingBits = prefixLength % 8;

        // Compare full bytes
        for (var i = 0; i < fullBytes; i++)
        {
            if (address[i] != network[i])
            {
                return false;
            }
        }

        // Compare remaining bits (partial byte)
        if (remainingBits > 0 && fullBytes < 4)
        {
            var mask = (byte)(0xFF << (8 - remainingBits));
            if ((address[fullBytes] & mask) != (network[fullBytes] & mask))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An HTTP handler that performs DNS resolution validation at the transport
    /// level before the connection is established, providing an additional defense
    /// layer against DNS rebinding attacks where the DNS response could change between
    /// validation and connection.
    /// </summary>
    private sealed class SsrfSafeHandler : DelegatingHandler
    {
        private readonly SsrfProtectionService _ssrfService;
        private readonly ILogger _logger;
        private readonly SocketsHttpHandler _innerHandler;

        public SsrfSafeHandler(SsrfProtectionService ssrfService, ILogger logger)
        {
            _ssrfService = ssrfService;
            _logger = logger;
            _innerHandler = new SocketsHttpHandler { ConnectCallback = ConnectToCheckedAddressAsync };
            InnerHandler = _innerHandler;
        }

        public bool AllowAutoRedirect
        {
            get => _innerHandler.AllowAutoRedirect;
            set => _innerHandler.AllowAutoRedirect = value;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var requestUri = request.RequestUri;
            if (requestUri is null)
            {
                throw new HttpRequestException("Request URI is null");
            }

            // Resolve the hostname and check all addresses at the transport layer
            var host = requestUri.Host;

            IPAddress[] addresses;
            try
            {
                // This lookup runs separately from the one in ValidateUrlAsync, just before the
                // connection; any blocked answer throws HttpRequestException, which SafeFetchAsync
                // turns into a failed Result.
                addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
            }
            catch (SocketException ex)
            {
                throw new HttpRequestException($"DNS resolution failed for {host}", ex);
            }

            foreach (var address in addresses)
            {
                if (IsBlockedAddress(address))
                {
                    _logger.LogWarning(
                        "SSRF: Transport-layer block — {Host} resolved to blocked IP {Ip}",
                        host, address);
                    throw new HttpRequestException(
                        $"Request blocked: {host} resolves to internal address {address}");
                }
            }

            return await base.SendAsync(request, cancellationToken);
        }

        // Resolves the host, checks every address of the requested host, and connects only to the resolved addresses.
        private async ValueTask<Stream> ConnectToCheckedAddressAsync(
            SocketsHttpConnectionContext context,
            CancellationToken cancellationToken)
        {
            var host = context.DnsEndPoint.Host;

            IPAddress[] addresses;
            try
            {
                addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
            }
            catch (SocketException ex)
            {
                throw new HttpRequestException($"DNS resolution failed for {host}", ex);
            }

            if (addresses.Length == 0)
            {
                throw new HttpRequestException($"No addresses found for {host}");
            }

            // A configured proxy may sit on an internal address; only the requested host is checked.
            var isRequestedHost = host == context.InitialRequestMessage.RequestUri?.IdnHost;
            foreach (var address in addresses)
            {
                if (isRequestedHost && IsBlockedAddress(address))
                {
                    _logger.LogWarning(
                        "SSRF: Transport-layer block — {Host} resolved to blocked IP {Ip}",
                        host, address);
                    throw new HttpRequestException(
                        $"Request blocked: {host} resolves to internal address {address}");
                }
            }

            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
    }
}
