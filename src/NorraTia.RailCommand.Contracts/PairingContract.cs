using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.RailCommand.Contracts;

/// <summary>
/// Versioned constants for Rail Command <b>Pairing v2</b>: mDNS-SD service name,
/// TXT record keys, pairing routes, token header and the JSON QR payload shape.
/// </summary>
public static class PairingContract
{
    /// <summary>JSON contract version for Pairing v2 surface.</summary>
    public const int ContractVersion = 2;

    /// <summary>Contract name surfaced in QR / mDNS envelopes for diagnostics.</summary>
    public const string ContractName = "railcommand.station.pairing";

    // -----------------------------------------------------------------   mDNS
    /// <summary>Canonical Rail Command Station mDNS service type (trailing dot included).</summary>
    public const string ServiceType = "_norratia._tcp.local.";

    /// <summary>Canonical Rail Command Station mDNS service type without the trailing dot.</summary>
    public const string ServiceTypeNoTrailingDot = "_norratia._tcp.local";

    /// <summary>Plain service label without protocol / domain (used by Avahi / Bonjour shims).</summary>
    public const string ServiceLabel = "_norratia._tcp";

    /// <summary>Default TCP port for the Pairing + EventLog listener.</summary>
    public const int DefaultServicePort = 5080;

    /// <summary>TXT record key carrying the contract version.</summary>
    public const string TxtKeyVersion = "version";

    /// <summary>TXT record key carrying the wire-protocol scheme (always <c>http</c>).</summary>
    public const string TxtKeyProtocol = "protocol";

    /// <summary>TXT record key carrying the workspace fingerprint (16-hex chars).</summary>
    public const string TxtKeyCertSha256 = "cert_sha256";

    /// <summary>TXT record key carrying the workspace display name.</summary>
    public const string TxtKeyWorkspace = "workspace";

    /// <summary>TXT record key carrying the comma-separated peer capability list.</summary>
    public const string TxtKeyCapabilities = "capabilities";

    /// <summary>TXT record key carrying the API path prefix.</summary>
    public const string TxtKeyApiPath = "api";

    /// <summary>TXT record key declaring whether a code is required to pair.</summary>
    public const string TxtKeyPairingRequired = "pair";

    /// <summary>Default API path prefix.</summary>
    public const string DefaultApiPath = "/api/v1";

    /// <summary>Default wire protocol scheme.</summary>
    public const string DefaultProtocol = "http";

    // -------------------------------------------------------------- routes
    /// <summary>HTTP method for the pair request.</summary>
    public const string PairMethod = "POST";

    /// <summary>Path for the pair request envelope.</summary>
    public const string PairPath = "/api/v1/auth/pair";

    /// <summary>Path for token refresh (paired peers re-issuing auth).</summary>
    public const string RefreshPath = "/api/v1/auth/refresh";

    /// <summary>Path for listing paired origins (roster introspection).</summary>
    public const string OriginsPath = "/api/v1/origins";

    // -------------------------------------------------------------- token
    /// <summary>HTTP header carrying the bearer token.</summary>
    public const string TokenHeaderName = "Authorization";

    /// <summary>Bearer prefix used by the token header.</summary>
    public const string TokenScheme = "Bearer";

    // ---------------------------------------------------------------- PIN
    /// <summary>Default pairing PIN length (digits).</summary>
    public const int PinDigitCount = 6;

    // ---------------------------------------------------------------- origins
    /// <summary>JSON origin tag for a guest pairing request.</summary>
    public const string GuestUserOrigin = "GuestUser";

    /// <summary>JSON origin tag for a Rail Command Java Web User pairing request.</summary>
    public const string WebUserOrigin = "WebUser";

    // ----------------------------------------------------------------   QR format
    /// <summary>
    /// Build the canonical Rail&nbsp;Command Pairing QR payload string.
    /// </summary>
    /// <param name="host">Desktop's reachable IPv4 / IPv6 / FQDN.</param>
    /// <param name="port">TCP port the desktop's server is bound to.</param>
    /// <param name="pairingCode">Pre-shared pairing PIN (UI shows it; QR embeds it).</param>
    /// <param name="certSha256">Workspace fingerprint (hex SHA-256 of leaf cert DER).</param>
    /// <param name="role">Optional role hint (<c>"conductor"</c> / <c>"driver"</c> / <c>"inspector"</c>).</param>
    /// <param name="consist">Optional consist hint.</param>
    public static string BuildPairingQr(string host, int port, string pairingCode, string? certSha256 = null, string? role = null, string? consist = null)
    {
        // A null host throws ArgumentNullException, and an empty or whitespace host throws
        // ArgumentException. The value is not trimmed and goes into the QR exactly as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        // Only blankness is checked here. The code's length is not compared with PinDigitCount, so
        // any non-blank string is embedded as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(pairingCode);

        // Limits the port to the TCP range. Port 0 is rejected because a scanning peer has nothing
        // to connect to there.
        if (port is < 1 or > 65535)
        {
            // Passes the rejected value so the exception message shows it.
            throw new ArgumentOutOfRangeException(nameof(port), port, "port must be 1..65535");
        }

        // Blank optional hints become null, and WhenWritingNull then drops their keys entirely.
        // For example, with role "  " and no cert or consist, the output is
        // {"host":"h","port":5080,"code":"123456","protocol_version":2}. ProtocolVersion is always
        // ContractVersion (2), with no caller override. Key names come from the JsonPropertyName
        // attributes on PairingQrPayload.
        return JsonSerializer.Serialize(
            new PairingQrPayload(
                Host: host,
                Port: port,
                Code: pairingCode,
                Cert: string.IsNullOrWhiteSpace(certSha256) ? null : certSha256,
                Role: string.IsNullOrWhiteSpace(role) ? null : role,
                Consist: string.IsNullOrWhiteSpace(consist) ? null : consist,
                ProtocolVersion: ContractVersion),
            JsonSerializerOptions);
    }

