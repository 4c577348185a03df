/*
 * Storage-card update file holding raw data and its TOC entry; StartAddress reads the entry's
 * flash start, so TOCentry must be set first.
 */
using static ValteLin.StorageCard.TOC;

namespace ValteLin
{
    public class StorageCardUpdateFile : UpdateFile
    {
        public byte[] BinData{ get; set; }
        public int Size{ get; set; }
        public int Type{ get; set; }
        public TOCEntryBase TOCentry{ get; set; }
        public int StartAddress{ get { return (int) TOCentry.FlashStartAddress; } }
        public string ProductVersionString{ get { return ""; } }
    }
}
