using Avalonia;
using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>Attached switch for touch-friendly scrolling: an enabled ScrollViewer keeps gliding after a swipe.</summary>
public static class RailCommandTabletScroll
{
    public static readonly AttachedProperty<bool> EnableProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("Enable", typeof(RailCommandTabletScroll));

    static RailCommandTabletScroll() =>
        EnableProperty.Changed.AddClassHandler<ScrollViewer>((viewer, _) => viewer.IsScrollInertiaEnabled = GetEnable(viewer));

    public static bool GetEnable(ScrollViewer viewer) => viewer.GetValue(EnableProperty);

    public static void SetEnable(ScrollViewer viewer, bool value) => viewer.SetValue(EnableProperty, value);
}
