// A stand-in for Azure.AI.Vision.ImageAnalysis (not served here): only the members AzureVisionOcrService
// calls, sending the service's own imageanalysis:analyze request.
using Azure.Core;

namespace Azure.AI.Vision.ImageAnalysis;

/// <summary>Runs Image Analysis 4.0 (imageanalysis:analyze) on image bytes.</summary>
public class ImageAnalysisClient
{
    private const string ApiVersion = "2023-10-01";
    private readonly CognitivePipeline _pipeline;

    public ImageAnalysisClient(Uri endpoint, AzureKeyCredential credential)
    {
        _pipeline = new CognitivePipeline(endpoint, credential);
    }

    public virtual Task<Response<ImageAnalysisResult>> AnalyzeAsync(BinaryData imageData, VisualFeatures visualFeatures, ImageAnalysisOptions? options = null, CancellationToken cancellationToken = default)
    {
        var query = new Dictionary<string, string>
        {
            ["features"] = string.Join(",", Enum.GetValues<VisualFeatures>().Where(f => f != VisualFeatures.None && visualFeatures.HasFlag(f)).Select(f => char.ToLowerInvariant(f.ToString()[0]) + f.ToString()[1..])),
            ["api-version"] = ApiVersion
        };
        if (!string.IsNullOrEmpty(options?.Language)) query["language"] = options.Language;
        return _pipeline.PostAsync<ImageAnalysisResult>("/computervision/imageanalysis:analyze", query, RequestContent.Create(imageData), "application/octet-stream", cancellationToken);
    }
}

[Flags]
public enum VisualFeatures
{
    None = 0,
    /// <summary>
    /// The Azure SDK's VisualFeatures also has Tags, Caption, DenseCaptions, Objects, SmartCrops
    /// and People; this stub defines Read alone, so only the read feature can be requested.
    /// </summary>
    Read = 1
}

public class ImageAnalysisOptions
{
    public string? Language { get; set; }
}

public class ImageAnalysisResult
{
    [System.Text.Json.Serialization.JsonPropertyName("readResult")]
    public ReadResult? Read { get; set; }
}

public class ReadResult
{
    public IReadOnlyList<DetectedTextBlock> Blocks { get; set; } = [];
}

public class DetectedTextBlock
{
    public IReadOnlyList<DetectedTextLine> Lines { get; set; } = [];
}

public class DetectedTextLine
{
    public string Text { get; set; } = string.Empty;
    public IReadOnlyList<DetectedTextWord> Words { get; set; } = [];
}

public class DetectedTextWord
{
    public string Text { get; set; } = string.Empty;
    public float Confidence { get; set; }
}
