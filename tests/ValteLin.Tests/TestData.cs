using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Landezo.DeviceCommunication;
using ValteLin.DeviceTypes;
using ValteLin.Models;
using ValteLin.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValteLin.Tests
{
    /// <summary>
    /// Small inputs the tests make in a temp folder (the embedded command list, device folders for
    /// the native stand-ins, HEX files), and the model driven as MainWindow drives it.
    /// </summary>
    internal static class TestData
    {
        public static FirmwareUpgradeModel Model => FirmwareUpgradeModel.Instance;

        /// <summary>
        /// Loads the command list that App extracts, as App does.
        /// </summary>
        public static void LoadCommandList()
        {
            if (KbusCommandList.Set != null) return;
            var path = NewFolder() + "KbusCommands.xml";
            using (var stream = typeof(App).Assembly.GetManifestResourceStream("ValteLin.DLLs.KbusCommands.xml"))
            using (var file = File.Create(path))
                stream.CopyTo(file);
            KbusCommandList.Set = new KbusCommandList(path);
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "ValteLinTests", Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A new, empty bus: the folder the native stand-ins take their devices from.
        /// </summary>
        public static void NewBus()
        {
            LoadCommandList();
            Environment.SetEnvironmentVariable("VALTELIN_DEVICES", NewFolder());
        }

        /// <summary>
        /// A device folder; hid gives hid.txt for a USB device or card.
        /// </summary>
        public static string Device(string name, string hid = null)
        {
            var folder = Path.Combine(Environment.GetEnvironmentVariable("VALTELIN_DEVICES"), name);
            Directory.CreateDirectory(folder);
            if (hid != null) File.WriteAllText(Path.Combine(folder, "hid.txt"), hid.Replace(" ", "\n").Replace("_", " "));
            return folder;
        }

        /// <summary>
        /// A firmware part of a device at PTA p_t_a, with its update info block where given.
        /// </summary>
        public static void Part(string device, string pta, byte[] ident, byte[] updateInfo = null)
        {
            File.WriteAllBytes(Path.Combine(device, "ident_" + pta + ".bin"), ident);
            if (updateInfo != null) File.WriteAllBytes(Path.Combine(device, "update_" + pta + ".bin"), updateInfo);
        }

        /// <summary>
        /// An 80-byte ident block: version at 1, the type at 8 (six characters: old layout, at 10),
        /// build at 54.
        /// </summary>
        public static byte[] Ident(string type, string version, string build)
        {
            var head = type.Length == 6 ? "V" + version + " B " + type : "V" + version + " " + type;
            return Encoding.ASCII.GetBytes((head + "TEST FIRMWARE").PadRight(54) + build.PadRight(26));
        }

        /// <summary>
        /// An Intel HEX file: the ident block at address, followed by size bytes of data.
        /// </summary>
        public static string Hex(string name, uint address, byte[] ident, int size = 1000)
        {
            var data = ident.Concat(Enumerable.Range(0, size).Select(i => (byte)(i % 251))).ToArray();
            var hex = new StringBuilder();
            uint upper = uint.MaxValue;
            for (var i = 0; i < data.Length; i += 16)
            {
                var at = address + (uint)i;
                if (at >> 16 != upper)
                {
                    upper = at >> 16;
                    hex.AppendLine(Record(4, 0, new[] { (byte)(upper >> 8), (byte)upper }));
                }
                hex.AppendLine(Record(0, (ushort)at, data.Skip(i).Take(16).ToArray()));
            }
            hex.AppendLine(Record(1, 0, new byte[0]));
            var path = NewFolder() + name;
            File.WriteAllText(path, hex.ToString());
            return path;
        }

        private static string Record(byte type, ushort address, byte[] data)
        {
            var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
            return ":" + BitConverter.ToString(bytes).Replace("-", "") + ((byte)-bytes.Sum(b => b)).ToString("X2");
        }

        public static T Type<T>() where T : AbstractDeviceType
        {
            return Model.DeviceTypeList.OfType<T>().First();
        }

        /// <summary>
        /// Chooses the type (and port) as MainWindow does: each change calls ReScan.
        /// </summary>
        public static void Select(AbstractDeviceType type, string port = null)
        {
            Model.StartHandler();
            Model.ReScan(true);
            Model.SelectedMainwareFile = null;
            Model.SelectedFiles = null;
            Model.SelectedDeviceType = type;
            Model.ReScan(true);
            if (port != null)
            {
                Model.SelectedComPort = new ComPortObject { Name = port };
                Model.ReScan(false);
            }
            // The handler shows its step anew on its next pass.
            Model.CurrentStep = "";
        }

        public static void WaitFor(Func<bool> condition, string what, int ms = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms)
                    throw new TimeoutException(what + ", step " + Model.CurrentStep + ", error " + Model.ErrorId);
                Thread.Sleep(20);
            }
        }

        public static void WaitForStep(string step)
        {
            WaitFor(() => Model.CurrentStep == step, "waiting for " + step);
        }
    }
}
