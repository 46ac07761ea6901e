/*
 * Runs the nightly content job twice against an in-memory tenant database and a fake model
 * endpoint, then checks what the job writes and how often it asks the model. ModelReplies counts
 * every HTTP request. It picks its reply by whether the request body mentions json_object, so one
 * factory serves both the lesson call and the script call. RunJobAsync builds a new generator over
 * the context it is given each time. This lets the second run and the status queries use the same
 * context that loaded the module being edited.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Jobs;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Training;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The nightly training content job over the generator: a module without content gets its lesson
/// document, video script and image prompts from the model; platform modules are left alone, and
/// content made from the current source is not generated again until the source changes.
/// </summary>
public class TrainingContentGeneratorServiceTests
{
    /// <summary>Answers the lesson request (the one asking for JSON) and the script request.</summary>
    private sealed class ModelReplies : IHttpClientFactory
    {
        /// <summary>
        /// Every client this factory hands out shares this counter, and it is bumped with
        /// Interlocked so the count stays right if requests overlap. The test reads it as the
        /// number of model calls.
        /// </summary>
        public int Calls;

        private sealed class Handler(ModelReplies owner) : HttpMessageHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                Interlocked.Increment(ref owner.Calls);
                // A body containing json_object gets the lesson JSON. Anything else gets the
                // markdown script, which has two ### headings and one visual cue. The reply is
                // wrapped as choices[0].message.content, the shape of a chat completion response.
                var content = (await request.Content!.ReadAsStringAsync(ct)).Contains("json_object")
                    ? """{"title":"Walking the train","sections":[{"heading":"Brake rigging","body":"Check the shoes.","examples":[]}],"knowledgeChecks":[{"id":"q1","question":"What is checked first?","questionType":"multiple-choice","options":["Shoes","Paint"],"correctAnswer":0,"points":10}]}"""
                    : "### Introduction\nWelcome to car inspection.\n[VISUAL CUE: a hopper on the rip track]\n### Summary\nInspect every car.";
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } }))
                };
            }
        }

        /// <summary>
        /// Each client gets its own handler, but all of them report to this instance's counter.
        /// </summary>
        public HttpClient CreateClient(string name) => new(new Handler(this));
    }

    [Fact]
    public async Task The_job_generates_missing_content_once_and_flags_it_when_the_source_changes()
    {
        // A new database name per run keeps this test's rows apart from other tests that use the
        // in-memory provider.
        var contexts = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        var certification = CertificationDefinition.CreateTrainingCenterCertificate("CI-101", "Car Inspector", "Inspecting freight cars", "Mechanical", 4m);
        CertificationModule module, platform;
        await using (var seed = contexts.CreateDbContext())
        {
            seed.CertificationDefinitions.Add(certification);
            module = CertificationModule.CreateVideoModule(certification.Id, "ci-101-01", "Walking the train", "Inspection basics", 5, 1);
            platform = CertificationModule.CreateVideoModule(certification.Id, "plat-01", "Using the app", "Platform basics", 5, 2);
            seed.CertificationModules.AddRange(module, platform);
            await seed.SaveChangesAsync();
        }

        var replies = new ModelReplies();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AzureOpenAI:Endpoint"] = "http://localhost",
            ["AzureOpenAI:ApiKey"] = "test",
        }).Build();
        // Builds the generator over the context passed in and runs the job through it. It returns
        // the generator so the caller can ask for status on that same context.
        async Task<TrainingContentGeneratorService> RunJobAsync(TenantDbContext db)
        {
            var generator = new TrainingContentGeneratorService(db,
                new TrainingScriptGeneratorService(configuration, replies, NullLogger<TrainingScriptGeneratorService>.Instance),
                null!, null!, configuration, replies, NullLogger<TrainingContentGeneratorService>.Instance);
            await new TrainingContentGenerationJob(generator, NullLogger<TrainingContentGenerationJob>.Instance).ExecuteAsync(CancellationToken.None);
            return generator;
        }

        await using (var db = contexts.CreateDbContext())
            await RunJobAsync(db);
        // Two calls means one lesson request and one script request, for the single module that
        // gets content. The module coded plat-01 costs none.
        Assert.Equal(2, replies.Calls);

        await using (var db = contexts.CreateDbContext())
        {
            var generated = await db.CertificationModules.SingleAsync(m => m.Id == module.Id);
            using var document = JsonDocument.Parse(generated.DocumentContentJson!);
            Assert.Equal("What is checked first?", document.RootElement.GetProperty("knowledgeChecks")[0].GetProperty("question").GetString());
            using var script = JsonDocument.Parse(generated.VideoScriptJson!);
            // The script's scenes take their titles from the reply's ### headings, Introduction
            // and Summary.
            Assert.Equal(new[] { "Introduction", "Summary" }, script.RootElement.GetProperty("Scenes").EnumerateArray().Select(s => s.GetProperty("Title").GetString()));
            Assert.Contains("a hopper on the rip track", generated.ImagePromptsJson);
            Assert.Null((await db.CertificationModules.SingleAsync(m => m.Id == platform.Id)).DocumentContentJson);

            // Nothing is pending now, so a second run asks the model nothing.
            var generator = await RunJobAsync(db);
            Assert.Equal(2, replies.Calls);
            var status = (await generator.GetContentStatusAsync(certification.Id)).Single(s => s.ModuleId == module.Id);
            // The tuple means the document and the script are present, one image is pending for
            // the single visual cue in the script, and nothing is stale yet.
            Assert.Equal((true, true, 1, false), (status.HasDocument, status.HasVideoScript, status.PendingImageCount, status.NeedsRegeneration));

            // This context loaded generated and still tracks it. Changing its objectives and
            // saving therefore writes a new source, which the status check then compares against
            // the stored content.
            generated.SetObjectives("""["Find a cracked wheel"]""");
            await db.SaveChangesAsync();
            Assert.True((await generator.GetContentStatusAsync(certification.Id)).Single(s => s.ModuleId == module.Id).NeedsRegeneration);
        }
    }
}
