namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Outcome of a platform connector's connection test.
/// </summary>
public class ConnectionTestResult
{
}

/// <summary>
/// User details a platform returns when a connection is validated.
/// </summary>
public class PlatformUserInfo
{
}
