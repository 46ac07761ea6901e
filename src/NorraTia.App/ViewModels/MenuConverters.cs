using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public static class MenuConverters
{
    /// <summary>Primary (accent) actions render green; secondary actions render high-contrast cream.</summary>
    public static readonly IValueConverter LabelBrush =
        new FuncValueConverter<bool, IBrush>(isPrimary =>
            new SolidColorBrush(Color.Parse(isPrimary ? "#4CAF50" : "#FFF8EB")));
}
