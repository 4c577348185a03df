/*
 * Finds the application's base directory, and reads text files whose encoding may be UTF-8 without
 * a BOM or the platform default code page.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace ValteLin.Utils
{
    internal class FileUtil
    {
        private static string _baseDir;

        private static bool _firstTry = true;

        public static string BaseDir
        {
            get
            {
                // The path is computed once: the flag is cleared before the attempt, so a failure
                // yields "." for this call and for every later one.
                if (_firstTry)
                {
                    _firstTry = false;
                    try
                    {
                        _baseDir = AppDomain.CurrentDomain.BaseDirectory;
                        // Build-output folders are cut out, and "\bin\Debug_SI" must be removed
                        // before "\bin\Debug", which would otherwise leave "_SI" behind. For
                        // example, "X:\app\bin\Debug\" becomes "X:\app\" and then "X:\app".
                        _baseDir = _baseDir.Replace(@"\bin\Debug_SI", "");
                        _baseDir = _baseDir.Replace(@"\bin\Debug_EH", "");
                        _baseDir = _baseDir.Replace(@"\bin\Debug", "");
                        _baseDir = _baseDir.Replace(@"\bin\x86\Debug", "");
                        if (_baseDir.EndsWith(@"\"))
                        {
                            _baseDir = _baseDir.Remove(_baseDir.Length - 1);
                        }
                    }
                    catch (Exception)
                    {
                        _baseDir = @".";
                    }
                }
                return _baseDir;
            }
        }

        public static string GetFileTextFromUtf8WithoutBomOrAnsiEncoding(string inputFileName)
        {
            StringBuilder sb = new StringBuilder();
            byte[] bytes = File.ReadAllBytes(inputFileName);

            Decoder enc = Encoding.UTF8.GetDecoder();
            // The exception fallback makes invalid UTF-8 throw instead of producing replacement
            // characters, and that exception is what triggers the retry with the default encoding.
            enc.Fallback = new DecoderExceptionFallback();

            try
            {
                char[] chars = new char[enc.GetCharCount(bytes, 0, bytes.Length, true)];
                enc.GetChars(bytes, 0, bytes.Length, chars, 0);
                Array.ForEach(chars, (c) => sb.Append(c));
            }
            catch (DecoderFallbackException)
            {
                // The retry with the default encoding is just as strict, so bytes it cannot map
                // also throw.
                Decoder defenc = Encoding.Default.GetDecoder();
                defenc.Fallback = new DecoderExceptionFallback();
                try
                {
                    char[] chars = new char[defenc.GetCharCount(bytes, 0, bytes.Length, true)];
                    defenc.GetChars(bytes, 0, bytes.Length, chars, 0);
                    Array.ForEach(chars, (c) => sb.Append(c));
                }
                catch (DecoderFallbackException)
                {
                    // Both decoders fail before anything is appended, so the method returns an
                    // empty string.
                    Trace.TraceError("unknown encoding of file: " + inputFileName);
                }
            }
            return sb.ToString();
        }
    }
}
