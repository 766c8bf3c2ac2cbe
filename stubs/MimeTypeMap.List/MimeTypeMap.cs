// Stand-in for the MimeTypeMap.List package, which is not served: a small table of common file
// extensions and their MIME types.
using System;
using System.Collections.Generic;

namespace MimeTypeMap.List
{
    public static class MimeTypeMap
    {
        /// <summary>
        /// Only about thirty common extensions are here, so most extensions the package maps get
        /// the octet-stream fallback in this stub.
        /// </summary>
        static readonly Dictionary<string, string[]> types = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "pdf", new[] { "application/pdf" } },
            { "p7s", new[] { "application/pkcs7-signature" } },
            { "p7m", new[] { "application/pkcs7-mime" } },
            { "xml", new[] { "application/xml", "text/xml" } },
            { "txt", new[] { "text/plain" } },
            { "htm", new[] { "text/html" } },
            { "html", new[] { "text/html" } },
            { "csv", new[] { "text/csv" } },
            { "json", new[] { "application/json" } },
            { "zip", new[] { "application/zip" } },
            { "doc", new[] { "application/msword" } },
            { "docx", new[] { "application/vnd.openxmlformats-officedocument.wordprocessingml.document" } },
            { "xls", new[] { "application/vnd.ms-excel" } },
            { "xlsx", new[] { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" } },
            { "ppt", new[] { "application/vnd.ms-powerpoint" } },
            { "pptx", new[] { "application/vnd.openxmlformats-officedocument.presentationml.presentation" } },
            { "odt", new[] { "application/vnd.oasis.opendocument.text" } },
            { "rtf", new[] { "application/rtf", "text/rtf" } },
            { "jpg", new[] { "image/jpeg" } },
            { "jpeg", new[] { "image/jpeg" } },
            { "png", new[] { "image/png" } },
            { "gif", new[] { "image/gif" } },
            { "bmp", new[] { "image/bmp" } },
            { "tif", new[] { "image/tiff" } },
            { "tiff", new[] { "image/tiff" } },
            { "cer", new[] { "application/pkix-cert" } },
            { "crt", new[] { "application/x-x509-ca-cert" } },
            { "crl", new[] { "application/pkix-crl" } },
            { "p12", new[] { "application/x-pkcs12" } },
            { "pfx", new[] { "application/x-pkcs12" } },
        };

        /// <summary>The MIME types of an extension (with or without the dot); application/octet-stream when unknown.</summary>
        public static List<string> GetMimeType(string extension)
        {
            string[] found;
            if (extension != null && types.TryGetValue(extension.TrimStart('.'), out found))
                return new List<string>(found);
            return new List<string> { "application/octet-stream" };
        }
    }
}
