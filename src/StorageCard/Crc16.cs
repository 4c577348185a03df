namespace ValteLin.StorageCard {
    /// <summary>
    /// Reflected CRC-16, start value 0xFFFF, result inverted (0x8408 gives the X.25 checksum). A
    /// blank area of 0xFF bytes does not check against the 0xFFFF stored behind it.
    /// </summary>
    internal static class Crc16 {
        public static ushort ComputeChecksum( ushort poly, byte[] data ) {
            return ComputeChecksum( poly, data, data.Length );
        }

        public static ushort ComputeChecksum( ushort poly, byte[] data, int length ) {
            ushort crc = 0xFFFF;
            for ( int i = 0; i < length; i++ ) {
                crc ^= data[i];
                for ( int bit = 0; bit < 8; bit++ ) {
                    crc = ( crc & 1 ) != 0 ? (ushort) ( ( crc >> 1 ) ^ poly ) : (ushort) ( crc >> 1 );
                }
            }
            return (ushort) ~crc;
        }
    }
}
