using System.Reflection;
using System.Windows.Forms;

namespace Security.Tests.Net48;

/// <summary>WinForms tests under Mono: one message loop at a time (two loops on one X display take each other's events
/// and a TextBox scroll then waits forever), and every await continuation goes to one static control: the running test's.</summary>
internal static class UiThread
{
    /// <summary>
    /// Open sets this only after the form is shown, so OwnContinuationsHere on the new thread still
    /// sees the previous UI thread and waits for it.
    /// </summary>
    private static Thread last; // the UI thread of the last form Open opened

    /// <summary>Opens the form on a UI thread of its own, whose loop ends when the form closes.</summary>
    public static T Open<T>(Func<T> create) where T : Form
    {
        T form = null;
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // This runs before create(), so awaits in the form's code resume on this thread's
            // loop. It also waits for the previous loop to end.
            OwnContinuationsHere();
            form = create();
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // This waits for Shown rather than thread start, so the caller gets a form whose handle
        // exists and whose loop is running.
        if (!shown.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("form not shown");
        last = thread;
        return form;
    }

    /// <summary>Closes the form as a user does, its message boxes first (Mono passes over a close while a box is up), until the
    /// loop of <paramref name="thread"/> (default: the last form Open opened) has ended.</summary>
    public static void Close(Form form, Thread thread = null)
    {
        thread ??= last;
        for (var i = 0; i < 60 && thread.IsAlive; i++)
        {
            try
            {
                // IsHandleCreated is checked because BeginInvoke on a form without a handle
                // throws. The catch below covers a box or form that closes in between. The loop
                // retries every 500 ms, up to 60 times (about 30 s).
                var boxes = Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal && f.IsHandleCreated).ToList();
                foreach (var open in boxes.Count > 0 ? boxes : new List<Form> { form })
                    open.BeginInvoke(new Action(() => { if (open == form) open.Close(); else open.DialogResult = DialogResult.Cancel; }));
            }
            catch (InvalidOperationException)
            {
            }

            thread.Join(500);
        }
    }

    /// <summary>Await continuations of WinForms code go to the calling thread's message loop.</summary>
    public static void OwnContinuationsHere()
    {
        // The wait is capped at 30 s. Past that, a second loop may start on the same display.
        if (last != Thread.CurrentThread) last?.Join(30000); // its loop ends first: one loop at a time
        var control = new Control();
        control.CreateControl();
        // The field is static and shared by every thread, so whichever thread calls this last
        // receives all continuations.
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, control);
    }
}
