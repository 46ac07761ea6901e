/*
 * Turns the context's attachments into one markdown block, with a heading per file showing its
 * file name and MIME type. Text-like attachments are decoded as UTF-8 and inlined, while other
 * attachments contribute only their byte count and a note to extract the text first.
 */
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.Webb.Grounding;

public sealed class UploadedDocProvider : IGroundingSourceProvider
{
    private const int MaxBytesPerAttachment = 50_000;

    public string TierKey => "uploaded_docs";

    public Task<GroundingPayload> GatherAsync(GroundingContext ctx, CancellationToken ct)
    {
        if (ctx.Attachments.Count == 0)
            return Task.FromResult(new GroundingPayload(TierKey, "(no attachments)", []));

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("## Uploaded reference documents");

        foreach (var attachment in ctx.Attachments)
        {
            sb.AppendLine();
            sb.AppendLine($"### {attachment.FileName} ({attachment.MimeType})");
            sb.AppendLine();

            if (IsTextLike(attachment.MimeType))
            {
                // The 50,000 cap counts decoded characters, not the raw bytes of the attachment.
                var text = System.Text.Encoding.UTF8.GetString(attachment.Bytes.Span);
                if (text.Length > MaxBytesPerAttachment)
                    text = text[..MaxBytesPerAttachment] + "\n... (truncated)";
                sb.AppendLine(text);
            }
            else
            {
                sb.AppendLine($"(binary file, {attachment.Bytes.Length} bytes — extract text via PDF tooling before authoring)");
            }
        }

        return Task.FromResult(new GroundingPayload(TierKey, sb.ToString(), []));
    }

    /// <summary>
    /// Case-insensitive: "text/plain", "text/markdown" and "application/json" count as text, while
    /// "application/pdf" does not.
    /// </summary>
    private static bool IsTextLike(string mime) =>
        mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
        mime.Contains("markdown", StringComparison.OrdinalIgnoreCase) ||
        mime.Contains("json", StringComparison.OrdinalIgnoreCase);
}
