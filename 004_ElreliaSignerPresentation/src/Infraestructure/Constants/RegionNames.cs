/*
 * Names of the Prism regions that views and view models target; each value is produced by nameof,
 * so it equals its field name, for example StepRegion holds "StepRegion".
 */
namespace Elrelia.Signer.Presentation.Infraestructure.Constants
{
    public class RegionNames
    {
        /// <summary>
        /// The fields are static but not readonly, so any code can reassign them and every later
        /// lookup through that field would use the new name.
        /// </summary>
        public static string ContentRegion = nameof(ContentRegion);
        public static string NavigationRegion = nameof(NavigationRegion);
        public static string FlyoutRegion = nameof(FlyoutRegion);
        public static string FullPageContentRegion = nameof(FullPageContentRegion);
        /// <summary>
        /// Default target region of the wizard step view models.
        /// </summary>
        public static string StepRegion = nameof(StepRegion);
        public static string StepProgressRegion = nameof(StepProgressRegion);
        public static string StepVerifyRegion = nameof(StepVerifyRegion);
        public static string StepVerifyProgressRegion = nameof(StepVerifyProgressRegion);
        public static string StepEnrollRegion = nameof(StepEnrollRegion);
        public static string StepEnrollProgressRegion = nameof(StepEnrollProgressRegion);
        public static string StepHashRegion = nameof(StepHashRegion);
        public static string StepHashProgressRegion = nameof(StepHashProgressRegion);

        public static string TabContentRegion = nameof(TabContentRegion);
        public static string TabRegion = nameof(TabRegion);

        public static string CanvasRegion = nameof(CanvasRegion);
        public static string PreviewRegion = nameof(PreviewRegion);
    }
}
