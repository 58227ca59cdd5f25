// Stand-in for the NuGet library PCSC: P/Invoke to the PC/SC API, libpcsclite.so.1 (Linux) or winscard.dll (Windows).
// pcsclite's DWORD/LONG are C longs (pointer-sized on 64-bit Linux), winscard's are 32-bit: one set of externs each.
using System.Runtime.InteropServices;

namespace PCSC;

internal static class Native
{
    internal static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    internal const int StateChanged = 0x2, StatePresent = 0x20;
    const string Lib = "libpcsclite.so.1", Win = "winscard.dll";

    [StructLayout(LayoutKind.Sequential)]
    internal struct LinuxReaderState
    {
        [MarshalAs(UnmanagedType.LPStr)] public string Reader;
        public IntPtr UserData, CurrentState, EventState, AtrLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] Atr;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WinReaderState
    {
        [MarshalAs(UnmanagedType.LPStr)] public string Reader;
        public IntPtr UserData;
        public int CurrentState, EventState, AtrLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] Atr;
    }

    [DllImport(Lib, EntryPoint = "SCardEstablishContext")] static extern IntPtr L_Establish(IntPtr scope, IntPtr r1, IntPtr r2, out IntPtr ctx);
    [DllImport(Lib, EntryPoint = "SCardReleaseContext")] static extern IntPtr L_Release(IntPtr ctx);
    [DllImport(Lib, EntryPoint = "SCardListReaders")] static extern IntPtr L_ListReaders(IntPtr ctx, IntPtr groups, byte[]? readers, ref IntPtr len);
    [DllImport(Lib, EntryPoint = "SCardConnect")] static extern IntPtr L_Connect(IntPtr ctx, string reader, IntPtr share, IntPtr protocols, out IntPtr card, out IntPtr active);
    [DllImport(Lib, EntryPoint = "SCardDisconnect")] static extern IntPtr L_Disconnect(IntPtr card, IntPtr disposition);
    [DllImport(Lib, EntryPoint = "SCardTransmit")] static extern IntPtr L_Transmit(IntPtr card, IntPtr[] sendPci, byte[] send, IntPtr sendLen, IntPtr recvPci, byte[] recv, ref IntPtr recvLen);
    [DllImport(Lib, EntryPoint = "SCardGetStatusChange")] static extern IntPtr L_GetStatusChange(IntPtr ctx, IntPtr timeout, ref LinuxReaderState state, IntPtr count);
    [DllImport(Lib, EntryPoint = "SCardCancel")] static extern IntPtr L_Cancel(IntPtr ctx);
    [DllImport(Lib, EntryPoint = "pcsc_stringify_error")] static extern IntPtr L_Stringify(IntPtr code);

    [DllImport(Win, EntryPoint = "SCardEstablishContext")] static extern int W_Establish(int scope, IntPtr r1, IntPtr r2, out IntPtr ctx);
    [DllImport(Win, EntryPoint = "SCardReleaseContext")] static extern int W_Release(IntPtr ctx);
    [DllImport(Win, EntryPoint = "SCardListReadersA")] static extern int W_ListReaders(IntPtr ctx, IntPtr groups, byte[]? readers, ref int len);
    [DllImport(Win, EntryPoint = "SCardConnectA")] static extern int W_Connect(IntPtr ctx, string reader, int share, int protocols, out IntPtr card, out int active);
    [DllImport(Win, EntryPoint = "SCardDisconnect")] static extern int W_Disconnect(IntPtr card, int disposition);
    [DllImport(Win, EntryPoint = "SCardTransmit")] static extern int W_Transmit(IntPtr card, int[] sendPci, byte[] send, int sendLen, IntPtr recvPci, byte[] recv, ref int recvLen);
    [DllImport(Win, EntryPoint = "SCardGetStatusChangeA")] static extern int W_GetStatusChange(IntPtr ctx, int timeout, ref WinReaderState state, int count);
    [DllImport(Win, EntryPoint = "SCardCancel")] static extern int W_Cancel(IntPtr ctx);

    static SCardError E(IntPtr rc) => (SCardError)(uint)(long)rc;
    static SCardError E(int rc) => (SCardError)(uint)rc;

    internal static SCardError Establish(SCardScope scope, out IntPtr ctx) =>
        Windows ? E(W_Establish((int)scope, IntPtr.Zero, IntPtr.Zero, out ctx)) : E(L_Establish((IntPtr)(int)scope, IntPtr.Zero, IntPtr.Zero, out ctx));

    internal static SCardError Release(IntPtr ctx) => Windows ? E(W_Release(ctx)) : E(L_Release(ctx));

    internal static SCardError Cancel(IntPtr ctx) => Windows ? E(W_Cancel(ctx)) : E(L_Cancel(ctx));

    // The readers come back as one buffer of zero-terminated names ending in an empty name.
    internal static SCardError ListReaders(IntPtr ctx, out string[] readers)
    {
        readers = new string[0];
        int len = 0;
        IntPtr llen = IntPtr.Zero;
        var rc = Windows ? E(W_ListReaders(ctx, IntPtr.Zero, null, ref len)) : E(L_ListReaders(ctx, IntPtr.Zero, null, ref llen));
        if (rc != SCardError.Success) return rc;
        var buffer = new byte[Windows ? len : (int)llen];
        len = buffer.Length; llen = (IntPtr)len;
        rc = Windows ? E(W_ListReaders(ctx, IntPtr.Zero, buffer, ref len)) : E(L_ListReaders(ctx, IntPtr.Zero, buffer, ref llen));
        if (rc == SCardError.Success)
            readers = System.Text.Encoding.UTF8.GetString(buffer).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        return rc;
    }

    internal static SCardError Connect(IntPtr ctx, string reader, SCardShareMode share, SCardProtocol protocols, out IntPtr card, out SCardProtocol active)
    {
        if (Windows)
        {
            var wrc = W_Connect(ctx, reader, (int)share, (int)protocols, out card, out int wactive);
            active = (SCardProtocol)wactive;
            return E(wrc);
        }
        var rc = L_Connect(ctx, reader, (IntPtr)(int)share, (IntPtr)(int)protocols, out card, out IntPtr lactive);
        active = (SCardProtocol)(int)lactive;
        return E(rc);
    }

    internal static SCardError Disconnect(IntPtr card, SCardReaderDisposition disposition) =>
        Windows ? E(W_Disconnect(card, (int)disposition)) : E(L_Disconnect(card, (IntPtr)(int)disposition));

    // SCARD_IO_REQUEST is { DWORD dwProtocol; DWORD cbPciLength; }.
    internal static SCardError Transmit(IntPtr card, SCardProtocol protocol, byte[] send, int sendLength, byte[] receive, ref int receiveLength)
    {
        if (Windows)
            return E(W_Transmit(card, new[] { (int)protocol, 8 }, send, sendLength, IntPtr.Zero, receive, ref receiveLength));
        var llen = (IntPtr)receiveLength;
        var rc = L_Transmit(card, new[] { (IntPtr)(int)protocol, (IntPtr)(2 * IntPtr.Size) }, send, (IntPtr)sendLength, IntPtr.Zero, receive, ref llen);
        receiveLength = (int)llen;
        return E(rc);
    }

    // Waits until the reader's state differs from currentState; returns the new event state.
    internal static SCardError GetStatusChange(IntPtr ctx, string reader, int currentState, out int eventState)
    {
        if (Windows)
        {
            var ws = new WinReaderState { Reader = reader, CurrentState = currentState, Atr = new byte[36] };
            var wrc = W_GetStatusChange(ctx, -1, ref ws, 1);
            eventState = ws.EventState;
            return E(wrc);
        }
        var ls = new LinuxReaderState { Reader = reader, CurrentState = (IntPtr)currentState, Atr = new byte[33] };
        var rc = L_GetStatusChange(ctx, (IntPtr)0xFFFFFFFFL, ref ls, (IntPtr)1);
        eventState = (int)(long)ls.EventState;
        return E(rc);
    }

    internal static string Stringify(SCardError error) => Windows
        ? new System.ComponentModel.Win32Exception((int)error).Message
        : Marshal.PtrToStringAnsi(L_Stringify((IntPtr)(long)(uint)error)) ?? error.ToString();
}
