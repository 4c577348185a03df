/*
 * Wraps the native kbus.dll for USB HID and COM links and runs every bus request through
 * CommandHandler, which receives a KbusParms item per call. Scan searches three fixed VID/PID
 * pairs and keeps one shared dictionary keyed by device path in step with what is attached.
 * Reserved slot/index pairs in a request open, open over COM, or close a handle; any other request
 * is sent as a bus command with up to three tries, and the reply bytes and return code are written
 * back into the same KbusParms. TryConnect opens a path at one baud rate and probes it before
 * handing out the handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ValteLin
{
    /// <summary>
    /// kbus.dll Wrapper
    /// </summary>
    internal class KbusHidFactory
    {
        public const uint KBUS_DEVICE_COMMUNICATION_TYPE_COM = 1;
        public const uint KBUS_DEVICE_COMMUNICATION_TYPE_SLAB = 2;
        public const uint KBUS_DEVICE_COMMUNICATION_TYPE_HID = 3;
        public const uint KBUS_DEVICE_COMMUNICATION_TYPE_I2C = 4;
        /// <summary>
        /// CommandHandler's upshift and TryConnect's probes always talk to this bus address, since
        /// nothing else is known about the device when they run.
        /// </summary>
        public const byte KBUS_STARTUP_ADDRESS = 15; /* default: 15, KTEMP: 57 */
        public const ushort KBUS_ACCESS_READ = 0;
        public const ushort KBUS_ACCESS_WRITE = 1;
        /// <summary>
        /// Returned by Kbus_u32Open and TryConnect when no device could be opened; every open in
        /// this class compares against this value rather than zero.
        /// </summary>
        public const uint DEVICE_HANDLE_INVALID = 0xFFFFFFFF;
        /// <summary>
        /// Set by the first InitKbus call so the DLL version is logged only once per process.
        /// </summary>
        private static bool _dllInitialized;

        /////KBUS SLOTS AND STARTUP COMMAND KEYS/////
        public const int COM_CONNECT_KEY = 97;
        /// <summary>
        /// When slot and index both equal one of these three values, CommandHandler treats the
        /// request as connect, COM connect or disconnect instead of sending it on the bus.
        /// </summary>
        public const int CONNECT_KEY = 98;
        public const int DISCONNECT_KEY = 99;

        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kbus_EnableLogging(byte enabled);

        /// <summary>
        /// Returns version of DLL
        /// </summary>
        /// <param name="version">string buffer to be able to return string</param>
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kbus_DllVersion(StringBuilder version);

        /// <summary>
        /// Class returned by factory method
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct HidIdentification
        {
            /// <summary>
            /// VID
            /// </summary>
            public ushort Vid;

            /// <summary>
            /// PID
            /// </summary>
            public ushort Pid;

            /// <summary>
            /// Devicepath
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DevicePath;

            /// <summary>
            /// Manufactuere
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Manufacturer;

            /// <summary>
            /// Product
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Product;

            /// <summary>
            /// Serial number
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string SerialNumber;
        }

        /// <summary>
        /// DLL interface to find HID-Devices
        /// </summary>
        /// <param name="vid">VID (Sili: 0x10C4)</param>
        /// <param name="pid">PID (Old: 0xEA80, New: 0xEA90)</param>
        /// <param name="hidIdentification">Result. For detailed information: search for SLAB_USB_HID_IdentificationTypedef</param>
        /// <returns>0 if succeeded.</returns>
        [DllImport("kbus.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern ushort Kbus_u16FindHidDevices(ushort vid, ushort pid, [In] [Out] HidIdentification[] hidIdentification);

        /// <summary>
        /// Opens the specified device for use.
        /// </summary>
        /// <param name="devicePath">Device path</param>
        /// <param name="comType">Communication type</param>
        /// <returns>Device-Handle</returns>
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Kbus_u32Open(string devicePath, uint comType);

        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ushort Temp(uint handle);

        /// <summary>
        /// Closes a handle
        /// </summary>
        /// <param name="handle">Device-Handle</param>
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kbus_Close(uint handle);

        /// <summary>
        /// Set the communication timeout in milliseconds
        /// </summary>
        /// <param name="handle">Download-Handle</param>
        /// <param name="timeOutMs">TimeOut [ms]</param>
        /// <returns>0 if succeeded.</returns>
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Kbus_u32SetKbusTimeout(uint handle, UInt16 timeOutMs);

        /// <summary>
        /// Sets up Baudrate. Baud of 40000 and 20000 won't work.
        /// 19200 für normale Devices
        /// 100 000 für High Speed Devices.
        /// </summary>
        /// <param name="handle">Download-Handle</param>
        /// <param name="baudrate">Baud (starting at lowest to highest baudrate: 19200 (normal), 100000 (HighSpeed))</param>
        /// <returns>0 if succeeded.</returns>
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Kbus_u32SetBaudrate(uint handle, uint baudrate);

        /// <summary>
        /// Send a command and receive the response
        /// </summary>
        /// <param name="deviceHandle">Kbus handle (see Kbus_u32Open)</param>
        /// <param name="address">Kbus address</param>
        /// <param name="slot">Kbus slot</param>
        /// <param name="index">Kbus index</param>
        /// <param name="u8Access">KBUS_ACCESS_READ or KBUS_ACCESS_WRITE</param>
        /// <param name="dataIn">Array of data to be transmitted</param>
        /// <param name="u16DataInLength">Count of bytes to be transmitted. Don't pass over array bounds!</param>
        /// <param name="dataOut">Out-Buffer. Be able to receive biggest slot (in Bytes).</param>
        /// <param name="u16DataOutLength">max. expected data length in bytes</param>
        /// <param name="dataOutReceived">Count of received bytes</param>
        /// <returns>0 if succeeded.</returns>
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Kbus_u32Command(uint deviceHandle, ushort address, ushort slot, ushort index, ushort u8Access, [MarshalAs(UnmanagedType.LPArray)] byte[] dataIn, ushort u16DataInLength, [MarshalAs(UnmanagedType.LPArray)] byte[] dataOut, ushort u16DataOutLength, [MarshalAs(UnmanagedType.LPArray)] byte[] dataOutReceived);

        /// <summary>
        /// Access to dll version
        /// </summary>
        public static string KbusDllVersion
        {
            get
            {
                // 100-character buffer that the DLL fills with its version text.
                var ver = new StringBuilder(100);
                Kbus_DllVersion(ver);
                return ver.ToString();
            }
        }

        /// <summary>
        /// Ten slots for handle numbers handed out by GetNextUsbHandle; true marks a slot in use.
        /// </summary>
        private static readonly bool[] UsedHandles = new bool[10];
        /// <summary>
        /// Devices found by Scan, keyed by device path. Kept across calls so a device that stays
        /// attached keeps its HidConnectionInfo; Scan returns this same instance, so callers see
        /// later changes to it.
        /// </summary>
        private static readonly Dictionary<string, HidConnectionInfo> CommonList = new Dictionary<string, HidConnectionInfo>();
        /// <summary>
        /// When true, CommandHandler closes and frees a handle whose command returned
        /// KBUS_ERROR_INVALID_DEVICE.
        /// </summary>
        public static bool DisconnectOnError = true;

        internal static byte GetNextUsbHandle()
        {
            // The first free slot wins, e.g. with slots 0 and 1 taken, 2 is marked used and
            // returned. With all ten taken, 255 is returned and nothing is marked.
            for (byte i = 0; i < UsedHandles.Length; i++)
            {
                if (!UsedHandles[i])
                {
                    UsedHandles[i] = true;
                    Trace.TraceInformation("Alloc Handle: " + i);
                    return i;
                }
            }
            Trace.TraceError($"Maximum of {UsedHandles.Length} Kbus handles exceeded.");
            return 255;
        }

        internal static void FreeUsedHandle(uint handle)
        {
            // There is no range check: the handle must be below UsedHandles.Length (10) or the
            // array access throws IndexOutOfRangeException.
            UsedHandles[handle] = false;
            Trace.TraceInformation("Free Handle: " + handle);
        }

        internal static void InitKbus()
        {
            if (!_dllInitialized)
            {
                // Set before the version call, so a later call skips this block even if logging
                // fails.
                _dllInitialized = true;
                var ver = new StringBuilder(100);
                Kbus_DllVersion(ver);
                Trace.TraceInformation(@"kbus.dll initilized, version: " + ver);
            }
        }

        public static Dictionary<string, HidConnectionInfo> Scan()
        {
            // Ensures the DLL version has been logged before the first native search.
            InitKbus();
            try
            {
                var allOpenList = new List<string>();

                // Each VID/PID pair is searched in turn, and the paths found for all three are
                // merged into one list.
                foreach (ushort[] ids in new[] { new[] { (ushort)KbusTypes.Vids.SILILABS_VID, (ushort)KbusTypes.Pids.SILILABS_PID }, new[] { (ushort)KbusTypes.Vids.CALVINO_VID, (ushort)KbusTypes.Pids.CALVINO_K2_PID }, new[] { (ushort)KbusTypes.Vids.EH_VID, (ushort)KbusTypes.Pids.EH_PID } })
                {
                    // Room for 100 results per pair; the DLL fills entries from the start and
                    // returns how many it found.
                    var hidids = new HidIdentification[100];
                    // A count of 0 skips to the next pair; otherwise only the first count entries
                    // are read.
                    var nofound = Kbus_u16FindHidDevices(ids[0], ids[1], hidids);
                    if (nofound == 0)
                    {
                        continue;
                    }

                    for (var i = 0; i < nofound; i++)
                    {
                        var foundid = hidids[i];
                        allOpenList.Add(foundid.DevicePath);
                        // Only paths not yet known get a new HidConnectionInfo, so repeated scans
                        // do not replace existing entries.
                        if (!CommonList.ContainsKey(foundid.DevicePath)) CommonList.Add(foundid.DevicePath, new HidConnectionInfo(foundid));
                    }
                }

                // Iterates a copy because removing from a dictionary while enumerating it throws;
                // each entry whose path was not found in this scan is removed.
                foreach (var conn in new List<KeyValuePair<string, HidConnectionInfo>>(CommonList))
                {
                    if (!allOpenList.Contains(conn.Key)) CommonList.Remove(conn.Key);
                }
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught; the dictionary is then returned as it
                // stood when the error occurred.
                Trace.TraceWarning(ex.Message);
            }

            return CommonList;
        }

        /// <summary>
        /// Handles one queued KbusParms. ReturnCode is first set to success and then replaced by
        /// the outcome; reply bytes go to OutParms. The reserved slot/index pairs are checked first
        /// and return early, so they never reach the bus command below.
        /// </summary>
        public static void CommandHandler(object sender, TransmissionQueueEventArgs<KbusParms> eventArgs)
        {
            var handle = eventArgs.Work.UsbHandle;
            var path = eventArgs.Work.UsbPath;
            var address = eventArgs.Work.Address;
            var slot = eventArgs.Work.Slot;
            var index = eventArgs.Work.Index;
            var inParms = eventArgs.Work.InParms;
            // The native access code is 1 for write and 0 for read, the same values as
            // KBUS_ACCESS_WRITE and KBUS_ACCESS_READ.
            var access = (byte)(eventArgs.Work.WriteAccess ? 1 : 0);
            ushort realLength;
            var customAccess = false;
            // Send and receive buffers are 500 bytes each, so InParms must not be longer than 500
            // bytes for the copy loop below.
            var dataBuffer = new byte[500];
            byte[] dataBufferReceived = new byte[500];
            // The DLL writes the received byte count here as two bytes.
            byte[] sizeBufferReceived = new byte[2];

            eventArgs.Work.ReturnCode = KbusTypes.KbusReturnCodes.KBUS_SUCCESS;
            // Closes the native handle and marks its slot free; ReturnCode stays at success.
            if (slot == DISCONNECT_KEY && index == DISCONNECT_KEY)
            {
                Trace.WriteLine(string.Format("disconnect from handle {0}, path: {1}, Thread: {2}", handle, path, Thread.CurrentThread.ManagedThreadId));
                Kbus_Close(handle);
                FreeUsedHandle(handle);
                return;
            }
            if (slot == CONNECT_KEY && index == CONNECT_KEY)
            {
                Trace.WriteLine(string.Format("connect to path {0}, Thread: {1}", path, Thread.CurrentThread.ManagedThreadId));
                // Low speed is tried first; only when that fails is high speed tried directly,
                // without an upshift attempt.
                handle = TryConnect(path, KbusTypes.KbusSpeeds.LOW_SPEED); //always start with low baudrate for compatibility for other NKs.
                if (handle == DEVICE_HANDLE_INVALID)
                {
                    handle = TryConnect(path, KbusTypes.KbusSpeeds.HIGH_SPEED);
                }
                else
                {//device connected
                    Trace.WriteLine("Trying Upshift to high-speed");
                    //Upshift to high speed
                    dataBuffer = BitConverter.GetBytes((int)KbusTypes.KbusSpeeds.HIGH_SPEED);
                    // Writes the high-speed value as four bytes to slot 1, index 200 at the
                    // startup address, then reads that slot back; only the read's return code is
                    // kept in upshiftRet.
                    var upshiftRet = Kbus_u32Command(handle, KBUS_STARTUP_ADDRESS, 0x01, 200, KBUS_ACCESS_WRITE, dataBuffer, (ushort)dataBuffer.Length, dataBufferReceived, (ushort)dataBufferReceived.Length, sizeBufferReceived);
                        // Cleared before the read so no leftover bytes are sent; the read also
                        // passes a data length of 0.
                        Array.Clear(dataBuffer, 0, dataBuffer.Length);
                     upshiftRet = Kbus_u32Command(handle, KBUS_STARTUP_ADDRESS, 0x01, 200, KBUS_ACCESS_READ, dataBuffer, 0, dataBufferReceived, (ushort)dataBufferReceived.Length, sizeBufferReceived);
                    // The baud rate the device answers at low speed; 0 when it does not answer.
                    int reduced =BitConverter.ToInt32(dataBufferReceived,0);
                    // A positive value or an unknown-slot error keeps low speed. Any other
                    // result closes the handle and reconnects at high speed.
                    if ((reduced > 0)||(upshiftRet == (uint)KbusTypes.KbusReturnCodes.KBUS_ERROR_UNKNOWN_SLOT_INDEX))
                    {
                        // A device that does not answer with high speed stays in low speed.
                        if (reduced != (int)KbusTypes.KbusSpeeds.HIGH_SPEED) { Trace.WriteLine("Upshift impossible, keeping low-speed."); }
                    }
                    else { Trace.WriteLine("Upshift completed."); Kbus_Close(handle);  handle = TryConnect(path, KbusTypes.KbusSpeeds.HIGH_SPEED);} 
                }
                // Reports KBUS_ERROR_INVALID_DEVICE when the final connect attempt, including the
                // high-speed reconnect after an upshift, gave no handle.
                eventArgs.Work.ReturnCode = handle == DEVICE_HANDLE_INVALID ? KbusTypes.KbusReturnCodes.KBUS_ERROR_INVALID_DEVICE : KbusTypes.KbusReturnCodes.KBUS_SUCCESS;
                // USB links get a 2000 ms timeout, compared with 500 ms for COM links below.
                if (eventArgs.Work.ReturnCode == KbusTypes.KbusReturnCodes.KBUS_SUCCESS) Kbus_u32SetKbusTimeout(handle, 2000);
                return;
            }
            if (slot == COM_CONNECT_KEY && index == COM_CONNECT_KEY)
            {
                Trace.WriteLine(string.Format("connect to handle {0}, path: {1}, Thread: {2}", handle, path, Thread.CurrentThread.ManagedThreadId));
                // COM links are opened and set straight to low speed with no probe, so success
                // here only means the port opened.
                handle = Kbus_u32Open(path, KBUS_DEVICE_COMMUNICATION_TYPE_COM);
                eventArgs.Work.ReturnCode = handle == DEVICE_HANDLE_INVALID ? KbusTypes.KbusReturnCodes.KBUS_ERROR_INVALID_DEVICE : KbusTypes.KbusReturnCodes.KBUS_SUCCESS;
                if (eventArgs.Work.ReturnCode == KbusTypes.KbusReturnCodes.KBUS_SUCCESS)
                {
                    Kbus_u32SetBaudrate(handle, (uint)KbusTypes.KbusSpeeds.LOW_SPEED);
                    Kbus_u32SetKbusTimeout(handle, 500);
                }
                return;
            }

            // The request length comes from InParms; an empty array sends no data and leaves the
            // access code unchanged.
            realLength = (ushort)inParms.Length;
            if (realLength > 0)
            {
                {
                    for (var i = 0; i < realLength; i++) dataBuffer[i] = inParms[i];
                    // For these slot 1 indexes the second input byte decides: 0 switches to the
                    // custom access code. InParms needs at least two bytes here, or the indexing
                    // throws.
                    if ((slot == 1 && index == 0xD3) || (slot == 1 && index == 0x0B) || (slot == 1 && index == 0x6A) || (slot == 1 && index == 0x6B))
                    {
                        customAccess = inParms[1] == 0;
                    }
                    // Slot 0xF0, index 0x58 always uses the custom access code when input data is
                    // present.
                    if (slot == 0xF0 && index == 0x58) customAccess = true;
                    access = (byte)(customAccess ? 0x35 : access);
                }
            }

            uint ret = 0;
            // Up to three attempts, with 200 ms of sleep after each non-zero return. An exception
            // is logged and counts as KBUS_ERROR_READ, and the loop moves to the next attempt
            // without sleeping.
            for (var x = 0; x < 3; x++)
            {
                try
                {
                    if (x > 0) Trace.WriteLine(string.Format("Retrying ({2}) slot: {0}, index: {1}", slot, index, x));
                    ret = Kbus_u32Command(handle, address, slot, index, access, dataBuffer, realLength, dataBufferReceived, (ushort)dataBufferReceived.Length, sizeBufferReceived);
                    if (ret == 0)
                    {
                        break;
                    }
                    Thread.Sleep(200);
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.GetType() + ":" + e.Message);
                    eventArgs.Work.OutParms = new byte[] { 0xFF, 0x00, 0xFF };
                    ret = (uint)KbusTypes.KbusReturnCodes.KBUS_ERROR_READ;
                }
            }

            // The last attempt's code is what gets reported, e.g. fail, fail, success gives
            // KBUS_SUCCESS; OutParms is reset to empty before any reply is copied.
            eventArgs.Work.ReturnCode = (KbusTypes.KbusReturnCodes)ret;
            eventArgs.Work.OutParms = new byte[0];
            if (ret == 0)
            {
                // The received size is two bytes, low byte first. A size of 0 leaves OutParms empty.
                var estimatedBytes = BitConverter.ToUInt16(sizeBufferReceived, 0);

                if (estimatedBytes == 0)
                {
                    if (sizeBufferReceived[0] > 0) estimatedBytes = sizeBufferReceived[0];
                    else return;
                }

                // Copies only the reported count from the start of the receive buffer, e.g. size
                // bytes {0x05, 0x00} give a 5-byte OutParms.
                var outResult = new byte[estimatedBytes];
                for (var i = 0; i < estimatedBytes; i++) outResult[i] = dataBufferReceived[i];
                eventArgs.Work.OutParms = outResult;
            }
            else
            {
                Trace.TraceError($"kbus_write (handle={handle}, address={address}, slot={slot}, index={index}) returned error: {(KbusTypes.KbusReturnCodes)ret:g}.");
                
                // Only KBUS_ERROR_INVALID_DEVICE can close the handle; other errors leave it open
                // for later requests.
                if (ret == (uint)KbusTypes.KbusReturnCodes.KBUS_ERROR_INVALID_DEVICE)//device unplugged
                {
                    if (DisconnectOnError)
                    {
                        Kbus_Close(handle);
                        FreeUsedHandle(handle);
                        Trace.WriteLine("device disconnected because of command error.");
                    }
                }
            }
        }

        public static void CommandExceptionHandler(object sender, TransmissionQueueExceptionEventArgs args)
        {
            // Only logs the exception message; the request item itself is not changed here.
            Trace.TraceError(@"Exception during CommandExecution (Queue): " + args.Exception.Message);
        }

        /// <summary>
        /// check if device with path and speed is reachable.
        /// </summary>
        /// <param name="path">device path</param>
        /// <param name="speed">communication speed</param>
        /// <returns></returns>
        public static uint TryConnect(string path, KbusTypes.KbusSpeeds speed)
        {
            uint handle, ret;
            ushort slot, index;
            byte[] indata;
            ushort indataLen;
            byte[] outdata, sizeOut;

            try
            {
                Trace.WriteLine($"USB TryConnect - path:{path}, speed: {speed}.");
                // Opened as the SLAB communication type, and the baud rate is set before any probe
                // is sent.
                handle = Kbus_u32Open(path, KBUS_DEVICE_COMMUNICATION_TYPE_SLAB);
                if (handle == DEVICE_HANDLE_INVALID)
                {
                    Trace.TraceError("Kbus open failed.");
                    return DEVICE_HANDLE_INVALID;
                }
                Kbus_u32SetBaudrate(handle, (uint)speed);
                //try to connect to wanted baudrate (19200 or 100'000)
                indata = new byte[500];
                indataLen = 0;
                outdata = new byte[500];
                sizeOut = new byte[2];
                // The probe reads slot 0xF0, index 0 with no input data; if that fails, slot 1,
                // index 0 is tried. A success on either means a device answered at this speed.
                slot = 0xF0;
                index = 0x00;
                ret = Kbus_u32Command(handle, KBUS_STARTUP_ADDRESS, slot, index, KBUS_ACCESS_READ, indata, indataLen, outdata, (ushort)outdata.Length, sizeOut);
                if (ret != 0)
                {
                    slot = 0x01;
                    index = 0x00;
                    ret = Kbus_u32Command(handle, KBUS_STARTUP_ADDRESS, slot, index, KBUS_ACCESS_READ, indata, indataLen, outdata, (ushort)outdata.Length, sizeOut);
                }
                if (ret == 0)
                {
                        Trace.WriteLine("USB TryConnect: success.");
                        return handle;
                }

                Trace.WriteLine("USB TryConnect: failed.");
                // Closed on failure, so a caller only ever receives a handle that answered a
                // probe.
                Kbus_Close(handle);
                return DEVICE_HANDLE_INVALID;
            }
            catch (Exception e)
            {
                Trace.TraceError(e.GetType() + ":" + e.Message + "\n" + e.StackTrace);
            }
            return DEVICE_HANDLE_INVALID;
        }
    }
}
