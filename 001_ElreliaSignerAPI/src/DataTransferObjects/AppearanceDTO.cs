/*
 * Holds signature-appearance settings: visibility, page, position, box size, template and
 * watermark choices, and optional text fields. ConfigurationDTO carries it as Appareance. All
 * members are plain settable properties with no defaults or validation, so numbers start at zero,
 * booleans at false and strings at null.
 */
namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Signature appearance configrations.
    /// </summary>
    public class AppearanceDTO
    {
        public bool Visible { get; set; }

        public string Page { get; set; }

        public int TemplateID { get; set; }

        public bool Landscape { get; set; }

        public double PositionX { get; set; }

        public double PositionY { get; set; }

        public string WatermarkName { get; set; }

        public string WatermarkFrom { get; set; }

        public double SignatureBoxWidth { get; set; }

        public double SignatureBoxHeight { get; set; }

        public int StampTitleType { get; set; }

        //Section Optional Fields Start

        public bool IncludeDate { get; set; }

        public string OptionalField1 { get; set; }

        public string OptionalField2 { get; set; }

        public string OptionalField3 { get; set; }

        public string SeletedSignTemplate { get; set; }
    }
}
