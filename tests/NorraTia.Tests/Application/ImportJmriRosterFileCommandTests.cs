/*
 * Runs the JMRI roster import handler twice with the same command against a fresh in-memory
 * database. The first run must create one DCC locomotive and one decoder configuration linked to
 * it, whose voltage, momentum, manufacturer, version and address fields hold the values from the
 * roster file. The second run, in CreateOrUpdate mode, must report one update and no new import,
 * and it must leave a single decoder configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Integrations;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// A JMRI roster file becomes a locomotive and its decoder configuration, with the NMRA CVs in
/// their fields; importing the same file again updates that configuration (TenantDbContext on EF InMemory).
/// </summary>
public class ImportJmriRosterFileCommandTests
{
    [Fact]
    public async Task Roster_import_creates_locomotive_and_decoder_then_updates_on_reimport()
    {
        var organization = Guid.NewGuid();
        // A GUID database name gives every run an empty store of its own.
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        // The context's tenant matches the command's OrganizationId, so the handler's writes and
        // the test's reads work within one tenant.
        context.SetTenantId(organization);
        var handler = new ImportJmriRosterFileCommandHandler(context, NullLogger<ImportJmriRosterFileCommandHandler>.Instance);
        var command = new ImportJmriRosterFileCommand
        {
            OrganizationId = organization,
            XmlContent = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "jmri-roster.xml")),
            FileName = "roster.xml",
            ImportMode = JmriImportMode.CreateOrUpdate
        };

        var first = (await handler.HandleAsync(command)).Value!;

        // If the import fails, the handler's errors are joined into the assertion message.
        Assert.True(first.Success, string.Join("; ", first.Errors));
        Assert.Equal(1, first.ImportedCount);
        var locomotive = Assert.Single(context.RollingStocks);
        Assert.True(locomotive.HasDcc);
        Assert.Equal("9220", locomotive.DccAddress);
        var decoder = Assert.Single(context.DecoderConfigurations);
        Assert.Equal(locomotive.Id, decoder.RollingStockId);
        // Tuples compare the five CV-backed fields in one assertion and show every value if any of
        // them differs.
        Assert.Equal((5, 100, 200, 10, 8), (decoder.StartVoltage, decoder.MidVoltage, decoder.MaxVoltage, decoder.AccelerationRate, decoder.DecelerationRate));
        Assert.Equal((141, 42), (decoder.ManufacturerId, decoder.DecoderVersion));
        Assert.Equal(9220, decoder.ExtendedAddress);
        Assert.True(decoder.IsLongAddress);

        // The same command object is reused, so the second run reads the same XML as the first and
        // has to match the existing locomotive.
        var second = (await handler.HandleAsync(command)).Value!;

        Assert.Equal((0, 1), (second.ImportedCount, second.UpdatedCount));
        Assert.Single(context.DecoderConfigurations);
    }
}
