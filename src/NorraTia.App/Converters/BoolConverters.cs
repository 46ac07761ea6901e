using Avalonia.Data.Converters;
using Avalonia.Media;

namespace NorraTia.App.Converters;

/// <summary>Colours of a consist's cars by direction: inbound cars green, outbound cars amber.</summary>
public static class BoolConverters
{
    /// <summary>
    /// Colours are #AARRGGBB. The background uses alpha 0x1F (about 12%), the border 0x80 (about
    /// 50%), and the solid colour below is fully opaque.
    /// </summary>
    public static readonly IValueConverter ConsistDirectionBackgroundConverter =
        new FuncValueConverter<bool, Color>(inbound => Color.Parse(inbound ? "#1F4BB36B" : "#1FE8B04B"));

    public static readonly IValueConverter ConsistDirectionBorderConverter =
        new FuncValueConverter<bool, Color>(inbound => Color.Parse(inbound ? "#804BB36B" : "#80E8B04B"));

    public static readonly IValueConverter ConsistDirectionColorConverter =
        new FuncValueConverter<bool, IBrush>(inbound => new SolidColorBrush(Color.Parse(inbound ? "#4BB36B" : "#E8B04B")));
}
