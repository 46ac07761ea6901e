/*
 * Searches through LibraryOfCongressAdapter over LibraryOfCongressService, whose client factory is
 * a handler that returns the same two results whatever was asked. The handler does not page its
 * response. So asking for page 2 with a limit of 1 must leave exactly the second result, cut by
 * the code under test.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.ExternalArchives;
using NorraTia.Infrastructure.Services.Research;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A Library of Congress search through the adapter and the loc.gov service, loc.gov answered by
/// the test's own handler.
/// </summary>
public class LibraryOfCongressAdapterTests
{
    private sealed class Handler : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Every client created shares this handler and leaves it undisposed when the client is
        /// disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""
                    {"pagination": {"total": 2}, "results": [
                      {"id": "https://www.loc.gov/item/2016800001/", "title": "Roundhouse, Altoona", "date": "1905"},
                      {"id": "https://www.loc.gov/item/2016800002/", "title": "Horseshoe Curve", "date": "1905"}]}
                    """, Encoding.UTF8, "application/json")
            });
    }

    [Fact]
    public async Task SearchAsync_returns_the_requested_page()
    {
        var adapter = new LibraryOfCongressAdapter(
            new LibraryOfCongressService(new Handler(), NullLogger<LibraryOfCongressService>.Instance),
            Options.Create(new ExternalArchiveOptions()),
            NullLogger<LibraryOfCongressAdapter>.Instance);

        // Page 2 of size 1 starts after one result, so of Roundhouse, Altoona and Horseshoe Curve
        // only the second remains.
        var result = await adapter.SearchAsync(new ArchiveSearchRequest { Query = "pennsylvania railroad", ContentType = ArchiveType.HistoricalPhoto, Page = 2, Limit = 1 });

        Assert.Equal("Horseshoe Curve", Assert.Single(result.Items).Title);
    }
}
