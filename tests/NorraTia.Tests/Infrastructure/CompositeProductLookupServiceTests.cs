/*
 * Runs CompositeProductLookupService over a seeded community catalogue, with UPCitemdb, the
 * scraper and the third lookup service all sending through one recording handler. A UPC lookup
 * answers from the catalogue when it can. Otherwise it asks UPCitemdb and stores the answer, so
 * the next lookup for that code is served locally. A search lists catalogue, scraper and UPCitemdb
 * results in that order and drops any scraper result whose SKU is already in the catalogue.
 */
using System.Net;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.ProductLookup;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Product lookup across the community catalogue, UPCitemdb and the Walthers scraper, with the
/// outside services answered by the test's own handler.
/// </summary>
public class CompositeProductLookupServiceTests
{
    /// <summary>
    /// Serves as the tenant for every context and as the owner of the seeded catalogue rows.
    /// </summary>
    private static readonly Guid SystemOrganizationId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Acts as both message handler and client factory, so every outside call lands here. Answers
    /// are keyed by the exact original URL string, anything else gets 404, and each URL is recorded
    /// in order.
    /// </summary>
    private sealed class Handler(Dictionary<string, string> answers) : HttpMessageHandler, IHttpClientFactory
    {
        public readonly List<string> Requested = [];

        /// <summary>
        /// disposeHandler false keeps the shared handler alive when a service disposes a client it
        /// was given.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var url = request.RequestUri!.OriginalString;
            Requested.Add(url);
            return Task.FromResult(answers.TryGetValue(url, out var json)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    /// <summary>
    /// Seeds through a first context and saves before the service gets a second context on the same
    /// store. Passing options swaps the store, as the search test does with SQLite.
    /// </summary>
    private static (CompositeProductLookupService Service, InMemoryTenantContexts Contexts) Create(Handler handler, Action<TenantDbContext> seed, DbContextOptions<TenantDbContext>? options = null)
    {
        var contexts = new InMemoryTenantContexts(options ?? new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options, SystemOrganizationId);
        using (var db = contexts.CreateDbContext())
        {
            seed(db);
            db.SaveChanges();
        }
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ProductLookup:Walthers:ScraperUrl"] = "http://scraper.local"
        }).Build();
        var service = new CompositeProductLookupService(
            NullLogger<CompositeProductLookupService>.Instance,
            contexts.CreateDbContext(),
            new UpcItemDbLookupService(NullLogger<UpcItemDbLookupService>.Instance, handler, configuration),
            new WalthersScraperService(handler.CreateClient(""), configuration, NullLogger<WalthersScraperService>.Instance),
            new AlibabaProductLookupService(NullLogger<AlibabaProductLookupService>.Instance, handler, configuration));
        return (service, contexts);
    }

