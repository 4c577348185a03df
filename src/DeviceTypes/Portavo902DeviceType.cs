using ValteLin.Utils;

namespace ValteLin.DeviceTypes
{
    /// <summary>
    /// Portavo 902 handheld, reached over USB with the old ident blocks. The main id 0020 is
    /// chosen.
    /// </summary>
    class Portavo902DeviceType : AbstractDeviceType
    {
        public Portavo902DeviceType() : base()
        {
            IdentVersion = 0;
            MainDeviceTypeId = "0020";
            DeviceTypeName = "Portavo 902";
            CanUsbPort = true;
            IsUpdateDevice = true;
            IsCardDevice = false;

            // Too old for detection from a file: no fallback blocks.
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
