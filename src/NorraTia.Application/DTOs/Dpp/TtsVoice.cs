/*
 * Describes one text-to-speech voice that a provider offers: its ids and names, its language as
 * both code and name, its gender and type as enums, an optional sample clip, and the provider
 * behind it.
 */
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A text-to-speech voice offered by a provider.
/// </summary>
public class TtsVoice
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string LanguageCode { get; set; } = string.Empty;
    public string LanguageName { get; set; } = string.Empty;
    public TtsVoiceGender Gender { get; set; }
    public TtsVoiceType VoiceType { get; set; }
    public string? SampleAudioUrl { get; set; }
    public DppGenerationProvider Provider { get; set; }
}
