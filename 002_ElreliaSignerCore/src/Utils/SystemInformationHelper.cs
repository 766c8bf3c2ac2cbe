namespace Elrelia.Signer.Core.Utils
{
    using Microsoft.Win32;

    public static class SystemInformationHelper
    {
        /// <summary>
        /// This OS friendly name
        /// </summary>
        public static string OSFriendlyName
        {
            get
            {
                return FriendlyName();
            }
        }

        /// <summary>
        /// Friendlies the name of the this os.
        /// </summary>
        /// <returns></returns>
        private static string FriendlyName()
        {
            string ProductName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string CSDVersion = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");
            // When the registry read fails, the result is an empty string rather than null.
            if (ProductName != "")
            {
                // Adds the "Microsoft" prefix when it is missing and appends the service pack when
                // one is present.
                return (ProductName.StartsWith("Microsoft") ? "" : "Microsoft ") + ProductName +
                            (CSDVersion != "" ? " " + CSDVersion : "");
            }
            return "";
        }

        /// <summary>
        /// HKLMs the get string.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        private static string HKLM_GetString(string path, string key)
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(path);
                if (rk == null) return "";
                // A value that is not a string makes the cast throw; the catch turns that into an
                // empty string.
                return (string)rk.GetValue(key) ?? "";
            }
            catch { return ""; }
        }
    }
}
