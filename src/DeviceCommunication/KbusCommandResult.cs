using System;
using System.Linq;
using System.Text;

namespace Landezo.DeviceCommunication
{
    /// <summary>
    /// The reply to one command, read with the fields that KbusCommandList gives that command.
    /// </summary>
    public class KbusCommandResult
    {
        public KbusCommandResult(bool isErrorResult, string commandName)
        {
            IsErrorResult = isErrorResult;
            CommandName = commandName;
            RawData = new byte[0];
        }

        public bool IsErrorResult { get; set; }
        public string CommandName { get; private set; }
        public byte[] RawData { get; internal set; }

        /// <summary>
        /// "" for an error result, a field the command does not have, or a field beyond RawData.
        /// </summary>
        public string GetValueAsAscii(string fieldName)
        {
            var command = KbusCommandList.Set?.Get(CommandName);
            int[] field = null;
            if (IsErrorResult || command == null || !command.Fields.TryGetValue(fieldName, out field) || field[0] + field[1] > RawData.Length)
                return "";
            return Encoding.ASCII.GetString(RawData, field[0], field[1]).TrimEnd('\0');
        }

        /// <summary>
        /// The field's text; six digits are dotted in pairs, 010002 gives 01.00.02.
        /// </summary>
        public string GetValueAsVersion(string fieldName)
        {
            var text = GetValueAsAscii(fieldName);
            return text.Length == 6 && text.All(char.IsDigit) ? ValteLin.StorageCard.Management.DottedVersion(text) : text;
        }
    }

    public class CommandException : Exception
    {
        public CommandException(string message) : base(message)
        {
        }
    }
}
