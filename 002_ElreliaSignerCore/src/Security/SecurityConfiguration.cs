using System;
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
        /// <summary>
        /// PBKDF2 iteration count. It is not stored with the hash, so changing it makes every saved
        /// password fail validation.
        /// </summary>
        private const int ITERATIONS = 100000;
        public static bool IsInitialized
        {
            get
            {
                // Load restores the general configuration when no security file can be read, so
                // reading this property can reset settings as a side effect.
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
            // A missing or unreadable file yields null and also resets the general configuration.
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
            // An existing file is deleted, and the general configuration restored, before the new
            // password is written.
            if (configuration != null)
                Restore();
            // 16 random bytes encode to 24 Base64 characters, and Base64 never contains ':'.
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            // Stored as "salt:hash", so 24 + 1 + 64 = 89 characters.
            string encryptPw = Encrypt(newPassword, Convert.ToBase64String(salt));
            SecurityConfiguration securityConfigurationFile = new SecurityConfiguration(encryptPw);
            XmlHelper.SetXMLForObject(securityConfigurationFile, FILENAME);
        }

        public static bool ValidatePassword(string password)
        {
            LogHelper.Log.Info("Validating password");
            var securityConfigurationFile = SecurityConfiguration.Load();
            // A password stored before the salted hash is a bare SHA-256, without "salt:".
            string stored = securityConfigurationFile?.Password ?? string.Empty;
            // The salt is everything before the first ':', which is exact because Base64 has no
            // ':'. With no file, the empty value takes the unsalted path and is rejected below
            // anyway.
            string inputEncryptPw = Encrypt(password, stored.Contains(":") ? stored.Substring(0, stored.IndexOf(':')) : null);

            if (securityConfigurationFile == null || securityConfigurationFile.Password != inputEncryptPw)
                return false;
            return true;
        }

        /// <summary>
        /// Elimina el archivo de seguridad actual y restaura la configuración por defecto.
        /// </summary>
        private static void Restore()
        {
            // The path is built by plain concatenation, so APP_DATA_PATH must end with a
            // separator. File.Delete does nothing when the file is absent.
            File.Delete(Constants.APP_DATA_PATH + SecurityConfiguration.FILENAME);
            Configuration.Restore();
        }

        /// <summary>
        /// With a salt (Base64), "salt:" and the PBKDF2 (SHA-256) hash of the password; without one, the
        /// bare SHA-256 that older files hold.
        /// </summary>
        private static string Encrypt(string password, string salt = null)
        {
            byte[] bytesInput = System.Text.Encoding.UTF8.GetBytes(password);
            byte[] passwordHash;
            if (salt == null)
                passwordHash = new SHA256Managed().ComputeHash(bytesInput);
            else
                using (var pbkdf2 = new Rfc2898DeriveBytes(bytesInput, Convert.FromBase64String(salt), ITERATIONS, HashAlgorithmName.SHA256))
                    passwordHash = pbkdf2.GetBytes(32);
            string encodedValue = salt == null ? string.Empty : salt + ":";
            // Each byte becomes two lowercase hex digits. Both branches give 32 bytes, so the hash
            // part is always 64 characters.
            foreach (byte b in passwordHash)
            {
                encodedValue += string.Format("{0:x2}", b);
            }

            return encodedValue;
        }
    }
}
