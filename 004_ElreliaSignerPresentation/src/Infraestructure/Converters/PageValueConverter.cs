/*
 * Binding converter that translates the page labels First and Last into the Spanish Primera and
 * Última and back, passing every other value through as its string form.
 */
using System;
using System.Windows.Data;

namespace Elrelia.Signer.Presentation.Infraestructure.Converters
{
    class PageValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Convert.ToString turns null into an empty string, so a null binding value yields ""
            // rather than null.
            String result = System.Convert.ToString(value);

            switch (result)
            {
                case "First":
                    return "Primera";
                case "Last":
                    return "Última";
                default:
                    return result;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            String result = System.Convert.ToString(value);

            switch (result)
            {
                case "Primera":
                    return "First";
                case "Última":
                    return "Last";
                default:
                    return result;
            }
        }
    }
}
