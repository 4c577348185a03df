/*
 * Carries one bus request and its result through the transmission queue to CommandHandler. Path,
 * handle, address, slot, index and input bytes are fixed at construction; the caller sets
 * WriteAccess, and OutParms, ReturnCode and Exception are filled in during processing.
 */
using System;

namespace ValteLin
{
    public class KbusParms
    {
        public KbusParms(string path, byte handle, ushort address, ushort slot, ushort index, byte[] inParms)
        {
            UsbPath = path;
            UsbHandle = handle;
            Address = address;
            Slot = slot;
            Index = index;
            InParms = inParms;
        }

        public string UsbPath { get; private set; }
        public uint UsbHandle { get; private set; }
        public ushort Address { get; private set; }
        public ushort Slot { get; private set; }
        public ushort Index { get; private set; }
        public byte[] InParms { get; private set; }
        public bool WriteAccess { get; set; }
        public byte[] OutParms { get; set; }
        public KbusTypes.KbusReturnCodes ReturnCode { get; set; }
        public Exception Exception { get; set; }
    }
}
