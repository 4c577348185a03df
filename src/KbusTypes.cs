/*
 * Constants shared with the native kbus.dll: the return codes that CommandHandler casts results
 * to, the VID/PID pairs that Scan searches, the two baud rates and the HID info selectors.
 */
namespace ValteLin
{
    public class KbusTypes
    {
        public enum KbusReturnCodes
        {
            /// <summary>
            /// Values must match the codes the DLL returns, because uint results are cast straight
            /// to this enum; 0 means success.
            /// </summary>
            KBUS_SUCCESS = 0,

            /// <summary>
            /// Data length to large, a fragmented telegream has been received but is larger as allowed.
            /// </summary>
            KBUS_ERROR_DATA_TO_LARGE = 1002,
            KBUS_ERROR_BUFFER_TO_SMALL = 1005,
            KBUS_ERROR_UNKNOWN_SLOT_INDEX = 1010,
            KBUS_ERROR_FRAME_CRC_ERROR = 1011,
            KBUS_ERROR_FRAME_NO_DATA = 1012,
            KBUS_ERROR_INVALID_PARAMETER = 1014,
            KBUS_ERROR_INVALID_DEVICE = 1015,
            KBUS_ERROR_READ = 1016,
            KBUS_ERROR_WRITE = 1017,
            KBUS_ERROR_READ_FRAME_TIMEOUT = 1018
        }

        public enum Vids
        {
            CALVINO_VID = 0x2447,
            SILILABS_VID = 0x10C4,
            EH_VID = 0x174A
        }

        public enum Pids
        {
            CALVINO_K2_PID = 0x0004,
            SILILABS_PID = 0xEA80,
            EH_PID = 0x3002
        }
        
        public enum KbusSpeeds
        {
            /// <summary>
            /// Passed directly as the baud rate to Kbus_u32SetBaudrate and sent as four bytes in
            /// the upshift request.
            /// </summary>
            LOW_SPEED = 19200,//normal devices
            HIGH_SPEED = 100000,//high-speed devices
        }

        public enum HidInfoType
        {
             HID_UART_GET_PATH_STR = 0x03,
             HID_UART_GET_SERIAL_STR = 0x04,
             HID_UART_GET_MANUFACTURER_STR = 0x05,
             HID_UART_GET_PRODUCT_STR = 0x06
        }
    }
}
