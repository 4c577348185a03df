/*
 * Maps Stratos A201 device type ids to a sub-type name and to a Pta, and sets the flags and
 * fallback flash data the updater reads for this type. Both mapping methods test the id's prefix,
 * the main id or "00003", then switch on its last three characters. The two prefixes cannot both
 * match, so the order of the tests does not change a result.
 */
namespace ValteLin.DeviceTypes
{
    /// <summary>
    /// Stratos A201 device type, built like the A405: sub-variants are picked by the last three
    /// characters of the device type id, and ids starting with its main id or "00003" (IF3000) are
    /// recognised. The main id, fallback layout and ident block are chosen in the A405's form.
    /// </summary>
    class StratosA201DeviceType : AbstractDeviceType
    {
        public StratosA201DeviceType() : base()
        {
            IdentVersion = 1;
            // "00001" is also in the default PermittedDeviceTypes list in Settings.
            MainDeviceTypeId = "00001";
            DeviceTypeName = "Stratos A201";
            // With a device selected, MainWindow.OpenFiles loads every chosen file for this type
            // and opens the details dialog, instead of setting the device type from the first
            // file.
            HasMultipleFirmwares = true;
            IsUpdateDevice = true;
            IsCardDevice = false;
            // Serial port only: CanUsbPort and CanHidPort keep their default false.
            CanComPort = true;

            // Same fallback flash layout as the A405: 0x106000..0x17ffff, 1952 pages of 256 bytes.
            FallbackUpdateInfo = new Types.KBusFlasherTypes.UpdateInfo()
            {
                FlashSize = 512,
                PageSize = 256,
                MaxPages = 1952,
                TbSize = 256,
                TbProPage = 1,
                IdentBlockAdr = 0x106000,
                MaxBaudrate = 19200,
                Reserve = 0,
                BlockS = 0x106000,
                BlockE = 0x17ffff
            };

            FallbackIdentBlock = new byte[] { 0x56,0x30,0x31,0x30,0x30,0x30,0x30,0x20,0x30,0x30,0x30,0x30,0x31,0x38,0x38,0x38,0x41,0x32,0x30,0x31,0x42,0x41,0x53,0x45,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x44,0x56,0x20,0x31,0x20,0x48,0x57,0x20,0x30,0x30,0x42,0x75,0x69,0x6c,0x64,0x20,0x31,0x30,0x30,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x67,0x61,0x65,0x20,0x20,0x20,0x30,0x31,0x30,0x31,0x32,0x30,0x30,0x30,0x30,0x30 };
        }

        public override string GetSubTypeName(string deviceTypeId)
        {
            // Guards the Substring below: a null, empty or shorter id has no sub-type.
            if (string.IsNullOrEmpty(deviceTypeId) || deviceTypeId.Length < 3) return "";

            if (deviceTypeId.StartsWith(MainDeviceTypeId))
            {
                // The bare main id "00001" also ends in "001", so it gives "PH". "00001000" gives
                // "" here, though DeviceTypeId2Pta maps it to (0, 0, 0).
                switch (deviceTypeId.Substring(deviceTypeId.Length - 3))
                {
                    case "001":
                        return "PH";
                    case "002":
                        return "OXY";
                    case "003":
                        return "COND";
                    case "004":
                        return "CONDI";
                    case "888":
                        return "BASE";
                    default:
                        return "";
                }
            }
            if (deviceTypeId.StartsWith("00003"))
            {
                // Both suffixes name the same variant; any other suffix falls through to the final
                // "".
                switch (deviceTypeId.Substring(deviceTypeId.Length - 3))
                {
                    case "000":
                    case "001":
                        return "IF3000";
                }
            }
            return "";
        }

        public override Utils.Pta DeviceTypeId2Pta(string deviceTypeId, Utils.Pta proposedPta)
        {
            if (deviceTypeId == null) return null;

            if (deviceTypeId.StartsWith(MainDeviceTypeId))
            {
                // Suffixes 001 to 004 give third values 3 to 6 (suffix plus 2), 888 gives 2 and
                // 000 gives 0; "00001003" gives (0, 0, 5). A main-id id with any other suffix
                // leaves the switch and gets null.
                switch (deviceTypeId.Substring(deviceTypeId.Length - 3))
                {
                    case "000":
                        return new Utils.Pta(0, 0, 0);
                    case "888":
                        return new Utils.Pta(0, 0, 2);
                    case "001":
                        return new Utils.Pta(0, 0, 3);
                    case "002":
                        return new Utils.Pta(0, 0, 4);
                    case "003":
                        return new Utils.Pta(0, 0, 5);
                    case "004":
                        return new Utils.Pta(0, 0, 6);
                }
            }
            else if (deviceTypeId.StartsWith("00003"))
            {
                // IF3000 variants take second value 1, with the suffix as the third value:
                // "00003001" gives (0, 1, 1).
                switch (deviceTypeId.Substring(deviceTypeId.Length - 3))
                {
                    case "000":
                        return new Utils.Pta(0, 1, 0);
                    case "001":
                        return new Utils.Pta(0, 1, 1);
                }
            }
            return null;
        }
    }
}
