/*
 * Lets the user send a prepared SMTPMail after putting contact details, comments and a block of
 * network and system information in front of its existing body, which is shown read-only. On load,
 * the form sets the SMTP host and port on the shared SMTPManager and fills the sender box from
 * savedMail, so baseMail must be assigned before the form is shown. Sending checks connectivity
 * first and closes the form afterwards, and the collapser button shows or hides the read-only
 * body.
 */
using System;

using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.View.Properties;

namespace Elrelia.Signer.View
{
	public class MailSender : Form
    {
        private IContainer components;
        private TextBox TextBox_MailBody;
        private GroupBox GroupBox_EventLog;
        private Button Button_Send;
        private Button Button_Cancel;
        private Label Label_WorkPhone;
        private TextBox TextBox_Company;
        private TextBox TextBox_From;
        private TextBox TextBox_WorkPhone;
        private Label Label_From;
        private Label Label_Company;
        private Label Label_Phone;
        private TextBox TextBox_Name;
        private TextBox TextBox_Phone;
        private Label Label_Name;
        private GroupBox groupBox1;
        private TextBox TextBox_Comments;
        private Label Label_Comments;
        private Button Button_Collapser;

        public string savedMail;

		public SMTPMail baseMail { get; set; }

		/// <summary>
		/// Button_Collapser_Click flips this and shows GroupBox_EventLog only while it is false.
		/// </summary>
		private bool collapsed = true;

		public MailSender()
		{
			this.InitializeComponent();
		}
		
		private void MailSender_Load(object sender, EventArgs e)
		{
			SMTPManager.Instance.Host = Constants.SMTP_HOST;
			SMTPManager.Instance.Port = Constants.SMTP_PORT;
			this.TextBox_From.Text = this.savedMail;
			// Reading Body here throws if baseMail was not assigned before the form loaded.
			this.TextBox_MailBody.Text = this.baseMail.Body;
		}
		
		private void Button_Send_Click(object sender, EventArgs e)
		{
			// Without a connection the mail is left untouched and the form stays open so the user
			// can retry.
			if (!NetworkInformationHelper.IsConnected) {
				MessageBox.Show(Resources.ConnectionError, Resources.MailingErrorNoConnection, MessageBoxButtons.OK);
				return;
			}
			string ipAddress = NetworkInformationHelper.InternalIPAddress;
			string machineName = NetworkInformationHelper.LocalName;
			string hostName = NetworkInformationHelper.HostName;
			string osFriendlyName = SystemInformationHelper.OSFriendlyName;
			DateTime now = DateTime.Now;
			string messageBody = "";
			// Each label's own text serves as the field caption, so the report wording follows the
			// localized labels.
			messageBody = messageBody + "\n" + Label_From.Text + TextBox_From.Text;
			messageBody = messageBody + "\n" + Label_Name.Text + TextBox_Name.Text;
			messageBody = messageBody + "\n" + Label_Company.Text + TextBox_Company.Text;
			messageBody = messageBody + "\n" + Label_Phone.Text + TextBox_Phone.Text;
			messageBody = messageBody + "\n" + Label_WorkPhone.Text + TextBox_WorkPhone.Text;
			messageBody = messageBody + "\n" + Label_Comments.Text;
			messageBody = messageBody + "\n" + TextBox_Comments.Text;
			messageBody = messageBody + "\n" + Resources.Separator;
			messageBody = messageBody + "\n" + Resources.ReportHeaderNetworking;
			messageBody = messageBody + "\n" + Resources.ReportInternalIP + ipAddress;
			messageBody = messageBody + "\n" + Resources.ReportHostName + hostName;
			messageBody = messageBody + "\n" + Resources.ReportMachineName + machineName;
			messageBody = messageBody + "\n" + Resources.Separator;
			messageBody = messageBody + "\n" + Resources.ReportHeaderSystem;
			messageBody = messageBody + "\n" + Resources.ReportOperatingSystem + osFriendlyName;
			// Parts are not zero-padded, so a time of 09:07:03 is written as 9:7:3.
			messageBody = messageBody + "\n" + Resources.ReportTimeOfSending + string.Format("{0}/{1}/{2} - {3}:{4}:{5}", now.Day, now.Month, now.Year, now.Hour, now.Minute, now.Second );
			messageBody = messageBody + "\n" + Resources.Separator;
			// The report is placed above the original body by overwriting Body on the same
			// baseMail object the caller passed in.
			baseMail.Body = messageBody + "\n" + this.baseMail.Body;
			this.baseMail.Send();
			base.Close();
		}
		
		private void Button_Cancel_Click(object sender, EventArgs e)
		{
			base.Close();
		}
		
