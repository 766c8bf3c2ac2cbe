using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Signatures;
using Elrelia.Signer.Core.Utils;

namespace Elrelia.Signer.Core.Signers
{
    /// <summary>
    /// Clase base que implementa el flujo de la firma de un documento, y se construye con el documento a firmar y la ruta donde queda el resultado de la firma
    /// </summary>
    public abstract class Signer
    {
        /// <summary>
        /// Subclasses must call base.Sign before writing to the destination, because that call
        /// prepares the destination folder. Source and destination stay as given and are not
        /// checked here.
        /// </summary>
        protected Certificate cert;
        protected string source = "";
        protected string destination = "";

        /// <summary>
        /// Constructor del objeto, se va a firmar el archivo en base a los datos establecidos.
        /// </summary>
        /// <param name="source">Archivo sobre el que se va a firmar</param>
        /// <param name="destination">Archivo donde se establecera el resultado de la firma</param>
        public Signer(string source, string destination, Certificate cert)
        {
            this.source = source;
            this.destination = destination;
            this.cert = cert;
        }

        /// <summary>
        /// Método virtual. El comportamiento se sobreescribe en las clases hijas.
        /// Prepara la carpeta donde quedara el resultado de la firma.
        /// </summary>
        /// <param name="signatureData">Datos del usuario que se usaran en la firma.</param>
        public virtual void Sign(Configuration signatureData)
        {
            //Preparar la carpeta destino
            FileHelper.PrepareDirectory(destination);
        }
    }
}
