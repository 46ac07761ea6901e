namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A platform as shown to the user: display name and value.
/// </summary>
public class DppPlatformDto
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
