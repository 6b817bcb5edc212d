/*
 * Maps a 0–100 progress value to a width out of a fixed 200: 37.5 becomes 75. The value must be a
 * boxed double, or the cast throws. Binding is one-way only.
 */
using System;
using System.Windows.Data;

namespace PelraRa.Main.PageMD
{
    public class ProgressToWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double progress = (double)value;
            double fullWidth = 200; 
            return (progress / 100) * fullWidth;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
