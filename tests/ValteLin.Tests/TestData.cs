using System;
using System.IO;
using System.Reflection;
using Landezo.DeviceCommunication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValteLin.Tests
{
    /// <summary>
    /// Small inputs the tests make in a temp folder: the embedded command list, device folders for
    /// the native stand-ins, HEX files.
    /// </summary>
    internal static class TestData
    {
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
    }
}
