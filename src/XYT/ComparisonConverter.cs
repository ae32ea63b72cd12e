 using System;
using System.Globalization;
using System.Windows.Data;

namespace Brimeto.XYT
{
	#region comparison
    public class ComparisonConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value?.Equals(parameter);//If value is a match to param it will return True, otherwise False (null when value is null)

        /// <summary>
        /// Only a true value writes the parameter back. Unchecking does nothing, which lets a group
        /// of radio buttons bound to one enum property work.
        /// </summary>
        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) =>
            value != null && value.Equals( true ) ? parameter : Binding.DoNothing;//If value is true it will return param, otherwise do nothing method
    }
    #endregion

}
