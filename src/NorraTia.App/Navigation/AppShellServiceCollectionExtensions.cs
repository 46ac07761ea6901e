using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

/// <summary>
/// DI wiring for the shell: the navigation service, the shell services, the view models, and
/// the root composition — the same pattern as <see cref="TrackEditorServiceCollectionExtensions"/>.
/// </summary>
public static class AppShellServiceCollectionExtensions
{
    /// <summary>
    /// Registers the shell's services into <paramref name="services"/>.
    /// </summary>
    /// <param name="services">The service collection to populate.</param>
    /// <returns>The same collection, for chaining.</returns>
    public static IServiceCollection AddAppShell(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Navigation owns the backstack. Its delegate resolves view models from the
        // provider, so their constructor dependencies are injected.
        services.AddScoped<INavigationService>(sp =>
            new NavigationService(type => (ViewModelBase)sp.GetRequiredService(type)));

        // Platform + theme services the shell view models read.
        services.AddSingleton<IPlatformInfo, PlatformInfo>();
        // The application-theme backend and the user's theme choice.
        services.AddSingleton<IThemeResourceSink, ApplicationThemeResourceSink>();
        // Singletons give one instance for the whole provider, shared across every navigation
        // scope.
        services.AddSingleton<IInterfaceThemeProvider, InterfaceThemeProvider>();
        // The file picker the layout Browse flow drives.
        services.AddSingleton<IFilePicker, AvaloniaFilePicker>();
        // The loaded-layout record, shared by the view models spanning the flow.
        services.AddSingleton<ICurrentLayoutContext, CurrentLayoutContext>();
        // Desktop alerts, shared application-wide.
        services.AddSingleton<IDesktopAlertSink, DesktopAlertSink>();

        // Transient: every resolution builds a new instance, including each NavigateTo(Type)
        // through the navigation delegate. Returning to a screen by type therefore pushes a fresh
        // instance rather than reusing the one on the back stack.
        services.AddTransient<ShellViewModel>();
        services.AddTransient<MainViewModel>();

        // The session-facing panels: login, main menu, layouts, operations, sessions,
        // readiness, hardware, crew, roster, inventory and settings.
        services.AddTransient<LoginViewModel>();
        // RootViewModel receives most of these panels through Func delegates, so each call to a
        // delegate builds a new panel.
        services.AddTransient<MainMenuViewModel>();
        services.AddTransient<LayoutLibraryViewModel>();
        services.AddTransient<OperateConsoleViewModel>();
        services.AddTransient<SessionListViewModel>();
        services.AddTransient<OpsSessionPanelViewModel>();
        services.AddTransient<OpsReadinessViewModel>();
        services.AddTransient<HardwareSetupViewModel>();
        services.AddTransient<CrewManagementViewModel>();
        services.AddTransient<RosterViewModel>();
        services.AddTransient<InventoryViewModel>();
        services.AddTransient<SettingsViewModel>();

        // Ops CTC/YM sessions: the CTC panel and the yardmaster view.
        services.AddTransient<CtcPanelViewModel>();
        // The RootViewModel factory below reads IBriefcaseContext, ISessionCatalog,
        // ILayoutEditorCatalog and ICtcPanelCatalog with GetService. This method registers none of
        // them, so they arrive as null unless another registration adds them.
        // ICurrentLayoutContext is registered above, so it resolves.
        services.AddTransient<YardmasterViewModel>();

        // The ops console needs the realtime session and the active authority level, so it
        // has no standalone registration: RootViewModel builds it through the factory below.
        services.AddTransient<RootViewModel>(sp => new RootViewModel(
            sp.GetRequiredService<MainMenuViewModel>(),
            sp.GetRequiredService<MainViewModel>(),
            sp.GetService<IBriefcaseContext>(),
            () => sp.GetRequiredService<LayoutLibraryViewModel>(),
            sp.GetService<ICurrentLayoutContext>(),
            sp.GetService<ISessionCatalog>(),
            () => sp.GetRequiredService<OperateConsoleViewModel>(),
            () => sp.GetRequiredService<SessionListViewModel>(),
            () => sp.GetRequiredService<OpsSessionPanelViewModel>(),
            () => sp.GetRequiredService<OpsReadinessViewModel>(),
            () => sp.GetRequiredService<HardwareSetupViewModel>(),
            () => sp.GetRequiredService<CrewManagementViewModel>(),
            () => sp.GetRequiredService<RosterViewModel>(),
            () => sp.GetRequiredService<InventoryViewModel>(),
            () => sp.GetRequiredService<SettingsViewModel>(),
            (realtime, authority) => new OpsOperateConsoleViewModel(
                realtime,
                authority,
                sp.GetService<ILayoutEditorCatalog>(),
                sp.GetService<ICurrentLayoutContext>(),
                // Online the hub is the console's live state; the local panel state (which the cloud
                // half reports unavailable) is read only while a briefcase is mounted.
                sp.GetService<IBriefcaseContext>()?.IsMounted == true ? sp.GetService<ICtcPanelCatalog>() : null),
            () => sp.GetRequiredService<CtcPanelViewModel>(),
            () => sp.GetRequiredService<YardmasterViewModel>()));

        return services;
    }
}
