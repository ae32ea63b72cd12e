/*
 * Yields true when a multi-binding's first two values are equal, letting one bound value be
 * checked against another; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Brimeto.AuthAPI.View
{
	public class EqualityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // object.Equals makes two nulls equal and compares boxed numbers by value; values
            // beyond the second are ignored.
            return object.Equals(values[0], values[1]);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
