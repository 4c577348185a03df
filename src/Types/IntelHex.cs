using System.Text;
using System.Runtime.InteropServices;

namespace ValteLin.Types
{
    internal class IntelHex
    {
        /// <summary>
        /// Values must stay equal to the codes the native library returns.
        /// </summary>
        public enum ReturnCode
        {
            HEX_SUCCESS = 0,
            HEX_ERROR_UNKNOWN = 1, //!<  unknown error 
            HEX_ERROR_MEMORY_ALLOCATION = 2, //!<  memory allocation error
            HEX_ERROR_FILE_OPEN = 3, //!<  error during file opening
            HEX_ERROR_FILE_READ = 4, //!<  error during file reading 

            HEX_ERROR_INVALID_CHECKSUM = 5,
            HEX_ERROR_INVALID_FORMAT = 6, //!<  invalid hex format
            HEX_ERROR_INVALID_HEX_ADDRESS = 7, //!<  invalid address within hex file
            HEX_ERROR_BUFFER_TO_SMALL = 8, //!<  data buffer size too small 
            HEX_ERROR_INVALID_BLOCK_CHECKSUM = 9
        } ;

        [DllImport("IntelHex.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void IntelHex_DllVersion(StringBuilder version);

        public static string IntelHexDllVersion
        {
            get
            {
                // The capacity of 100 sets the buffer size the native call writes into. A longer
                // version string would not fit.
                var version = new StringBuilder(100);
                IntelHex_DllVersion(version);
                return version.ToString();
            }
        }

        /// <summary>
        /// The caller allocates data and both info blocks. dataLength passes the buffer size in and
        /// gets the used length back. HEX_ERROR_BUFFER_TO_SMALL signals that data was too small.
        /// </summary>
        [DllImport("IntelHex.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern ReturnCode LoadFile(
            [MarshalAs(UnmanagedType.LPStr)] string hexFilePath /*!< input parameter, name of hex file to load */,
            byte[] updateInfoBlock /*!< input/output parameter, update info block,
										contains l_ecu number & l_ecu version number.(last data byte's
										bit 7) */,
            [MarshalAs(UnmanagedType.LPArray)] byte[] data /*!< output parameter, data of hexfile */,
            ref uint dataLength /*!< input/output paramter, size of data of hexfile */,
            byte[] identInfoBlock /*!< input/output parameter, ident info block,
									contains l_ecu number & l_ecu version number */,
            ref uint identInfoAddress
        /*!< input/output parameter,  Address of the ident info block */);
    }
}
