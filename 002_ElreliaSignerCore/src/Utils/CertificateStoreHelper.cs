/*
 * Lets the user pick a signing certificate. The store helper supplies the candidates, and a small
 * Windows Forms dialog built in code lists each one as its simple name followed by its issuer.
 */
namespace Elrelia.Signer.Core.Utils
{
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Forms;

    public class CertificateStoreHelper
    {
        /// <summary>
        /// Shows the dialog to select a certificate with a private key from the current user's
        /// store. A single certificate is taken without asking; null when the user cancels.
        /// </summary>
        public static X509Certificate2 SelectLocalStoreCertificate()
        {
            // The shown names are added in collection order, so a list index maps directly back to
            // the certificate at the same position.
            X509Certificate2Collection certificates = StoreCertHelper.getCertificatesFromStore();
            if (certificates.Count == 1)
                return certificates[0];

            using (Form form = new Form())
            {
                ListBox list = new ListBox { Dock = DockStyle.Fill };
                foreach (X509Certificate2 certificate in certificates)
                    list.Items.Add(certificate.GetNameInfo(X509NameType.SimpleName, false) + " (" + certificate.Issuer + ")");
                Button accept = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                Button cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };

                form.Text = "Seleccione certificado";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.Controls.Add(list);
                form.Controls.Add(accept);
                form.Controls.Add(cancel);
                form.AcceptButton = accept;
                form.CancelButton = cancel;
                // A double-click on a row acts like the Aceptar button.
                list.DoubleClick += (sender, e) => accept.PerformClick();

                // An empty store still opens the dialog. Accepting with no row selected returns
                // null, the same as cancelling.
                if (form.ShowDialog() == DialogResult.OK && list.SelectedIndex != -1)
                    return certificates[list.SelectedIndex];
            }
            return null;
        }
    }
}
