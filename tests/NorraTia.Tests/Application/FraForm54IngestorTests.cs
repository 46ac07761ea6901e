/*
 * Runs FraForm54Ingestor over an HttpClient whose OnePage handler answers every request with the
 * same JSON array. The array holds one record whose equipment_type is "Passenger car". The
 * ingestion must succeed and class that single record as "Passenger Car", not as a freight car.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.DataPipeline.Ingestors;

namespace NorraTia.Tests.Application;

/// <summary>
/// The FRA Form 54 ingestor run over a stand-in for the data.transportation.gov API.
/// </summary>
public class FraForm54IngestorTests
{
    /// <summary>Answers every request with the same JSON page.</summary>
    private sealed class OnePage(string json) : HttpMessageHandler
    {
        /// <summary>
        /// The request is ignored. Every call gets status 200 and the same JSON body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            });
    }

    [Fact]
    public async Task A_passenger_car_record_is_classed_as_a_passenger_car_not_a_freight_car()
    {
        var ingestor = new FraForm54Ingestor(NullLogger<FraForm54Ingestor>.Instance,
            new HttpClient(new OnePage("""[{"record_id":"1","equipment_type":"Passenger car"}]""")));

        // A limit of 1 matches the single record on the page.
        var result = await ingestor.IngestAllAsync(limit: 1);

        Assert.True(result.Success);
        Assert.Equal("Passenger Car", Assert.Single(result.Equipment).EquipmentType);
    }
}
