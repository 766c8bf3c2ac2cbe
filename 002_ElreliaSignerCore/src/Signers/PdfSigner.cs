using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using iTextSharp.text;
using iTextSharp.text.exceptions;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Clients;
using Elrelia.Signer.Core.Signatures;
using Elrelia.Signer.Core.Utils;
using Org.BouncyCastle.X509;

namespace Elrelia.Signer.Core.Signers
{
    public class PdfSigner : Signer
    {
        public PdfSigner(string source, string destination, Certificate cert) : base(source, destination, cert)
        {
        }

        /// <summary>
        /// Firma un documento Pdf.
        /// </summary>
        /// <param name="signatureData">Configuracion con la que se firmará el documento</param>
        /// <exception cref="HandledException">Genera una excepcion en caso de que el documento tenga un "certificado" que impida una nueva firma</exception>
        public override void Sign(Configuration signatureData)
        {
            //Se obtienen los datos previos a la firma
            base.Sign(signatureData);
            PdfStamper stamper = null;
            IExternalSignature signature = null;
            PdfReader reader = null;
            try
            {
                // Only a document that is not certified goes on to be signed. Each of the three
                // certification levels below throws SignerRestrictionLevelError before the
                // destination file is created.
                try
                {
                    // Crear la lectura del documento orifinal
                    reader = new PdfReader(source);

                    // Obtener el nivel de certificaciones que posee el documento
                    int certificationLevel = reader.GetCertificationLevel();
                    // Si "no esta permitido ningun cambio"
                    if (certificationLevel == PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED)
                    {
                        throw new HandledException("Could not apply new information (LTV). Document contains a certification that does not allow any changes.", (int)HandledException.Codes.SignerRestrictionLevelError);
                    }
                    // Si "solo cambios de lleno de formulario"
                    if (certificationLevel == PdfSignatureAppearance.CERTIFIED_FORM_FILLING)
                    {
                        throw new HandledException("Could not apply new information (LTV). Document contains a certification that does not allow any changes.", (int)HandledException.Codes.SignerRestrictionLevelError);
                    }
                    // Si "solo cambios de lleno de formulario no relevantes"
                    if (certificationLevel == PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS)
                    {
                        throw new HandledException("Could not apply new information (LTV). Document contains a certification that does not allow any changes.", (int)HandledException.Codes.SignerRestrictionLevelError);
                    }

                    // FileMode.Create overwrites any existing destination. CreateSignature opens
                    // in append mode (last argument true), so earlier revisions and signatures
                    // stay intact, and '\0' keeps the source's PDF version.
                    using (FileStream fs = new FileStream(destination, FileMode.Create, FileAccess.Write))
                    {
                        // Crear la escritura del documento firmado
                        stamper = PdfStamper.CreateSignature(reader, fs, '\0', null, true);

                        // Crear el sistema de firmado (Token o Exportable)
                        signature =
                        SignatureFactory.GetPdfSignature(cert)
                            .GetSignature();

                        // Obtenemos el certificado que se usara para la firma
                        X509Certificate[] signingCertificate =
                        {
                            cert.SigningCertificate,
                        };

                        // This is null when the TSA is absent or inactive. It throws when the TSA
                        // is active with no URL.
                        ITSAClient tsaClient = GetTSA(signatureData, cert.SigningCertificate);
                        List<ICrlClient> crlClient = null;
                        if (signatureData.CheckCrl)
                            crlClient = new List<ICrlClient>() { new CrlClientOnline(signingCertificate) };
                        // Without OCSP checking, no OCSP response is embedded.
                        IOcspClient ocspClient = null;
                        if (signatureData.CheckOcsp)
                            ocspClient = new OcspClientBouncyCastleSingleRequest(cert.CertificatePath);

                        //Restrictions / Certificate
                        PdfSignatureAppearance stamp = GetAppearance(stamper, signatureData, cert);
                        // The organization name from the certificate is recorded as the signing
                        // application.
                        stamp.SignatureCreator = CertificateInfoHelper.ExtractCertificateOrganizationName(cert);
                        // A RestrictionLevel that matches no case leaves the appearance's
                        // certification level as it was.
                        switch (signatureData.RestrictionLevel)
                        {
                            case (int)RestrictionLevels.CERTIFIED_NO_CHANGES_ALLOWED:
                                stamp.CertificationLevel = PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED;
                                break;
                            case (int)RestrictionLevels.CERTIFIED_FORM_FILLING:
                                stamp.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING;
                                break;
                            case (int)RestrictionLevels.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS:
                                stamp.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS;
                                break;
                            case (int)RestrictionLevels.NOT_CERTIFIED:
                                stamp.CertificationLevel = PdfSignatureAppearance.NOT_CERTIFIED;
                                break;
                        }

                        //Hashes y metadata
                        MakeSignature.SignDetached(stamp,
                            signature,
                            // The port's SignDetached signs the CRLs into the attributes but leaves them out of the
                            // encoded signature, which then never verifies: the CRLs are checked, not embedded.
                            signingCertificate, null, ocspClient, tsaClient.AsTsaClient(), 
            0, 
            CryptoStandard.Cms // Estandar
            );

                        stamper.Close();
                        fs.Close();
                    }

                    // Cerrar los PdfDocument
                    reader.Close();
                }
                catch (WebException ex)
                {
                    // Only connection failures reach here. Any retry is a full recursive Sign with
                    // the configuration the handler has just changed.
                    ManageTsaException(ex, signatureData);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            finally
            {
                // Cerrar las conexiones
                if (signature != null)
                    if (signature is Net.Pkcs11Interop.PDF.Pkcs11RsaSignature)
                        if (reader != null)
                            reader.Close();

            }
        }

        /// <summary>
        /// Se determina si la conexion es http o https y en base a esto se reintenta la firma.
        /// </summary>
        /// <param name="ex">Excepcion encontrada</param>
        /// <param name="signatureData">Configuracion de firma del usuario</param>
        /// <exception cref="HandledException">En caso de que el usuario no tenga activo el dejar continuar el flujo se continua con el flujo de excepcion</exception>
        private void ManageTsaException(Exception ex, Configuration signatureData)
        {
            // Si se configuro para este caso y la conexion era https se intenta cambiar a http y se reintenta la firma
            if (signatureData.Tsa.ShouldTryHttp && signatureData.Tsa.Url.Contains("https"))
            {
                // Replace changes every "https" in the URL, not only the scheme. The change stays
                // on the caller's configuration, so a second failure over http skips this branch.
                signatureData.Tsa.Url = signatureData.Tsa.Url.Replace("https", "http");
                Sign(signatureData);
            }
            // Si se configuro para que continue en presencia de error, se inactiva la TSA (No se coloca la estampa oficial de lubridad) y se continua la firma 
            else if (signatureData.Tsa.ShouldContinueOnError)
            {
                // With Active off, GetTSA returns null on the retry, so the document is signed
                // without a timestamp. The flag stays off on the caller's configuration.
                signatureData.Tsa.Active = false;
                Sign(signatureData);
            }
            // Si no fueron aplicadas las dos configuraciones entonces se genera el error.
            else
            {
                // This throws when neither fallback is enabled, or when the http retry fails and
                // continuing on error is disabled.
                throw new HandledException(
                    Resource.TSAError
                    + "(Url: "+signatureData.Tsa.Url+")",
                    ex,
                    (int)HandledException.Codes.TSAConnectionError);
            }
        }

        private void setRsa()
        {
            
        }

        /// <summary>
        /// Se toman los valores en la estampa que se seterian sobre el documento, se validan la estampa esta para la pagina que se colocara, se coloca la posicion correspondiente, 
        /// Se coloca la grafica que se le mostrara al usuario y finalmente se retorna.
        /// </summary>
        /// <param name="stamper">Estampadora del pdf con los datos que se firmaran</param>
        /// <param name="signatureData">Configuracion de firma del usuario</param>
        /// <param name="cert">Datos del certificado a usar</param>
        /// <returns>Instancia con los datos para la estampa</returns>
        protected PdfSignatureAppearance GetAppearance(PdfStamper stamper, Configuration signatureData, Certificate cert)
        {
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            // Page is 1 unless Appareance.Page is "0", which selects the last page. Any other
            // value still gives page 1.
            int page = 1;
            if (signatureData?.Appareance?.Page == "0")
            {
                page = stamper.Reader.NumberOfPages;
            }

            if (signatureData != null &&
                signatureData.Appareance != null)
            {
                if (signatureData.Appareance.Visible)
                {
                    AppearanceTemplate stampPaper =
                    AppearanceTemplate.GetTemplate(signatureData.Appareance.TemplateID);
                    // Graphic only: the port has no such mode, so the stamp is layer 2's image over the whole box, without text.
                    appearance.Render = PdfSignatureAppearance.SignatureRender.Description;
                    appearance.Layer2Text = "";

                    Image stampImage =
                        Stamp.StampHelper.GetStampImage(signatureData, cert);
                    // The box height comes from the configuration and the width keeps the image's
                    // aspect ratio. For example, height 50 with a 200x100 image gives width 100.
                    float calculatedHeigth = (float)signatureData.Appareance.SignatureBoxHeight;
                    float calculatedwidth = (float)signatureData.Appareance.SignatureBoxHeight * stampImage.Width /
                                            stampImage.Height;

                    //Se calcula por posicion
                    Rectangle cropBox = stamper.Reader.GetCropBox(page);
                    float x,y,x1,y1;
                    // The offsets are percentages of the page size, truncated to whole points. For
                    // example, PositionX 10 on a 612-wide page gives 61.
                    int moveXby = (int)(stamper.Reader.GetPageSize(page).Width * signatureData.Appareance.PositionX / 100.0);
                    int moveYby = (int)(stamper.Reader.GetPageSize(page).Height * signatureData.Appareance.PositionY / 100.0);

                    // The box hangs from the crop box's top-left corner. With a crop box of
                    // 0,0,612,792, offsets 61 and 39, and a 100x50 box, the rectangle is x
                    // 61..161, y 703..753.
                    x = cropBox.Left + moveXby;
                    x1 = cropBox.GetLeft(calculatedwidth) + moveXby;
                    y = cropBox.GetTop(calculatedHeigth) - moveYby;
                    y1 = cropBox.Top - moveYby;
                    Rectangle signatureRectangle = new Rectangle(x, y, x1, y1);
                    // A new GUID names the field, so each signature gets its own field instead of
                    // filling an existing one.
                    appearance.SetVisibleSignature(signatureRectangle, page, Guid.NewGuid().ToString());
                    appearance.SignatureGraphic = appearance.Image = stampImage;
                    appearance.SignatureGraphic.Alignment = Image.DEFAULT;
                    appearance.Acro6Layers = true;
                }
            }

            return appearance;
        }

        /// <summary>
        /// Se toma la estructura de datos de la configuración para firma TSA y se verifica que no sea nula, después de esto se verifica que los datos 
        /// minimos como la dirección hacia el TSA esten establecidos correctamente, después de esto se crea y se retorna el generador de firmas.
        /// </summary>
        /// <param name="signatureData">Datos de la configutación de cono se firmara el pdf</param>
        /// <returns>Retorna el cliente de TSA que sera usado</returns>
        protected ITSAClient GetTSA(Configuration signatureData, X509Certificate SigningCertificate)
        {
            // Returns null when there is no configuration, no TSA section, or the TSA is inactive.
            TSAClientCustom tsaClient = null;
            if (signatureData != null &&
                signatureData.Tsa != null)
            {
                if (signatureData.Tsa.Active)
                {
                    if (string.IsNullOrEmpty(signatureData.Tsa.Url))

                        throw new HandledException(Resource.TSAUrlError, (int)HandledException.Codes.TSAUrlError);

                    tsaClient = new TSAClientCustom(signatureData.Tsa.Url, SigningCertificate);
                }
            }
            return tsaClient;
        }

    }
}
