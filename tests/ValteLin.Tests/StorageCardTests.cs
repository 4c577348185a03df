using System.Linq;
using ValteLin.StorageCard;
using Xunit;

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
            Assert.Null(toc.Add(TOC.ENTRY_TYPE_HEX, 0x7000, 10, null, ident));

            // Erased flash (0xFF) behind the entries ends the walk.
            var bytes = toc.Bytes.Concat(Enumerable.Repeat((byte)0xFF, 300)).ToArray();
            var read = new TOC { Bytes = bytes };

            Assert.Equal(2, read.Entries.Count);
            var hex = Assert.IsType<TOC.TOCEntryHex>(read.Entries[0]);
            Assert.Equal(0x3000u, hex.FlashStartAddress);
            Assert.Equal(1000u, hex.FlashSize);
            Assert.Equal(0x02, hex.CalvinoHexFlags);
            Assert.Equal(update, hex.UpdateInfoBlock);
            var zipx = Assert.IsType<TOC.TOCEntryZipx>(read.Entries[1]);
            Assert.Equal(0x5000u, zipx.FlashStartAddress);
            Assert.Equal(0, zipx.CalvinoHexFlags);
            Assert.Equal(ident, zipx.IdentInfoBlock);

            Assert.Empty(new TOC { Bytes = new byte[100] }.Entries);
        }
    }
}
