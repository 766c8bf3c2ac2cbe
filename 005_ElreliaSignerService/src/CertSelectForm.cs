/*
 * Lets the user pick a certificate held on a hardware token and exposes it through Cert as a
 * CertificateToken. The constructor runs AutoResolve at once, which goes through these steps: find
 * tokens through the configured providers; pick one, directly or via ListsForm; open it with the
 * given password or one typed into SecurePassForm; pick a certificate, directly or via
 * CertificatesForm. The Search button repeats that chain interactively and shows the chosen name
 * in the text box. Continue wraps whichever certificate is held in certificateInToken into Cert
 * and closes. Configuration is reloaded before each token access, so provider changes made
 * meanwhile are picked up.
 */
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Pkcs11Helper;
using Elrelia.Signer.Service.Api.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Elrelia.Signer.Service
{
    public partial class CertSelectForm : Form
    {
        private X509Certificate2 certFromStore;
        /// <summary>
        /// Certificate currently chosen from a token. It is set by the automatic path, by the
        /// Search button or by the certificate list dialog, and read by ConfirmSelect.
        /// </summary>
        private TokenCertificate certificateInToken;

        /// <summary>
        /// Result read by the caller. ConfirmAutoResolve sets it during construction, and
        /// ConfirmSelect replaces it, leaving it null if no certificate was chosen.
        /// </summary>
        public Certificate Cert { get; set; }
        private Configuration config;

        /// <summary>
        /// Tokens found by LoadTokens, keyed by the value later passed to TokenHelper.GetCerts as
        /// the token serial number, with the display name as value.
        /// </summary>
        private Dictionary<string, string> _tokens = new Dictionary<string, string>();
        private List<TokenCertificate> _tokenCerts = new List<TokenCertificate>();

        private string _serialnumberToSelected;
        /// <summary>
        /// When not null or empty, LoadCertsFromToken opens the token with this password instead of
        /// prompting for one.
        /// </summary>
        private string _password;

        public CertSelectForm(string serialnumber = null, string pass = null)
        {
            InitializeComponent();
            this.config = Configuration.Load();

            _serialnumberToSelected = serialnumber;
            _password = pass;

            // Runs before the form is shown, so any dialogs it opens appear before this window and
            // Cert may already be set when the constructor returns.
            this.AutoResolve();
        }

        void ButtonClickSearchToken(object sender, EventArgs e)
        {
            getTokenCert();
        }

        void ButtonClickContinue(object sender, EventArgs e)
        {
            this.ConfirmSelect();
        }

        /// <summary>
        /// Collects certificates that have a private key from the given store, keeping those whose
        /// issuer name contains issuer, compared case-insensitively; a null issuer keeps all of
        /// them. For example, issuer "ca" matches the issuer name "CN=Test CA".
        /// </summary>
        private X509Certificate2Collection GetCertificatesWithIssuer(string issuer, StoreName storeName, StoreLocation storeLocation)
        {
            X509Certificate2Collection certs = new X509Certificate2Collection();

            StorePermission storePerm = new StorePermission(PermissionState.Unrestricted);
            storePerm.Flags = StorePermissionFlags.OpenStore;

            // A SecurityException from the assert is ignored, so the store is still opened.
            try { storePerm.Assert(); }
            catch (System.Security.SecurityException) { }

            X509Store store = new X509Store(storeName, storeLocation);
            // OpenExistingOnly makes Open fail rather than create a store that does not exist.
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                X509Certificate2Enumerator certificates = store.Certificates.GetEnumerator();
                while(certificates.MoveNext())
                {
                    X509Certificate2 certificate = certificates.Current;
                    if (certificate.HasPrivateKey)
                    {
                        if (issuer != null && certificate.IssuerName != null)
                        {
                            if (certificate.IssuerName.Name.ToUpper().Contains(issuer.ToUpper()))
                            {
                                certs.Add(certificate);
                            }
                        }
                        else
                        {
                            certs.Add(certificate);
                        }
                    }
                }

                
            }
            finally
            {
                // Closes the store even when enumeration throws.
                store.Close();
            }

            return certs;
        }

        private void getTokenCert()
        {
            List<TokenCertificate> certs = new List<TokenCertificate>();

            this.config = Configuration.Load();

            // Maps each provider Name to its Hardware value for TokenHelper; ToDictionary throws
            // ArgumentException if two providers share a name.
            Dictionary<string, string> d_dll = config.Providers.ToList().ToDictionary(x => x.Name, x => x.Hardware);

            Dictionary<string, string> tokens = new Dictionary<string, string>();
            try
            {
                tokens = TokenHelper.GetTokens(d_dll);

            }
            catch (HandledException handled) {

                MessageBox.Show(handled.Message, "Error");
                return;
            }
            

            if (tokens.Count == 0)
            {
                MessageBox.Show("No se ha encontrado ningún dispositivo para firmar", "Error");
                return;
            }

            string tokenSerialNumber = "";
            List<string> tokenNameList = tokens.Values.ToList();
            if (tokenNameList.Count == 1)
            {
                tokenSerialNumber = tokens.Keys.FirstOrDefault();
            }
            else
            {
                ListsForm l = new ListsForm(tokenNameList);
                l.Text = "Seleccionar el dispositivo";
                if (l.ShowDialog() == DialogResult.OK)
                {
                    // The index chosen from the list of Values is applied to Keys, which relies on
                    // a Dictionary enumerating both in matching order.
                    tokenSerialNumber = tokens.Keys.ElementAt(l.position);
                }
                else
                {
                    return;
                }
            }
            SecurePassForm spf;
            try
            {
                spf = new SecurePassForm();
                spf.Text = "Indique acceso al dispositivo";
                if (spf.ShowDialog() == DialogResult.OK)
                {
                    // If the password dialog is cancelled, certs stays the empty list created
                    // above.
                    certs = TokenHelper.GetCerts(d_dll, tokenSerialNumber, spf.pass);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Ha ocurrido un error al intentar acceder al dispositivo");
                return;
            }

            // A single certificate is taken without asking; otherwise the index returned by
            // CertificatesForm selects from the same list the form was built from.
            if (certs.Count == 1)
            {
                certificateInToken = certs.FirstOrDefault();
                token_cert_txt.Text = certificateInToken.Name;
                return;
                
            }
            else {
                CertificatesForm cForm = new CertificatesForm(certs);
                cForm.Text = "Seleccione certificado";
                if (cForm.ShowDialog() == DialogResult.OK)
                {
                    certificateInToken = certs[cForm.position];
                    token_cert_txt.Text = certificateInToken.Name;
                    return;
                }
            }

            return;
        }

        private void ConfirmSelect()
        {
            // Cert becomes null when no certificate has been chosen, so the caller can tell that
            // no selection was made.
            Cert = this.certificateInToken == null ? null : new CertificateToken(this.certificateInToken);
            this.Close();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SignerApplicationContext.OpenSigner(sender, e);
        }

        /// <summary>
        /// Each stage ends the chain through CancelAutoResolve when it yields nothing: no tokens,
        /// no token chosen, no certificates, or no certificate chosen. Cert is set only when every
        /// stage succeeds.
        /// </summary>
        private void AutoResolve()
        {
            LoadTokens();

            if (_tokens.Count == 0)
            {
                CancelAutoResolve();
                return;
            }

            string selectedToken;

            if (_tokens.Count == 1)
            {
                selectedToken = _tokens.First().Key;
            }
            else
            {
                selectedToken = SelectTokenFromList(_tokens);
            }

            if (string.IsNullOrEmpty(selectedToken))
            {
                CancelAutoResolve();
                return;
            }

            LoadCertsFromToken(selectedToken);

            if (_tokenCerts.Count == 0)
            {
                CancelAutoResolve();
                return;
            }

            TokenCertificate selectedCertificate;

            if (_tokenCerts.Count == 1)
            {
                selectedCertificate = _tokenCerts.First();
            }
            else
            {
                selectedCertificate = SelectCertificateFromList(_tokenCerts);
            }

            if (selectedCertificate == null)
            {
                CancelAutoResolve();
                return;
            }

            ConfirmAutoResolve(selectedCertificate);
        }

        private void CancelAutoResolve()
        {
            return;
        }

        private void ConfirmAutoResolve(TokenCertificate selectedCertificate)
        {

            this.certificateInToken = selectedCertificate;
            // Cert is set here as well as certificateInToken, so a caller reading Cert right after
            // construction gets the result without Continue being pressed.
            Cert = new CertificateToken(selectedCertificate);
        }

        private void LoadTokens()
        {
            this.config = Configuration.Load();

            List<Provider> listProviders = config.Providers.ToList();
            Dictionary<string, string> d_dll = listProviders.ToDictionary(x => x.Name, x => x.Hardware);

            try
            {
                // The token search runs inside WaitingForm, shown modally over this form; _tokens
                // is replaced only if GetTokens returns.
                using (WaitingForm wFForm = new WaitingForm(() =>
                {
                    _tokens = TokenHelper.GetTokens(d_dll);
                }, "Buscando Tokens", "Buscando Tokens, por favor aguarde..."))
                {
                    wFForm.ShowDialog(this);
                }
            }
            catch (HandledException handled)
            {
                // After a HandledException, _tokens keeps its previous contents, empty on first
                // use, so AutoResolve stops.
                MessageBox.Show(handled.Message, "Error");
            }
        }

        private void LoadCertsFromToken(string selectedToken)
        {
            // Cleared first so that a cancelled password prompt or a failed read leaves the list
            // empty, which makes AutoResolve stop.
            _tokenCerts = new List<TokenCertificate>();

            this.config = Configuration.Load();

            List<Provider> listProviders = config.Providers.ToList();
            Dictionary<string, string> d_dll = listProviders.ToDictionary(x => x.Name, x => x.Hardware);

            try
            {
                if (string.IsNullOrEmpty(_password))
                {
                    SecurePassForm spf = new SecurePassForm();
                    spf.Text = "Indique acceso al dispositivo";

                    if (spf.ShowDialog() == DialogResult.OK)
                    {
                        _tokenCerts = TokenHelper.GetCerts(d_dll, selectedToken, spf.pass);
                    }
                }
                else
                {
                    _tokenCerts = TokenHelper.GetCerts(d_dll, selectedToken, _password);
                }                
            }
            catch (Exception e)
            {
                MessageBox.Show("Ha ocurrido un error al intentar acceder al dispositivo");
            }
        }

        private string SelectTokenFromList(Dictionary<string, string> tokenDictionary)
        {
            ListsForm l = new ListsForm(tokenDictionary.Values.ToList());
            l.Text = "Seleccionar el dispositivo";
            if (l.ShowDialog() == DialogResult.OK)
            {
                // Same index mapping as in getTokenCert: the position picked in the list of Values
                // selects the key at that position.
                return tokenDictionary.Keys.ElementAt(l.position);
            }
            else
            {
                return null;
            }
        }

        private TokenCertificate SelectCertificateFromList(List<TokenCertificate> certList)
        {
            CertificatesForm cForm = new CertificatesForm(certList);
            cForm.Text = "Seleccione certificado";
            if (cForm.ShowDialog() == DialogResult.OK)
            {
                // Also records the choice and shows its name in the text box, as the Search path
                // does.
                certificateInToken = certList[cForm.position];
                token_cert_txt.Text = certificateInToken.Name;
                return certificateInToken;
            }
            else
            {
                return null;
            }
        }
    }
}
