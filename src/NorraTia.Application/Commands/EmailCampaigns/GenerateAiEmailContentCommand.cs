/*
 * Produces several alternative email drafts through the copy generation service, in one of two
 * modes. In "generate" mode, each pass asks for a subject and a body and changes the tone for the
 * next pass. Any other Mode value improves the existing content once per pass and asks for a fresh
 * subject. Each body gets a preheader made from its plain text and is wrapped in a fixed HTML
 * shell. Exceptions become a failed result, and any versions built before the failure are
 * discarded.
 */
namespace NorraTia.Application.Commands.EmailCampaigns;

using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

/// <summary>
/// Command to generate or enhance email content using AI.
/// Supports both generation from scratch and enhancement of existing content.
/// </summary>
public class GenerateAiEmailContentCommand : ICommand<GenerateAiEmailContentResult>
{
    /// <summary>
    /// Gets the mode of operation.
    /// </summary>
    public required string Mode { get; init; }

    /// <summary>
    /// Gets the user prompt describing what they want (for Generate mode).
    /// </summary>
    public string? Prompt { get; init; }

    /// <summary>
    /// Gets the existing content to enhance (for Enhance mode).
    /// </summary>
    public string? ExistingContent { get; init; }

    /// <summary>
    /// Gets the target audience description.
    /// </summary>
    public string? AudienceDescription { get; init; }

    /// <summary>
    /// Gets the desired tone.
    /// </summary>
    public EmailTone Tone { get; init; }

    /// <summary>
    /// Gets the number of variations to generate.
    /// </summary>
    public int VariationCount { get; init; } = 3;

    /// <summary>
    /// Gets the specific enhancement options (for Enhance mode).
    /// </summary>
    public List<string>? EnhancementOptions { get; init; }
}

/// <summary>
/// Result of AI email content generation.
/// </summary>
public record GenerateAiEmailContentResult(
    bool Success,
    List<GeneratedEmailVersion>? Versions = null,
    string? Error = null);

/// <summary>
/// A single generated email version.
/// </summary>
public record GeneratedEmailVersion(
    string Subject,
    string PreheaderText,
    string HtmlBody,
    string VersionLabel,
    string? StyleDescription = null);

