namespace Elrelia.Signer.Core.Utils
{
    using System;
    using System.IO;
    using System.Linq;

    public static class FileHelper
    {
        /// <summary>
        /// Creates the folder of the destination file when it does not exist.
        /// </summary>
        public static void PrepareDirectory(string destFile)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(destFile));
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// The source file name plus the suffix (before the extension), in the given sub-folder of the source's folder.
        /// E.g. (c:\a\doc.pdf, "signed", "_signed") gives c:\a\signed\doc_signed.pdf.
        /// </summary>
        public static string GetPrependedDirectoryPath(string src, string dir, string suffix)
        {
            return GetRelocatedFilePath(GetPrependedFilePath(src, suffix), Path.Combine(Path.GetDirectoryName(src), dir));
        }

        /// <summary>
        /// The source path with the suffix added to the file name, before the extension.
        /// </summary>
        public static string GetPrependedFilePath(string src, string suffix)
        {
            return Path.Combine(Path.GetDirectoryName(src), Path.GetFileNameWithoutExtension(src) + suffix + Path.GetExtension(src));
        }

        /// <summary>
        /// The same file name in another folder.
        /// </summary>
        public static string GetRelocatedFilePath(string path, string dir)
        {
            return Path.Combine(dir, Path.GetFileName(path));
        }

        /// <summary>
        /// A local file name from a URL or path: its last segment, unescaped, with the characters a file name may not hold replaced by '_'.
        /// </summary>
        public static string GetValidFileName(string url)
        {
            Uri uri;
            string name = Uri.TryCreate(url, UriKind.Absolute, out uri) ? Uri.UnescapeDataString(uri.Segments.Last()) : url;
            name = name.Replace('\\', '/').TrimEnd('/').Split('/').Last();
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|', '\\' }))
                name = name.Replace(c, '_');
            return string.IsNullOrEmpty(name) ? Guid.NewGuid().ToString() : name;
        }
    }
}