    // ----------------------------------------------------------   JSON options
    private static JsonSerializerOptions BuildJsonSerializerOptions()
    {
        // The snake-case policy only affects members without an explicit JsonPropertyName. Every
        // pairing record here names its keys explicitly. The enum converter has no naming policy,
        // so PairingErrorReason is written as its member name rather than a number. When reading,
        // it also accepts integer values.
        var options = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            // Omit null fields when writing (Cert / Role / Consist optional).
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters =
            {
                new JsonStringEnumConverter(),
            },
        };
        // Made read-only because every pairing record and BuildPairingQr share this instance. A
        // caller changing it would silently change the wire format for all of them, so mutation
        // now throws instead.
        options.MakeReadOnly(true);
        return options;
    }

    /// <summary>
    /// Process-wide immutable JSON options for every Pairing v2 record.
    /// </summary>
    public static readonly JsonSerializerOptions JsonSerializerOptions = BuildJsonSerializerOptions();
}

/// <summary>
/// JSON payload encoded into the pairing QR. The mobile peer scans the QR,
/// parses this payload, and fires <see cref="PairRequest"/> against the
/// embedded host / port.
/// </summary>
/// <remarks>
/// <para>
/// <b>Schema.</b> JSON with snake-case keys; <see cref="Cert"/>,
/// <see cref="Role"/> and <see cref="Consist"/> are optional and omitted from the JSON when
/// null.
/// </para>
/// <para>
/// <b>ProtocolVersion</b> defaults to <see cref="PairingContract.ContractVersion"/>.
/// </para>
/// </remarks>
/// <param name="Host">Reachable IPv4 / IPv6 / FQDN.</param>
/// <param name="Port">TCP port.</param>
/// <param name="Code">PIN string.</param>
/// <param name="Cert">Optional cert fingerprint.</param>
/// <param name="Role">Optional role hint (e.g. <c>"conductor"</c> / <c>"driver"</c> / <c>"inspector"</c>).</param>
/// <param name="Consist">Optional consist hint.</param>
/// <param name="ProtocolVersion">Contract version (defaults to <see cref="PairingContract.ContractVersion"/>).</param>
public sealed record PairingQrPayload(
    [property: JsonPropertyName("host")]             string Host,
    [property: JsonPropertyName("port")]             int Port,
    [property: JsonPropertyName("code")]             string Code,
    [property: JsonPropertyName("cert")]             string? Cert = null,
    [property: JsonPropertyName("role")]             string? Role = null,
    [property: JsonPropertyName("consist")]           string? Consist = null,
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion = PairingContract.ContractVersion);

/// <summary>
/// Body of the JSON pair request. The originating mobile peer fires this
/// against the discovered host after scanning the QR or matching the typed
/// PIN.
/// </summary>
/// <remarks>
/// <para>
/// <b>OriginatorDisplay</b> is a human-readable name (e.g.
/// <c>"Conductor iPad"</c>).
/// </para>
/// <para>
/// <b>PairingCode</b> is optional.
/// </para>
/// </remarks>
/// <param name="OriginatorDisplay">Human-readable name for the originating peer.</param>
/// <param name="PairingCode">Optional PIN string from the QR / type entry.</param>
/// <param name="ProtocolVersion">Contract version (defaults to <see cref="PairingContract.ContractVersion"/>).</param>
public sealed record PairRequest(
    [property: JsonPropertyName("originator_display")] string OriginatorDisplay,
    [property: JsonPropertyName("pairing_code")]       string? PairingCode = null,
    [property: JsonPropertyName("protocol_version")]   int ProtocolVersion = PairingContract.ContractVersion);

/// <summary>
/// Body of the JSON pair response (desktop -> mobile). The mobile peer caches
/// the bearer token for subsequent requests until expiry.
/// </summary>
/// <param name="Token">Opaque bearer token.</param>
/// <param name="ExpiresAt">Absolute expiry.</param>
/// <param name="OriginatorId">Stable identifier of the originating peer.</param>
/// <param name="Origin">Originating-user category tag (e.g. <see cref="PairingContract.GuestUserOrigin"/>).</param>
/// <param name="ProtocolVersion">Contract version (defaults to <see cref="PairingContract.ContractVersion"/>).</param>
public sealed record PairResponse(
    [property: JsonPropertyName("token")]               string Token,
    [property: JsonPropertyName("expires_at")]          DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("originator_id")]        string OriginatorId,
    [property: JsonPropertyName("origin")]               string Origin,
    [property: JsonPropertyName("protocol_version")]     int ProtocolVersion = PairingContract.ContractVersion);

/// <summary>
/// Body of an error response surfaced by either side of the pair handshake.
/// </summary>
/// <param name="Reason">Closed reason vocabulary under <see cref="PairingErrorReason"/>.</param>
/// <param name="Detail">Optional human-readable detail string (defaults to null).</param>
public sealed record PairErrorResponse(
    [property: JsonPropertyName("reason")] PairingErrorReason Reason,
    [property: JsonPropertyName("detail")] string? Detail = null);
