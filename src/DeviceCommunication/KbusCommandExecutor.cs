using System.Diagnostics;
using ValteLin;

namespace Landezo.DeviceCommunication
{
    public static class KbusCommandExecutor
    {
        /// <summary>
        /// Sends the named command and waits for the reply. An unknown name, a transmitter that is
        /// not connected, or an unknown slot or index on the device throw CommandException; any
        /// other failure gives an error result.
        /// </summary>
        public static KbusCommandResult Exec(KbusTransmitter transmitter, ushort address, string commandName, byte[] parameters, bool write)
        {
            var command = KbusCommandList.Set?.Get(commandName);
            if (command == null)
                throw new CommandException("Unknown command: " + commandName);
            if (!transmitter.IsConnected)
                throw new CommandException(commandName + ": not connected.");

            var work = transmitter.Send(address, command.Slot, command.Index, parameters, write);
            if (work.ReturnCode == KbusTypes.KbusReturnCodes.KBUS_ERROR_UNKNOWN_SLOT_INDEX)
                throw new CommandException(commandName + ": unknown slot/index.");
            if (work.ReturnCode != KbusTypes.KbusReturnCodes.KBUS_SUCCESS || work.Exception != null)
            {
                Trace.TraceWarning("{0} failed: {1}", commandName, work.ReturnCode);
                return new KbusCommandResult(true, commandName);
            }
            return BuildKbusCommandResult(work.OutParms, commandName);
        }

        /// <summary>
        /// Reads the given bytes as the reply of the named command.
        /// </summary>
        public static KbusCommandResult BuildKbusCommandResult(byte[] rawData, string commandName)
        {
            return new KbusCommandResult(false, commandName) { RawData = rawData };
        }
    }
}
