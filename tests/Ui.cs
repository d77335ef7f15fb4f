/*
 * Runs test code on one background STA thread that owns a hidden control and a message loop, and
 * marshals calls onto it with Invoke; WaitFor polls there and Field reads private fields by
 * reflection.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudStation.Tests
{
    // Runs test code on one UI thread with a message loop, as the program's forms expect
    internal static class Ui
    {
        private static readonly Control Pump = StartPump();

        private static Control StartPump()
        {
            Control? pump = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                pump = new Control();
                // Reading Handle creates the window on this thread, which Invoke needs before it
                // can marshal calls here.
                _ = pump.Handle;
                // Signalled only after the handle exists, so StartPump never returns a control
                // without one.
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms requires an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return pump!;
        }

        public static void Run(Action action) => Pump.Invoke(action);

        public static T Run<T>(Func<T> func) => (T)Pump.Invoke(func);

        // Waits off the UI thread until the condition holds on it
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                // The default 20 seconds with 100 ms sleeps gives about 200 checks.
                if (Run(condition)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// A missing field name makes GetField return null, so GetValue throws
        /// NullReferenceException.
        /// </summary>
        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.GetValue(target);

        public static void Click(object form, string button) => Field<Button>(form, button).PerformClick();
    }
}
