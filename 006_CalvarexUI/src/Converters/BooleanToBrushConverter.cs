/*
 * One-way WPF binding converter that turns a boolean into a green brush for true and a red brush
 * for false; converting back is not supported and throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Media;

namespace Calvarex.UI.Converters
{
    public class BooleanToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed bool; a null or non-boolean value makes this unboxing cast
            // throw.
            if ((bool)value == true)
                return Brushes.Green;
            return Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("Conversion not supported");
        }
    }
}
