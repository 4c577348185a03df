using System.Text;
using System.Runtime.InteropServices;
using static ValteLin.Types.KBusFlasherTypes;

namespace ValteLin.Types
{
    /// <summary>
    /// KbusFlasher.dll Wrapper
    /// </summary>
    internal class KbusFlasher
    {
        [DllImport("KbusFlasher.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void KBF_DllVersion(StringBuilder version);

        /// <summary>
        /// Opens the serial port COM&lt;port&gt; at the given baud rate; -1 keeps the default for
        /// the last two arguments.
        /// </summary>
        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_OpenRSDevice(int port, int baudrate, int parity, int stopBits);

        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_HIDGetNumDevices(out uint numDevices);

        [DllImport("KbusFlasher.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_HIDScanPathNumDevice(uint index, out ushort vid, out ushort pid, StringBuilder pathName);

        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_OpenHIDDevice(uint index, int baudrate);

        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_HIDSetBaudrate(int baudrate);

        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_MakeResetGoToBootloader();

        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_MakeReset();

        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_CloseFlashUpdate();

        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_UpdateEnde();

        /// <summary>
        /// Writes one 32-bit value to slot and index; commType 1 is KBusHID.
        /// </summary>
        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_KBusWriteLongword(byte slot, byte index, uint value, byte commType, byte[] response);

        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_KBusWritePTA(byte p, byte t, byte a, byte[] response);

        /// <summary>
        /// Keeps the 80-byte ident and update info blocks that the next load and flash use.
        /// </summary>
        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_SetUpdateInfo(int identVersion, byte[] identBlock, byte[] updateInfoBlock);

        /// <summary>
        /// Loads the HEX file within the blocks of the update info block and hands back the 80
        /// bytes found at IdentBlockAdr.
        /// </summary>
        [DllImport("KbusFlasher.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_LoadHexFile(StringBuilder hexFilePath, byte[] identBlock);

        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_StartFlashUpdate(int flags);

        /// <summary>
        /// currentAction is one of the KBF_STATUS_* codes; totalTime is the remaining time in
        /// seconds.
        /// </summary>
        [DllImport("KbusFlasher.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode KBF_GetUpdateStatus(out int currentAction, out uint totalPages, out uint currentPages, out uint sections, out int totalTime);

        public static string KbfVersion
        {
            get
            {
                var version = new StringBuilder(100);
                KBF_DllVersion(version);
                return version.ToString();
            }
        }
    }
}
