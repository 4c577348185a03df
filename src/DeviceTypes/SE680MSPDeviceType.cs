/*
 * Configures a single-firmware COM-port update target whose lookups ignore their input: every id
 * maps to Pta(0, 0, 1) and an empty sub-type name.
 */
using static ValteLin.Types.KBusFlasherTypes;
using ValteLin.Utils;

namespace ValteLin.DeviceTypes {
	class SE680MSPDeviceType : AbstractDeviceType {
		public SE680MSPDeviceType() : base() {
			IdentVersion = 1;
			MainDeviceTypeId = "0004.2";
			DeviceTypeName = "SE680 MSP";
			CanComPort = true;
			IsUpdateDevice = true;
			IsCardDevice = false;

			// IdentBlockAdr and SubBlock1S are both 0x5C00, below the main range that starts at
			// 0x10000. TbSize × TbProPage equals PageSize (0x80 × 1).
			FallbackUpdateInfo = new UpdateInfo() { BlockS = 0x00010000, BlockE = 0x00045BFF, FlashSize = 256, PageSize = 0x80, MaxPages = 2024, TbSize = 0x80, TbProPage = 1, IdentBlockAdr = 0x5C00, MaxBaudrate = 57600, Reserve = 17,
				SubBlock1S = 0x5C00, SubBlock1E = 0x0000CFFF, SubBlock2S = 0x00000000, SubBlock2E = 0x00000000, SubBlock3S = 0x00000000, SubBlock3E = 0x00000000, SubBlock4S = 0x00000000, SubBlock4E = 0x00000000, DataBlockS = 0, DataBlockE = 0};
			// An empty array, not null, so callers get an ident block with no bytes.
			FallbackIdentBlock = new byte[] {};
		}

		public override Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta) {
			return new Pta(0, 0, 1);
		}

		public override string GetSubTypeName(string deviceTypeId) {
			return "";
		}
	}
}
