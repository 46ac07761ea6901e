/*
 * Builds grounding text from markdown research notes kept in an eras folder, one subfolder per
 * country. GatherAsync reads the country and era prompt parameters and finds the country folder.
 * It joins the .md files whose names match the era, or every file when none match, under one
 * heading. A missing country or folder gives a payload holding only a short note.
 */
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.Webb.Grounding;

public sealed class ResearchMarkdownProvider : IGroundingSourceProvider
{
    /// <summary>
    /// Applies to each file's text: anything longer is cut at this many characters and marked as
    /// truncated.
    /// </summary>
    private const int MaxBytesPerFile = 50_000;
    private readonly string _researchRoot;

    public ResearchMarkdownProvider(string researchRoot)
    {
        _researchRoot = researchRoot;
    }

    public string TierKey => "in_repo_research";

    public Task<GroundingPayload> GatherAsync(GroundingContext ctx, CancellationToken ct)
    {
        var country = ctx.PromptParameters.GetValueOrDefault("country");
        var era = ctx.PromptParameters.GetValueOrDefault("era");

        if (string.IsNullOrWhiteSpace(country))
            return Task.FromResult(new GroundingPayload(TierKey, "(no country parameter — research markdown skipped)", []));

        // Both paths are resolved to absolute form so the prefix test compares real locations; a
        // country such as "../other" resolves outside erasRoot and is refused.
        var erasRoot = Path.GetFullPath(Path.Combine(_researchRoot, "eras"));
        var eraDir = Path.GetFullPath(Path.Combine(erasRoot, country.ToLowerInvariant()));
        // The trailing separator makes a sibling such as "eras-old" fail the test, and also
        // refuses a country that resolves to erasRoot itself.
        if (!eraDir.StartsWith(erasRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !Directory.Exists(eraDir))
            return Task.FromResult(new GroundingPayload(TierKey, $"(no research directory found at eras/{country.ToLowerInvariant()})", []));

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## In-repo research: {country}");

        // The era is put in file-name form, e.g. " Steam Era " becomes "steam-era", then matched
        // as a case-insensitive substring of each file name.
        var normalizedEra = era?.Trim().ToLowerInvariant().Replace(' ', '-');
        // Ordinal sorting keeps the file order, and so the payload order, stable across machines.
        var files = Directory.EnumerateFiles(eraDir, "*.md")
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();

        var matched = 0;
        if (!string.IsNullOrWhiteSpace(normalizedEra))
        {
            foreach (var f in files)
            {
                var name = Path.GetFileNameWithoutExtension(f);
                if (name.Contains(normalizedEra, StringComparison.OrdinalIgnoreCase))
                {
                    AppendFile(sb, f);
                    matched++;
                }
            }
        }

        // Also reached when no era was given; then no note is written and every file is included.
        if (matched == 0)
        {
            if (!string.IsNullOrWhiteSpace(normalizedEra))
                sb.AppendLine($"(No files matched era '{era}' — including all era files)");

            foreach (var f in files)
                AppendFile(sb, f);
        }

        return Task.FromResult(new GroundingPayload(TierKey, sb.ToString(), []));
    }

    private static void AppendFile(System.Text.StringBuilder sb, string path)
    {
        sb.AppendLine();
        sb.AppendLine($"### {Path.GetFileNameWithoutExtension(path)}");
        sb.AppendLine();
        var content = File.ReadAllText(path);
        if (content.Length > MaxBytesPerFile)
            content = content[..MaxBytesPerFile] + "\n... (truncated)";
        sb.AppendLine(content);
    }
}
