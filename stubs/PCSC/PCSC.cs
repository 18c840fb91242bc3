// Stand-in for the pcsc-sharp package (no registry here serves it): the members Nfc.Reader.Pcsc calls, in the forms
// it calls them, over the simulated ACS reader of SimReader.cs instead of a PC/SC service.
using PCSC.Exceptions;

namespace PCSC
{
    public enum SCardScope { System = 2 }

    public enum SCardShareMode { Shared = 2, Direct = 3 }

    [Flags]
    public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Any = T0 | T1 }

    public enum SCardReaderDisposition { Leave = 0, Reset = 1 }

    [Flags]
    public enum SCRState { Empty = 0x10, Present = 0x20, Mute = 0x200 }

    public enum SCardError
    {
        UnknownReader = unchecked((int)0x80100009),
        NoSmartcard = unchecked((int)0x8010000C),
        UnsupportedFeature = unchecked((int)0x80100022),
        RemovedCard = unchecked((int)0x80100069),
    }

    public enum SCardAttribute
    {
        VendorName = 0x10100, VendorIfdType = 0x10101, VendorIfdVersion = 0x10102, VendorIfdSerialNo = 0x10103,
        ChannelId = 0x20110, MaxInput = 0x7A007, CurrentProtocolType = 0x80201, AtrString = 0x90303,
        DeviceFriendlyName = 0x7FFF0003, DeviceSystemName = 0x7FFF0004,
    }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
        SCardReaderState GetReaderStatus(string readerName);
    }

    public interface ICardReader : IDisposable
    {
        SCardProtocol Protocol { get; }
        int Transmit(byte[] sendBuffer, byte[] receiveBuffer);
        int Control(nint controlCode, byte[] sendBuffer, byte[] receiveBuffer);
        void Reconnect(SCardShareMode mode, SCardProtocol preferredProtocol, SCardReaderDisposition initialExecution);
        void Disconnect(SCardReaderDisposition disconnectExecution);
        ReaderStatus GetStatus();
        byte[] GetAttrib(SCardAttribute attributeId);
    }

    public sealed class ContextFactory
    {
        public static ContextFactory Instance { get; } = new();

        public ISCardContext Establish(SCardScope scope) => new SimContext();
    }

    public sealed class SCardReaderState : IDisposable
    {
        public SCRState EventState { get; init; }
        public byte[] Atr { get; init; } = [];
        public int CardChangeEventCnt { get; init; }
        public void Dispose() { }
    }

    public sealed class ReaderStatus(byte[] atr)
    {
        public byte[] GetAtr() => atr;
    }

    internal sealed class SimContext : ISCardContext
    {
        public string[] GetReaders() => SimReader.Exists ? [SimReader.Name] : [];

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            lock (SimReader.Gate)
            {
                SimReader.Check(readerName);
                var tag = SimReader.Current();
                tag?.Select();
                return mode == SCardShareMode.Direct ? new SimCard(tag, SCardProtocol.Unset)
                    : new SimCard(tag ?? throw new PCSCException(SCardError.NoSmartcard), SCardProtocol.T1);
            }
        }

        public SCardReaderState GetReaderStatus(string readerName)
        {
            lock (SimReader.Gate)
            {
                SimReader.Check(readerName);
                var tag = SimReader.Current();
                return new() { EventState = tag is null ? SCRState.Empty : SCRState.Present, Atr = tag?.Atr ?? [], CardChangeEventCnt = SimReader.Changes };
            }
        }

        public void Dispose() { }
    }

    /// <summary>A connection to the simulated reader, bound to the tag that was in the field when it was made.</summary>
    internal sealed class SimCard(SimTag? tag, SCardProtocol protocol) : ICardReader
    {
        public SCardProtocol Protocol => protocol;

        private SimTag Tag() => SimReader.Current() is { } t && t == tag ? t
            : throw new PCSCException(tag is null ? SCardError.NoSmartcard : SCardError.RemovedCard);

        public int Transmit(byte[] sendBuffer, byte[] receiveBuffer)
        {
            lock (SimReader.Gate)
            {
                return Copy(Tag().Apdu(sendBuffer), receiveBuffer);
            }
        }

        /// <summary>ACS escape commands (SCARD_CTL_CODE(3500)): buzzer and firmware version, answered E1 00 00 00 len data.</summary>
        public int Control(nint controlCode, byte[] sendBuffer, byte[] receiveBuffer)
        {
            byte[] data = controlCode != SimReader.EscapeCode ? throw new PCSCException(SCardError.UnsupportedFeature) : sendBuffer switch
            {
                [0xE0, 0x00, 0x00, 0x28, 0x03, _, _, _] => [0x00],
                [0xE0, 0x00, 0x00, 0x18, 0x00] => "ACR1552U"u8.ToArray(),
                _ => throw new PCSCException(SCardError.UnsupportedFeature),
            };
            return Copy([0xE1, 0x00, 0x00, 0x00, (byte)data.Length, .. data], receiveBuffer);
        }

        public void Reconnect(SCardShareMode mode, SCardProtocol preferredProtocol, SCardReaderDisposition initialExecution)
        {
            lock (SimReader.Gate)
            {
                var t = Tag();
                if (initialExecution == SCardReaderDisposition.Reset) t.PowerOn();
            }
        }

        public void Disconnect(SCardReaderDisposition disconnectExecution)
        {
            lock (SimReader.Gate)
            {
                if (disconnectExecution == SCardReaderDisposition.Reset && tag != null && SimReader.Current() == tag) tag.PowerOn();
            }
        }

        public ReaderStatus GetStatus()
        {
            lock (SimReader.Gate)
            {
                return new(Tag().Atr);
            }
        }

        public byte[] GetAttrib(SCardAttribute attributeId) => attributeId switch
        {
            SCardAttribute.VendorName => "ACS"u8.ToArray(),
            SCardAttribute.VendorIfdType => "ACR1552U"u8.ToArray(),
            SCardAttribute.DeviceFriendlyName or SCardAttribute.DeviceSystemName => System.Text.Encoding.ASCII.GetBytes(SimReader.Name),
            SCardAttribute.CurrentProtocolType => BitConverter.GetBytes((int)protocol),
            SCardAttribute.AtrString => GetStatus().GetAtr(),
            _ => throw new PCSCException(SCardError.UnsupportedFeature),
        };

        private static int Copy(byte[] reply, byte[] receiveBuffer)
        {
            reply.CopyTo(receiveBuffer, 0);
            return reply.Length;
        }

        public void Dispose() { }
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException(SCardError error) : Exception($"PC/SC error {error} (0x{(int)error:X8})")
    {
        public SCardError SCardError { get; } = error;
    }
}
