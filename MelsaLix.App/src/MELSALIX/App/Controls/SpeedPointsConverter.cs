using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MelsaLix.App.ViewModels;

namespace MelsaLix.App.Controls;

/// <summary>
/// The points of a speed graph line from (samples, peak, width, height): the newest sample at the
/// right edge, one step a second across <see cref="SpeedHistory.Capacity"/>, the peak at the top.
/// </summary>
public sealed class SpeedPointsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var points = new PointCollection();
        if (values is not [IReadOnlyList<double> samples, double peak, double width, double height] || samples.Count == 0)
            return points;
        var step = width / (SpeedHistory.Capacity - 1);
        var start = width - step * (samples.Count - 1);
        for (var i = 0; i < samples.Count; i++)
            points.Add(new Point(start + step * i, height * (1 - samples[i] / peak)));
        points.Freeze();
        return points;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
