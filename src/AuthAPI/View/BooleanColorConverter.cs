/*
 * Turns a nullable boolean into a solid brush for display, with separate colours for null, true
 * and false. Converting a brush back to a boolean is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Brimeto.AuthAPI.View
{
    [ValueConversion(typeof(bool), typeof(SolidColorBrush))]
    class BooleanColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Each call creates and returns its own brush, so two bound elements never receive the
            // same instance from this converter.
            var brush = new SolidColorBrush();
            bool? booleanValue;
            // A boxed bool and null both take this branch; null then selects the neutral colour
            // below.
            if (value == null || value is bool?)
            {
                booleanValue = (bool?)value;
            }
            else
            {
                booleanValue = (bool)value;
            }

            // Set color of the brush to wheat, green or red
            if (booleanValue == null) { brush.Color = Color.FromRgb(0xF5, 0xDE, 0xB3); }
            else if (booleanValue.Value) brush.Color = Color.FromRgb(0x01, 0xea, 0x00);
            else brush.Color = Color.FromRgb(0xba, 0x30, 0x30);

            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Bindings that use this converter must be one-way, because any write back throws.
            throw new NotSupportedException();
        }
    }
}
