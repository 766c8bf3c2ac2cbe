using System;
using System.Collections.Generic;
using System.IO;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Utils;

namespace Elrelia.Signer.Core.Signers
{
    /// <summary>
    /// Generador de firmadores de archivo por sus caracteristicas
    /// </summary>
    public class SignerFactory
    {
        /// <summary>
        /// The singleton exists only to fill pdfMimeTypes once. The choice of signer below depends
        /// on the file header alone.
        /// </summary>
        static SignerFactory signerfactory;

        private static List<string> pdfMimeTypes;
        /// <summary>
        /// Firma de archivo PDF
        /// </summary>
        private static byte[] pdfHeaderSignature
        {
            get
            {
                // A new array is returned on each read, so callers cannot change the reference
                // bytes.
                return new byte[] { 0x25, 0x50, 0x44, 0x46 };
            }
        }


        private SignerFactory()
        {
            pdfMimeTypes = new List<string>();
            pdfMimeTypes = MimeTypeMap.List.MimeTypeMap.GetMimeType("pdf");
        }

        /// <summary>
        /// Se valida de manera primerente la existencia del archivo, si existe se leen sus primeros 4 bytes y se comparan con el
        /// encabezado de un pdf, en cada que se encuentre diferencia se entiende que no es un pdf y se modificara la bandera.
        /// Si al terminar todos los ciclos no se encontro diferencia, se retorna una instancia de un objeto de firmado de un pdf, en caso contrario se retorna un firmador de archivo binario.
        /// </summary>
        /// <param name="input">Nombre del archivo de entrada</param>
        /// <param name="output">Nombre del archivo de salida que se usara para la firma</param>
        /// <returns></returns>
        public static Signer getSigner(string input, string output, Certificate cert)
        {
            LogHelper.Log.Debug("GetSigner(input=" + input + ", output=" + output + ")");

            if (signerfactory == null)
            {
                signerfactory = new SignerFactory();
            }
            // A missing source is reported as FileMissingError before any reading.
            if (!File.Exists(input))
            {
                throw new HandledException(
                    "Error: El archivo fuente no se pudo encontrar.",
                    (int)HandledException.Codes.FileMissingError
                    );
            }
            try
            {
                using (FileStream fileStream = new FileStream(input, FileMode.Open, FileAccess.Read))
                {
                    bool isFile = false;
                    try
                    {
                        // Se valida por el encabezado del pdf
                        byte[] headerByte = new byte[pdfHeaderSignature.Length];
                        // A file shorter than four bytes leaves the rest of the buffer zero. The
                        // reference bytes are all non-zero, so such a file, including an empty
                        // one, gets a FileSigner.
                        fileStream.Read(headerByte, 0, pdfHeaderSignature.Length);
                        // One mismatched byte is enough to treat the input as a plain file. The
                        // extension is never considered.
                        for (int i = headerByte.Length - 1; i >= 0; i--)
                            isFile = isFile || headerByte[i] != pdfHeaderSignature[i];

                    }
                    catch (Exception ex)
                    {
                        // Any read failure also falls back to the binary signer.
                        LogHelper.Log.Debug("Advertencia: El encabezado del archivo es demasiado corto para reconocer su tipo de Mime", ex);
                        isFile = true;
                    }

                    if (isFile)
                    {
                        return new FileSigner(input, output, cert);
                    }

                    return new PdfSigner(input, output, cert);
                }
            }
            catch (FileNotFoundException ex)
            {
                // The file can disappear or become unreadable between the existence check and the
                // open.
                throw new HandledException(string.Format("Error: El archivo fuente ({0}) no se pudo acceder para su lectura.", ex.FileName), (int)HandledException.Codes.FileInaccessibleError);
            }
        }
    }
}
