// Stand-in for the NuGet library PCSC: the context, reader, factory and enums NordaLor's NfcManager calls.
namespace PCSC
{
    public enum SCardScope { User = 0, Terminal = 1, System = 2 }
    public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }
    public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Any = T0 | T1 }
    public enum SCardReaderDisposition { Leave = 0, Reset = 1, Unpower = 2, Eject = 3 }
    /// <summary>
    /// SCardError names only these four codes, while the library's enum names many more, so any
    /// other code stays an unnamed number and ToString gives that number.
    /// </summary>
    public enum SCardError : uint
    {
        Success = 0,
        Cancelled = 0x80100002,
        InvalidHandle = 0x80100003,
        NoReadersAvailable = 0x8010002E,
    }

    public interface ISCardContext : IDisposable
    {
        IntPtr Handle { get; }
        void Establish(SCardScope scope);
        string[] GetReaders();
        void Release();
    }

    public class SCardContext : ISCardContext
    {
        public IntPtr Handle { get; private set; }

        public void Establish(SCardScope scope)
        {
            Release();
            var rc = Native.Establish(scope, out var handle);
            // A failure throws a plain Exception holding only the message, where the library
            // throws PCSCException, which also carries the SCardError.
            if (rc != SCardError.Success) throw new Exception(Utils.SCardHelper.StringifyError(rc));
            Handle = handle;
        }

        public string[] GetReaders()
        {
            var rc = Native.ListReaders(Handle, out var readers);
            if (rc != SCardError.Success && rc != SCardError.NoReadersAvailable) throw new Exception(Utils.SCardHelper.StringifyError(rc));
            return readers;
        }

        public void Release()
        {
            if (Handle == IntPtr.Zero) return;
            Native.Release(Handle);
            Handle = IntPtr.Zero;
        }

        public void Dispose() => Release();
    }

    public interface IContextFactory
    {
        ISCardContext Establish(SCardScope scope);
    }

    public class ContextFactory : IContextFactory
    {
        public static IContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope)
        {
            var context = new SCardContext();
            context.Establish(scope);
            return context;
        }
    }

    public interface ISCardReader : IDisposable
    {
        SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
        SCardError Transmit(byte[] sendBuffer, int sendBufferLength, byte[] receiveBuffer, ref int receiveBufferLength);
        SCardError Disconnect(SCardReaderDisposition disconnectExecution);
    }

    public class SCardReader : ISCardReader
    {
        private readonly ISCardContext context;
        private IntPtr card;
        private SCardProtocol activeProtocol;

        public SCardReader(ISCardContext context) => this.context = context;

        public SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            var rc = Native.Connect(context.Handle, readerName, mode, preferredProtocol, out var handle, out var active);
            if (rc == SCardError.Success) { card = handle; activeProtocol = active; }
            return rc;
        }

        public SCardError Transmit(byte[] sendBuffer, int sendBufferLength, byte[] receiveBuffer, ref int receiveBufferLength) =>
            Native.Transmit(card, activeProtocol, sendBuffer, sendBufferLength, receiveBuffer, ref receiveBufferLength);

        public SCardError Disconnect(SCardReaderDisposition disconnectExecution)
        {
            if (card == IntPtr.Zero) return SCardError.InvalidHandle;
            var rc = Native.Disconnect(card, disconnectExecution);
            card = IntPtr.Zero;
            return rc;
        }

        public void Dispose() => Disconnect(SCardReaderDisposition.Leave);
    }
}

namespace PCSC.Utils
{
    public static class SCardHelper
    {
        public static string StringifyError(SCardError error) => Native.Stringify(error);
    }
}
