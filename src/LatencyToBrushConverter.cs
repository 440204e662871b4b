using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace VoidLauncher;

// Maps the probe latency on each server card to the dot colour:
// up to 90 ms good, up to 180 ms ok, above that bad. A non-integer value means no answer.
public sealed class LatencyToBrushConverter : IValueConverter
{
    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen so the shared static brushes can't be altered and can be used from any thread.
        brush.Freeze();
        return brush;
    }

    private static readonly SolidColorBrush Good = Freeze(Color.FromRgb(0x34, 0xD3, 0x99));
    private static readonly SolidColorBrush Ok = Freeze(Color.FromRgb(0xFB, 0xBF, 0x24));
    private static readonly SolidColorBrush Bad = Freeze(Color.FromRgb(0xF8, 0x71, 0x71));
    private static readonly SolidColorBrush None = Freeze(Color.FromRgb(0x6B, 0x74, 0x88));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any other type shows grey. Bounds are inclusive: 90 is green, 91 and 180 amber,
        // 181 red.
        if (value is not int ms) return None;
        return ms switch
        {
            <= 90 => Good,
            <= 180 => Ok,
            _ => Bad,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
