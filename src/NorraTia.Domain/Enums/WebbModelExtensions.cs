namespace NorraTia.Domain.Enums;

/// <summary>
/// Extensions for the <see cref="WebbModel"/> enum. Lives in the Domain so
/// both the web surface and Worker have a single source of truth for the
/// Anthropic-facing model id.
/// </summary>
public static class WebbModelExtensions
{
    /// <summary>
    /// The Anthropic Messages API <c>model</c> string for this tier. Centralised
    /// here so a future model bump (new Opus / Sonnet snapshot, pin a date-
    /// suffixed id) is a one-line change rather than a grep across every
    /// Webb service.
    /// </summary>
    public static string ToApiId(this WebbModel m) => m switch
    {
        WebbModel.Opus47   => "claude-opus-4-7",
        WebbModel.Sonnet46 => "claude-sonnet-4-6",
        WebbModel.Haiku45  => "claude-haiku-4-5-20251001",
        _ => throw new ArgumentOutOfRangeException(nameof(m), m, "Unknown WebbModel")
    };
}
