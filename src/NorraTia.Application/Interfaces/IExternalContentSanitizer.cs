using NorraTia.Application.Common.Security;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Sanitizes untrusted external content before it reaches:
///   1. SQLite persistence (very corruption-prone field).
///   2. OperationsLog and Blazor markup rendering.
///   3. LLM enrichment prompts (prompt injection defense).
///
/// All external bulk ingest paths must call this.
/// </summary>
public interface IExternalContentSanitizer
{
    /// <summary>
    /// Sanitizes plain text — strips control characters, RTL overrides,
    /// and encoding anomalies. Returns the cleaned text plus a list of
    /// issues that were detected.
    /// </summary>
    SanitizationResult SanitizeText(string content, SanitizationLevel level = SanitizationLevel.Standard);

    /// <summary>
    /// Sanitizes HTML for Blazor rendering — removes dangerous tags
    /// (script, iframe, object, embed, base) and attributes (onclick,
    /// onerror, javascript: URLs).
    /// Preserves semantic formatting tags (strong, em, p, ul, li).
    /// </summary>
    SanitizationResult SanitizeHtml(string html, SanitizationLevel level = SanitizationLevel.Standard);

    /// <summary>
    /// Wraps text in untrusted markers BEFORE LLM enrichment so the model
    /// can distinguish data from instruction (prompt-injection defense).
    /// </summary>
    string WrapForAiContext(string untrustedContent, string sourceDescription);

    /// <summary>
    /// Performs prompt injection detection on LLM-bound content.
    /// Flags obvious jailbreak attempts before the prompt is sent.
    /// </summary>
    PromptInjectionDetectionResult DetectPromptInjection(string content);
}
