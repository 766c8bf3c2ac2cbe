/*
 * Shows certificates in an owner-drawn list box and reports the chosen one through position, the
 * index into the list passed to the constructor. Each constructor turns its input into a title and
 * a multi-line detail text; the input can be title/detail pairs, token certificates read through
 * BouncyCastle, or X509Certificate2 objects. buildItems adds the entries in input order, so list
 * box index and input index agree. Callers show the form modally and read position when it returns
 * DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using Elrelia.Signer.Core.Pkcs11Helper;

namespace Elrelia.Signer.Service
{
    public partial class CertificatesForm : Form
    {
        private List<ItemToArray> _lstArray;
        /// <summary>
        /// Index of the chosen entry, set by the Aceptar button and by double-click. With an empty
        /// list it keeps its previous value, 0 by default.
        /// </summary>
        public int position { get; set; }

        public CertificatesForm()
        {
            this.InitializeComponent();
        }

        public CertificatesForm(List<Tuple<string, string>> certs)
        {
            InitializeComponent();
            buildItems(certs);
        }

        public CertificatesForm(List<TokenCertificate> certs)
        {
            InitializeComponent();

            List<Tuple<string, string>> list = new List<Tuple<string, string>>();
            foreach (TokenCertificate element in certs)
            {
                // The title is the token entry's Name; each detail line comes from the
                // BouncyCastle certificate and is preceded by a newline.
                Org.BouncyCastle.X509.X509Certificate certificate = element.Certificate;
                string text = "";
                text += string.Format("{0}Subject: {1}", Environment.NewLine, certificate.SubjectDN);
                text += string.Format("{0}Issuer: {1}", Environment.NewLine, certificate.IssuerDN);
                text += string.Format("{0}Version: {1}", Environment.NewLine, certificate.Version);
                text += string.Format("{0}Valid Date: {1}", Environment.NewLine, certificate.NotBefore);
                text += string.Format("{0}Expiry Date: {1}", Environment.NewLine, certificate.NotAfter);
                text += string.Format("{0}Serial Number: {1}", Environment.NewLine, certificate.SerialNumber);

                list.Add(new Tuple<string, string>(element.Name, text));
            }

            buildItems(list);
        }
        public CertificatesForm(List<X509Certificate2> certs)
        {
            InitializeComponent();

            List<Tuple<string, string>> list = new List<Tuple<string, string>>();
            foreach (X509Certificate2 element in certs)
            {
                string text = "";
                // Each field here is wrapped in newlines on both sides, so fields are separated by
                // a blank line, unlike in the token constructor; the title is the FriendlyName.
                text += string.Format("{0}Subject: {1}{0}", Environment.NewLine, element.Subject);
                text += string.Format("{0}Issuer: {1}{0}", Environment.NewLine, element.Issuer);
                text += string.Format("{0}Version: {1}{0}", Environment.NewLine, element.Version);
                text += string.Format("{0}Valid Date: {1}{0}", Environment.NewLine, element.NotBefore);
                text += string.Format("{0}Expiry Date: {1}{0}", Environment.NewLine, element.NotAfter);
                text += string.Format("{0}Serial Number: {1}{0}", Environment.NewLine, element.SerialNumber);

                list.Add(new Tuple<string, string>(element.FriendlyName, text));
            }

            buildItems(list);
        }

        /// <summary>
        /// Item1 of each pair becomes the title and Item2 the detail; every item shares the same
        /// certificate icon.
        /// </summary>
        private void buildItems(List<Tuple<string, string>> certs) {
            this._lstArray = new List<ItemToArray>();

            Image icon = Elrelia.Signer.Service.Resources.certificate_outline;

            foreach (Tuple<string, string> element in certs)
            {
                ItemToArray item = new ItemToArray();
                item.Content = element;
                item.icon = icon; ;
                item.Detail = element.Item2;
                item.Title = element.Item1;

                this._lstArray.Add(item);
            }

            this.populateList();

        }

        private void button3_Click(object sender, EventArgs e)
        {

            // The button's DialogResult of OK ends the dialog, so position has to be set in this
            // handler. With nothing selected, the first item is selected and used.
            if (listBox1.SelectedItem != null && listBox1.SelectedIndex != -1)
            {
                this.position = listBox1.SelectedIndex;
            }
            else
            {
                if (listBox1.Items.Count > 0)
                {
                    listBox1.SelectedIndex = 0;
                    this.position = listBox1.SelectedIndex;
                }
            }
        }

        /// <summary>
        /// Appends to the list box without clearing it, in _lstArray order.
        /// </summary>
        public void populateList()
        {
            foreach (ItemToArray item in _lstArray)
            {
                exListBoxItem listItem = new exListBoxItem(item.ID, item.Title, item.Detail, item.icon);                
                listBox1.Items.Add(listItem);
            }
        }

        private void CertificatesForm_Load(object sender, EventArgs e)
        {
            
        }

        private void listBox1_DoubleClick(object sender, EventArgs e)
        {
            if (listBox1.SelectedItem != null && listBox1.SelectedIndex != -1)
            {
                this.position = listBox1.SelectedIndex;
            }
            else {
                if (listBox1.Items.Count > 0)
                {
                    listBox1.SelectedIndex = 0;
                    this.position = listBox1.SelectedIndex;
                }
            }

            // Double-click closes with OK explicitly, since the list box carries no DialogResult
            // as the button does.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
