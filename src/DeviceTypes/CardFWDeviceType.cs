/*
 * Configures a universal, COM-port update target with several firmwares; both lookups pass their
 * input back unchanged instead of mapping ids.
 */
using ValteLin.Utils;

namespace ValteLin.DeviceTypes {
	class CardFWDeviceType : AbstractDeviceType {
		public CardFWDeviceType() : base() {
			IdentVersion = 1;
			DeviceTypeName = "DCard/UCard/RCard FW";
			MainDeviceTypeId = "0015.0";
			IsUniversal = true;
			IsUpdateDevice = true;
			IsCardDevice = false;
			CanComPort = true;
			HasMultipleFirmwares = true;

		}

		/// <summary>
		/// The id is ignored, and the caller gets back its own proposedPta, null included.
		/// </summary>
		public override Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta) {
			return proposedPta;
		}

		public override string GetSubTypeName(string deviceTypeId) {
			return deviceTypeId;
		}

	}
}
