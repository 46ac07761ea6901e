using Microsoft.Extensions.DependencyInjection;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Infrastructure.Extensions;

public static class GraphServiceCollectionExtensions
{
    /// <summary>
    /// Registers the graph layer: the derivation service, the graph cache and the
    /// derived graph provider.
    /// </summary>
    public static IServiceCollection AddGraphServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Stateless derivation service
        services.AddScoped<IGraphDerivationService, GraphDerivationService>();

        // Singleton cache outlives requests, so it must not hold scoped services such as the
        // DbContext.
        services.AddSingleton<IGraphCacheService, GraphCacheService>();
        // Must not capture the scoped derivation service directly, since it is a singleton.
        services.AddSingleton<IDerivedGraphProvider, DerivedGraphProvider>();

        return services;
    }
}
