/*
 * Checks LookupProductByBarcodeQueryHandler on one boxcar with a stored catalog number and UPC.
 * Both codes find that boxcar in inventory, the catalog number even in lower case, while an
 * unknown code with the same leading letters finds no product and reports CatalogPattern as its
 * source.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Queries.Products;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Looking up a scanned code through LookupProductByBarcodeQueryHandler on the EF InMemory TenantDbContext.
/// </summary>
public class LookupProductByBarcodeQueryTests
{
    [Fact]
    public async Task A_code_already_in_inventory_finds_that_item_even_when_it_starts_with_a_manufacturer_prefix()
    {
        var organization = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(organization);
        var boxcar = RollingStock.Create(organization, "GN", "Great Northern", RollingStockType.FreightCar, "HO");
        boxcar.UpdateVisionPackagingDetails(catalogNumber: "ATH12345", upcBarcode: "993001234567");
        context.RollingStocks.Add(boxcar);
        await context.SaveChangesAsync();
        var handler = new LookupProductByBarcodeQueryHandler(context, NullLogger<LookupProductByBarcodeQueryHandler>.Instance);
        // Local helper that reduces each lookup to the found product id and source, and assumes
        // the result's Value is set.
        async Task<(Guid?, string)> Scan(string code)
        {
            var found = (await handler.HandleAsync(new LookupProductByBarcodeQuery { OrganizationId = organization, Barcode = code }, default)).Value!;
            return (found.ProductId, found.Source);
        }

        // The lower-case scan of ATH12345 must still find the boxcar, so the match ignores case.
        Assert.Equal((boxcar.Id, "Inventory"), await Scan("ath12345"));
        Assert.Equal((boxcar.Id, "Inventory"), await Scan("993001234567"));
        Assert.Equal((null, "CatalogPattern"), await Scan("ATH99999"));
    }
}
