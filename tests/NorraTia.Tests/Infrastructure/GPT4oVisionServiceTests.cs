/*
 * Calls GPT4oVisionService.AnalyzeImagesWithPositionsAsync with one photo given as raw bytes, with
 * dispatch proxies for its other dependencies. The AzureOpenAIClient's transport is an HttpClient
 * over a recording handler, which answers with a minimal chat completion whose content is an empty
 * JSON object. The test checks the single request body for the photo's position label.
 */
using System.ClientModel;
using System.ClientModel.Primitives;
using System.Net;
using System.Reflection;
using System.Text;
using Azure.AI.OpenAI;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services;
using NorraTia.Tests.Application;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Product creation's position-aware photo analysis, sent to Azure OpenAI through a recording HTTP handler.
/// </summary>
public class GPT4oVisionServiceTests
{
    private sealed class AzureOpenAi : HttpMessageHandler
    {
        /// <summary>
        /// Each request body in send order; a second call would show up as a second entry and fail
        /// Assert.Single.
        /// </summary>
        public readonly List<string> Bodies = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Bodies.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"id":"c1","object":"chat.completion","created":0,"model":"gpt-4o","choices":[{"index":0,"message":{"role":"assistant","content":"{}"},"finish_reason":"stop"}],"usage":{"prompt_tokens":1,"completion_tokens":1,"total_tokens":2}}""",
                    Encoding.UTF8, "application/json")
            };
        }
    }

    [Fact]
    public async Task Photos_are_sent_from_their_own_bytes_with_their_position_labels()
    {
        var azure = new AzureOpenAi();
        // HttpClientPipelineTransport routes the Azure client's pipeline through the given
        // HttpClient, so every request reaches the recording handler.
        var service = new GPT4oVisionService(new AzureOpenAIClient(new Uri("https://vision.example.test"), new ApiKeyCredential("key"),
                new AzureOpenAIClientOptions { Transport = new HttpClientPipelineTransport(new HttpClient(azure)) }), DispatchProxy.Create<IVisionPromptService, StateOrderTests.Quiet>(),
            DispatchProxy.Create<IStorageService, StateOrderTests.Quiet>(), DispatchProxy.Create<ITenantService, StateOrderTests.Quiet>(),
            DispatchProxy.Create<IRoadNameReportingMarkCache, StateOrderTests.Quiet>(), NullLogger<GPT4oVisionService>.Instance);

        await service.AnalyzeImagesWithPositionsAsync(
            [new PhotoWithPosition { ImageData = [0xFF, 0xD8, 0xFF], FileName = "end-a.jpg", Position = PhotoPosition.EndA }]);

        // The label numbers images from 1 and uses the enum name of the photo's position.
        Assert.Contains("**Image 1: EndA**", Assert.Single(azure.Bodies));
    }
}
