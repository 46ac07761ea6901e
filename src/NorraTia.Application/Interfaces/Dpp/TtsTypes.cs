namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Audio encodings for text-to-speech output.
/// </summary>
public enum TtsAudioFormat
{
    /// <summary>
    /// The enum carries no explicit values; the default of a field left unset is Mp3.
    /// </summary>
    Mp3,
    Wav,
    OggOpus,
    WebmOpus
}

/// <summary>
/// Gender of a text-to-speech voice.
/// </summary>
public enum TtsVoiceGender
{
    /// <summary>
    /// Unspecified is the first member, so a voice with no gender set reads as Unspecified and not
    /// Male.
    /// </summary>
    Unspecified,
    Male,
    Female,
    Neutral
}

/// <summary>
/// Quality tier of a text-to-speech voice.
/// </summary>
public enum TtsVoiceType
{
    /// <summary>
    /// Standard is value 0 and therefore the default for an unset field.
    /// </summary>
    Standard,
    Neural,
    MultilingualNeural,
    Studio
}
