using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content.SlideShape;

/// <summary>
/// The tutorial content shape. A tutorial content file is an ordered list of slides the
/// guided-lesson surface paginates through.
/// </summary>
public sealed class TutorialContent : ContentBody
{
    /// <summary>
    /// Slide order in the array is the page order; an omitted "slides" yields an empty list, not
    /// null.
    /// </summary>
    [JsonPropertyName("slides")] public IReadOnlyList<Slide> Slides { get; init; } = Array.Empty<Slide>();
}

/// <summary>
/// A self-contained display frame shared by tutorial and daily-challenge content: a kind, rich
/// body blocks (single column or left / right), and optionally a question with quiz options.
/// </summary>
public sealed class Slide
{
    /// <summary>
    /// No converter attribute here, so parsing depends on the serializer options or a converter
    /// declared on SlideKind.
    /// </summary>
    [JsonPropertyName("kind")] public SlideKind Kind { get; init; }
    [JsonPropertyName("content")] public IReadOnlyList<SlideBlock> Content { get; init; } = Array.Empty<SlideBlock>();
    /// <summary>
    /// Left and Right carry the two-column layout; Content carries the single-column one. All three
    /// default to empty.
    /// </summary>
    [JsonPropertyName("left")] public IReadOnlyList<SlideBlock> Left { get; init; } = Array.Empty<SlideBlock>();
    [JsonPropertyName("right")] public IReadOnlyList<SlideBlock> Right { get; init; } = Array.Empty<SlideBlock>();
    [JsonPropertyName("questionText")] public string? QuestionText { get; init; }
    /// <summary>
    /// Empty for slides without a quiz. More than one option may be marked Correct; nothing here
    /// limits that.
    /// </summary>
    [JsonPropertyName("options")] public IReadOnlyList<QuizOption> Options { get; init; } = Array.Empty<QuizOption>();
}

public sealed class QuizOption
{
    [JsonPropertyName("label")] public string Label { get; init; } = string.Empty;
    [JsonPropertyName("correct")] public bool Correct { get; init; }
}

/// <summary>
/// The rich-block leaf for Slide content arrays. Blocks may carry text, an image source and alt
/// text, list items, nested child blocks, tabular rows, a language and a severity.
/// </summary>
public sealed class SlideBlock
{
    [JsonPropertyName("kind")] public SlideBlockKind Kind { get; init; }
    [JsonPropertyName("text")] public string? Text { get; init; }
    [JsonPropertyName("src")] public string? Src { get; init; }
    [JsonPropertyName("alt")] public string? Alt { get; init; }
    [JsonPropertyName("items")] public IReadOnlyList<string> Items { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Blocks nest recursively through Children, so walkers of this tree must recurse.
    /// </summary>
    [JsonPropertyName("children")] public IReadOnlyList<SlideBlock> Children { get; init; } = Array.Empty<SlideBlock>();
    /// <summary>
    /// Rows stay raw JsonElement because their shape varies per block.
    /// </summary>
    [JsonPropertyName("rows")] public IReadOnlyList<JsonElement> Rows { get; init; } = Array.Empty<JsonElement>();
    [JsonPropertyName("language")] public string? Language { get; init; }
    [JsonPropertyName("severity")] public SlideBlockSeverity? Severity { get; init; }
}
