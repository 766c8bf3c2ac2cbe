/*
 * View names used as navigation targets, each equal to its own field name through nameof.
 */
namespace Elrelia.Signer.Presentation.Infraestructure.Constants
{
    public class ViewNames
    {
        public static string QuickConfiguration = nameof(QuickConfiguration);
        public static string Appearance = nameof(Appearance);
        public static string EventsFilters = nameof(EventsFilters);
    }
}
