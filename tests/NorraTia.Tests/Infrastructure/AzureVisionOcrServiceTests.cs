/*
 * Points an Image Analysis client at a local HttpListener that serves both the plate photo and the
 * Read result. It then checks which recognised lines GetManufacturerPlateHintsAsync keeps and how
 * it words them. The GET for the photo and the POST for analysis both reach the same port. The
 * POST's path and query are recorded so the test can check the read feature, API version and
 * language.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Azure;
using Azure.AI.Vision.ImageAnalysis;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Reading a manufacturer plate from a bottom-view photo through Image Analysis (Read).
/// </summary>
public class AzureVisionOcrServiceTests
{
    [Fact]
    public async Task GetManufacturerPlateHintsAsync_keeps_the_lines_that_name_a_maker_or_origin()
    {
        // Port 0 lets the OS pick a free port, and the HttpListener takes it once the probe stops.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string? analyzeQuery = null;
        var server = Task.Run(async () =>
        {
            // Exactly two requests are served: a GET receives a few bytes as the photo, and any
            // other method receives the analysis JSON.
            for (var i = 0; i < 2; i++)
            {
                var ctx = await listener.GetContextAsync();
                byte[] body;
                if (ctx.Request.HttpMethod == "GET")
                {
                    body = [0xFF, 0xD8, 0xFF, 0xD9];
                }
                else
                {
                    analyzeQuery = ctx.Request.Url!.PathAndQuery;
                    body = Encoding.UTF8.GetBytes("""
                        {"modelVersion":"2023-10-01","readResult":{"blocks":[{"lines":[
                          {"text":"ATHEARN GENESIS","words":[{"text":"ATHEARN","confidence":0.9},{"text":"GENESIS","confidence":0.8}]},
                          {"text":"Hello","words":[{"text":"Hello","confidence":0.7}]},
                          {"text":"MADE IN CHINA","words":[{"text":"MADE","confidence":1.0}]}]}]}}
                        """);
                    ctx.Response.ContentType = "application/json";
                }
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        var service = new AzureVisionOcrService(
            new ImageAnalysisClient(new Uri($"http://127.0.0.1:{port}"), new AzureKeyCredential("k")),
            NorraTia.Tests.Application.ScheduledJobTests.Fake<NorraTia.Application.Interfaces.IStorageService>.With((_, _) => null),
            NullLogger<AzureVisionOcrService>.Instance);

        // Of the three lines read, the maker line and the origin line are kept, each on its own
        // dash line under a fixed heading, and "Hello" is dropped.
        var hints = await service.GetManufacturerPlateHintsAsync($"http://127.0.0.1:{port}/plate.jpg");
        await server;

        Assert.StartsWith("/computervision/imageanalysis:analyze?features=read&api-version=2023-10-01&language=en", analyzeQuery);
        Assert.Equal("OCR extracted from bottom view:\n- ATHEARN GENESIS\n- MADE IN CHINA", hints);
    }
}
