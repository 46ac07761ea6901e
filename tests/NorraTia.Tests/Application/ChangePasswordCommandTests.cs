using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Users;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Authentication;

namespace NorraTia.Tests.Application;

/// <summary>
/// The signed-in user changes their password through Identity's UserManager over the tenant
/// database (EF InMemory); a wrong current password or a password the validators reject changes nothing.
/// </summary>
public class ChangePasswordCommandTests
{
    [Fact]
    public async Task The_current_password_must_match_before_the_new_one_is_set()
    {
        using var provider = Provider(out var context);
        var users = provider.GetRequiredService<UserManager<ApplicationUser>>();
        var user = await NewUser(users);
        var passwords = new PasswordService(users, NullLogger<PasswordService>.Instance);
        var handler = new ChangePasswordCommandHandler(context, new LocalOperatorCurrentUserService(), passwords,
            NullLogger<ChangePasswordCommandHandler>.Instance);
        ChangePasswordCommand Command(string current) => new() { UserId = user.Id, CurrentPassword = current, NewPassword = "Caboose-2027" };

        var wrong = await handler.HandleAsync(Command("Not-my-pass1"), default);
        Assert.False(wrong.IsSuccess);
        Assert.True(await users.CheckPasswordAsync(user, "Switch-1947"));

        var changed = await handler.HandleAsync(Command("Switch-1947"), default);
        Assert.True(changed.IsSuccess, changed.Error);
        Assert.True(await users.CheckPasswordAsync(user, "Caboose-2027"));
        Assert.False(await users.CheckPasswordAsync(user, "Switch-1947"));
    }

    private static ServiceProvider Provider(out TenantDbContext context)
    {
        var tenantContext = new InMemoryTenantContexts(
            new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options).CreateDbContext();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(tenantContext);
        services.AddIdentityCore<ApplicationUser>().AddRoles<IdentityRole<Guid>>().AddEntityFrameworkStores<TenantDbContext>();
        context = tenantContext;
        return services.BuildServiceProvider();
    }

    private static async Task<ApplicationUser> NewUser(UserManager<ApplicationUser> users)
    {
        var user = new ApplicationUser { Id = LocalOperatorCurrentUserService.LocalUserId, UserName = "operator@railcommand.local", Email = "operator@railcommand.local" };
        var created = await users.CreateAsync(user, "Switch-1947");
        Assert.True(created.Succeeded, string.Join(" ", created.Errors.Select(e => e.Description)));
        return user;
    }
}
