/*
 * Sets up the window whenever its DataContext becomes a ShellViewModel, building a native menu
 * from the AppMenuFactory model and window key bindings from the destinations' shortcuts plus
 * Back. Menu navigation items and key bindings both run NavigateCommand with a destination title,
 * so menu and keyboard reach the same pages.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Binds the ShellViewModel into the window: native menu, per-destination keyboard
    /// accelerators, and Back.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other DataContext, including null, returns early and leaves the earlier menu and
        // bindings in place.
        if (DataContext is not ShellViewModel vm) return;
        BuildNativeMenu(vm);
        BuildKeyBindings(vm);
    }

    /// <summary>Window-level NativeMenu built from the <see cref="AppMenuFactory"/> model.</summary>
    private void BuildNativeMenu(ShellViewModel vm)
    {
        var root = new NativeMenu();
        foreach (var menu in AppMenuFactory.BuildWindowMenus(vm.Destinations.ToList(), vm.Platform))
        {
            var top = new NativeMenuItem { Header = menu.Header, Menu = new NativeMenu() };
            foreach (var entry in menu.Items)
            {
                // Separators carry no command, so continue skips building a menu item for them.
                if (entry is MenuSeparator) { top.Menu.Items.Add(new NativeMenuItemSeparator()); continue; }
                // Every non-separator entry is assumed to be a MenuItemModel; any other entry type
                // throws InvalidCastException here.
                var mi = (MenuItemModel)entry;
                var item = new NativeMenuItem { Header = mi.Header };
                // Kinds other than these three produce an item with a header but no action.
                switch (mi.Kind)
                {
                    case MenuCommandKind.Navigate:
                        item.Command = vm.NavigateCommand;
                        item.CommandParameter = mi.NavigateTitle;
                        // The gesture is what the menu displays; the key handling itself comes
                        // from the KeyBindings built below.
                        item.Gesture = mi.Shortcut;
                        break;
                    case MenuCommandKind.About:
                        item.Click += OnAboutClick;
                        break;
                    case MenuCommandKind.Website:
                        item.Click += OnWebsiteClick;
                        break;
                }
                top.Menu.Items.Add(item);
            }
            root.Items.Add(top);
        }
        // Attaches the menu to this window, replacing any menu set by an earlier DataContext
        // change.
        NativeMenu.SetMenu(this, root);
    }

    private void BuildKeyBindings(ShellViewModel vm)
    {
        // Clearing first prevents duplicate bindings when the DataContext is set again.
        KeyBindings.Clear();
        foreach (var dest in vm.Destinations)
            if (dest.Shortcut is { } sc)
                KeyBindings.Add(new KeyBinding
                {
                    Gesture = sc,
                    Command = vm.NavigateCommand,
                    CommandParameter = dest.Title,
                });
        // Back is bound for every view model, with no command parameter.
        KeyBindings.Add(new KeyBinding
        {
            Gesture = vm.BackShortcut,
            Command = vm.BackCommand,
        });
    }

    private void OnAboutClick(object? sender, EventArgs e)
        => new AboutWindow().ShowDialog(this);

    private async void OnWebsiteClick(object? sender, EventArgs e)
    {
        // When the window has no launcher, the click does nothing.
        if (Launcher is { } launcher) await launcher.LaunchUriAsync(new Uri("https://www.vendor.example"));
    }
}
