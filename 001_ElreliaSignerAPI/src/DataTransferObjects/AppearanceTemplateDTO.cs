namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Whether the title and the stamp is rendered on the left or on the right of the text field. 
    /// </summary>
    public class AppearanceTemplateDTO
    {
        /// <summary>
        /// These defaults apply whenever a template is created without explicit values.
        /// </summary>
        public string Name { get; set; } = "Default";

        public string PreviewImage { get; set; } = "Template_Left_Optimized";
    }
}
