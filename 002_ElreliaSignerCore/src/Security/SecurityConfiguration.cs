using System.Security.Cryptography;
using Elrelia.Signer.Core.Utils;
using System.IO;
using System.Text;

namespace Elrelia.Signer.Core.Security
{
    /// <summary>
    /// Definición de la configuración del aplicativo local.
    /// </summary>
    public class SecurityConfiguration
    {
        private static string FILENAME = "security-file";
        public static bool IsInitialized
        {
            get
            {
                return SecurityConfiguration.Load() != null;
            }
        }
        public string Password { get; set; }

        private SecurityConfiguration()
        {
        }

        private SecurityConfiguration(string baseHash = null)
        {
            this.Password = baseHash;
        }
        /// <summary>
        /// Se verifica la existencia del directorio donde se almacenara la configuración y se valida que exista el archivo de configuración,
        /// en caso de no existir el archivo se reinicia la configuración.
        /// </summary>
        /// <returns>Retorna la configuración de seguridad</returns>
        private static SecurityConfiguration Load()
        {
            if (!Directory.Exists(Constants.APP_DATA_PATH))
                Directory.CreateDirectory(Constants.APP_DATA_PATH);
            SecurityConfiguration config = XmlHelper.GetObjectfromXML<SecurityConfiguration>(typeof(SecurityConfiguration), FILENAME);
            if (config == null)
                Configuration.Restore();
            return config;
        }

        /// <summary>
        /// Guarda la nueva contraseña en el archivo de seguridad.
        /// </summary>
        /// <param name="newPassword"></param>
        public static void SetPassword(string newPassword = null)
        {
            SecurityConfiguration configuration = SecurityConfiguration.Load();
            if (configuration != null)
                Restore();
            string encryptPw = Encrypt(newPassword);
            SecurityConfiguration securityConfigurationFile = new SecurityConfiguration(encryptPw);
            XmlHelper.SetXMLForObject(securityConfigurationFile, FILENAME);
        }

        public static bool ValidatePassword(string password)
        {
            LogHelper.Log.Info("Validating password");
            var securityConfigurationFile = SecurityConfiguration.Load();
            string inputEncryptPw = Encrypt(password);

            if (securityConfigurationFile == null || securityConfigurationFile.Password != inputEncryptPw)
                return false;
            return true;
        }

        /// <summary>
        /// Elimina el archivo de seguridad actual y restaura la configuración por defecto.
        /// </summary>
        private static void Restore()
        {
            File.Delete(Constants.APP_DATA_PATH + SecurityConfiguration.FILENAME);
            Configuration.Restore();
        }

        private static string Encrypt(string password)
        {
            byte[] bytesInput = System.Text.Encoding.UTF8.GetBytes(password);
            SHA256Managed sha256 = new SHA256Managed();
            byte[] uniqueMachineValue = sha256.ComputeHash(bytesInput);
            string encodedValue = string.Empty;
            foreach (byte b in uniqueMachineValue)
            {
                encodedValue += string.Format("{0:x2}", b);
            }

            return encodedValue;
        }
    }
}
