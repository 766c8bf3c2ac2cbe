namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Time stamp Authority. If used against a TSA then the document will be stamped with a creation date not modifiable by the OS. Better for integrity conservation.
    /// </summary>
    public class TsaDTO
    {
        /// <summary>
        /// Url is only consulted when Active is true.
        /// </summary>
        public bool Active { get; set; }

        public string Url { get; set; }
    }
}
