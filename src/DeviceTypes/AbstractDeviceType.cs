using ValteLin.Utils;
using static ValteLin.Types.KBusFlasherTypes;

namespace ValteLin.DeviceTypes
{
    /// <summary>
    /// What the updater knows of one kind of device: how it is reached, how it identifies itself,
    /// and the flash layout to fall back on when the device gives none.
    /// </summary>
    public abstract class AbstractDeviceType
    {
        /// <summary>
        /// 0: old ident blocks (six-character type), 1 and 2: ident blocks per PTA.
        /// </summary>
        public int IdentVersion { get; protected set; }
        public string DeviceTypeName { get; protected set; }
        public string MainDeviceTypeId { get; protected set; }
        public bool IsUniversal { get; protected set; }
        public bool IsUpdateDevice { get; protected set; }
        public bool IsCardDevice { get; protected set; }
        public bool CanComPort { get; protected set; }
        public bool CanUsbPort { get; protected set; }
        public bool CanHidPort { get; protected set; }
        public bool HasMultipleFirmwares { get; protected set; }
        public bool MustCheckSubType { get; protected set; }

        public UpdateInfo FallbackUpdateInfo { get; protected set; }
        public byte[] FallbackIdentBlock { get; protected set; }

        /// <summary>
        /// The 80-byte form of FallbackUpdateInfo, null for a type without one.
        /// </summary>
        public byte[] FallbackUpdateInfoBlock => FallbackUpdateInfo?.UpdateInfoToBytes();

        public abstract Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta);

        public abstract string GetSubTypeName(string deviceTypeId);
    }
}
