using ValteLin.Utils;

namespace ValteLin.DeviceTypes
{
    /// <summary>
    /// Portavo 904 handheld, reached over USB with the old ident blocks. The main id 0021 is
    /// chosen.
    /// </summary>
    class Portavo904DeviceType : AbstractDeviceType
    {
        public Portavo904DeviceType() : base()
        {
            IdentVersion = 0;
            MainDeviceTypeId = "0021";
            DeviceTypeName = "Portavo 904";
            CanUsbPort = true;
            IsUpdateDevice = true;
            IsCardDevice = false;

            // Chosen layout: BlockS..BlockE spans 0x010000..0x04bfff, which is 0x3C000 = 245760
            // bytes. At PageSize 256 that is 960 pages, matching MaxPages.
            FallbackUpdateInfo = new Types.KBusFlasherTypes.UpdateInfo()
            {
                FlashSize = 240,
                PageSize = 256,
                MaxPages = 960,
                TbSize = 128,
                TbProPage = 2,
                IdentBlockAdr = 0x010000,
                MaxBaudrate = 57600,
                Reserve = 0,
                BlockS = 0x010000,
                BlockE = 0x04bfff
            };

            // Chosen in the old layout: type 002100 at [10..15].
            FallbackIdentBlock = new byte[] { 0x56,0x30,0x31,0x30,0x30,0x30,0x30,0x20,0x42,0x20,0x30,0x30,0x32,0x31,0x30,0x30,0x50,0x4f,0x52,0x54,0x41,0x56,0x4f,0x20,0x39,0x30,0x34,0x20,0x42,0x54,0x4c,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x48,0x57,0x20,0x30,0x30,0x32,0x31,0x30,0x30,0x42,0x75,0x69,0x6c,0x64,0x20,0x31,0x30,0x30,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x73,0x6d,0x74,0x20,0x20,0x20,0x30,0x31,0x30,0x31,0x32,0x30,0x30,0x30,0x30,0x30 };
        }

        /// <summary>
        /// A single firmware: every id maps to (0, 0, 1).
        /// </summary>
        public override Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta)
        {
            return new Pta(0, 0, 1);
        }

        public override string GetSubTypeName(string deviceTypeId)
        {
            return "";
        }
    }
}
