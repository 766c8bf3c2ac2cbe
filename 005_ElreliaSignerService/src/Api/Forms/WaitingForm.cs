using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elrelia.Signer.Service.Api.Forms
{
    /// <summary>
    /// Shows a message while the work runs on another thread and closes itself when it ends. An
    /// exception of the work is thrown again by ShowDialog once the form is closed.
    /// </summary>
    public class WaitingForm : Form
    {
        private readonly Action work;
        private Exception error;

        public WaitingForm(Action work, string title, string message)
        {
            this.work = work;

            Label label = new Label { Text = message, AutoSize = true, Location = new Point(12, 15) };
            ProgressBar bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(15, 40), Width = 290 };

            Controls.Add(label);
            Controls.Add(bar);
            Text = title;
            ClientSize = new Size(320, 75);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ShowIcon = false;
            Shown += WaitingForm_Shown;
        }

        private async void WaitingForm_Shown(object sender, EventArgs e)
        {
            try
            {
                await Task.Run(work);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                error = ex;
                DialogResult = DialogResult.Abort;
            }
        }

        public new DialogResult ShowDialog(IWin32Window owner)
        {
            DialogResult result = base.ShowDialog(owner);
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }
    }
}
