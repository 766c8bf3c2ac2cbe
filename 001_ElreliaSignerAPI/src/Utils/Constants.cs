using System;
using System.Linq;
using System.Reflection;
namespace Elrelia.Signer.API.Utils
{
    using Elrelia.Signer.Core.Configurations;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Gets the App name.
        /// </summary>
        public static string AppName
        {
            get { return Core.Utils.Constants.APP_NAME; }
        }

        /// <summary>
        /// Gets the Config dir.
        /// </summary>
        public static string AppFolderPath
        {
            get { return Core.Utils.Constants.APP_DATA_PATH; }
        }


        /// <summary>
        /// Gets the Selfsigned cert for service.
        /// </summary>
        public static string SelfSignCert
        {
            get { return Core.Utils.Constants.SERVICE_SELF_SIGNED_CERT; }
        }

        /// <summary>
        /// Gets the GUID from the assembly's Guid attribute
        /// </summary>
        public static string CoreGuid
        {
            get
            {
                // The attribute is read from the assembly that defines EnrollConfiguration, not
                // from this API assembly, and the lookup runs on every access.
                var attrs = typeof(EnrollConfiguration).Assembly.GetCustomAttributes(typeof(GuidAttribute), false);
                // An assembly without a Guid attribute gives an empty string instead of throwing,
                // so callers must handle the empty string.
                if(attrs.Length == 0)
                {
                    return string.Empty;

                }
                else
                {
                    // Only the first Guid attribute is used.
                    return ((GuidAttribute)attrs[0]).Value;
                }
            }
        }
    }
}
