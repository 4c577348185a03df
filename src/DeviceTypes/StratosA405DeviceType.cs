/*
 * Describes the Stratos MS A405 device type: the constructor sets inherited properties, including
 * a fallback flash layout and ident block, and the two overrides turn a device type id into a
 * sub-type name or a Pta. Both overrides pick their result from the id's prefix ("00004" or
 * "00003") and then its last three characters, so the same suffix can mean different things under
 * each prefix. Unknown ids give "" from GetSubTypeName and null from DeviceTypeId2Pta.
 */
using System;
using System.Windows.Controls;

namespace ValteLin.DeviceTypes
{
    class StratosA405DeviceType : AbstractDeviceType
    {
        public StratosA405DeviceType() : base()
        {
            IdentVersion = 1;
            MainDeviceTypeId = "00004";
            DeviceTypeName = "Stratos MS A405";
            HasMultipleFirmwares = true;
            IsUpdateDevice = true;
            IsCardDevice = false;
            CanComPort = true;

            // As with other types, only the main block is set and IdentBlockAdr equals BlockS;
            // here one TbSize of 256 fills a page, so TbProPage is 1.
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
                BlockE = 0x17ffff,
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

            FallbackIdentBlock = new byte[] { 0x56,0x30,0x31,0x30,0x30,0x30,0x32,0x20,0x30,0x30,0x30,0x30,0x34,0x38,0x38,0x38,0x41,0x34,0x30,0x35,0x42,0x41,0x53,0x45,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x44,0x56,0x20,0x31,0x20,0x48,0x57,0x20,0x30,0x30,0x42,0x75,0x69,0x6c,0x64,0x20,0x31,0x33,0x31,0x20,0x20,0x20,0x20,0x20,0x20,0x20,0x67,0x61,0x65,0x20,0x20,0x20,0x30,0x32,0x30,0x34,0x31,0x34,0x31,0x33,0x31,0x38 };
        }

        public override string GetSubTypeName(string deviceTypeId)
        {
            // The length guard keeps Substring(Length - 3) in range; null, empty and one- or
            // two-character ids yield "".
            if (string.IsNullOrEmpty(deviceTypeId) || deviceTypeId.Length < 3) return "";

            if (deviceTypeId.StartsWith("00004"))
            {
                // Only the last three characters are compared, so "00004888" gives "BASE" and
                // "00004001" gives "PH"; suffix "000" has no name here although DeviceTypeId2Pta
                // maps it.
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
            } else if (deviceTypeId.StartsWith("00003"))
            {
                // Suffixes "000" and "001" share the name "IF3000", while DeviceTypeId2Pta gives
                // them different Pta values.
                switch (deviceTypeId.Substring(deviceTypeId.Length - 3))
                {
                    case "000":
                        return "IF3000";
                    case "001":
                        return "IF3000";
                    default:
                        return "";
                }
            }

            return "";
        }

        /// <summary>
        /// proposedPta is never read; the result depends only on deviceTypeId.
        /// </summary>
        public override Utils.Pta DeviceTypeId2Pta(string deviceTypeId, Utils.Pta proposedPta)
        {
            if (deviceTypeId == null) return null;

            if (deviceTypeId.StartsWith("00004"))
            {
                // The suffix sets the third Pta value under prefix "00004", e.g. "00004003" gives
                // Pta(0, 0, 5); an unlisted suffix returns null.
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
                    default:
                        return null;
                }
            } else if (deviceTypeId.StartsWith("00003"))
            {
                // Prefix "00003" uses 1 as the second Pta value, e.g. "00003001" gives Pta(0, 1,
                // 1); other suffixes fall through to the final null.
                switch (deviceTypeId.Substring(deviceTypeId.Length - 3))
                {
                    case "000":
                        return new Utils.Pta(0, 1, 0);
                    case "001":
                        return new Utils.Pta(0, 1, 1);
                }
            }

            // Reached for ids with neither prefix and for "00003" ids with an unlisted suffix.
            return null;
        }
    }
}
