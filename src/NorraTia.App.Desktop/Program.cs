using Avalonia;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NorraTia.App.Desktop.Engine;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The program's start: configuration (appsettings.json beside the executable, then the command
/// line), the one service provider, the boot, and Avalonia's desktop lifetime.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddCommandLine(args)
            .Build();
        var joinConfig = JoinSidecarConfig.Resolve(args);

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(config);
        services.AddDesktopApplication(config, joinConfig);
        services.AddAppShell();
        services.AddSingleton(new ProcessEngineControl(config["Engine:FileName"], config["Engine:Arguments"]));
        services.AddSingleton<IEngineControl>(sp => sp.GetRequiredService<ProcessEngineControl>());

        using var provider = services.BuildServiceProvider();
        // The singletons the registrations add but nothing else starts; they run for the process lifetime.
        IHostedService[] hosted =
        [
            provider.GetRequiredService<ElementTypeCatalogLoader>(),
            provider.GetRequiredService<Ue5EventSubscriberService>(),
            provider.GetRequiredService<OccupancyInferenceProducer>(),
            provider.GetRequiredService<ExternalStateDeltaProducer>(),
        ];

        BuildAvaloniaApp(() => new App { Services = provider, Boot = () => BootAsync(provider, joinConfig, hosted) })
            .StartWithClassicDesktopLifetime(args);

        foreach (var service in hosted) service.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>The previewer's entry point.</summary>
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(() => new App());

    private static AppBuilder BuildAvaloniaApp(Func<App> app) =>
        AppBuilder.Configure(app).UsePlatformDetect().LogToTrace();

    /// <summary>
    /// Restores the saved session, starts the engine unless joining another host's sidecar (or one
    /// already answers), probes the sidecar, and publishes the outcome as <see cref="DesktopBootState.Result"/>.
    /// </summary>
    private static async Task BootAsync(IServiceProvider provider, JoinSidecarConfig joinConfig, IHostedService[] hosted)
    {
        foreach (var service in hosted) await service.StartAsync(CancellationToken.None);

        var restored = await provider.GetRequiredService<IAuthService>().RestoreAsync();
        var telemetry = provider.GetRequiredService<IHardwareTelemetryService>();
        var healthy = await ProbeAsync(telemetry);
        var launched = false;
        if (!joinConfig.IsJoinMode && !healthy && provider.GetRequiredService<ProcessEngineControl>().Launch())
        {
            launched = true;
            // The engine takes a moment to listen; give it up to half a minute.
            for (var i = 0; i < 30 && !healthy; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                healthy = await ProbeAsync(telemetry);
            }
        }

        DesktopBootState.Result = joinConfig.IsJoinMode && !healthy
            ? BootResult.JoinUnreachable(restored, joinConfig.Target)
            : new BootResult(restored, launched, healthy, joinConfig.IsJoinMode, joinConfig.IsJoinMode ? joinConfig.Target : null);
    }

    private static async Task<bool> ProbeAsync(IHardwareTelemetryService telemetry)
    {
        try
        {
            return await telemetry.GetHealthAsync() is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
