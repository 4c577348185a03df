using System.Collections.Generic;
using System.IO;
using ValteLin;

namespace Landezo.DeviceCommunication
{
    /// <summary>
    /// One connection to a bus device. Every command goes as a KbusParms through this
    /// connection's queue to KbusHidFactory.CommandHandler, on the handle slot that
    /// KbusHidFactory.GetNextUsbHandle gave.
    /// </summary>
    public abstract class KbusTransmitter
    {
        private readonly TransmissionQueue<KbusParms> _queue;
        private readonly string _path;
        private bool _isOpen;

        protected KbusTransmitter(string path)
        {
            _path = path;
            _queue = new TransmissionQueue<KbusParms>(path);
            _queue.DoWork += KbusHidFactory.CommandHandler;
            _queue.WorkException += KbusHidFactory.CommandExceptionHandler;
        }

        protected byte Handle { get; private set; } = 255;

        /// <summary>
        /// False once closed, or once the device dropped (KBUS_ERROR_INVALID_DEVICE).
        /// </summary>
        public bool IsConnected { get; private set; }

        internal KbusParms Send(ushort address, ushort slot, ushort index, byte[] parameters, bool write)
        {
            var work = new KbusParms(_path, Handle, address, slot, index, parameters) { WriteAccess = write };
            _queue.QueueForWork(work).WaitOne();
            if (work.ReturnCode == KbusTypes.KbusReturnCodes.KBUS_ERROR_INVALID_DEVICE)
            {
                IsConnected = false;
                // CommandHandler has closed the handle and freed its slot already.
                if (KbusHidFactory.DisconnectOnError) _isOpen = false;
            }
            return work;
        }

        /// <summary>
        /// Takes a handle slot and opens the path with the connect key; the slot is given back when
        /// that fails.
        /// </summary>
        protected bool Open(int connectKey)
        {
            Handle = KbusHidFactory.GetNextUsbHandle();
            if (Handle == 255) return false;
            _isOpen = Send(0, (ushort)connectKey, (ushort)connectKey, new byte[0], false).ReturnCode == KbusTypes.KbusReturnCodes.KBUS_SUCCESS;
            if (!_isOpen) KbusHidFactory.FreeUsedHandle(Handle);
            IsConnected = _isOpen;
            return IsConnected;
        }

        /// <summary>
        /// Closes the handle and frees its slot; the queue stays for a new Open.
        /// </summary>
        protected void Close()
        {
            if (_isOpen)
                Send(0, KbusHidFactory.DISCONNECT_KEY, KbusHidFactory.DISCONNECT_KEY, new byte[0], false);
            _isOpen = false;
            IsConnected = false;
        }

        public void Disconnect()
        {
            Close();
            _queue.Stop();
        }
    }

    /// <summary>
    /// A device on a serial port.
    /// </summary>
    public class ComKbusTransmitter : KbusTransmitter
    {
        /// <summary>
        /// Opens the port at once. disconnectOnError becomes KbusHidFactory.DisconnectOnError: the
        /// handle is closed when the device drops. Throws an IOException ending with the port name
        /// when the port cannot be opened.
        /// </summary>
        public ComKbusTransmitter(string comPortName, bool disconnectOnError) : base(comPortName)
        {
            PortName = comPortName;
            KbusHidFactory.DisconnectOnError = disconnectOnError;
            if (!ComConnect())
            {
                Disconnect();
                throw new IOException("Cannot open " + comPortName);
            }
        }

        public string PortName { get; }

        public bool ComConnect()
        {
            return IsConnected || Open(KbusHidFactory.COM_CONNECT_KEY);
        }

        public void ComDisconnect()
        {
            Close();
        }

        public void SetBaudrate(uint baudrate)
        {
            KbusHidFactory.Kbus_u32SetBaudrate(Handle, baudrate);
        }

        public void SetTimeout(ushort timeoutMs)
        {
            KbusHidFactory.Kbus_u32SetKbusTimeout(Handle, timeoutMs);
        }
    }

    /// <summary>
    /// A device on USB, found by Scan.
    /// </summary>
    public class UsbTransmitter : KbusTransmitter
    {
        public UsbTransmitter(string usbPath, string serial, string product, string manufacturer) : base(usbPath)
        {
            UsbSerial = serial;
        }

        public string UsbSerial { get; private set; }

        public static Dictionary<string, HidConnectionInfo> Scan()
        {
            return KbusHidFactory.Scan();
        }

        /// <summary>
        /// Low speed is tried first, then high speed (KbusHidFactory.CommandHandler).
        /// </summary>
        public bool Connect()
        {
            return Open(KbusHidFactory.CONNECT_KEY);
        }
    }
}
