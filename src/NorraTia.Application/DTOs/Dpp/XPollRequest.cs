namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Poll attached to an X post.
/// </summary>
public class XPollRequest
{
    public List<string> Options { get; set; } = new();
    public int DurationMinutes { get; set; }
}
