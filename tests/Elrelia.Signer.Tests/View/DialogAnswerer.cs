using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elrelia.Signer.Tests.View
{
    // Plays the user for the modal dialogs the program opens on this thread: every 100 ms each newly
    // shown form is answered by its type name. Any other form (except the self-closing WaitingForm) is
    // recorded in Unexpected and closed, so a test fails instead of hanging.
    internal sealed class DialogAnswerer : IDisposable
    {
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly HashSet<Form> seen = new HashSet<Form>();
        private readonly Dictionary<string, Action<Form>> answers;
        public readonly List<string> Unexpected = new List<string>();

        public DialogAnswerer(Dictionary<string, Action<Form>> answers)
        {
            this.answers = answers;
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                {
                    if (!seen.Add(form) || form.GetType().Name == "WaitingForm")
                        continue;
                    if (answers.TryGetValue(form.GetType().Name, out Action<Form> answer))
                        answer(form);
                    else
                    {
                        Unexpected.Add(form.GetType().Name + ": " + string.Join(" | ", All(form).Select(c => c.Text)));
                        form.Close();
                    }
                }
            };
            timer.Start();
        }

        // The token dialogs of CertSelectForm: the "ElreliaTest" token, the "Elrelia Signer" certificate.
        public static Dictionary<string, Action<Form>> Token(string pin) => new Dictionary<string, Action<Form>>
        {
            ["ListsForm"] = form => Choose(form, "ElreliaTest"),
            ["CertificatesForm"] = form => Choose(form, "Elrelia Signer"),
            ["SecurePassForm"] = form => { All(form).OfType<TextBox>().First().Text = pin; Press(form, DialogResult.OK); },
            ["CertSelectForm"] = form => Click(form, "button3"),
        };

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static void Choose(Form form, string item)
        {
            ListBox list = All(form).OfType<ListBox>().First();
            list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(x => x.ToString().Contains(item));
            Press(form, DialogResult.OK);
        }

        public static void Press(Form form, DialogResult result) =>
            All(form).OfType<Button>().First(b => b.DialogResult == result).PerformClick();

        public static void Click(Form form, string name) => ((Button)form.Controls.Find(name, true)[0]).PerformClick();

        public static void Set(Form form, string name, string text) => form.Controls.Find(name, true)[0].Text = text;

        // Awaits a handler's task while the message loop runs, as the program's own loop would.
        public static void Wait(Task task)
        {
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            task.GetAwaiter().GetResult();
        }

        public static T Wait<T>(Task<T> task)
        {
            Wait((Task)task);
            return task.Result;
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
