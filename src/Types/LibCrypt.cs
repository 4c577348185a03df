using System;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace ValteLin.Types
{
    internal class LibCrypt
    {
        /// <summary>
        /// Holds 24 entries to match u32BucketLength, since GetNextToken indexes it modulo 24. The
        /// same array is what lcr_u32InitLib receives.
        /// </summary>
        public static uint[] au32Bucket = new uint[24];

        private const uint u32BucketLength = 24;

        /// <summary>
        /// Numeric values mirror the native library's codes, so entries must not be renumbered.
        /// </summary>
        public enum ReturnCode
        {
            LCR_OK = 0,
            LCR_END_OF_FILE = 1, /*!< used by LCR_readLCRLine */
            LCR_ERR_FILE_NOT_OPEN = 2, /*!< error when trying to access files */
            LCR_ERR_INVALID_ARGUMENT = 3, /*!< error cause invalid cmd parameters (LCR_readLCRLine and LCR_writeLCRLine ) */
            LCR_ERR_BUFFER_TO_SMALL = 4, /*!< error caused by passing in a buffer that is to small to the reading functions */
            LCR_ERR_OUT_OF_MEMORY = 5, /*!< error due to memory allocation failure */
            LCR_ERR_UNABLE_TO_DECODE = 6, /*!< unable to decode the LCR file in lcr_u32DecodeFile  using the token */
            LCR_ERR_WRITING_FILE = 7, /*!< error while writing with the C runtime functions */
            LCR_ERR_READING_FILE = 8, /*!< error while reading with the C runtime functions */
            LCR_ERR_INTERNAL_ERROR = 9, /*!< used in situation, where no other error code is suitable */
            LCR_ERR_INVALID_VERSION = 10, /*!< the given file (input of lcr_u32EncodeFile or  lcr_u32DecodeFile ) was written in an unsupported version */
            LCR_ERR_FILE_CORRUPT = 11, /*!< the header and the length of the file does not match */
            LCR_ERR_FILE_TOO_BIG = 12, /*!< the output file to be written is too big for  the platform (e.g. on 16 bit systems  the limit is lower than on 32 bit systems) */
            LCR_ERR_ALREADY_ENCRYPTED = 13, /*!< in lcr_u32EncodeFile the header says that the  file is already enrcrypted */
            LCR_ERR_NOT_ENCRYPTED = 14, /*!< in lcr_u32DecodeFile the header says that the  file is already decrypted */
            LCR_ERR_INVALID_TOKEN = 15 /*!< the input token differs from the one in the file */
        }

        /// <summary>
        /// Cdecl must match the native exports, or the stack is unbalanced after each call.
        /// </summary>
        [DllImport("GalraTra.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern ReturnCode lcr_u32InitLib(uint[] Bucket);

        [DllImport("GalraTra.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern IntPtr lcr_Free();

        [DllImport("GalraTra.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern IntPtr lcr_pcGetVersion();

        [DllImport("GalraTra.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern uint lcr_u32GetPreToken();

        /// <summary>
        /// Paths are marshalled as ANSI, so characters outside the system code page cannot be
        /// passed.
        /// </summary>
        [DllImport("GalraTra.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern ReturnCode lcr_u32DecodeFile(uint u32Token,
            [MarshalAs(UnmanagedType.LPStr)] string lcrFilePath,
            [MarshalAs(UnmanagedType.LPStr)] string hexFilePath);

        [DllImport("GalraTra.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern ReturnCode lcr_u32EncodeFile(uint u32Token,
            [MarshalAs(UnmanagedType.LPStr)] string lcrFilePath,
            [MarshalAs(UnmanagedType.LPStr)] string hexFilePath);

        /// <summary>
        /// Returns an empty string when the library cannot be loaded or called, after tracing the
        /// error.
        /// </summary>
        public static string LibCryptDllVersion
        {
            get
            {
                string version;
                try
                {
                    version = Marshal.PtrToStringAnsi(lcr_pcGetVersion());
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                    version = "";
                }
                return version;
            }
        }


        /// <summary>
        /// Mixes the native pre-token with au32Bucket over 24 steps. Each step XORs the next bucket
        /// value into tmp, then XORs into token the entry selected by tmp. The result depends on
        /// the bucket's current contents and on this exact order.
        /// </summary>
        public static uint GetNextToken()
        {
            var tmp = lcr_u32GetPreToken();
            var token = tmp;

            for (var i = 0; i < u32BucketLength; i++)
            {
                tmp ^= au32Bucket[i];

                // The modulo keeps the index in 0..23. For example, tmp 0x50 at i 4 shifts to 0x5
                // and selects entry 5.
                token = au32Bucket[(tmp >> i) % u32BucketLength] ^ token;
            }
            return token;
        }
    }
}
