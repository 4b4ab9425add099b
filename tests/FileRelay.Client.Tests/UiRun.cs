/*
 * Runs every interface scenario on one background STA thread that takes work from a blocking
 * queue. A WinForms timer on that thread answers message boxes and releases queued steps one at a
 * time. Run waits on the test thread for that work to finish, then reports a recorded error or any
 * steps never reached. The static helpers find open forms, controls by name and non-public members
 * by reflection, for the test classes that import them statically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FileRelay.Client.Tests
{
    /// <summary>
    /// Joue l'utilisateur : sur un thread STA, lance l'interface puis, à chaque tick, répond aux
    /// boîtes de message (textes notés dans Messages) et exécute l'étape suivante dès qu'elle est prête.
    /// Toutes les étapes faites, les fenêtres encore ouvertes sont fermées ; sans étape,
    /// l'interface doit se terminer d'elle-même.
    /// </summary>
    internal sealed class UiRun
    {
        public readonly List<string> Messages = new List<string>();
        private readonly Queue<(Func<bool> ready, Action act)> _steps;
        private readonly Func<string, DialogResult> _answer;
        private readonly bool _hadSteps;
        private Exception _error;

        private UiRun(Func<string, DialogResult> answer, (Func<bool>, Action)[] steps)
        {
            // With no callback, every message box is answered OK.
            _answer = answer ?? (_ => DialogResult.OK);
            _steps = new Queue<(Func<bool>, Action)>(steps);
            // Kept because the queue empties as steps run: with no steps the timer keeps waiting,
            // but after the last step it stops and closes the forms.
            _hadSteps = steps.Length > 0;
        }

        /// <summary>Dernière étape : l'interface doit se fermer d'elle-même.</summary>
        public static readonly (Func<bool>, Action) EndsByItself = (null, null);

        public static (Func<bool>, Action) Step(Func<bool> ready, Action act) => (ready, act);

        public static UiRun Run(Action start, Func<string, DialogResult> answer, params (Func<bool>, Action)[] steps)
        {
            var run = new UiRun(answer, steps);
            var done = new ManualResetEventSlim();
            Work.Add(() => { try { run.Execute(start); } finally { done.Set(); } });
            // The 90-second wait is longer than the 60-second deadline in Execute, so a stuck
            // interface normally reports its own timeout error first.
            Assert.True(done.Wait(TimeSpan.FromSeconds(90)), "l'interface ne s'est pas terminée");
            if (run._error != null) throw new Exception("Étape en échec : " + run._error.Message, run._error);
            // Leftover steps fail the run, except EndsByItself: its null ready means it is never
            // dequeued, so it stays as the expected last item.
            Assert.True(run._steps.All(step => step.ready == null), "étapes non atteintes : " + run._steps.Count + " ; messages : " + string.Join(" | ", run.Messages));
            return run;
        }

        // Mono's Windows Forms keeps to the first thread that uses it: every run goes on this one.
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartUiThread();

        private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
        {
            var work = new System.Collections.Concurrent.BlockingCollection<Action>();
            // A background thread lets the process exit while it waits on the queue;
            // GetConsumingEnumerable runs the queued actions one at a time, in order.
            var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        private void Execute(Action start)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                try
                {
                    // A message box is recognised by its form type name, and its text is read from
                    // the non-public field msgbox_text.
                    Form box = OpenForms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box != null)
                    {
                        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                        Messages.Add(text);
                        string button = _answer(text).ToString();
                        var buttons = box.Controls.OfType<Button>().ToList();
                        // A missing button is recorded as an error, but the first button is still
                        // clicked so the box closes and the run can end.
                        if (!buttons.Any(b => b.Text == button)) _error = new InvalidOperationException("pas de bouton " + button + " : " + text);
                        (buttons.FirstOrDefault(b => b.Text == button) ?? buttons[0]).PerformClick();
                        // Only one box is handled per tick, and steps wait until no box is open.
                        return;
                    }
                    if (DateTime.UtcNow > deadline)
                    {
                        _error = new TimeoutException("délai dépassé ; messages : " + string.Join(" | ", Messages));
                    }
                    else if (_steps.Count > 0)
                    {
                        // The step runs after this tick: a dialog it opens must not block the timer.
                        if (_steps.Peek().ready != null && _steps.Peek().ready()) Post(_steps.Dequeue().act);
                        // Returning keeps the timer running while steps remain, even when the next
                        // one is not ready yet.
                        return;
                    }
                    else if (!_hadSteps)
                    {
                        // With no steps, the timer keeps ticking until start returns by itself or
                        // the deadline passes.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _error = ex;
                }
                // Reached on timeout, on an exception, or once every step has run; closing all
                // open forms lets Application.Run return.
                timer.Stop();
                foreach (var f in OpenForms()) f.Close();
            };
            timer.Start();
            // start normally blocks in a message loop that also delivers the timer's ticks; the
            // timer is disposed once start returns.
            try { start(); }
            finally { timer.Dispose(); }
        }

        private void Post(Action act)
        {
            // The action is queued on this thread's current synchronization context to run on a
            // later turn of the message loop, and its exception is stored rather than thrown into
            // the loop.
            SynchronizationContext.Current.Post(_ =>
            {
                try { act(); }
                catch (Exception ex) { _error = ex; }
            }, null);
        }

        public static List<Form> OpenForms() => Application.OpenForms.Cast<Form>().ToList();

        public static T Open<T>() where T : Form => OpenForms().OfType<T>().FirstOrDefault();

        /// <summary>
        /// Searches nested controls and requires exactly one match, so a missing or duplicated name
        /// throws.
        /// </summary>
        public static T Ctl<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        public static object Call(object target, string method, params object[] args)
        {
            // A Type target means a static call; otherwise the method is looked up on the object's
            // runtime type, public or not.
            var type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target is Type ? null : target, args);
        }
    }
}