		private void Button_Collapser_Click(object sender, EventArgs e)
		{
			collapsed = !collapsed;
			GroupBox_EventLog.Visible = !collapsed;
			Button_Collapser.Text = (collapsed ? ">" : "<");
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(MailSender));
			this.TextBox_MailBody = new TextBox();
			this.GroupBox_EventLog = new GroupBox();
			this.Button_Send = new Button();
			this.Button_Cancel = new Button();
			this.Label_WorkPhone = new Label();
			this.TextBox_Company = new TextBox();
			this.TextBox_From = new TextBox();
			this.TextBox_WorkPhone = new TextBox();
			this.Label_From = new Label();
			this.Label_Company = new Label();
			this.Label_Phone = new Label();
			this.TextBox_Name = new TextBox();
			this.TextBox_Phone = new TextBox();
			this.Label_Name = new Label();
			this.groupBox1 = new GroupBox();
			this.TextBox_Comments = new TextBox();
			this.Label_Comments = new Label();
			this.Button_Collapser = new Button();
			this.GroupBox_EventLog.SuspendLayout();
			this.groupBox1.SuspendLayout();
			base.SuspendLayout();
			resources.ApplyResources(this.TextBox_MailBody, "TextBox_MailBody");
			this.TextBox_MailBody.Name = "TextBox_MailBody";
			this.TextBox_MailBody.ReadOnly = true;
			this.TextBox_MailBody.TabStop = false;
			resources.ApplyResources(this.GroupBox_EventLog, "GroupBox_EventLog");
			this.GroupBox_EventLog.Controls.Add(this.TextBox_MailBody);
			this.GroupBox_EventLog.Name = "GroupBox_EventLog";
			this.GroupBox_EventLog.TabStop = false;
			resources.ApplyResources(this.Button_Send, "Button_Send");
			this.Button_Send.Name = "Button_Send";
			this.Button_Send.UseVisualStyleBackColor = true;
			this.Button_Send.Click += new EventHandler(this.Button_Send_Click);
			resources.ApplyResources(this.Button_Cancel, "Button_Cancel");
			this.Button_Cancel.Name = "Button_Cancel";
			this.Button_Cancel.UseVisualStyleBackColor = true;
			this.Button_Cancel.Click += new EventHandler(this.Button_Cancel_Click);
			resources.ApplyResources(this.Label_WorkPhone, "Label_WorkPhone");
			this.Label_WorkPhone.Name = "Label_WorkPhone";
			resources.ApplyResources(this.TextBox_Company, "TextBox_Company");
			this.TextBox_Company.Name = "TextBox_Company";
			resources.ApplyResources(this.TextBox_From, "TextBox_From");
			this.TextBox_From.Name = "TextBox_From";
			resources.ApplyResources(this.TextBox_WorkPhone, "TextBox_WorkPhone");
			this.TextBox_WorkPhone.Name = "TextBox_WorkPhone";
			resources.ApplyResources(this.Label_From, "Label_From");
			this.Label_From.Name = "Label_From";
			resources.ApplyResources(this.Label_Company, "Label_Company");
			this.Label_Company.Name = "Label_Company";
			resources.ApplyResources(this.Label_Phone, "Label_Phone");
			this.Label_Phone.Name = "Label_Phone";
			resources.ApplyResources(this.TextBox_Name, "TextBox_Name");
			this.TextBox_Name.Name = "TextBox_Name";
			resources.ApplyResources(this.TextBox_Phone, "TextBox_Phone");
			this.TextBox_Phone.Name = "TextBox_Phone";
			resources.ApplyResources(this.Label_Name, "Label_Name");
			this.Label_Name.Name = "Label_Name";
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Controls.Add(this.Label_Name);
			this.groupBox1.Controls.Add(this.TextBox_Phone);
			this.groupBox1.Controls.Add(this.TextBox_Name);
			this.groupBox1.Controls.Add(this.Label_Phone);
			this.groupBox1.Controls.Add(this.Label_Company);
			this.groupBox1.Controls.Add(this.Label_From);
			this.groupBox1.Controls.Add(this.TextBox_WorkPhone);
			this.groupBox1.Controls.Add(this.TextBox_From);
			this.groupBox1.Controls.Add(this.TextBox_Company);
			this.groupBox1.Controls.Add(this.Label_WorkPhone);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			resources.ApplyResources(this.TextBox_Comments, "TextBox_Comments");
			this.TextBox_Comments.Name = "TextBox_Comments";
			resources.ApplyResources(this.Label_Comments, "Label_Comments");
			this.Label_Comments.Name = "Label_Comments";
			resources.ApplyResources(this.Button_Collapser, "Button_Collapser");
			this.Button_Collapser.Name = "Button_Collapser";
			this.Button_Collapser.UseVisualStyleBackColor = true;
			this.Button_Collapser.Click += new EventHandler(this.Button_Collapser_Click);
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			base.Controls.Add(this.Button_Collapser);
			base.Controls.Add(this.Label_Comments);
			base.Controls.Add(this.TextBox_Comments);
			base.Controls.Add(this.groupBox1);
			base.Controls.Add(this.Button_Cancel);
			base.Controls.Add(this.Button_Send);
			base.Controls.Add(this.GroupBox_EventLog);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			base.Name = "MailSender";
			this.ShowIcon = false;
			base.SizeGripStyle = SizeGripStyle.Hide;
			base.Load += new EventHandler(this.MailSender_Load);
			this.GroupBox_EventLog.ResumeLayout(false);
			this.GroupBox_EventLog.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}
