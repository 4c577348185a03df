/*
 * Describes the catch-all universal update target, which shares MainDeviceTypeId "00000" with
 * MatmosDeviceType. It sets no fallback data and maps nothing.
 */
using ValteLin.Utils;

namespace ValteLin.DeviceTypes {
	class UniversalDeviceType : AbstractDeviceType {
		public UniversalDeviceType() : base() {
			IdentVersion = 1;
			DeviceTypeName = "Universal";
			MainDeviceTypeId = "00000";
			IsUniversal = true;
			CanComPort = true;
			HasMultipleFirmwares = true;
			IsUpdateDevice = true;
			IsCardDevice = false;
		}

		public override Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta) {
			return proposedPta;
		}

		/// <summary>
		/// The sub-type name is the raw id itself, so a null id yields null.
		/// </summary>
		public override string GetSubTypeName(string deviceTypeId) {
			return deviceTypeId;
		}
	}
}
