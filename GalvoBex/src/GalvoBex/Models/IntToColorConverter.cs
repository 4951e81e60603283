/*
 * Binding converter that shows positive numbers in green and zero or negative numbers in red.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace GalvoBex.Models
{
    public class IntToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Convert.ToInt32 turns null into 0, which is red, and rounds decimals to the nearest
            // even number, so 0.5 is red and 0.6 is green.
            if (System.Convert.ToInt32(value) > 0)
                return Color.Green;
            else
                return Color.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns Black whatever the input is.
            return Color.Black;
        }
    }
}
