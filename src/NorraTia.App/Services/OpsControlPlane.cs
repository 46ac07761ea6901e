namespace NorraTia.App.Services;

/// <summary>
/// Result of a local sworn-officer session creation.
/// <see cref="SessionId"/> identifies the created session;
/// <see cref="Error"/> describes why creation failed.
/// </summary>
public sealed record OpsSessionCreateResult(
    bool Success,
    Guid SessionId,
    string? Error)
{
    /// <summary>
    /// Success always pairs with a null Error and the given session id.
    /// </summary>
    public static OpsSessionCreateResult Ok(Guid sessionId) =>
        new(Success: true, SessionId: sessionId, Error: null);

    /// <summary>
    /// A failed result carries Guid.Empty, so callers should test Success rather than the id.
    /// </summary>
    public static OpsSessionCreateResult Fail(string error) =>
        new(Success: false, SessionId: Guid.Empty, Error: error);
}

/// <summary>
/// Result of joining an existing session.
/// </summary>
public sealed record OpsSessionJoinResult(
    bool Success,
    string? Error)
{
    public static OpsSessionJoinResult Ok() => new(Success: true, Error: null);

    public static OpsSessionJoinResult Fail(string error) => new(Success: false, Error: error);
}
