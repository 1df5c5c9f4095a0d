using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Runs a job on the UI thread, as Outlook would. Every 50 ms it answers the open
    /// message boxes with the given answer, recording "caption: text", and otherwise offers the open
    /// dialogs to the next step, which gives its action once a dialog is ready for it; the action is
    /// posted, so that a dialog it opens does not block the timer. It returns when the job and the
    /// async work it started have ended, and fails when a step was never taken.
    /// </summary>
    public static class Ui
    {
        private static readonly FieldInfo MessageText = typeof(MessageBox)
            .GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
            .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);

        // One UI thread for every job, as Outlook has: Mono's WinForms keeps state for the first one.
        private static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();
        private static JobContext context;

        static Ui()
        {
            var thread = new Thread(() =>
            {
                context = new JobContext();
                SynchronizationContext.SetSynchronizationContext(context);
                foreach (var work in Jobs.GetConsumingEnumerable())
                    work();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static List<string> Run(Action job, DialogResult answer, params Func<Form, Action>[] steps)
        {
            var shown = new List<string>();
            int next = 0;
            Exception error = null;
            var finished = new ManualResetEventSlim();
            Jobs.Add(() =>
            {
                try
                {
                    var end = DateTime.Now.AddSeconds(30);
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += (s, e) =>
                    {
                        var forms = Application.OpenForms.Cast<Form>().ToList();
                        if (DateTime.Now > end)
                            forms.ForEach(f => f.Close());
                        var boxes = forms.Where(f => MessageText.DeclaringType.IsInstanceOfType(f)).ToList();
                        foreach (var box in boxes.Where(b => b.DialogResult == DialogResult.None))
                        {
                            shown.Add(box.Text + ": " + MessageText.GetValue(box));
                            box.DialogResult = answer;
                        }
                        var action = boxes.Count == 0 && next < steps.Length
                            ? forms.Select(steps[next]).FirstOrDefault(a => a != null) : null;
                        if (action != null)
                        {
                            next++;
                            context.Post(_ => action(), null);
                        }
                    };
                    timer.Start();
                    context.OperationStarted();
                    job();
                    context.OperationCompleted();
                    while (context.Pending > 0 && DateTime.Now < end)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    timer.Dispose();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finished.Set();
            });
            finished.Wait();
            if (error != null)
                throw error;
            Xunit.Assert.Equal(steps.Length, next);
            return shown;
        }

        /// <summary>A private field of a dialog, such as its text boxes and status label.</summary>
        public static T Get<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Posts continuations to the UI thread and counts the async void methods still running.
        private class JobContext : SynchronizationContext
        {
            private readonly Control marshal = new Control();
            public int Pending;

            public JobContext()
            {
                marshal.CreateControl();
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                marshal.BeginInvoke(d, state);
            }

            public override void OperationStarted()
            {
                Pending++;
            }

            public override void OperationCompleted()
            {
                Pending--;
            }
        }
    }
}
