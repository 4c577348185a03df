using ValteLin.Utils;

namespace ValteLin.DeviceTypes
{
    /// <summary>
    /// MemoRail Modbus device type, built like MemoRail Analog; its main id 0002 and fallback
    /// ident block are chosen.
    /// </summary>
    class MemoRailModbusDeviceType : AbstractDeviceType
    {
        public MemoRailModbusDeviceType() : base()
        {
            IdentVersion = 0;
            MainDeviceTypeId = "0002";
            DeviceTypeName = "MemoRail Modbus";
            CanComPort = true;
            IsUpdateDevice = true;
            IsCardDevice = false;

            // Fallback layout. BlockS..BlockE spans 0x0a0000..0x0fdfff, which is 0x5E000 = 385024
            // bytes. At PageSize 256 that is 1504 pages, matching MaxPages.
            FallbackUpdateInfo = new Types.KBusFlasherTypes.UpdateInfo()
            {
                FlashSize = 360,
                PageSize = 256,
                MaxPages = 1504,
                TbSize = 128,
                TbProPage = 2,
                IdentBlockAdr = 0x0a0000,
                MaxBaudrate = 19200,
                Reserve = 0,
                BlockS = 0x0a0000,
                BlockE = 0x0fdfff,
                SubBlock1S = 0x000000,
                SubBlock1E = 0x000000,
                SubBlock2S = 0x000000,
                SubBlock2E = 0x000000,
                SubBlock3S = 0x000000,
                SubBlock3E = 0x000000,
                SubBlock4S = 0x000000,
                SubBlock4E = 0x000000,
                DataBlockS = 0x000000,
                DataBlockE = 0x000000
            };

            FallbackIdentBlock = new byte[] { 0x56,0x30,0x31,0x30,0x30,0x30,0x30,0x20,0x42,0x20,0x30,0x30,0x30,0x32,0x30,0x30,0x4d,0x45,0x4d,0x4f,0x52,0x41,0x49,0x4c,0x20,0x42,0x54,0x4c,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x48,0x57,0x20,0x30,0x30,0x30,0x32,0x30,0x30,0x42,0x75,0x69,0x6c,0x64,0x20,0x31,0x30,0x30,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x73,0x6d,0x74,0x20,0x20,0x20,0x30,0x31,0x30,0x31,0x32,0x30,0x30,0x30,0x30,0x30 };
        }

        /// <summary>
        /// Every id, null included, maps to the same address (0, 0, 1), and proposedPta is not
        /// used.
        /// </summary>
        public override Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta)
        {
            return new Pta(0, 0, 1);
        }

        /// <summary>
        /// This type never reports a sub-type name.
        /// </summary>
        public override string GetSubTypeName(string deviceTypeId)
        {
            return "";
        }
    }
}