/// <summary>
/// Handler for generating email content with AI.
/// </summary>
public class GenerateAiEmailContentCommandHandler
    : ICommandHandler<GenerateAiEmailContentCommand, GenerateAiEmailContentResult>
{
    /// <summary>
    /// Each pass awaits two service calls in turn, so a VariationCount of 3 makes six sequential
    /// calls in either mode.
    /// </summary>
    private readonly IDppCopyGenerationService _copyService;
    private readonly ILogger<GenerateAiEmailContentCommandHandler> _logger;

    public GenerateAiEmailContentCommandHandler(
        IDppCopyGenerationService copyService,
        ILogger<GenerateAiEmailContentCommandHandler> logger)
    {
        _copyService = copyService;
        _logger = logger;
    }

    public async Task<GenerateAiEmailContentResult> HandleAsync(
        GenerateAiEmailContentCommand request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var versions = new List<GeneratedEmailVersion>();
            // The enum name of the requested tone is the base tone. Generate mode starts with it,
            // and enhance mode uses it for every subject request.
            var toneString = request.Tone.ToString();

            // The match is on the lowercased Mode, so "Generate" also selects this branch. Any
            // other value, including an empty string, runs enhance mode, and a null Mode throws
            // here and ends in the failure result.
            if (request.Mode.ToLowerInvariant() == "generate")
            {
                // Generate mode: create from prompt
                var emailRequest = new EmailCopyRequest
                {
                    Purpose = request.Prompt ?? "General announcement",
                    RecipientType = request.AudienceDescription ?? "Platform users",
                    Tone = toneString,
                    CallToAction = "Learn more",
                    VariationCount = request.VariationCount
                };

                // Generate multiple variations with different tones
                for (int i = 0; i < request.VariationCount; i++)
                {
                    // The same emailRequest is reused across passes, and its Tone is replaced
                    // after each pass. A VariationCount of zero or less skips the loop and returns
                    // success with an empty list.
                    var subjectResult = await _copyService.GenerateEmailSubjectAsync(emailRequest, cancellationToken);
                    var bodyResult = await _copyService.GenerateEmailBodyAsync(emailRequest, cancellationToken);

                    // Passes past the third are labelled from their index: i = 3 gives 'A' + 3 =
                    // 'D', so the label is "Version D".
                    var versionLabel = i switch
                    {
                        0 => "Version A - Compelling",
                        1 => "Version B - Professional",
                        2 => "Version C - Urgent",
                        _ => $"Version {(char)('A' + i)}"
                    };

                    // Only the first returned variation is used, even though the request asks for
                    // VariationCount variations. A fixed fallback subject covers a null or empty
                    // result.
                    var subject = subjectResult.Variations?.FirstOrDefault() ?? "New Update from NorraTia";
                    // An empty body yields an empty preheader and a template with no content.
                    var body = bodyResult.Variations?.FirstOrDefault() ?? "";
                    var preheader = GeneratePreheader(body);

                    versions.Add(new GeneratedEmailVersion(
                        subject,
                        preheader,
                        WrapInEmailTemplate(body),
                        versionLabel,
                        GetStyleDescription(i)));

                    // Modify request for next iteration to get variety
                    emailRequest.Tone = GetAlternateTone(i + 1, toneString);
                }
            }
            else // Enhance mode
            {
                // With null content, the Purpose substring below is Substring(0, Math.Min(100,
                // 0)), which is empty.
                var existingContent = request.ExistingContent ?? "";
                // The default list applies only when the options are null. An empty list is kept,
                // and then every pass uses the fixed fallback instruction.
                var enhancements = request.EnhancementOptions ?? ["clarity", "engagement"];

                // Pass i uses option i while the list has more than i entries, and the fixed
                // instruction after that. With the default two options and three passes, the
                // instructions are clarity, engagement, then "Improve clarity and engagement".
                for (int i = 0; i < request.VariationCount; i++)
                {
                    // Use existing AI copy service's improve method
                    var improvementInstruction = enhancements.Count > i
                        ? GetEnhancementInstructions(enhancements[i % enhancements.Count])
                        : "Improve clarity and engagement";

                    // The improved text from the service becomes this version's body and the
                    // source of its preheader.
                    var enhancedContent = await _copyService.ImproveAsync(
                        existingContent,
                        improvementInstruction,
                        cancellationToken);

                    // These labels follow the pass index only, not which enhancement option was
                    // applied.
                    var versionLabel = i switch
                    {
                        0 => "Enhanced - Compelling",
                        1 => "Enhanced - Professional",
                        2 => "Enhanced - Concise",
                        _ => $"Enhanced {(char)('A' + i)}"
                    };

                    // Generate a new subject line for this version
                    var emailRequest = new EmailCopyRequest
                    {
                        Purpose = $"Based on content: {existingContent.Substring(0, Math.Min(100, existingContent.Length))}",
                        Tone = toneString
                    };

                    // The subject request sets only Purpose and Tone: the first 100 characters of
                    // the original content and the unrotated base tone.
                    var subjectResult = await _copyService.GenerateEmailSubjectAsync(emailRequest, cancellationToken);

                    var enhancedSubject = subjectResult.Variations?.FirstOrDefault() ?? "Update from NorraTia";
                    var enhancedPreheader = GeneratePreheader(enhancedContent);

                    // The description also follows the pass index, so it can differ from the
                    // instruction actually used.
                    versions.Add(new GeneratedEmailVersion(
                        enhancedSubject,
                        enhancedPreheader,
                        WrapInEmailTemplate(enhancedContent),
                        versionLabel,
                        GetEnhancementDescription(i)));
                }
            }

            _logger.LogInformation(
                "Generated {Count} AI email versions in {Mode} mode",
                versions.Count,
                request.Mode);

            return new GenerateAiEmailContentResult(true, versions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate AI email content");
            return new GenerateAiEmailContentResult(false, Error: ex.Message);
        }
    }

    /// <summary>
    /// Each HTML tag is replaced by a space, whitespace runs are collapsed and the result is
    /// trimmed. Text of 90 characters or fewer is returned as is. Longer text keeps its first 87
    /// characters plus "...", so 120 characters become exactly 90.
    /// </summary>
    private static string GeneratePreheader(string body)
    {
        // Extract plain text from HTML and create a preheader
        var plainText = Regex.Replace(body, "<[^>]+>", " ");
        plainText = Regex.Replace(plainText, @"\s+", " ").Trim();

        return plainText.Length <= 90
            ? plainText
            : plainText.Substring(0, 87) + "...";
    }

    /// <summary>
    /// The $$$ raw string treats single and double braces as literal text, so only {{{content}}} is
    /// interpolated. The {{unsubscribe_url}} and {{preferences_url}} placeholders appear unchanged
    /// in the output.
    /// </summary>
    private static string WrapInEmailTemplate(string content)
    {
        return $$$"""
            <!DOCTYPE html>
            <html>
            <head>
                <meta charset="utf-8">
                <meta name="viewport" content="width=device-width, initial-scale=1.0">
            </head>
            <body style="font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif; line-height: 1.6; color: #333; max-width: 600px; margin: 0 auto; padding: 20px;">
                {{{content}}}
                <hr style="border: none; border-top: 1px solid #eee; margin: 30px 0;">
                <p style="font-size: 12px; color: #666;">
                    You're receiving this email because you're a NorraTia user.<br>
                    <a href="{{unsubscribe_url}}" style="color: #666;">Unsubscribe</a> |
                    <a href="{{preferences_url}}" style="color: #666;">Email Preferences</a>
                </p>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// This gives the tone for the pass at the given index: pass 1 gets "Professional", pass 2
    /// "Urgent", and otherwise the requested tone. So pass 0 uses the request's tone, which may
    /// differ from the "Compelling" label.
    /// </summary>
    private static string GetAlternateTone(int index, string baseTone)
    {
        // Passes 3 and later return to the base tone, so only the second and third passes get a
        // tone that differs from the request.
        return index switch
        {
            1 => "Professional",
            2 => "Urgent",
            _ => baseTone
        };
    }

    /// <summary>
    /// Indexes 0 to 2 line up with the Compelling, Professional and Urgent generate-mode labels;
    /// later passes share one description.
    /// </summary>
    private static string GetStyleDescription(int index)
    {
        return index switch
        {
            0 => "Engaging and action-oriented with clear benefits",
            1 => "Business-appropriate with formal language",
            2 => "Time-sensitive with urgency elements",
            _ => "Alternative approach"
        };
    }

    /// <summary>
    /// Matching ignores case, and unknown option names get a generic instruction. The {{firstName}}
    /// in the personalization text is literal, because this string is not interpolated.
    /// </summary>
    private static string GetEnhancementInstructions(string enhancement)
    {
        return enhancement.ToLowerInvariant() switch
        {
            "clarity" => "Improve clarity and readability. Use shorter sentences and simpler words.",
            "engagement" => "Make more engaging and compelling. Add emotional appeal and clear benefits.",
            "urgency" => "Add urgency and time-sensitivity. Create FOMO without being pushy.",
            "personalization" => "Add personalization tokens like {{firstName}} and make it feel personal.",
            "concise" => "Make it shorter and more concise. Remove redundancy while keeping key points.",
            "expand" => "Expand with more detail and supporting information.",
            _ => "Improve overall quality and effectiveness"
        };
    }

    /// <summary>
    /// These descriptions line up with the Compelling, Professional and Concise enhance-mode labels
    /// by pass index.
    /// </summary>
    private static string GetEnhancementDescription(int index)
    {
        return index switch
        {
            0 => "More compelling with stronger calls-to-action",
            1 => "Professional tone with clear structure",
            2 => "Concise version focusing on key message",
            _ => "Alternative enhancement"
        };
    }
}
