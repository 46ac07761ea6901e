/*
 * Drives DplaAdapter.SearchAsync through an HttpClient whose handler records the request URI and
 * answers with canned DPLA JSON. One test checks the exact request URL and how a full record maps
 * to an archive item's title, year, rights, licence, institution, collection and image. The other
 * checks that a sparse moving-image record maps to a video.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.ExternalArchives;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A DPLA search: the request it sends and how a record becomes an archive item.
/// </summary>
public class DplaAdapterTests
{
    /// <summary>
    /// Answers every request with status 200 and the same JSON body, and keeps the last request URI
    /// in Requested for the assertions.
    /// </summary>
    private sealed class Handler(string json) : HttpMessageHandler
    {
        public Uri? Requested;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requested = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task SearchAsync_maps_a_record_with_its_licence_provider_collection_and_image()
    {
        var handler = new Handler("""
            {"count": 42, "docs": [{
              "id": "abc123",
              "dataProvider": "Minnesota Historical Society",
              "provider": {"name": "Minnesota Digital Library"},
              "isShownAt": "https://example.org/item/abc123",
              "object": "https://example.org/thumb/abc123.jpg",
              "sourceResource": {
                "title": ["Great Northern depot, St. Cloud"],
                "creator": ["Unknown photographer"],
                "date": {"displayDate": "ca. 1910", "begin": "1910-01-01"},
                "rights": ["http://creativecommons.org/publicdomain/zero/1.0/"],
                "type": ["image"],
                "collection": {"title": "Railroad Depots"}
              }}]}
            """);
        var options = Options.Create(new ExternalArchiveOptions { DPLA = { ApiKey = "k123", ApiBaseUrl = "https://api.dp.la/v2" } });
        var adapter = new DplaAdapter(new HttpClient(handler), options, NullLogger<DplaAdapter>.Instance);

        var result = await adapter.SearchAsync(new ArchiveSearchRequest { Query = "depot st cloud", Page = 2, Limit = 10 });

        Assert.Null(result.Notes);
        // OriginalString keeps the URI as it was sent. So this checks the items path appended to
        // the base URL, the spaces encoded as %20, the parameter order, and the key in the query
        // string.
        Assert.Equal("https://api.dp.la/v2/items?q=depot%20st%20cloud&page_start=2&page_size=10&api_key=k123", handler.Requested!.OriginalString);
        Assert.Equal(42, result.TotalResults);
        var item = Assert.Single(result.Items);
        Assert.Equal("Great Northern depot, St. Cloud", item.Title);
        // The record gives 1910 in both displayDate and begin, so this assertion holds whichever
        // of the two the adapter reads.
        Assert.Equal(1910, item.Year);
        Assert.Equal(ArchiveContentRights.CC0, item.Rights);
        Assert.Equal("CC0", item.License);
        // The institution is the provider name, not the dataProvider value in the same record.
        Assert.Equal("Minnesota Digital Library", item.Institution);
        Assert.Equal("Railroad Depots", item.Collection);
        Assert.Equal("https://example.org/thumb/abc123.jpg", Assert.Single(item.Images).FullUrl);
    }

    [Fact]
    public async Task SearchAsync_maps_a_moving_image_record_as_video()
    {
        var handler = new Handler("""
            {"count": 1, "docs": [{"id": "film1", "sourceResource": {"title": ["Empire Builder departs"], "type": ["moving image"]}}]}
            """);
        var options = Options.Create(new ExternalArchiveOptions { DPLA = { ApiKey = "k123", ApiBaseUrl = "https://api.dp.la/v2" } });
        var adapter = new DplaAdapter(new HttpClient(handler), options, NullLogger<DplaAdapter>.Instance);

        var result = await adapter.SearchAsync(new ArchiveSearchRequest { Query = "empire builder" });

        Assert.Equal(ArchiveType.Video, Assert.Single(result.Items).ContentType);
    }
}
