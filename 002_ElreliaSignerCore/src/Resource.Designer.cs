namespace Elrelia.Signer.Core
{
    /// <summary>
    ///   Classe di risorse fortemente tipizzata per la ricerca di stringhe localizzate e così via.
    /// </summary>
    // Classe generata automaticamente dalla classe StronglyTypedResourceBuilder
    // tramite uno strumento quale ResGen o Visual Studio.
    // Per aggiungere o rimuovere un membro, modificare il file con estensione ResX ed eseguire nuovamente ResGen
    // con l'opzione /str oppure ricompilare il progetto VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource()
        {
        }

        /// <summary>
        ///   Restituisce l'istanza di ResourceManager nella cache utilizzata da questa classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Elrelia.Signer.Core.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Esegue l'override della proprietà CurrentUICulture del thread corrente per tutte le
        ///   ricerche di risorse eseguite utilizzando questa classe di risorse fortemente tipizzata.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: OK.
        /// </summary>
        internal static string CertificateOK
        {
            get
            {
                return ResourceManager.GetString("CertificateOK", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Nessun certificato selezionato.
        /// </summary>
        internal static string CertNotSelected
        {
            get
            {
                return ResourceManager.GetString("CertNotSelected", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Verifica certificato.
        /// </summary>
        internal static string CheckingCertificate
        {
            get
            {
                return ResourceManager.GetString("CheckingCertificate", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Contatto CRL {0}.
        /// </summary>
        internal static string CheckingCRL
        {
            get
            {
                return ResourceManager.GetString("CheckingCRL", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Contatto OCSP {0}.
        /// </summary>
        internal static string CheckingOCSP
        {
            get
            {
                return ResourceManager.GetString("CheckingOCSP", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: verifica non superata.
        /// </summary>
        internal static string CRLError
        {
            get
            {
                return ResourceManager.GetString("CRLError", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: OK.
        /// </summary>
        internal static string CRLOk
        {
            get
            {
                return ResourceManager.GetString("CRLOk", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: verifica non superata.
        /// </summary>
        internal static string CRLWarning
        {
            get
            {
                return ResourceManager.GetString("CRLWarning", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Data: {0}.
        /// </summary>
        internal static string Date
        {
            get
            {
                return ResourceManager.GetString("Date", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Output in {0}.
        /// </summary>
        internal static string DirectoryOutput
        {
            get
            {
                return ResourceManager.GetString("DirectoryOutput", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a La DLL {0} risulta assente.
        /// </summary>
        internal static string DllNotFound
        {
            get
            {
                return ResourceManager.GetString("DllNotFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Firmato con successo.
        /// </summary>
        internal static string Done
        {
            get
            {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata con l'indirizzo e-mail dell'helpdesk.
        /// </summary>
        internal static string EmailHelpdeskAddress
        {
            get
            {
                return ResourceManager.GetString("EmailHelpdeskAddress", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Firma Digitale.
        /// </summary>
        internal static string EmailHelpdeskNickname
        {
            get
            {
                return ResourceManager.GetString("EmailHelpdeskNickname", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Errore Software Verifica.
        /// </summary>
        internal static string EmailSubject
        {
            get
            {
                return ResourceManager.GetString("EmailSubject", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a ... completato in {0} secondi.
        /// </summary>
        internal static string EndOfProcess
        {
            get
            {
                return ResourceManager.GetString("EndOfProcess", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Certificato: Authority Information Access non disponibile.
        /// </summary>
        internal static string ErrorAuthorityInformationAccess
        {
            get
            {
                return ResourceManager.GetString("ErrorAuthorityInformationAccess", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Certificato: errore nel processo di certificazione.
        /// </summary>
        internal static string ErrorCertificateAuthoriry
        {
            get
            {
                return ResourceManager.GetString("ErrorCertificateAuthoriry", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Errore durante il caricamento del file {0}: {1}.
        /// </summary>
        internal static string ErrorLoadingCertificate
        {
            get
            {
                return ResourceManager.GetString("ErrorLoadingCertificate", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Server OCSP non disponibile.
        /// </summary>
        internal static string ErrorOCSPServer
        {
            get
            {
                return ResourceManager.GetString("ErrorOCSPServer", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: errore nel processare il certificato.
        /// </summary>
        internal static string ErrorProcessingCertificate
        {
            get
            {
                return ResourceManager.GetString("ErrorProcessingCertificate", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Errore firmando {0}.
        /// </summary>
        internal static string ErrorSigning
        {
            get
            {
                return ResourceManager.GetString("ErrorSigning", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a ERRORE validando {0}: {1}.
        /// </summary>
        internal static string ErrorValidating
        {
            get
            {
                return ResourceManager.GetString("ErrorValidating", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: OK.
        /// </summary>
        internal static string FileOK
        {
            get
            {
                return ResourceManager.GetString("FileOK", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0} Firma non valida verificata con successo alle ore {1:dd/MM/yyyy HH:mm:ss} UTC da {2}.
        /// </summary>
        internal static string InvalidSignture
        {
            get
            {
                return ResourceManager.GetString("InvalidSignture", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Il documento è già firmato.
        /// </summary>
        internal static string MultipleSign
        {
            get
            {
                return ResourceManager.GetString("MultipleSign", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: verifica non superata.
        /// </summary>
        internal static string OCSPError
        {
            get
            {
                return ResourceManager.GetString("OCSPError", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: OK.
        /// </summary>
        internal static string OCSPOk
        {
            get
            {
                return ResourceManager.GetString("OCSPOk", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: verifica non superata.
        /// </summary>
        internal static string OCSPWarning
        {
            get
            {
                return ResourceManager.GetString("OCSPWarning", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Processando file: {0}.
        /// </summary>
        internal static string ProcessiongFile
        {
            get
            {
                return ResourceManager.GetString("ProcessiongFile", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Contatto: {0}.
        /// </summary>
        internal static string SignatureContact
        {
            get
            {
                return ResourceManager.GetString("SignatureContact", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Informazioni: {0}.
        /// </summary>
        internal static string SignatureInfo
        {
            get
            {
                return ResourceManager.GetString("SignatureInfo", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Ubicazione: {0}.
        /// </summary>
        internal static string SignatureLocation
        {
            get
            {
                return ResourceManager.GetString("SignatureLocation", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Motivazioni: {0}.
        /// </summary>
        internal static string SignatureReason
        {
            get
            {
                return ResourceManager.GetString("SignatureReason", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Firmato da: {0}.
        /// </summary>
        internal static string SignedBy
        {
            get
            {
                return ResourceManager.GetString("SignedBy", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Firmando il file {0}... .
        /// </summary>
        internal static string SigningDocument
        {
            get
            {
                return ResourceManager.GetString("SigningDocument", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Avvio processo firma...
        /// </summary>
        internal static string SignStart
        {
            get
            {
                return ResourceManager.GetString("SignStart", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a ATTENZIONE: l&apos;opzione da riga di comando --skip-validation è attiva e questa verifica è stata forzatamente saltata.
        ///Questa modalità deve essere utilizzata solo a scopi di test..
        /// </summary>
        internal static string SkippedValidationMessage
        {
            get
            {
                return ResourceManager.GetString("SkippedValidationMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca un&apos;immagine di tipo Bitmap localizzata.
        /// </summary>
        internal static System.Drawing.Bitmap Template_Left_Optimized
        {
            get
            {
                object obj = ResourceManager.GetObject("Template_Left_Optimized", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        /// <summary>
        ///   Cerca un&apos;immagine di tipo Bitmap localizzata.
        /// </summary>
        internal static System.Drawing.Bitmap Template_Right_Optimized
        {
            get
            {
                object obj = ResourceManager.GetObject("Template_Right_Optimized", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        /// <summary>
        ///   Cerca un&apos;immagine di tipo Bitmap localizzata.
        /// </summary>
        internal static System.Drawing.Bitmap Template_Watermark_Only
        {
            get
            {
                object obj = ResourceManager.GetObject("Template_Watermark_Only", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Il token &quot;{0}&quot; su cui è presente il certificato selezionato risulta privo di oggetti (la classe contiene i seguenti attributi come &quot;Label&quot;, &quot;Serial Number&quot;, &quot;Modello&quot;, ecc.).
        ///Verificare che il dispositivo sia in buono stato..
        /// </summary>
        internal static string TokenAttributesNotFound
        {
            get
            {
                return ResourceManager.GetString("TokenAttributesNotFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Fine della&apos;attività.
        /// </summary>
        internal static string TreeLoggerBranchClosed
        {
            get
            {
                return ResourceManager.GetString("TreeLoggerBranchClosed", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Inizio dell&apos;attività.
        /// </summary>
        internal static string TreeLoggerBranchCreation
        {
            get
            {
                return ResourceManager.GetString("TreeLoggerBranchCreation", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Errore: .
        /// </summary>
        internal static string TreeLoggerErrorPrefix
        {
            get
            {
                return ResourceManager.GetString("TreeLoggerErrorPrefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Informazione: .
        /// </summary>
        internal static string TreeLoggerInfoPrefix
        {
            get
            {
                return ResourceManager.GetString("TreeLoggerInfoPrefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Fine processo.
        /// </summary>
        internal static string TreeLoggerTreeClosed
        {
            get
            {
                return ResourceManager.GetString("TreeLoggerTreeClosed", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Inizio processo firma.
        /// </summary>
        internal static string TreeLoggerTreeCreation
        {
            get
            {
                return ResourceManager.GetString("TreeLoggerTreeCreation", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Fine dell&apos;attività {0} prima di aver chiuso le attività sottostanti..
        /// </summary>
        internal static string TreeLoggerVoidTreeError
        {
            get
            {
                return ResourceManager.GetString("TreeLoggerVoidTreeError", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Attenzione: .
        /// </summary>
        internal static string TreeLoggerWarningPrefix
        {
            get
            {
                return ResourceManager.GetString("TreeLoggerWarningPrefix", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0}: errore nel processo di marcatura temporale della firma.
        /// </summary>
        internal static string TSAError
        {
            get
            {
                return ResourceManager.GetString("TSAError", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Errore durante il contatto della TSA: Assente URL di contatto..
        /// </summary>
        internal static string TSAUrlError
        {
            get
            {
                return ResourceManager.GetString("TSAUrlError", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Il file {0} non può essere firmato con questo software.
        /// </summary>
        internal static string UnsupportedSignFile
        {
            get
            {
                return ResourceManager.GetString("UnsupportedSignFile", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Impossibile trovare il file o determinarne il formato per la verifica: {0}.
        /// </summary>
        internal static string UnsupportedValidateFile
        {
            get
            {
                return ResourceManager.GetString("UnsupportedValidateFile", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Verifica firma {0}.
        /// </summary>
        internal static string ValidatingSignature
        {
            get
            {
                return ResourceManager.GetString("ValidatingSignature", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Verifica completata.
        /// </summary>
        internal static string ValidationDone
        {
            get
            {
                return ResourceManager.GetString("ValidationDone", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a {0} Firma valida verificata con successo alle ore {1:dd/MM/yyyy HH:mm:ss} UTC da {2}.
        /// </summary>
        internal static string ValidationOK
        {
            get
            {
                return ResourceManager.GetString("ValidationOK", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Avvio processo verifica firma.
        /// </summary>
        internal static string ValidationStart
        {
            get
            {
                return ResourceManager.GetString("ValidationStart", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Verifica del file {0}... .
        /// </summary>
        internal static string ValidationStarted
        {
            get
            {
                return ResourceManager.GetString("ValidationStarted", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Verifica fallita: l&apos;integrità del documento non è garantita.
        /// </summary>
        internal static string VerificationFailedIntegrity
        {
            get
            {
                return ResourceManager.GetString("VerificationFailedIntegrity", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Verifica fallita: multipla firma non supportata.
        /// </summary>
        internal static string VerificationFailedMultipleSignature
        {
            get
            {
                return ResourceManager.GetString("VerificationFailedMultipleSignature", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Verifica fallita: nessuna firma presente all&apos;interno del documento.
        /// </summary>
        internal static string VerificationFailedNoSignature
        {
            get
            {
                return ResourceManager.GetString("VerificationFailedNoSignature", resourceCulture);
            }
        }

        /// <summary>
        ///   Cerca una stringa localizzata simile a Verifica fallita: risultato non disponibile.
        /// </summary>
        internal static string VerificationNullResult
        {
            get
            {
                return ResourceManager.GetString("VerificationNullResult", resourceCulture);
            }
        }
    }
}
