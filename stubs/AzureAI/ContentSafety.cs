// A stand-in for Azure.AI.ContentSafety (not served here): only the members AzureContentSafetyService
// calls, sending the service's own text:analyze / image:analyze requests.
namespace Azure.AI.ContentSafety;

/// <summary>Analyzes text and images for harmful content (Content Safety text:analyze / image:analyze).</summary>
public class ContentSafetyClient
{
    private const string ApiVersion = "2023-10-01";
    private readonly CognitivePipeline _pipeline;

    public ContentSafetyClient(Uri endpoint, AzureKeyCredential credential)
    {
        _pipeline = new CognitivePipeline(endpoint, credential);
    }

    public virtual Task<Response<AnalyzeTextResult>> AnalyzeTextAsync(AnalyzeTextOptions options, CancellationToken cancellationToken = default)
        => _pipeline.PostAsync<AnalyzeTextResult>("/contentsafety/text:analyze", new Dictionary<string, string> { ["api-version"] = ApiVersion },
            CognitivePipeline.JsonBody(new { text = options.Text }), "application/json", cancellationToken);

    public virtual Task<Response<AnalyzeImageResult>> AnalyzeImageAsync(AnalyzeImageOptions options, CancellationToken cancellationToken = default)
        => _pipeline.PostAsync<AnalyzeImageResult>("/contentsafety/image:analyze", new Dictionary<string, string> { ["api-version"] = ApiVersion },
            CognitivePipeline.JsonBody(new { image = new { content = options.Image.Content.ToArray() } }), "application/json", cancellationToken);
}

/// <summary>
/// Holds only the text, while the SDK's options can also carry categories, blocklist names and an
/// output type.
/// </summary>
public class AnalyzeTextOptions
{
    public AnalyzeTextOptions(string text) => Text = text;
    public string Text { get; }
}

public class ContentSafetyImageData
{
    public ContentSafetyImageData(BinaryData content) => Content = content;
    public BinaryData Content { get; }
}

public class AnalyzeImageOptions
{
    public AnalyzeImageOptions(ContentSafetyImageData image) => Image = image;
    public ContentSafetyImageData Image { get; }
}

/// <summary>
/// Category is a plain string here, while the SDK types it as TextCategory (and ImageCategory
/// below).
/// </summary>
public class TextCategoriesAnalysis
{
    public string Category { get; set; } = string.Empty;
    public int? Severity { get; set; }
}

public class ImageCategoriesAnalysis
{
    public string Category { get; set; } = string.Empty;
    public int? Severity { get; set; }
}

public class AnalyzeTextResult
{
    public IReadOnlyList<TextCategoriesAnalysis> CategoriesAnalysis { get; set; } = [];
}

public class AnalyzeImageResult
{
    public IReadOnlyList<ImageCategoriesAnalysis> CategoriesAnalysis { get; set; } = [];
}
