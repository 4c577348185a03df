/*
 * Describes a COM-port update target with an APP image and a second image, each with a bootloader
 * and a firmware, mapping their ids to Pta triples and names. The second image uses the same 0002
 * ids, Pta values and "PA-" names as the A221 class. Matching is exact; unknown or null ids give
 * null or an empty name.
 */
using System;
using System.Windows;
using System.Timers;
using System.Windows.Controls;

using static ValteLin.Types.KBusFlasherTypes;
using System.Windows.Media.TextFormatting;
using ValteLin.Utils;


namespace ValteLin.DeviceTypes {
	class StratosA231DeviceType : AbstractDeviceType {
		public StratosA231DeviceType() : base() {
			IdentVersion = 1;
			MainDeviceTypeId = "00010";
			DeviceTypeName = "Stratos Pro A231 FOUNDATION Fieldbus";
			HasMultipleFirmwares = true;
			IsUpdateDevice = true;
			IsCardDevice = false;
			CanComPort = true;

			// Same layout as the A221 class: the range 0x106000–0x17FFFF holds 499712 bytes = 1952
			// pages × 256, and TbSize × TbProPage = 256 × 1 = PageSize.
			FallbackUpdateInfo = new UpdateInfo() { FlashSize = 488, PageSize = 256, MaxPages = 1952, TbSize = 256, TbProPage = 1, IdentBlockAdr = 0x106000, MaxBaudrate = 19200, Reserve = 0,
				BlockS = 0x106000, BlockE = 0x17FFFF, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0};
			FallbackIdentBlock = new byte[] { 0x56, 0x30, 0x31, 0x30, 0x30, 0x30, 0x31, 0x20, 0x30, 0x30, 0x30, 0x31, 0x30, 0x30, 0x30, 0x30, 0x53, 0x54, 0x52, 0x41, 0x54, 0x4F,
				0x53, 0x2D, 0x42, 0x55, 0x53, 0x2D, 0x41, 0x50, 0x50, 0x2D, 0x42, 0x54, 0x4C, 0x20, 0x20, 0x20, 0x44, 0x56, 0x20, 0x31, 0x20, 0x48, 0x57, 0x20, 0x30, 0x30, 0x42, 0x75, 0x69, 0x6C, 0x64,
				0x20, 0x31, 0x31, 0x34, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x73, 0x6D, 0x74, 0x20, 0x20, 0x20, 0x32, 0x35, 0x30, 0x33, 0x31, 0x34, 0x31, 0x38, 0x30, 0x37 };
		}

		/// <summary>
		/// Does not consult proposedPta. "0001" ids map to middle value 0 and "0002" ids to 1, and
		/// the final digit becomes the third value, so "00010000" → Pta(0, 0, 0).
		/// </summary>
		public override Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta) {
			if (deviceTypeId == null)
				return null;
			switch (deviceTypeId) {
				case "00010000":    // APP Update
					return new Pta(0, 0, 0);
				case "00010001":    // APP Firmware
					return new Pta(0, 0, 1);
				case "00020000":    // PA (here: FF) Update
					return new Pta(0, 1, 0);
				case "00020001":    // PA (here: FF) Firmware
					return new Pta(0, 1, 1);
				default:
					return null;
			}
		}

		public override string GetSubTypeName(string deviceTypeId) {
			if (String.IsNullOrEmpty(deviceTypeId) || deviceTypeId.Length < 3)
				return "";
			switch (deviceTypeId) {
				case "00010000":    // APP Update
					return "App-Bootloader";
				// The truncated main id shares the APP firmware name, though the Pta lookup above
				// returns null for it.
				case "00010":		// Attention: should be of length 7, as we find also truncated entries
				case "00010001":    // APP Firmware
					return "App-Firmware";
				case "00020000":    // FF Update
					return "PA-Bootloader";
				case "00020001":    // FF Firmware
					return "PA-Firmware";
				default:
					return "";
			}
		}

		/// <summary>
		/// Returns true regardless of either id.
		/// </summary>
		public bool CheckMainDeviceType(string deviceTypeId, string primaryTypeId) {
			// it works for MatmosDev with all types - would not work for 'strict' types
			return true;
		}
	}
}
