/*
 * Binding converter that wraps an integer into a key-value pair with a null value and unwraps the
 * key on the way back, so 3 becomes (3, null) and back 3.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Elrelia.Signer.Presentation.Infraestructure.Converters
{
    public class DictionaryToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new KeyValuePair<Int32, Object>((Int32)value, null);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((KeyValuePair<Int32, Object>)value).Key;
        }
    }
}
