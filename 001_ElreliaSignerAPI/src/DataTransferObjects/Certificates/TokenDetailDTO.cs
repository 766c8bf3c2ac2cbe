/*
 * Describes one token by ID, token name, and library name and path; ListDetailedTokens returns
 * these keyed by string.
 */
namespace Elrelia.Signer.API.DataTransferObjects.Certificates
{
    /// <summary>
    /// Tokens are hardware based. 
    /// </summary>
    public class TokenDetailDTO
    {
        public string ID { get; set; }

        public string TokenName { get; set; }

        public string LibraryName { get; set; }

        public string LibraryPath { get; set; }
    }
}
