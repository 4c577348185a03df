using System;

namespace ValteLin.StorageCard {
    /// <summary>
    /// Page and sector access to the card on the kbus handle HidDevice opened, straight through
    /// Kbus_u32Command. Slot and indices are chosen.
    /// </summary>
    internal class KbusCommands {
        private const ushort SLOT_CARD          = 32;
        private const ushort INDEX_READ_PAGE    = 1;
        private const ushort INDEX_WRITE_PAGE   = 2;
        private const ushort INDEX_ERASE_SECTOR = 3;

        private readonly uint _handle;

        public KbusCommands( uint kbusHandle ) {
            this._handle = kbusHandle;
        }

        /// <summary>
        /// Copies the page into buffer from offset on.
        /// </summary>
        public KbusTypes.KbusReturnCodes ReadPage( uint pageNo, byte[] buffer, int offset ) {
            byte[] page = new byte[FlashInfo.BytesPerPageCount];
            KbusTypes.KbusReturnCodes ret = Command( INDEX_READ_PAGE, BitConverter.GetBytes( pageNo ), page, KbusHidFactory.KBUS_ACCESS_READ );
            if ( ret == KbusTypes.KbusReturnCodes.KBUS_SUCCESS ) Array.Copy( page, 0, buffer, offset, page.Length );
            return ret;
        }

        /// <summary>
        /// Writes data (at most one page) from the start of the page.
        /// </summary>
        public KbusTypes.KbusReturnCodes WritePage( uint pageNo, byte[] data ) {
            byte[] dataIn = new byte[4 + data.Length];
            Array.Copy( BitConverter.GetBytes( pageNo ), dataIn, 4 );
            Array.Copy( data, 0, dataIn, 4, data.Length );
            return Command( INDEX_WRITE_PAGE, dataIn, new byte[0], KbusHidFactory.KBUS_ACCESS_WRITE );
        }

        public KbusTypes.KbusReturnCodes EraseSector( uint sectorNo ) {
            return Command( INDEX_ERASE_SECTOR, BitConverter.GetBytes( sectorNo ), new byte[0], KbusHidFactory.KBUS_ACCESS_WRITE );
        }

        private KbusTypes.KbusReturnCodes Command( ushort index, byte[] dataIn, byte[] dataOut, ushort access ) {
            byte[] received = new byte[2];
            return (KbusTypes.KbusReturnCodes) KbusHidFactory.Kbus_u32Command( _handle, KbusHidFactory.KBUS_STARTUP_ADDRESS, SLOT_CARD, index, access,
                dataIn, (ushort) dataIn.Length, dataOut, (ushort) dataOut.Length, received );
        }
    }
}
