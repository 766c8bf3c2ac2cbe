using System;
using System.Drawing;

namespace Elrelia.Signer.Service
{
    /// <summary>
    /// One row of CertificatesForm before it goes into the list: the (title, detail) pair it was
    /// built from, and the icon, title and detail shown.
    /// </summary>
    public class ItemToArray
    {
        public int ID { get; set; }
        public Tuple<string, string> Content { get; set; }
        public Image icon { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
    }
}
