namespace Elrelia.Signer.Core.Utils
{
    using System.IO;

    /// <summary>
    /// Where the installed programs are, so one can start another: the desktop signer
    /// (SignerPresentation) and the local signing service (SignerService).
    /// </summary>
    public class AccessPaths
    {
        private static string FILENAME = "access-paths";

        public string SignerPresentation { get; set; }

        public string SignerService { get; set; }

        /// <summary>
        /// Nothing stored gives empty paths.
        /// </summary>
        public static AccessPaths Load()
        {
            if (!Directory.Exists(Constants.APP_DATA_PATH))
            {
                Directory.CreateDirectory(Constants.APP_DATA_PATH);
            }

            return XmlHelper.GetObjectfromXML<AccessPaths>(typeof(AccessPaths), FILENAME) ?? new AccessPaths();
        }

        public void Save()
        {
            XmlHelper.SetXMLForObject(this, FILENAME);
        }
    }
}
