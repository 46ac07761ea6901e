// Part of the stand-in for Azure.AI.ContentSafety and Azure.AI.Vision.ImageAnalysis (not served here):
// the REST call both clients share, through an Azure.Core pipeline.
using System.Text.Json;
using Azure.Core;
using Azure.Core.Pipeline;

namespace Azure.AI;

/// <summary>
/// Sends one JSON or binary POST to an Azure AI services endpoint with its subscription key and
/// reads the JSON answer; an error status becomes a RequestFailedException as in the SDKs.
/// </summary>
internal sealed class CognitivePipeline
{
    private sealed class Options : ClientOptions { }

    private sealed class KeyPolicy(AzureKeyCredential credential) : HttpPipelineSynchronousPolicy
    {
        public override void OnSendingRequest(HttpMessage message) => message.Request.Headers.SetValue("Ocp-Apim-Subscription-Key", credential.Key);
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Uri _endpoint;
    private readonly HttpPipeline _pipeline;

    public CognitivePipeline(Uri endpoint, AzureKeyCredential credential)
    {
        _endpoint = endpoint;
        _pipeline = HttpPipelineBuilder.Build(new Options(), new KeyPolicy(credential));
    }

    public async Task<Response<T>> PostAsync<T>(string path, IDictionary<string, string> query, RequestContent content, string contentType, CancellationToken cancellationToken)
    {
        using var message = _pipeline.CreateMessage();
        var request = message.Request;
        request.Method = RequestMethod.Post;
        request.Uri.Reset(_endpoint);
        request.Uri.AppendPath(path, false);
        foreach (var (name, value) in query) request.Uri.AppendQuery(name, value);
        request.Headers.Add("Content-Type", contentType);
        request.Content = content;
        await _pipeline.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var response = message.Response;
        if (response.IsError) throw new RequestFailedException(response);
        return Response.FromValue(response.Content.ToObjectFromJson<T>(Json)!, response);
    }

    public static RequestContent JsonBody(object body) => RequestContent.Create(BinaryData.FromObjectAsJson(body, Json));
}
