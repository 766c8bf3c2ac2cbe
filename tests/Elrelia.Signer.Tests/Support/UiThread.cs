using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Elrelia.Signer.Tests.Support
{
    // The one thread of the test process that runs WinForms code, as a program has one UI thread. Under Mono the
    // first thread that makes a control keeps what WinForms shares: every WindowsFormsSynchronizationContext posts
    // (an await in a form, e.g. WaitingForm's) to a control of that thread, and Application.Exit posts its WM_QUIT
    // to that thread's queue. xunit runs the test classes on any pool thread, so WinForms code goes through Run.
    public static class UiThread
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static UiThread()
        {
            var thread = new Thread(() =>
            {
                new Control().Dispose();
                foreach (Action action in Work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static T Run<T>(Func<T> func)
        {
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        public static void Run(Action action) => Run(() => { action(); return 0; });
    }
}
