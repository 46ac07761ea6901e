using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.Tests.App;

public class RootViewTests
{
    [AvaloniaFact]
    public void Root_view_opens_on_the_main_menu_and_shows_every_entry()
    {
        var root = new RootViewModel();
        var window = new Window { Content = new RootView { DataContext = root } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var menu = Assert.IsType<MainMenuViewModel>(root.Current);
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.All(menu.Items, item => Assert.Contains(item.Label, texts));

        // With no layout selected, the entries that need one are shown but cannot be pressed.
        var buttons = window.GetVisualDescendants().OfType<Button>()
            .Where(b => b.DataContext is MainMenuItem).ToDictionary(b => ((MainMenuItem)b.DataContext!).Label);
        Assert.False(buttons["Start Session"].IsEffectivelyEnabled);
        Assert.True(buttons["Layout Editor"].IsEffectivelyEnabled);
    }
}