    [Fact]
    public async Task LookupByUpc_finds_the_catalogue_by_normalised_upc_and_caches_an_UPCitemdb_answer()
    {
        var handler = new Handler(new()
        {
            ["https://api.upcitemdb.com/prod/trial/lookup?upc=071234567890"] = """
                {"code":"OK","total":1,"offset":0,"items":[{"ean":"0071234567890","title":"Walthers Mainline HO 40' Boxcar","upc":"071234567890",
                 "brand":"Walthers","model":"910-1234","category":"Toys & Games > Model Trains","currency":"","lowest_recorded_price":24.98,
                 "images":["https://img.example/910-1234.jpg"],"offers":[{"merchant":"Hobby","list_price":"","price":26.5},{"merchant":"Shop","list_price":"29.98","price":24.98}]}]}
                """
        });
        var (service, contexts) = Create(handler, db =>
        {
            var sd40 = CommunityProductCatalog.Create(SystemOrganizationId, "Athearn", "ATH12345", "SD40-2 Union Pacific #3000", "HO");
            sd40.UpcBarcode = "012345678905";
            db.CommunityProductCatalog.Add(sd40);
        });

        // Spaces and dashes are stripped, so " 0 12345-67890 5" becomes 012345678905 and matches
        // the seeded row without any outside request.
        var internalHit = await service.LookupByUpcAsync(" 0 12345-67890 5");
        // The code is not in the catalogue, so UPCitemdb is asked. Its model becomes the SKU, and
        // the list price 29.98 becomes 2998 MSRP cents. The value 24.98, which is both the lowest
        // recorded price and the lowest offer, becomes 2498 street cents.
        var fromUpcItemDb = await service.LookupByUpcAsync("071234567890");
        // This normalises to 071234567890 and hits the row the previous lookup stored, so the
        // handler records only the one UPCitemdb request.
        var cachedHit = await service.LookupByUpcAsync("0712-3456-7890");

        Assert.Equal(("Internal", "SD40-2 Union Pacific #3000"), (internalHit!.Source, internalHit.ProductName));
        Assert.Equal(("UPCitemdb", "910-1234", "Walthers", (int?)2998, (int?)2498), (fromUpcItemDb!.Source, fromUpcItemDb.ManufacturerSku, fromUpcItemDb.Manufacturer, fromUpcItemDb.MsrpCents, fromUpcItemDb.StreetPriceCents));
        Assert.Equal(("Internal", "910-1234"), (cachedHit!.Source, cachedHit.ManufacturerSku));
        Assert.Equal(new[] { "https://api.upcitemdb.com/prod/trial/lookup?upc=071234567890" }, handler.Requested);
        using var db = contexts.CreateDbContext();
        var cached = await db.CommunityProductCatalog.SingleAsync(c => c.Sku == "910-1234");
        // The stored copy takes USD as its currency even though the answer's currency is empty,
        // and it keeps the first image URL. A UPC identifier row links it to its lookup source.
        Assert.Equal(("071234567890", "UPCitemdb", (int?)2998, "USD", "https://img.example/910-1234.jpg"), (cached.UpcBarcode, cached.DataSource, cached.MsrpOriginalCents, cached.MsrpCurrency, cached.ImageUrl));
        var identifier = await db.ProductIdentifiers.SingleAsync();
        Assert.Equal((cached.Id, "UPC", "071234567890", "UPCitemdb"), (identifier.CommunityProductCatalogId, identifier.IdentifierType, identifier.IdentifierValue, identifier.LookupSource));
    }

    [Fact]
    public async Task Search_drops_a_Walthers_result_only_when_its_sku_is_already_listed()
    {
        var handler = new Handler(new()
        {
            ["http://scraper.local/search?q=boxcar"] = """
                [{"manufacturerSku":"910-1234","productName":"Mainline 40' Boxcar"},
                 {"manufacturerSku":"","productName":"Boxcar kit"},
                 {"productName":"Boxcar kit"},
                 {"manufacturerSku":"920-555","productName":"Proto 50' Boxcar","streetPriceCents":4499}]
                """,
            ["https://api.upcitemdb.com/prod/trial/search?s=boxcar&match_mode=0&type=product"] = """
                {"code":"OK","total":1,"offset":0,"items":[{"title":"Athearn HO Boxcar","upc":"098765432109","brand":"Athearn","model":"ATH1"}]}
                """
        });
        // The catalogue search matches every term through a parameter list, which EF InMemory cannot
        // translate; SQLite runs it, on the catalogue's own table from the model's create script.
        using var connection = new SqliteConnection("DataSource=:memory:;Foreign Keys=False");
        // An in-memory SQLite database lasts only while its connection is open, so the connection
        // is opened here and disposed at the end of the test.
        connection.Open();
        var (service, _) = Create(handler, db =>
        {
            // Creates just the catalogue table before the seed row is added.
            InMemoryTenantContexts.CreateTables(db, "CommunityProductCatalog");
            db.CommunityProductCatalog.Add(CommunityProductCatalog.Create(SystemOrganizationId, "Walthers", "910-1234", "Walthers Mainline 40' Boxcar", "HO"));
        }, new DbContextOptionsBuilder<TenantDbContext>().UseSqlite(connection).Options);

        // The scraper's 910-1234 duplicates the catalogue row and is dropped. The empty SKU and
        // the missing SKU are kept as separate results, and 920-555 keeps its street price of 4499
        // cents.
        var found = (await service.SearchAsync("boxcar")).ToList();

        Assert.Equal(
            new (string, string?)[] { ("Internal", "910-1234"), ("Walthers", ""), ("Walthers", null), ("Walthers", "920-555"), ("UPCitemdb", "ATH1") },
            found.Select(r => (r.Source, r.ManufacturerSku)));
        Assert.Equal(4499, found[3].StreetPriceCents);
    }
}
