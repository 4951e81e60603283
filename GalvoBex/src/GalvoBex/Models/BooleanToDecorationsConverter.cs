/*
 * Binding converter that strikes text through when the bound value is true and leaves it
 * undecorated otherwise.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace GalvoBex.Models
{
    public class BooleanToDecorationsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null counts as false. A value that is not a bool fails the unboxing cast.
            if (value == null || (bool)value == false)
                return null;
            else
                return TextDecorations.Strikethrough;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: binding a value back to the source throws.
            throw new NotImplementedException();
        }
    }
}
