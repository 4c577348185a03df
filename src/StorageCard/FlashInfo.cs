namespace ValteLin.StorageCard {
    /// <summary>
    /// Layout of the card's flash: 2048 sectors of 16 pages of 256 bytes (8 MiB, room for the
    /// largest image UCardDeviceType allows). Page 0 holds the card info, sector 1 the first TOC
    /// copy, sector 2 the second, and the images start at sector 3.
    /// </summary>
    internal static class FlashInfo {
        public const uint BytesPerPageCount     = 256;
        public const uint PagesPerSectorCount   = 16;
        public const uint SectorCount           = 2048;
        public const uint TOCpageCount          = PagesPerSectorCount;
        public const uint DataStartSectorNo     = 3;

        private static uint _tocSector = 1;

        public static uint TOCfirstPage { get { return _tocSector * PagesPerSectorCount; } }
        public static uint TOClastPage  { get { return TOCfirstPage + TOCpageCount - 1; } }
        public static uint[] TOCsectors { get { return new uint[] { _tocSector }; } }

        /// <summary>
        /// Selects the first (1) or second (2) TOC copy for the following reads and writes.
        /// </summary>
        public static void SwitchTOC( int which ) {
            _tocSector = which == 2 ? 2u : 1u;
        }

        public static uint Adr2SectorNo( uint address ) {
            return address / ( BytesPerPageCount * PagesPerSectorCount );
        }

        public static uint Adr2PageNo( uint address ) {
            return address / BytesPerPageCount;
        }
    }
}
