/*
 * Declares translation from a source language to a target language, for one string or for a batch.
 */
namespace NorraTia.Application.Interfaces
{
    public interface IAzureTranslatorClient
    {
        Task<string> TranslateAsync(string text, string fromLang, string toLang, CancellationToken ct = default);
        /// <summary>
        /// Accepts any enumerable of strings and returns a read-only list.
        /// </summary>
        Task<IReadOnlyList<string>> TranslateBatchAsync(IEnumerable<string> texts, string fromLang, string toLang, CancellationToken ct = default);
    }
}
