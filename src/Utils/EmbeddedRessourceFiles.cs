/*
 * Copies embedded resources of the entry assembly to disk, and supplies assemblies bundled as
 * embedded resources when the runtime cannot resolve them. Load writes one resource into the
 * temporary directory. AssemblyResolve has the shape of an AppDomain.AssemblyResolve handler.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Diagnostics;

namespace ValteLin.Utils
{
    public class EmbeddedRessourceFiles
    {
        public static void Load(string prefix, string resFileName)
        {
            // The prefix is cut from the resource name to form the file name: prefix
            // "ValteLin.Res." and resource "ValteLin.Res.tool.dll" give "tool.dll" under
            // App.TempDir.
            var destFileName = resFileName.Replace(prefix, "");
            var destFilePath = App.TempDir + destFileName;
            var thisExe = Assembly.GetEntryAssembly();
            using (Stream stream = thisExe.GetManifestResourceStream(resFileName))
            {
                // A missing resource writes nothing and reports nothing; an existing file of the
                // same name is overwritten.
                if (stream != null)
                {
                    var file = new BinaryReader(stream).ReadBytes((int) stream.Length);
                    try
                    {
                        Trace.WriteLine(destFilePath);
                        File.WriteAllBytes(destFilePath, file);
                    }
                    catch (IOException ex)
                    {
                        Trace.TraceError(ex.ToString()); // yet other file access error, report it
                    }
                }
            }
        }

        /// <summary>
        /// Resolves assemblies bundled as resources named "ValteLin.DLLs.&lt;simple name&gt;.dll".
        /// </summary>
        public static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name;

            // A full name such as "Foo, Culture=neutral" becomes "Foo".
            if (args.Name.Contains(","))
                name = args.Name.Substring(0, args.Name.IndexOf(','));
            else
                name = args.Name.Replace(".dll", "");

            if (name.EndsWith("_resources"))
                return null;

            var thisExe = Assembly.GetEntryAssembly();
            var resourceName = "ValteLin.DLLs." + name + ".dll";

            using (var stream = thisExe.GetManifestResourceStream(resourceName))
            {
                // Returning null tells the runtime that this handler cannot supply the assembly.
                if (stream == null) return null;

                var block = new BinaryReader(stream).ReadBytes((int) stream.Length);
                return Assembly.Load(block);
            }
        }
    }
}
