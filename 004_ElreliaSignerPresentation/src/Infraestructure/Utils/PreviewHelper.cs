/*
 * Converts between absolute preview measures and percentages of a reference measure.
 */
namespace Elrelia.Signer.Presentation.Infraestructure.Utils
{
    public class PreviewHelper
    {
        public static double GetFromPercentaje(double measure, double percentaje)
        {
            return measure * percentaje / 100;
        }

        public static double GetPercentaje(double measure, double measureToConvert)
        {
            // Example: measure 200, value 50 gives 25.
            return measureToConvert * 100 / measure;
        }
    }
}
