using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Landezo.DeviceCommunication
{
    /// <summary>
    /// The bus commands by name, read from KbusCommands.xml: slot, index and the fields of the
    /// reply.
    /// </summary>
    public class KbusCommandList
    {
        /// <summary>
        /// The list that KbusCommandExecutor uses.
        /// </summary>
        public static KbusCommandList Set { get; set; }

        private readonly Dictionary<string, KbusCommand> _commands;

        public KbusCommandList(string path)
        {
            _commands = XDocument.Load(path).Root.Elements("Command").Select(c => new KbusCommand
            {
                Name = (string)c.Attribute("Name"),
                Slot = (ushort)(int)c.Attribute("Slot"),
                Index = (ushort)(int)c.Attribute("Index"),
                Fields = c.Elements("Field").ToDictionary(f => (string)f.Attribute("Name"), f => new[] { (int)f.Attribute("Offset"), (int)f.Attribute("Length") })
            }).ToDictionary(c => c.Name);
        }

        /// <summary>
        /// Null for a name the list does not hold.
        /// </summary>
        internal KbusCommand Get(string name)
        {
            return name != null && _commands.TryGetValue(name, out var command) ? command : null;
        }
    }

    internal class KbusCommand
    {
        public string Name;
        public ushort Slot;
        public ushort Index;
        /// <summary>
        /// Offset and length of each reply field.
        /// </summary>
        public Dictionary<string, int[]> Fields;
    }
}
