/*
 * Feeds TrainingScriptGeneratorService one fixed model reply through a fake HTTP factory and
 * checks how the reply is cut up. The reply holds three ### sections, one visual cue and one
 * knowledge-check marker, so each assertion traces back to one piece of that text.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces.Training;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Services.Training;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A training module's video script: the model's reply is split into typed scenes, visual cues
/// and knowledge checks.
/// </summary>
public class TrainingScriptGeneratorServiceTests
{
    /// <summary>
    /// Returns the same reply to every request. All clients share one handler, and each client is
    /// built with disposeHandler false, so the handler is disposed only when the factory is.
    /// </summary>
    private sealed class ReplyingFactory(string content) : IHttpClientFactory, IDisposable
    {
        private sealed class Handler(string content) : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
                Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } }))
                });
        }

        private readonly Handler _handler = new(content);
        public HttpClient CreateClient(string name) => new(_handler, disposeHandler: false);
        public void Dispose() => _handler.Dispose();
    }

    [Fact]
    public async Task GenerateModuleScriptAsync_splits_the_reply_into_scenes_cues_and_checks()
    {
        // The heading text picks the scene type: the test expects Introduction, Platform Demo and
        // Practice to map to Introduction, PlatformTraining and Demonstration.
        const string reply = "### Introduction\nWelcome to the car inspection course.\n[VISUAL CUE: a yard at dawn]\n"
            + "### Platform Demo\nOpen the car card screen.\n[KNOWLEDGE CHECK 1]\n### Practice\nInspect a hopper yourself.";
        using var factory = new ReplyingFactory(reply);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AzureOpenAI:Endpoint"] = "http://localhost",
            ["AzureOpenAI:ApiKey"] = "test",
        }).Build();
        var certification = CertificationDefinition.CreateTrainingCenterCertificate("CI-101", "Car Inspector", "Inspecting freight cars", "Mechanical", 4m);
        var module = CertificationModule.CreateVideoModule(certification.Id, "ci-101-01", "Walking the train", "Inspection basics", 5, 1);
        var service = new TrainingScriptGeneratorService(configuration, factory, NullLogger<TrainingScriptGeneratorService>.Instance);

        var result = await service.GenerateModuleScriptAsync(module, certification);

        // If generation fails, the service's error message is shown as the failure text.
        Assert.True(result.IsSuccessful, result.ErrorMessage);
        Assert.Equal(new[] { ScriptSceneType.Introduction, ScriptSceneType.PlatformTraining, ScriptSceneType.Demonstration },
            result.Scenes.Select(s => s.SceneType));
        Assert.Equal(new[] { "Introduction", "Platform Demo", "Practice" }, result.Scenes.Select(s => s.ScreenText));
        // The first scene's speaker text is its body line; the cue line is moved out into
        // VisualDescription.
        Assert.Equal("Welcome to the car inspection course.", result.Scenes[0].SpeakerText!.Trim());
        Assert.Equal("a yard at dawn", result.Scenes[0].VisualDescription!.Trim());
        Assert.Equal(new[] { "a yard at dawn" }, result.VisualCues);
        // The single [KNOWLEDGE CHECK 1] marker gives exactly one check.
        Assert.Single(result.KnowledgeChecks);
        // The headings become scene titles and are not left in the assembled script.
        Assert.DoesNotContain("###", result.Script);
    }
}
