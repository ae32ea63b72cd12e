/*
 * Converts between an AutoCAD colour and its short colour index for WPF bindings, in both
 * directions. ConvertBack reuses Convert, which picks the direction from the runtime type of the
 * value.
 */
using System;
using System.Globalization;
using System.Windows.Media;

using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using Color = System.Drawing.Color;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcEd = Autodesk.AutoCAD.EditorInput;
using AcWin = Autodesk.AutoCAD.Windows;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using mw = System.Windows.Media;
using mi = System.Windows.Media.Imaging;

namespace Brimeto.XYT
{
    public sealed class AcColorShortConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;
            var xcolor = value as AcColor;
            if (xcolor != null) return xcolor.ColorIndex;
            // Only a boxed short converts, so a boxed int or a string falls through to null. 256
            // becomes ByLayer, 0 becomes ByBlock, and anything else becomes an ACI colour, so 7
            // gives ACI 7.
            if (value is short)
            {
                var sh = (short)value;
                if (sh == 256) return AcColor.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
                if (sh == 0) return AcColor.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByBlock, 0);
                return AcColor.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, sh);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Convert(value, targetType, parameter, culture);
    }

}
