namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Controls which fields are shown on the signature.
    /// </summary>
    public class SignTemplateKeysDTO
    {
        /// <summary>
        /// Each flag toggles whether that subject field is included.
        /// </summary>
        public bool CommonName { get; set; }

        public bool SerialNumber { get; set; }

        public bool Organization { get; set; }
    }
}
