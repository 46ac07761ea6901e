namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Describes whether the Desktop operator window should join a remote sidecar
/// instead of hosting one.
/// </summary>
public sealed class JoinSidecarConfig
{
    /// <summary>Command-line flag that selects join mode: <c>--join-sidecar</c>.</summary>
    public const string ArgFlag = "--join-sidecar";

    /// <summary>Environment variable consulted when the flag is absent: <c>RAILCMD_JOIN_SIDECAR</c>.</summary>
    public const string EnvVar = "RAILCMD_JOIN_SIDECAR";

    /// <summary>
    /// The conventional dev sidecar host:port.
    /// </summary>
    public const string DefaultSuggestion = "127.0.0.1:5080";

    /// <summary>No-join config — the default; Desktop hosts its own sidecar.</summary>
    public static readonly JoinSidecarConfig None = new(isJoinMode: false, baseAddress: null);

    private JoinSidecarConfig(bool isJoinMode, Uri? baseAddress, string? host = null, int port = 0)
    {
        IsJoinMode = isJoinMode;
        BaseAddress = baseAddress;
        Host = host;
        Port = port;
    }

    /// <summary>
    /// <see langword="true"/> when <c>--join-sidecar</c> (or <c>RAILCMD_JOIN_SIDECAR</c>)
    /// supplied a parseable <c>host:port</c>. <see langword="false"/> = host normally.
    /// </summary>
    public bool IsJoinMode { get; }

    /// <summary>
    /// The remote sidecar's base URI when <see cref="IsJoinMode"/> is
    /// <see langword="true"/>; <see langword="null"/> otherwise.
    /// </summary>
    public Uri? BaseAddress { get; }

    /// <summary>
    /// The raw host portion of <c>host:port</c> when <see cref="IsJoinMode"/> is
    /// <see langword="true"/>; <see langword="null"/> otherwise. Kept for log output
    /// and round-tripping back to the user-facing string.
    /// </summary>
    public string? Host { get; }

    /// <summary>The port portion of <c>host:port</c> when <see cref="IsJoinMode"/> is <see langword="true"/>; <c>0</c> otherwise.</summary>
    public int Port { get; }

    /// <summary>
    /// User-facing rendering of the join target — e.g. <c>192.168.1.10:5080</c>. Empty when
    /// <see cref="IsJoinMode"/> is <see langword="false"/>.
    /// </summary>
    public string Target => IsJoinMode ? $"{Host}:{Port}" : string.Empty;

    /// <summary>
    /// Resolves join mode from a command-line <paramref name="args"/> array.
    /// An explicit <c>--join-sidecar</c> flag wins over the environment variable.
    /// When neither is set (or the value is malformed), the result is
    /// <see cref="None"/> — the safe default: host normally.
    /// </summary>
    /// <param name="args">The raw <c>string[]</c> args passed to the app.</param>
    /// <returns>
    /// A <see cref="JoinSidecarConfig"/> in join mode when a valid <c>host:port</c>
    /// is found; otherwise <see cref="None"/>.
    /// </returns>
    public static JoinSidecarConfig Resolve(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // 1. Explicit flag wins.
        var flagValue = ExtractArgValue(args, ArgFlag);
        // A flag that is present but malformed falls through to the environment variable rather
        // than failing outright.
        if (!string.IsNullOrWhiteSpace(flagValue) && TryParseHostPort(flagValue, out var fromFlag))
            return fromFlag;

        // 2. Fall back to env var.
        var envValue = Environment.GetEnvironmentVariable(EnvVar);
        if (!string.IsNullOrWhiteSpace(envValue) && TryParseHostPort(envValue, out var fromEnv))
            return fromEnv;

        // Neither source parsed, so the result is the shared None instance with IsJoinMode false,
        // BaseAddress null and Port 0.
        return None;
    }

