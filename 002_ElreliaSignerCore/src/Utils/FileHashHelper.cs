/*
 * Returns lowercase hex digests in a dictionary keyed by each file path, either as passed in or as
 * Directory.GetFiles lists it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Elrelia.Signer.Core.Utils
{
    /// <summary>
    /// Hashes a file, or each file of a directory (not its subdirectories), keyed by file path.
    /// </summary>
    public class FileHashHelper
    {
        public static Dictionary<string, string> GetFileHash(string path, HashAlgorithm algorithm)
        {
            var hashes = new Dictionary<string, string>();
            string[] files = IsDirectory(path) ? Directory.GetFiles(path) : new string[] { path };

            foreach (var file in files)
            {
                // The enum value's name (for example SHA256) selects the .NET algorithm. A new
                // hasher per file keeps their states apart.
                using (var hasher = System.Security.Cryptography.HashAlgorithm.Create(algorithm.ToString()))
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    var hex = new StringBuilder();
                    // Each byte becomes two hex digits, so a SHA-256 result is 64 characters long.
                    foreach (byte b in hasher.ComputeHash(stream))
                        hex.AppendFormat("{0:x2}", b);
                    hashes.Add(file, hex.ToString());
                }
            }

            return hashes;
        }

        public static bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }
    }
}
