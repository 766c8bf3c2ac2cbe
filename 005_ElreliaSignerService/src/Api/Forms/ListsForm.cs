using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Elrelia.Signer.Service.Api.Forms
{
    /// <summary>
    /// Asks to choose one of the given texts. The rows keep the input order, so position indexes
    /// the list the caller passed in.
    /// </summary>
    public class ListsForm : Form
    {
        private ListBox listBox;

        /// <summary>
        /// Index of the chosen row; the first row when none was selected.
        /// </summary>
        public int position { get; set; }

        public ListsForm(List<string> items)
        {
            listBox = new ListBox { Dock = DockStyle.Fill };
            listBox.Items.AddRange(items.ToArray());
            if (listBox.Items.Count > 0)
            {
                listBox.SelectedIndex = 0;
            }
            listBox.DoubleClick += (s, e) => { Choose(); DialogResult = DialogResult.OK; };

            Button ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK };
            ok.Click += (s, e) => Choose();
            Button cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            Controls.Add(listBox);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(360, 200);
            Padding = new Padding(10);
            StartPosition = FormStartPosition.CenterScreen;
            ShowIcon = false;
        }

        private void Choose()
        {
            position = Math.Max(listBox.SelectedIndex, 0);
        }
    }
}
