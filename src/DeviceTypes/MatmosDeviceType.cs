/*
 * Configures a universal COM-port update target with several firmwares and supplies a fallback
 * flash layout and ident block; ids and Pta values pass through unchanged.
 */
using System.Windows;
using System.Timers;
using System.Windows.Controls;

using ValteLin.Properties;
using static ValteLin.Types.KBusFlasherTypes;
using ValteLin.Utils;

namespace ValteLin.DeviceTypes {
	class MatmosDeviceType : AbstractDeviceType {
		public MatmosDeviceType() : base() {
			IdentVersion = 2;
			DeviceTypeName = "Stratos Multi/Protos 4400";
			MainDeviceTypeId = "00000";

			IsUniversal = true;
			CanComPort = true;
			HasMultipleFirmwares = true;
			IsUpdateDevice = true;
			IsCardDevice = false;

			// Worked check: the main range 0xFFE00000–0xFFFEFFFF spans 0x1F0000 bytes (1984 ×
			// 1024) and sub-block 1 spans 0x400000 (4096 × 1024), which sum to 6080 × 1024 =
			// MaxPages × PageSize (12160 × 512). 6080 is the FlashSize value, and IdentBlockAdr
			// equals BlockS.
			FallbackUpdateInfo = new UpdateInfo() { BlockE = 0xfffeffff, BlockS = 0xffe00000, FlashSize = 6080, IdentBlockAdr = 0xffe00000, MaxBaudrate = 115200, MaxPages = 12160, PageSize = 512,
				Reserve = 0, SubBlock1S = 0x07000000, SubBlock1E = 0x073FFFFF, SubBlock2S = 0x00000000, SubBlock2E = 0x00000000, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0, TbProPage = 1, TbSize = 512 };
			FallbackIdentBlock = new byte[] { 0x56, 0x30, 0x30, 0x30, 0x37, 0x30, 0x30, 0x20, 0x30, 0x30, 0x30, 0x35, 0x30, 0x30, 0x30, 0x30, 0x42, 0x54, 0x4C, 0x20, 0x2D, 0x20, 0x50, 0x72, 0x6F, 0x74, 0x6F,
				0x73, 0x20, 0x49, 0x49, 0x20, 0x46, 0x72, 0x6F, 0x6E, 0x74, 0x20, 0x44, 0x56, 0x20, 0x33, 0x20, 0x48, 0x57, 0x20, 0x30, 0x30, 0x42, 0x75, 0x69, 0x6C, 0x64, 0x20, 0x32, 0x31, 0x37, 0x36,
				0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x73, 0x6D, 0x74, 0x20, 0x20, 0x20, 0x32, 0x37, 0x31, 0x31, 0x31, 0x38, 0x31, 0x31, 0x33, 0x31 };
		}

		/// <summary>
		/// Returns proposedPta as given, whatever the id.
		/// </summary>
		public override Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta) {
			return proposedPta;
		}

		public override string GetSubTypeName(string deviceTypeId) {
			return deviceTypeId;
		}
	}
}
