namespace Elrelia.Signer.Core.Utils
{
    using System;
    using System.IO;

    public static class Constants
    {
        public const string APP_NAME = "Elrelia Signer";

        /// <summary>
        /// Name of the self-signed certificate of the local signing service.
        /// </summary>
        public const string SERVICE_SELF_SIGNED_CERT = "Elrelia Signer Service";

        /// <summary>
        /// Data folder of the suite; ends with a separator, so file names are appended directly.
        /// </summary>
        public static readonly string APP_DATA_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elrelia", "Signer") + Path.DirectorySeparatorChar;

        /// <summary>
        /// Data folder of the older versions, still read when the current one holds no file.
        /// </summary>
        public static readonly string OLD_APP_DATA_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElreliaSigner") + Path.DirectorySeparatorChar;

        /// <summary>
        /// SMTP server of the report mails (ELRELIA_SMTP_HOST, else localhost).
        /// </summary>
        public static readonly string SMTP_HOST = Environment.GetEnvironmentVariable("ELRELIA_SMTP_HOST") ?? "localhost";

        /// <summary>
        /// SMTP port of the report mails (ELRELIA_SMTP_PORT, else 25).
        /// </summary>
        public static readonly int SMTP_PORT = int.TryParse(Environment.GetEnvironmentVariable("ELRELIA_SMTP_PORT"), out int port) ? port : 25;
    }
}
