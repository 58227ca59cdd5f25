// Stand-in for the NuGet library PCSC: the card monitor NordaLor's NfcManager starts on its reader.
namespace PCSC.Monitoring;

public class CardStatusEventArgs : EventArgs
{
    public CardStatusEventArgs(string readerName) => ReaderName = readerName;
    public string ReaderName { get; }
}

// Watches one reader on its own thread (SCardGetStatusChange) and raises CardInserted / CardRemoved
// when a card comes or goes; a card already present at Start counts as inserted.
public class SCardMonitor : IDisposable
{
    private readonly IContextFactory contextFactory;
    private readonly SCardScope scope;
    private ISCardContext? context;
    private volatile bool cancelled;

    public SCardMonitor(IContextFactory contextFactory, SCardScope scope)
    {
        this.contextFactory = contextFactory;
        this.scope = scope;
    }

    public event EventHandler<CardStatusEventArgs>? CardInserted;
    public event EventHandler<CardStatusEventArgs>? CardRemoved;

    public void Start(string readerName)
    {
        Cancel();
        cancelled = false;
        var ctx = context = contextFactory.Establish(scope);
        new Thread(() => Watch(ctx, readerName)) { IsBackground = true, Name = "SCardMonitor " + readerName }.Start();
    }

    private void Watch(ISCardContext ctx, string readerName)
    {
        int state = 0;
        bool present = false;
        try
        {
            while (!cancelled && Native.GetStatusChange(ctx.Handle, readerName, state, out var eventState) == SCardError.Success)
            {
                state = eventState & ~Native.StateChanged;
                bool now = (eventState & Native.StatePresent) != 0;
                if (now == present || cancelled) continue;
                present = now;
                (now ? CardInserted : CardRemoved)?.Invoke(this, new CardStatusEventArgs(readerName));
            }
        }
        finally
        {
            ctx.Dispose();
        }
    }

    public void Cancel()
    {
        cancelled = true;
        var ctx = context;
        context = null;
        if (ctx != null && ctx.Handle != IntPtr.Zero) Native.Cancel(ctx.Handle);
    }

    public void Dispose() => Cancel();
}
