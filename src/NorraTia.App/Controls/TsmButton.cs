using Avalonia;
using Avalonia.Controls;

namespace NorraTia.App.Controls;

/// <summary>A button that can be marked <see cref="Sampled"/> (styled through the <c>:sampled</c> pseudo-class).</summary>
public class TsmButton : Button
{
    public static readonly StyledProperty<bool> SampledProperty =
        AvaloniaProperty.Register<TsmButton, bool>(nameof(Sampled));

    static TsmButton() => SampledProperty.Changed.AddClassHandler<TsmButton>((b, e) => b.PseudoClasses.Set(":sampled", b.Sampled));

    protected override Type StyleKeyOverride => typeof(Button);

    public bool Sampled
    {
        get => GetValue(SampledProperty);
        set => SetValue(SampledProperty, value);
    }
}
