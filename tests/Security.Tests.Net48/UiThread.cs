using System.Reflection;
using System.Windows.Forms;

namespace Security.Tests.Net48;

/// <summary>One WinForms UI thread for the whole run. Under Mono two message loops on one X display take each other's
/// events (a TextBox scroll then waits forever), and every await continuation goes to one static control: this one.</summary>
internal static class UiThread
{
    public static readonly Control Control = Start();

    public static void OwnContinuations() =>
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Control);

    private static Control Start()
    {
        Control control = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            control.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control;
    }
}
