using System;
using System.Text;

namespace ValteLin.Types
{
    /// <summary>
    /// Types shared with KbusFlasher.dll: its return codes, the update info block and the ident
    /// block.
    /// </summary>
    public static class KBusFlasherTypes
    {
        /// <summary>
        /// Values must stay equal to the codes the native library returns; its other errors are
        /// 2 and 4 to 7. The KBF_STATUS_* values are what KBF_GetUpdateStatus reports as current
        /// action.
        /// </summary>
        public enum ReturnCode
        {
            KBF_OK = 0,
            KBF_SUCCESS = 0,
            KBF_UNKOWN_SUCCESS = 1,
            KBF_DEVICE_ACCESS_ERROR = 3,
            KBF_STATUS_RESET_TRANSMITTER = 80,
            KBF_STATUS_FLASH_ERASE = 81,
            KBF_STATUS_FLASH__WRITE = 82,
            KBF_STATUS_FLASH_CRC = 83
        }

        /// <summary>
        /// Flash layout of one firmware part. FlashSize is in KiB.
        /// </summary>
        public class UpdateInfo
        {
            public uint BlockS, BlockE;
            public uint SubBlock1S, SubBlock1E, SubBlock2S, SubBlock2E, SubBlock3S, SubBlock3E, SubBlock4S, SubBlock4E;
            public uint DataBlockS, DataBlockE;
            public uint IdentBlockAdr;
            public uint FlashSize;
            public uint MaxBaudrate;
            public ushort PageSize, MaxPages, TbSize, TbProPage, Flags, Reserve;
        }

        public class IdentInfo
        {
            public string Id;
            public string SwVersion;
            public string Build;
        }

        /// <summary>
        /// The 80-byte block, little-endian: offset 0 BlockS, 4 BlockE, 8..39 SubBlock1S..SubBlock4E,
        /// 40 DataBlockS, 44 DataBlockE, 48 IdentBlockAdr, 52 FlashSize, 56 MaxBaudrate (all 32 bit),
        /// 60 PageSize, 62 MaxPages, 64 TbSize, 66 TbProPage, 68 Flags, 70 Reserve (all 16 bit),
        /// 72..79 zero. The native stand-ins read the same layout.
        /// </summary>
        public static byte[] UpdateInfoToBytes(this UpdateInfo info)
        {
            var bytes = new byte[80];
            uint[] longs = { info.BlockS, info.BlockE, info.SubBlock1S, info.SubBlock1E, info.SubBlock2S, info.SubBlock2E, info.SubBlock3S, info.SubBlock3E,
                info.SubBlock4S, info.SubBlock4E, info.DataBlockS, info.DataBlockE, info.IdentBlockAdr, info.FlashSize, info.MaxBaudrate };
            ushort[] shorts = { info.PageSize, info.MaxPages, info.TbSize, info.TbProPage, info.Flags, info.Reserve };
            for (var i = 0; i < longs.Length; i++) Array.Copy(BitConverter.GetBytes(longs[i]), 0, bytes, i * 4, 4);
            for (var i = 0; i < shorts.Length; i++) Array.Copy(BitConverter.GetBytes(shorts[i]), 0, bytes, 60 + i * 2, 2);
            return bytes;
        }

        public static UpdateInfo BytesToUpdateInfo(byte[] bytes)
        {
            Func<int, uint> l = i => BitConverter.ToUInt32(bytes, i * 4);
            Func<int, ushort> s = i => BitConverter.ToUInt16(bytes, 60 + i * 2);
            return new UpdateInfo
            {
                BlockS = l(0), BlockE = l(1), SubBlock1S = l(2), SubBlock1E = l(3), SubBlock2S = l(4), SubBlock2E = l(5), SubBlock3S = l(6), SubBlock3E = l(7),
                SubBlock4S = l(8), SubBlock4E = l(9), DataBlockS = l(10), DataBlockE = l(11), IdentBlockAdr = l(12), FlashSize = l(13), MaxBaudrate = l(14),
                PageSize = s(0), MaxPages = s(1), TbSize = s(2), TbProPage = s(3), Flags = s(4), Reserve = s(5)
            };
        }

        /// <summary>
        /// Reads the 80-byte ident block: 'V', version at [1..6], device type at [8..15], build at
        /// [54..63].
        /// </summary>
        public static IdentInfo BytesToIdentInfo(this byte[] bytes)
        {
            return new IdentInfo
            {
                SwVersion = Encoding.ASCII.GetString(bytes, 1, 6),
                Id = Encoding.ASCII.GetString(bytes, 8, 8).Trim(),
                Build = Encoding.ASCII.GetString(bytes, 54, 10)
            };
        }
    }
}
