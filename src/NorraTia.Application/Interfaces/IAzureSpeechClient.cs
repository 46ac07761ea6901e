namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Azure Cognitive Services Speech client for TTS and STT.
    /// </summary>
    public interface IAzureSpeechClient
    {
        /// <summary>Synthesizes speech audio from text. Returns audio bytes.</summary>
        Task<byte[]> SynthesizeSpeechAsync(string text, string voiceName, string outputFormat = "audio-24khz-48kbitrate-mono-mp3", CancellationToken ct = default);

        /// <summary>Transcribes audio from stream to text via Azure Speech-to-Text REST API.</summary>
        Task<string> TranscribeAsync(Stream audioStream, string language = "en-US", CancellationToken ct = default);
    }
}
