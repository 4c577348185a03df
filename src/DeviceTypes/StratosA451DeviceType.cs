/*
 * Describes a COM-port update target with an APP image and a DP image, each having a bootloader
 * and a firmware. It turns exact eight-digit ids into Pta triples and "App-" or "DP-" names.
 * Unlike the A221 and A231 classes, the second image is keyed by "0003" ids. Its fallback layout
 * uses 128-byte Tb units, two per page.
 */
using System;
using System.Windows;
using System.Timers;
using System.Windows.Controls;

using static ValteLin.Types.KBusFlasherTypes;
using System.Windows.Media.TextFormatting;
using ValteLin.Utils;


namespace ValteLin.DeviceTypes {
	class StratosA451DeviceType : AbstractDeviceType {
		public StratosA451DeviceType() : base() {
			IdentVersion = 1;
			MainDeviceTypeId = "00010";
			DeviceTypeName = "Stratos Evo A451 PROFIBUS DP";
			HasMultipleFirmwares = true;
			IsUpdateDevice = true;
			IsCardDevice = false;
			CanComPort = true;

			// TbSize × TbProPage = 128 × 2 = 256 = PageSize, and MaxPages × PageSize = 1848 × 256
			// = 473088 bytes. The range 0x106000–0x17FFFF and IdentBlockAdr match the A221 class.
			FallbackUpdateInfo = new UpdateInfo() { FlashSize = 460, PageSize = 256, MaxPages = 1848, TbSize = 128, TbProPage = 2, IdentBlockAdr = 0x106000, MaxBaudrate = 19200, Reserve = 0,
				BlockS = 0x106000, BlockE = 0x17FFFF, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0};
			FallbackIdentBlock = new byte[] { 0x56, 0x30, 0x31, 0x30, 0x30, 0x30, 0x31, 0x20, 0x30, 0x30, 0x30, 0x31, 0x30, 0x30, 0x30, 0x30, 0x53, 0x54, 0x52, 0x41, 0x54, 0x4F,
				0x53, 0x2D, 0x42, 0x55, 0x53, 0x2D, 0x41, 0x50, 0x50, 0x2D, 0x42, 0x54, 0x4C, 0x20, 0x20, 0x20, 0x44, 0x56, 0x20, 0x31, 0x20, 0x48, 0x57, 0x20, 0x30, 0x30, 0x42, 0x75, 0x69, 0x6C, 0x64,
				0x20, 0x31, 0x31, 0x34, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x73, 0x6D, 0x74, 0x20, 0x20, 0x20, 0x32, 0x35, 0x30, 0x33, 0x31, 0x34, 0x31, 0x38, 0x30, 0x37 };
		}

		/// <summary>
		/// proposedPta is ignored. "00030000" and "00030001" map to middle value 1, so a "0002" id
		/// such as "00020001" is not recognised here and returns null, as does null.
		/// </summary>
		public override Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta) {
			if (deviceTypeId == null)
				return null;
			switch (deviceTypeId) {
				case "00010000":    // APP Update
					return new Pta(0, 0, 0);
				case "00010001":    // APP Firmware
					return new Pta(0, 0, 1);
				case "00030000":    // DP (here: PA) Update
					return new Pta(0, 1, 0);
				case "00030001":    // DP (here: PA) Firmware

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
				// The five-digit main id is named as APP firmware even though it has no Pta
				// mapping above.
				case "00010":		// Attention: should be of length 7, as we find also truncated entries
				case "00010001":    // APP Firmware
					return "App-Firmware";
				case "00030000":    // DP (here: PA) Update
					return "DP-Bootloader";
				case "00030001":    // DP (here: PA) Firmware
					return "DP-Firmware";
				default:
					return "";
			}
		}

		/// <summary>
		/// Returns true whatever the arguments; it is not an override of a base method.
		/// </summary>
		public bool CheckMainDeviceType(string deviceTypeId, string primaryTypeId) {
			// it works for MatmosDev with all types - would not work for 'strict' types
			return true;
		}
	}
}
