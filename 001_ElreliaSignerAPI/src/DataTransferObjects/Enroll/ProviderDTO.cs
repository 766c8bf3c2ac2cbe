/*
 * Holds a provider's name, hardware text and integer key for enrollment data, displaying as its
 * name.
 */
namespace Elrelia.Signer.API.DataTransferObjects.Enroll
{
    public class ProviderDTO
    {

        public string Name
        {
            get;
            set;
        }

        public string Hardware
        {
            get;
            set;
        }

        public int Key
        {
            get;
            set;
        }

        /// <summary>
        /// Returns only Name, so it yields null when Name was never set.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
