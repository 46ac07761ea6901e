using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using NorraTia.App;

[assembly: AvaloniaTestApplication(typeof(NorraTia.Tests.App.HeadlessApp))]

namespace NorraTia.Tests.App;

/// <summary>The app's views under a headless platform: the Fluent theme and the app's view locator.</summary>
public sealed class HeadlessApp : Avalonia.Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        DataTemplates.Add(new ViewLocator());
    }
}
