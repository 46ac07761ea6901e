using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using NorraTia.App.ViewModels;

namespace NorraTia.App;

/// <summary>
/// Auto-maps a ViewModel to its View by convention: Foo.ModuleViewModel →
/// Foo.ModuleView.
/// </summary>
[RequiresUnreferencedCode("Default ViewLocator uses reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // Every "ViewModel" in the full name is replaced, namespace included, so
        // NorraTia.App.ViewModels.MainViewModel becomes NorraTia.App.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // A name without an assembly is looked up only in this assembly and the core library.
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
