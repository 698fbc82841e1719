/*
 * WPF converter that maps a bool to one of two configurable Visibility values. Only a boxed true
 * gives True; false, null and non-bool values give False. ConvertBack always throws
 * NotSupportedException.
 */
namespace Zennotec.Projects.Lumberjack2.Client.UI
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    internal class BooleanToVisiblityConverter : IValueConverter
    {
        public Visibility True
        {
            get;
            set;
        }

        public Visibility False
        {
            get;
            set;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is bool && (bool)value) ? this.True : this.False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
