/*
 * Trace listener that prefixes each line with a timestamp, a severity tag and the calling method,
 * writing either to a supplied writer or to a file path. The single-argument WriteLine infers the
 * severity from the call stack and hands off to the two-argument WriteLine, which builds the line.
 * Write strips the process-name header that Trace's severity methods send first. In path mode the
 * file is reopened in append mode for each entry and closed again afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ValteLin.Utils
{
    internal class CustomTextWriterTraceListener : TextWriterTraceListener
    {
        private static readonly string ProcessName = Process.GetCurrentProcess().MainModule.ModuleName;

        private string _path;

        public CustomTextWriterTraceListener(TextWriter writer) : base(writer)
        {
        }

        /// <summary>
        /// In path mode Writer stays null here and is opened per entry in WriteLine, and only when
        /// the file already exists.
        /// </summary>
        public CustomTextWriterTraceListener(string path)
        {
            _path = path;
        }

        public override void Write(string message)
        {
            // Trace.TraceError and its siblings first send a header such as "<process> Error: 0 :
            // " through Write; removing it leaves only the message text.
            message = message.Replace($"{ProcessName} Error: 0 : ", "");
            message = message.Replace($"{ProcessName} Warning: 0 : ", "");
            message = message.Replace($"{ProcessName} Information: 0 : ", "");
            base.Write(message);
        }

        public override void WriteLine(string message)
        {
            var stackTrace = new StackTrace();
            if (stackTrace.FrameCount >= 3)
            {
                // Frame 3 is expected to be the Trace method that started the call, so its name
                // picks the tag: TraceError gives "ERROR", TraceWarning gives "WARNING", and
                // anything else gives no tag.
                switch (stackTrace.GetFrame(3).GetMethod().Name)
                {
                    case ("TraceError"):
                        WriteLine(message, "ERROR");
                        break;

                    case ("TraceWarning"):
                        WriteLine(message, "WARNING");
                        break;

                    case ("TraceInformation"):
                        WriteLine(message, "");
                        break;

                    default:
                        WriteLine(message, "");
                        break;
                }
            }
            else
            {
                WriteLine(message, "");
            }
        }

        //MS issue:  WriteLine doesn't call Write, doesn't prefix, no Flush, doesn't check for null Writer...
        public override void WriteLine(string message, string category)
        {
            if (!string.IsNullOrEmpty(category) && category != "ERROR")
            {
                new BooleanSwitch(category, "Enables Tracing of commands send to the device");
            }

            try
            {
                if (Writer == null)
                {
                    if (_path != null)
                    {
                        // FileShare.ReadWrite lets other processes keep the log open at the same
                        // time; if the file does not exist, the whole entry is dropped.
                        if (File.Exists(_path))
                            Writer = new StreamWriter(new FileStream(_path, FileMode.Append, FileAccess.Write,
                                FileShare.ReadWrite));
                        else return;
                    }
                }
            }
            catch (IOException)
            {
                // Clearing the path stops later entries from retrying the open.
                _path = null;
            }
            catch (UnauthorizedAccessException)
            {
                _path = null;
            }

            var oldIndent = IndentLevel;
            var caller = GetCaller(); // tried GetFrame(2), no joy
            IndentLevel = 0;
            base.Write(DateTime.Now + "-");
            if (!string.IsNullOrEmpty(category))
            {
                base.Write(category + "-");
            }

            // Resulting line shape: "<time>-ERROR-<Namespace.Type>.<Method>---" followed by the
            // message.
            base.Write(caller.GetMethod().DeclaringType + "." + caller.GetMethod().Name + "---");
            IndentLevel = 1;
            base.WriteLine(message);
            IndentLevel = oldIndent;
            if (Writer != null)
                Writer.Flush();
            if (_path != null)
            {
                // Path mode closes the writer after every entry so the file is not held open
                // between entries.
                if (Writer != null)
                {
                    Writer.Close();
                    Writer = null;
                }
            }
        }

        private static StackFrame GetCaller()
        {
            // Skips the frames of this listener and of the trace call chain, then returns the
            // first frame whose method is not declared in Trace; a new StackFrame is returned when
            // none qualifies.
            for (var frameIndex = 5; frameIndex < new StackTrace().FrameCount; frameIndex++)
            {
                var frame = (new StackTrace(frameIndex)).GetFrame(0);
                if (frame.GetMethod().DeclaringType != typeof(Trace))
                    return frame;
            }
            return new StackFrame();
        }
    }
}
