/*
 * Tests the storage card's table of contents and how images are stored on the card. The first test
 * builds a TOC, turns it into bytes and parses those bytes back into typed entries. The second
 * test selects a card device through the model. It then stores, deletes and rewrites entries, and
 * checks both the card file and the entries read back.
 */
using System.IO;
using System.Linq;
using ValteLin.DeviceTypes;
using ValteLin.StorageCard;
using Xunit;
using static ValteLin.Tests.TestData;

namespace ValteLin.Tests
{
    public class StorageCardTests
    {
        [Fact]
        public void TocEntriesSurviveBytes()
        {
            var ident = Enumerable.Repeat((byte)0x31, 80).ToArray();
            var update = Enumerable.Repeat((byte)0x22, 80).ToArray();
            var toc = new TOC();
            Assert.NotNull(toc.Add(TOC.ENTRY_TYPE_HEX, 0x3000, 1000, update, ident, true));
            Assert.NotNull(toc.Add(TOC.ENTRY_TYPE_ZIPX, 0x5000, 2000, null, ident));
            // The test expects Add to refuse this third entry by returning null.
            Assert.Null(toc.Add(TOC.ENTRY_TYPE_HEX, 0x7000, 10, null, ident));

            // Erased flash (0xFF) behind the entries ends the walk.
            var bytes = toc.Bytes.Concat(Enumerable.Repeat((byte)0xFF, 300)).ToArray();
            var read = new TOC { Bytes = bytes };

            Assert.Equal(2, read.Entries.Count);
            var hex = Assert.IsType<TOC.TOCEntryHex>(read.Entries[0]);
            Assert.Equal(0x3000u, hex.FlashStartAddress);
            Assert.Equal(1000u, hex.FlashSize);
            // The true argument to the first Add reads back as flag 0x02, and the entry added
            // without it reads back 0.
            Assert.Equal(0x02, hex.CalvinoHexFlags);
            Assert.Equal(update, hex.UpdateInfoBlock);
            var zipx = Assert.IsType<TOC.TOCEntryZipx>(read.Entries[1]);
            Assert.Equal(0x5000u, zipx.FlashStartAddress);
            Assert.Equal(0, zipx.CalvinoHexFlags);
            Assert.Equal(ident, zipx.IdentInfoBlock);

            Assert.Empty(new TOC { Bytes = new byte[100] }.Entries);

            // An entry shorter than its struct is written back at its own length.
            var header = new byte[] { 12, 0, TOC.ENTRY_TYPE_HEX, TOC.DATA_TYPE_HEX, 0, 0x30, 0, 0, 0, 1, 0, 0 };
            Assert.Equal(header, new TOC { Bytes = header }.Bytes);
        }

        [Fact]
        public void StoringLeavesOtherImagesAndNoFailedEntry()
        {
            NewBus();
            var card = Path.Combine(Device("CARD1", "vid=0x2447 pid=0x0007 product=UCard serial=C1"), "card.bin");
            Select(Type<UCardDeviceType>());
            WaitFor(() => Model.CurrentStep == "DeviceSelected" && Model.StorageCardManagement != null, "card");
            var management = Model.StorageCardManagement;
            // Each image is an 80-byte ident block followed by size data bytes, all built at the
            // same address with the same ident.
            StorageCardUpdateFile Load(int size) => Management.LoadFileHex(Hex("f.hex", 0xFFFE0000, Ident("00101001", "010000", "1"), size), null);

            // b follows a; c, exactly one sector long, takes a's place right before b.
            management.StoreFile(Load(1000));
            var b = Load(1000);
            management.StoreFile(b);
            management.DeleteFromTOC(management.FwInfos[0]);
            management.WriteTOC();
            // With 4096 - 80 data bytes the image totals 80 + 4016 = 4096 bytes.
            management.StoreFile(Load(4096 - 80));
            Assert.Equal(b.BinData.Take(b.Size), File.ReadAllBytes(card).Skip(b.StartAddress).Take(b.Size));

            // The card is gone while storing: the entry does not reach the TOC.
            File.Move(card, card + ".off");
            Assert.Throws<IOException>(() => management.StoreFile(Load(1000)));
            File.Move(card + ".off", card);
            management.WriteTOC();
            management.ReadTOC();
            // a was deleted and the failed store added nothing, so only b and c remain.
            Assert.Equal(2, management.FwInfos.Count);
        }
    }
}
