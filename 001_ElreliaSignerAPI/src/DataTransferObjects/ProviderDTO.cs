namespace Elrelia.Signer.API.DataTransferObjects
{
   /// <summary>
   /// Providers allow for the application to connect remotely with an API. Useful when the library being called must be x86 and the client is x64 or otherwise not compatible. 
   /// </summary>
    public class ProviderDTO
    {
        public string Name { get; set; }

        public string Hardware { get; set; }

        public int Key { get; set; }

        /// <summary>
        /// Name is used as the display text, for example in list controls; a null Name shows as
        /// empty.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }

    }
}