    /// <summary>
    /// Attempts to parse a <c>host:port</c> string into a join-mode
    /// <see cref="JoinSidecarConfig"/>. The <paramref name="hostPort"/> value may also
    /// carry an <c>http://</c> prefix or a trailing <c>/path</c>; both are stripped
    /// before parsing. A missing port defaults to 5080. Returns <see langword="false"/>
    /// for an empty/whitespace input, an empty or non-numeric port, a port outside
    /// 1–65535, or an empty host.
    /// </summary>
    /// <param name="hostPort">The raw value, e.g. <c>192.168.1.10:5080</c>.</param>
    /// <param name="config">The parsed config on success; <see cref="None"/> on failure.</param>
    public static bool TryParseHostPort(string hostPort, out JoinSidecarConfig config)
    {
        // config is set to None first so that every early false return leaves a defined value.
        config = None;
        if (string.IsNullOrWhiteSpace(hostPort)) return false;

        var trimmed = hostPort.Trim();

        // Strip a leading scheme — operators often paste a full URL.
        const string httpPrefix = "http://";
        // Only the http scheme is stripped; an https prefix is kept and its colon makes the port
        // text unparseable, so the value is rejected.
        if (trimmed.StartsWith(httpPrefix, StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[httpPrefix.Length..];

        // Strip any trailing path — extract only the authority.
        var slash = trimmed.IndexOf('/');
        if (slash >= 0) trimmed = trimmed[..slash];
        // This catches an input that was only a scheme or began with a slash.
        if (trimmed.Length == 0) return false;

        // host:port — default to 5080 when the colon is absent.
        string host;
        int port = 5080;
        // LastIndexOf splits on the final colon, so "host:5080" gives port 5080.
        var colon = trimmed.LastIndexOf(':');
        if (colon < 0)
        {
            host = trimmed;
        }
        else
        {
            host = trimmed[..colon];
            var portText = trimmed[(colon + 1)..];
            // A trailing colon such as "host:" is rejected rather than taking the default port.
            if (portText.Length == 0) return false;
            // When TryParse fails it sets port to 0, but this line returns false before that value
            // can be used.
            if (!int.TryParse(portText, out port) || port < 1 || port > 65535) return false;
        }

        // This rejects inputs such as ":5080", whose host part is empty.
        if (string.IsNullOrWhiteSpace(host)) return false;

        // The Uri check is the final host validation, so a host with characters Uri rejects fails
        // here even though splitting succeeded.
        if (!Uri.TryCreate($"http://{host}:{port}/", UriKind.Absolute, out var baseAddress))
            return false;

        config = new JoinSidecarConfig(isJoinMode: true, baseAddress: baseAddress, host: host, port: port);
        return true;
    }

    /// <summary>
    /// Extracts the value that follows a flag in the raw args array. Handles both
    /// the forms below and returns the raw value text when present; returns
    /// <see langword="null"/> when the flag appears with no following token (or the
    /// next token is another flag), and an empty string for a trailing
    /// <c>--join-sidecar=</c> form:
    /// <list type="bullet">
    ///   <item><description><c>--join-sidecar 192.168.1.10:5080</c> — value in next token</description></item>
    ///   <item><description><c>--join-sidecar=192.168.1.10:5080</c> — value after <c>=</c></description></item>
    /// </list>
    /// </summary>
    internal static string? ExtractArgValue(string[] args, string flag)
    {
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            // The flag match is exact and case-sensitive, so "--Join-Sidecar" is not recognised.
            if (string.Equals(arg, flag, StringComparison.Ordinal))
            {
                // Value is the next token, unless the next token is another flag.
                return i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[i + 1]
                    : null;
            }

            // The "=" form is also ordinal; the first matching argument wins and any later repeat
            // is ignored.
            var needle = flag + "=";
            if (arg.StartsWith(needle, StringComparison.Ordinal))
                return arg[needle.Length..];
        }

        // A null result here makes Resolve fall back to the environment variable.
        return null;
    }

    /// <summary>
    /// Placeholder discovery hook. Returns <see langword="null"/>.
    /// </summary>
    public static string? DiscoveredHostSeam()
    {
        return null;
    }
}
