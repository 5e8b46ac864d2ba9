/*
 * One-way binding converter that maps true and false to two different single-character glyph
 * strings; converting back throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Globalization;
namespace Calvarex.UI.Converters
{
    public class BooleanToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // As in the brush converter, a null or non-boolean value makes this cast throw.
            if ((bool)value == true)
                return "\uE10C";
            return "\uE113";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
