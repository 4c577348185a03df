/*
 * Describes an update card reached only through the HID port, plus a table of flash layouts for
 * the device ids it may update. The constructor fills the table, and callers then read
 * SupportedDevices. Because the field is public and holds a mutable dictionary, entries can be
 * added or replaced after construction. Each instance builds its own table, and both lookups pass
 * their input through.
 */
using System.Collections.Generic;
using static ValteLin.Types.KBusFlasherTypes;
using ValteLin.Utils;

namespace ValteLin.DeviceTypes {
	class UCardDeviceType : AbstractDeviceType {
		/// <summary>
		/// Keys are exact eight-character id strings, compared case-sensitively by default; reading
		/// an unlisted id with the indexer throws KeyNotFoundException, while TryGetValue does not.
		/// In all twelve entries TbSize × TbProPage equals PageSize.
		/// </summary>
		public Dictionary<string, UpdateInfo> SupportedDevices = new Dictionary<string, UpdateInfo>();
		/// <summary>
		/// The card's MainDeviceTypeId.
		/// </summary>
		public static string CardDeviceTypeId = "04711";

		/// <summary>
		/// Marks the type as a card rather than an update device. MainDeviceTypeId is read from the
		/// static CardDeviceTypeId each time an instance is built.
		/// </summary>
		public UCardDeviceType() : base() {
			IdentVersion = 1;
			DeviceTypeName = "Update/Repair Card";
			MainDeviceTypeId = CardDeviceTypeId;

			IsUniversal = false;
			CanComPort = false;
			CanUsbPort = false;
			CanHidPort = true;
			HasMultipleFirmwares = true;
			IsUpdateDevice = false;
			IsCardDevice = true;

			// allow update of these device types
			SupportedDevices.Add("00050001", new UpdateInfo() { BlockS = 4292870144, BlockE = 4294901759, FlashSize = 6080, PageSize = 512, MaxPages = 12160, TbSize = 512, TbProPage = 1, IdentBlockAdr = 4292870144,
				MaxBaudrate = 115200, Flags = 192, Reserve = 0, SubBlock1S = 0x07000000, SubBlock1E = 0x073FFFFF, SubBlock2S = 0x00000000, SubBlock2E = 0x00000000, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});		// LR5xx_2
			// This entry and the one before repeat MatmosDeviceType's fallback layout in decimal:
			// 4292870144 = 0xFFE00000 and 4294901759 = 0xFFFEFFFF, plus Flags 192. Add throws
			// ArgumentException on a repeated key, so each id may appear only once.
			SupportedDevices.Add("00100001", new UpdateInfo() { BlockS = 4292870144, BlockE = 4294901759, FlashSize = 6080, PageSize = 512, MaxPages = 12160, TbSize = 512, TbProPage = 1, IdentBlockAdr = 4292870144,
				MaxBaudrate = 115200, Flags = 192, Reserve = 0, SubBlock1S = 0x07000000, SubBlock1E = 0x073FFFFF, SubBlock2S = 0x00000000, SubBlock2E = 0x00000000, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});		// LR5xx_4
			// Worked check: 4294956031 − 4294836224 + 1 = 119808 bytes = 468 × 256 (MaxPages ×
			// PageSize) = 117 × 1024, and 117 is the FlashSize value.
			SupportedDevices.Add("00101001", new UpdateInfo() { BlockS = 4294836224, BlockE = 4294956031, FlashSize = 117, PageSize = 256, MaxPages = 468, TbSize = 256, TbProPage = 1, IdentBlockAdr = 4294836224,
				MaxBaudrate = 57600, Flags = 64, Reserve = 0, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});		// LR641
			// IdentBlockAdr 33280 (0x8200) lies one 512-byte page above BlockS 32768 (0x8000),
			// unlike the entries where the two are equal.
			SupportedDevices.Add("00102002", new UpdateInfo() { BlockS = 32768, BlockE = 524287, FlashSize = 512, PageSize = 512, MaxPages = 960, TbSize = 256, TbProPage = 2, IdentBlockAdr = 33280,
				MaxBaudrate = 115200, Flags = 64, Reserve = 0, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});		// LR650
			// This entry and ids 00140003, 00120001, 00130001 and 00130003 set Reserve to 192 and
			// leave Flags unset. The first two entries instead put 192 in Flags with Reserve 0.
			SupportedDevices.Add("00140001", new UpdateInfo() { BlockS = 655360, BlockE = 1044479, FlashSize = 1984, PageSize = 256, MaxPages = 28544, TbSize = 128, TbProPage = 2, IdentBlockAdr = 655360,
				MaxBaudrate = 115200, Reserve = 192, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});	// LR720
			SupportedDevices.Add("00140003", new UpdateInfo() { BlockS = 655360, BlockE = 1044479, FlashSize = 1984, PageSize = 256, MaxPages = 28544, TbSize = 128, TbProPage = 2, IdentBlockAdr = 655360,
				MaxBaudrate = 115200, Reserve = 192, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});	// LR721
			// Shares BlockS, BlockE and FlashSize with "00050001" but splits each 512-byte page
			// into 128 × 4 instead of 512 × 1, and it has no sub-block.
			SupportedDevices.Add("00120001", new UpdateInfo() { BlockS = 4292870144, BlockE = 4294901759, FlashSize = 6080, PageSize = 512, MaxPages = 28544, TbSize = 128, TbProPage = 4, IdentBlockAdr = 4292870144,
				MaxBaudrate = 115200, Reserve = 192, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});
			SupportedDevices.Add("00120002", new UpdateInfo() { BlockS = 4294443008, BlockE = 4294934527, FlashSize = 512, PageSize = 512, MaxPages = 960, TbSize = 128, TbProPage = 4, IdentBlockAdr = 4294443008,
				MaxBaudrate = 19200, Reserve = 0, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});		// LR680T
			SupportedDevices.Add("00130001", new UpdateInfo() { BlockS = 655360, BlockE = 1044479, FlashSize = 1984, PageSize = 256, MaxPages = 28544, TbSize = 128, TbProPage = 2, IdentBlockAdr = 655360,
				MaxBaudrate = 115200, Reserve = 192, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});	// LRT4xx_2
			SupportedDevices.Add("00130003", new UpdateInfo() { BlockS = 655360, BlockE = 1044479, FlashSize = 1984, PageSize = 256, MaxPages = 28544, TbSize = 128, TbProPage = 2, IdentBlockAdr = 655360,
				MaxBaudrate = 115200, Reserve = 192, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});	// LR681
			SupportedDevices.Add("00170001", new UpdateInfo() { BlockS = 32768, BlockE = 524287, FlashSize = 512, PageSize = 512, MaxPages = 960, TbSize = 128, TbProPage = 4, IdentBlockAdr = 33280,
				MaxBaudrate = 19200, Flags = 64, Reserve = 0, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});		// LR651
			// IdentBlockAdr 1031936 (0xFBF00) is the last 256-byte page before BlockE 1032191
			// (0xFBFFF). The range is 245760 bytes = 960 × 256 = 240 × 1024, and 240 is the
			// FlashSize value.
			SupportedDevices.Add("00210001", new UpdateInfo() { BlockS = 786432, BlockE = 1032191, FlashSize = 240, PageSize = 256, MaxPages = 960, TbSize = 128, TbProPage = 2, IdentBlockAdr = 1031936,
				MaxBaudrate = 19200, Reserve = 0, SubBlock1S = 0, SubBlock1E = 0, SubBlock2S = 0, SubBlock2E = 0, SubBlock3S = 0, SubBlock3E = 0, SubBlock4S = 0, SubBlock4E = 0, DataBlockS = 0, DataBlockE = 0});		// LR610T
		}

		/// <summary>
		/// Returns proposedPta untouched, so the card applies no id-to-Pta mapping of its own.
		/// </summary>
		public override Pta DeviceTypeId2Pta(string deviceTypeId, Pta proposedPta) {
			return proposedPta;
		}

		public override string GetSubTypeName(string deviceTypeId) {
			return deviceTypeId;
		}
	}
}
