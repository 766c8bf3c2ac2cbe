using System.IO;
using System.Linq;
using System.Text;

namespace Elrelia.Signer.WindowsService.Helpers
{
    /// <summary>
    /// The MIME type of a file from its first bytes, so a downloaded file without an extension can
    /// still be told apart.
    /// </summary>
    public static class MimeHelper
    {
        private static readonly (byte[] Magic, string Mime)[] Signatures =
        {
            (Encoding.ASCII.GetBytes("%PDF-"), "application/pdf"),
            (new byte[] { 0x89, 0x50, 0x4E, 0x47 }, "image/png"),
            (new byte[] { 0xFF, 0xD8, 0xFF }, "image/jpeg"),
            (Encoding.ASCII.GetBytes("GIF8"), "image/gif"),
            (new byte[] { 0x50, 0x4B, 0x03, 0x04 }, "application/zip"),
        };

        public static string GetMimeType(string path)
        {
            byte[] head = new byte[8];
            int read;
            using (FileStream stream = File.OpenRead(path))
            {
                read = stream.Read(head, 0, head.Length);
            }

            foreach (var signature in Signatures)
            {
                if (read >= signature.Magic.Length && head.Take(signature.Magic.Length).SequenceEqual(signature.Magic))
                    return signature.Mime;
            }
            return "application/octet-stream";
        }
    }
}
