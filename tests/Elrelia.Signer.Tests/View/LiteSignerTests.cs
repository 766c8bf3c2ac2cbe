/*
 * These tests drive the signer's forms end to end: signing a PDF with a SoftHSM token certificate,
 * resolving a token certificate from a PIN, cancelling certificate selection, sorting with
 * PropertyComparer, mailing an error report to a local SMTP sink, and resetting the configuration.
 * Most tests first save a configuration that the forms then read back through Configuration.Load.
 * Each test that opens forms creates a DialogAnswerer before the LiteSigner or CertSelectForm. The
 * answerer's entries are keyed by form name, and its Unexpected list must stay empty. In the mail
 * test, the SmtpSink is listening before SendReport runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.Core.Utils.CRLogger;
using Elrelia.Signer.Service;
using Elrelia.Signer.Tests.Support;
using Elrelia.Signer.View;
using Elrelia.Signer.View.Helper;
using iTextSharp.text.pdf;
using Xunit;
using Resources = Elrelia.Signer.View.Properties.Resources;

namespace Elrelia.Signer.Tests.View
{
    // Each test runs on the UI thread (Support/UiThread), where the forms' awaits and the answering timer run.
    public class LiteSignerTests
    {
        // The SoftHSM providers and the visible stamp; no TSA, CRL or OCSP server is needed for these runs.
        private static void SaveTokenConfiguration()
        {
            // The settings are saved, not only changed in memory, because the forms load the
            // configuration themselves; the reset test later reads this same stored state back.
            Configuration config = Configuration.Load();
            TestEnv.UseSoftHsmProviders(config);
            config.Appareance.Visible = true;
            config.Tsa.Active = false;
            config.CheckCrl = false;
            config.CheckOcsp = false;
            config.Save();
        }

        [Fact]
        public void SignWritesASignedPdfWithTheTokenCertificateChosenInCertSelectForm() => UiThread.Run(() =>
        {
            SaveTokenConfiguration();
            string dir = TestEnv.NewTempDir();
            string pdf = TestEnv.MakePdf(Path.Combine(dir, "documento.pdf"));
            // Token(TestEnv.Pin) supplies the answers for the token dialogs, including the PIN.
            // The answerer is created before the signer so that it is in place when
            // ChooseCertificate opens them.
            using (var answerer = new DialogAnswerer(DialogAnswerer.Token(TestEnv.Pin)))
            using (var signer = new LiteSigner())
            {
                signer.ChooseCertificate();
                signer.files = new List<string> { pdf };
                signer.outputFolder = Path.Combine(dir, "firmados");
                // The status text and output folder are checked only after the Sign task has been
                // waited on.
                DialogAnswerer.Wait(signer.Sign());
                Assert.Empty(answerer.Unexpected);
                Assert.Equal(Resources.ReportNoErrorsFound, signer.status.Text);
            }
            // Single also asserts that exactly one signed file was written to the output folder.
            string signed = Directory.GetFiles(Path.Combine(dir, "firmados")).Single();
            using (var reader = new PdfReader(signed))
            {
                AcroFields fields = reader.AcroFields;
                string name = fields.GetSignatureNames().Single();
                var pkcs7 = fields.VerifySignature(name);
                Assert.True(pkcs7.Verify());
                float[] stamp = fields.GetFieldPositions(name);
                // For one widget, iTextSharp returns page, llx, lly, urx, ury. So urx > llx and
                // ury > lly mean the stamp has real width and height, as set by
                // Appareance.Visible.
                Assert.True(stamp[3] > stamp[1] && stamp[4] > stamp[2]);
                Assert.Contains("CN=Test Signer", pkcs7.SigningCertificate.SubjectDN.ToString());
            }
        });

        [Fact]
        public void CertSelectFormResolvesTheTokenAndTheCertificateWithTheGivenPin() => UiThread.Run(() =>
        {
            SaveTokenConfiguration();
            // No PIN comes through the dialogs here. It comes from the constructor instead, and
            // the assertions show it ends up in tokenAttributes.Pin.
            using (var answerer = new DialogAnswerer(DialogAnswerer.Token(null)))
            using (var form = new CertSelectForm(null, TestEnv.Pin))
            {
                Assert.Empty(answerer.Unexpected);
                var cert = Assert.IsType<CertificateToken>(form.Cert);
                Assert.Equal("ElreliaTest", cert.tokenAttributes.TokenLabel);
                Assert.Equal(TestEnv.Pin, cert.tokenAttributes.Pin);
                Assert.Contains("CN=Test Signer", cert.SigningCertificate.SubjectDN.ToString());
            }
        });

        [Fact]
        public void CertSelectFormContinuedWithoutACertificateSelectsNone() => UiThread.Run(() =>
        {
            SaveTokenConfiguration();
            var answers = DialogAnswerer.Token(TestEnv.Pin);
            // Replacing only the ListsForm answer with Cancel lets the token steps run normally
            // while no certificate is picked, so signer.cert stays null.
            answers["ListsForm"] = form => DialogAnswerer.Press(form, DialogResult.Cancel);
            using (var answerer = new DialogAnswerer(answers))
            using (var signer = new LiteSigner())
            {
                signer.ChooseCertificate();
                Assert.Empty(answerer.Unexpected);
                Assert.Null(signer.cert);
            }
        });

        [Fact]
        public void PropertyComparerSortsByTheNewPropertyAfterSetPropertyAndDirection()
        {
            // TypeDescriptor exposes Item1 and Item2 as PropertyDescriptors for the comparer.
            // Sorting by Item1 descending puts (2,"a") first. The same comparer, switched to Item2
            // ascending, must then put "a" first.
            var properties = TypeDescriptor.GetProperties(typeof(Tuple<int, string>));
            var items = new List<Tuple<int, string>> { Tuple.Create(1, "b"), Tuple.Create(2, "a") };
            var comparer = new PropertyComparer<Tuple<int, string>>(properties["Item1"], ListSortDirection.Descending);
            items.Sort(comparer);
            Assert.Equal(2, items[0].Item1);

            comparer.SetPropertyAndDirection(properties["Item2"], ListSortDirection.Ascending);
            items.Sort(comparer);
            Assert.Equal("a", items[0].Item2);
        }

        [Fact]
        public void SendReportMailsTheContactAndSystemBlockBeforeTheReport() => UiThread.Run(() =>
        {
            // A closed report group holding one exception gives the mail a known text ("Falla de
            // prueba") whose position can be measured.
            TreeLogger.Instance.BeginReportGroup("Firma de prueba");
            TreeLogger.Instance.ReportException(new Exception("Falla de prueba"));
            TreeLogger.Instance.FinalizeReportGroup("Firma de prueba");
            var answers = new Dictionary<string, Action<Form>>
            {
                ["MailSender"] = form =>
                {
                    DialogAnswerer.Set(form, "TextBox_From", "ana@example.test");
                    DialogAnswerer.Set(form, "TextBox_Name", "Ana Prueba");
                    DialogAnswerer.Click(form, "Button_Send");
                }
            };
            // The sink binds Constants.SMTP_PORT before SendReport so that the outgoing connection
            // finds a listener. It serves a single connection.
            using (var smtp = new SmtpSink(Constants.SMTP_PORT))
            using (var answerer = new DialogAnswerer(answers))
            using (var signer = new LiteSigner())
            {
                signer.SendReport();
                Assert.Empty(answerer.Unexpected);
                string mail = DialogAnswerer.Wait(smtp.Mail);
                Assert.Contains("RCPT TO:<" + ResourceHelper.GetResource("EmailHelpdeskAddress") + ">", mail);
                Assert.Contains("Subject: " + Resources.ReportHeaderSubjectError, mail);
                // Comparing the index positions proves the order: the contact name comes before
                // the system header, which comes before the exception text.
                int contact = mail.IndexOf("Ana Prueba");
                int system = mail.IndexOf(Resources.ReportHeaderSystem);
                int report = mail.IndexOf("Falla de prueba");
                Assert.True(contact >= 0 && contact < system && system < report, mail);
            }
        });

        [Fact]
        public void ResetConfigurationRestoresTheFactoryValuesOnceConfirmed() => UiThread.Run(() =>
        {
            SaveTokenConfiguration();
            var answers = new Dictionary<string, Action<Form>>
            {
                ["MessageBoxForm"] = form => DialogAnswerer.All(form).OfType<Button>().First().PerformClick()
            };
            using (var answerer = new DialogAnswerer(answers))
            using (var signer = new LiteSigner())
                signer.ResetConfiguration();
            Configuration config = Configuration.Load();
            // TSA active and three providers are the checked factory values;
            // SaveTokenConfiguration had turned the TSA off.
            Assert.True(config.Tsa.Active);
            Assert.Equal(3, config.Providers.Count);
        });

        // A local SMTP server that takes one mail and returns the dialogue with the body decoded.
        private sealed class SmtpSink : IDisposable
        {
            private readonly TcpListener listener;
            /// <summary>
            /// Mail completes with the recorded dialogue when Serve returns.
            /// </summary>
            public readonly Task<string> Mail;

            public SmtpSink(int port)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                // Serve runs on a pool thread, so the constructor returns at once and the UI
                // thread can go on to send the mail.
                Mail = Task.Run(() => Serve());
            }

            private string Serve()
            {
                // Only one client is accepted; any later connection is not served.
                using (TcpClient client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                {
                    var text = new StringBuilder();
                    // data is true between DATA and the lone "." line. In that state, lines are
                    // recorded but get no reply, as SMTP expects.
                    bool data = false;
                    string line;
                    writer.WriteLine("220 localhost");
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Commands are appended along with body lines, so the returned text holds
                        // the whole dialogue, including RCPT TO and Subject.
                        text.AppendLine(line);
                        if (data)
                        {
                            if (line == ".")
                            {
                                data = false;
                                writer.WriteLine("250 OK");
                            }
                        }
                        else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                        {
                            data = true;
                            writer.WriteLine("354 go on");
                        }
                        else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                            writer.WriteLine("250 OK");
                    }
                    // The body (not ASCII: "Información") travels in base64.
                    string all = text.ToString();
                    // body is the index just past the first blank-line separator, which ends the
                    // headers.
                    int body = all.IndexOf("\n\n") + 2;
                    // The base64 text up to the terminating "." line is decoded as UTF-8 and put
                    // after the untouched headers. That way, searches for "Ana Prueba" and "Falla
                    // de prueba" work on plain text.
                    return all.Substring(0, body) + Encoding.UTF8.GetString(Convert.FromBase64String(all.Substring(body, all.IndexOf("\n.\n", body) - body)));
                }
            }

            public void Dispose()
            {
                // Stopping the listener frees the port for later tests. If no client ever
                // connected, the pending AcceptTcpClient throws, and Mail ends faulted.
                listener.Stop();
            }
        }
    }
}
