/*
 * Checks that WireService.UpdateWireWithMediaAsync stores an uploaded file and that the wire it
 * returns lists that file's URL among its photos. Only the update command handler, the get-wire
 * query handler, the context, the storage proxy and the logger are real. Every other constructor
 * argument is null, so the test passes only if this path never touches them.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Social;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Social;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Editing a wire through WireService on the device-side TenantDbContext (EF InMemory), files kept
/// by the test's own storage.
/// </summary>
public class WireServiceTests
{
    public class Storage : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            Task.FromResult(Result<StorageUploadResult>.Success(new StorageUploadResult { Url = $"https://files.test/{args![1]}", FileSize = 3 }));
    }

    [Fact]
    public async Task Media_added_when_editing_a_wire_shows_on_the_wire()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var user = new ApplicationUser { Id = Guid.NewGuid(), UserName = "ann@example.org" };
        var wire = Wire.Create(user.Id, org, "Yard is clear");
        context.AddRange(user, wire);
        await context.SaveChangesAsync();
        var service = new WireService(null!, new UpdateWireCommandHandler(context), null!, null!, null!, null!, null!, null!, null!, null!, null!, null!,
            new GetWireQueryHandler(context), null!, null!, null!, null!, null!, null!, context, DispatchProxy.Create<IStorageService, Storage>(), null!,
            NullLogger<WireService>.Instance);

        var result = await service.UpdateWireWithMediaAsync(wire.Id, user.Id, org, "Yard is clear, see photo",
            [new WireMediaUpload { Data = [1, 2, 3], FileName = "yard.jpg", ContentType = "image/jpeg" }]);

        Assert.True(result.IsSuccess, result.Error);
        // Exactly one photo URL is expected, the one the storage proxy built from the upload.
        Assert.Equal("https://files.test/yard.jpg", Assert.Single(result.Value!.PhotoUrls));
    }
}
