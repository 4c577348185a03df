/*
 * Holds the card's table of contents as a list of entry objects and converts it to and from the
 * packed byte form stored in flash. Each entry starts with a 12-byte header (length, entry type,
 * data type, start address, size) followed by type-specific fields: type 1 adds update and ident
 * blocks, type 2 only an ident block. The Bytes setter parses a buffer and replaces the list, the
 * Bytes getter serializes the current list, and Add appends new entries. Entries exposes the live
 * list, so callers may remove entries from it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValteLin.StorageCard {
    public class TOC {
        /// <summary>
        /// Entry types select the struct layout. The matching data types carry the same values and
        /// go into the DataType byte.
        /// </summary>
        public const int ENTRY_TYPE_HEX = 1;
        public const int DATA_TYPE_HEX  = 1;
        public const int ENTRY_TYPE_ZIPX = 2;
        public const int DATA_TYPE_ZIPX  = 2;

        #region TOC Entrys
        [Serializable]
        [StructLayout( LayoutKind.Sequential, Pack=1,CharSet=CharSet.Ansi)]
        public class TOCEntryBase {
            public ushort    EntryLength            ; //Laenge dieses Eintrags insgesamt
            public byte      EntryType              ; //Eintragstyp
            public byte      DataType               ; //Datenart im Adressbereich
            public uint      FlashStartAddress      ; //Startadresse im Flash
            public uint      FlashSize              ; //Dateigroesse im Flash
        }
        [Serializable]
        [StructLayout( LayoutKind.Sequential, Pack=1,CharSet=CharSet.Ansi )]
        // Type 1
        public class TOCEntryHex : TOCEntryBase {
            public byte      CalvinoHexFlags          ; //Flags
            /// <summary>
            /// ByValArray with SizeConst 80 puts each block inline, so the arrays must be 80 bytes
            /// long when marshaled.
            /// </summary>
            [MarshalAs( UnmanagedType.ByValArray, SizeConst=80 )]
            public byte[]    UpdateInfoBlock        ;
            [MarshalAs( UnmanagedType.ByValArray, SizeConst=80 )]
            public byte[]    IdentInfoBlock         ;
            /// <summary>
            /// Parameterless constructor for Marshal.PtrToStructure, which creates the object
            /// before filling its fields.
            /// </summary>
            public TOCEntryHex() { }

            /// <summary>
            /// The bool is not read. This form sets the hex type codes and allocates both 80-byte
            /// blocks that Add copies into.
            /// </summary>
            public TOCEntryHex(bool init) {
                this.EntryLength            = 0;
                this.EntryType              = ENTRY_TYPE_HEX;
                this.DataType               = DATA_TYPE_HEX;
                this.FlashStartAddress      = 0x00000000;
                this.FlashSize              = 0;
                this.CalvinoHexFlags          = 0;
                this.UpdateInfoBlock        = new byte[80];
                this.IdentInfoBlock         = new byte[80];
            }
        }
        [Serializable]
        [StructLayout( LayoutKind.Sequential, Pack=1,CharSet=CharSet.Ansi )]
        // Type 2
        public class TOCEntryZipx : TOCEntryBase {
            public byte      CalvinoHexFlags          ; //Flags
            [MarshalAs( UnmanagedType.ByValArray, SizeConst=80 )]
            public byte[]    IdentInfoBlock         ; //Identblock
            public TOCEntryZipx() { }
            public TOCEntryZipx(bool init) {
                this.EntryLength            = 0;
                this.EntryType              = ENTRY_TYPE_ZIPX;
                this.DataType               = DATA_TYPE_ZIPX;
                this.FlashStartAddress      = 0x00000000;
                this.FlashSize              = 0;
                this.CalvinoHexFlags          = 0;
                this.IdentInfoBlock         = new byte[80];
            }
        }
        #endregion
        /// <summary>
        /// Returns the live list, so removing an entry here changes what Bytes writes next. The
        /// Bytes setter replaces the list, so a reference taken before that call no longer belongs
        /// to the TOC.
        /// </summary>
        public List<TOCEntryBase> Entries { get { return this.TOCData; } }

        #region Serialize

        /// <summary>
        /// Walks entries, each starting with its own length. It stops on length 0, when less than a
        /// header is left or when the entry would run past the buffer. With 0xFFFF, as in erased
        /// flash, the tail check stops the walk.
        /// </summary>
        private void DeSerialize( Byte[] arrBytes ) {
            this.TOCData        = new List<TOCEntryBase>();
            // Only the 12-byte header is marshaled first, to learn the entry type.
            ushort entrySize    = (ushort) Marshal.SizeOf( typeof( TOCEntryBase ) );
            ushort len          = 0;
            // i advances by each entry's own length word.
            for ( int i = 0; i + entrySize <= arrBytes.Length; i += len ) {
                len = BitConverter.ToUInt16( arrBytes, i );
                if ( arrBytes.Length - i < len ) return;
                if ( len == 0 ) return;
                IntPtr entryPtr = Marshal.AllocHGlobal( entrySize );
                Marshal.Copy( arrBytes, i, entryPtr, entrySize );
                TOCEntryBase baseEntry = (TOCEntryBase) Marshal.PtrToStructure( entryPtr, typeof ( TOCEntryBase ) );
                Marshal.FreeHGlobal( entryPtr );
                if ( baseEntry.EntryLength == 0 ) continue;
                if ( baseEntry.EntryLength == 65535 ) continue;

                // Only type 1 is read as a hex entry. Any other type byte is read with the zipx
                // layout and keeps its own EntryType.
                if ( baseEntry.EntryType == ENTRY_TYPE_HEX ) {
                    TOCEntryHex hexEntry        = ReadEntry<TOCEntryHex>( arrBytes, i, len );
                    TOCData.Add( hexEntry );
                } else {
                    TOCEntryZipx zipxEntry      = ReadEntry<TOCEntryZipx>( arrBytes, i, len );
                    TOCData.Add( zipxEntry );
                }
            }
        }

        /// <summary>
        /// Copies len bytes into a buffer at least as large as T's marshaled size, so a short entry
        /// reads with its missing tail as zero. A type-1 entry whose length word says 93 gets an
        /// all-zero ident block. Longer entries are copied whole, but only the first structSize
        /// bytes fill T. The unmanaged buffer is freed even when marshaling throws.
        /// </summary>
        private static T ReadEntry<T>( Byte[] arrBytes, int offset, ushort len ) {
            int structSize  = Marshal.SizeOf( typeof ( T ) );
            Byte[] raw      = new Byte[Math.Max( (int) len, structSize )];
            Array.Copy( arrBytes, offset, raw, 0, len );
            IntPtr entryPtr = Marshal.AllocHGlobal( raw.Length );
            try {
                Marshal.Copy( raw, 0, entryPtr, raw.Length );
                return (T) Marshal.PtrToStructure( entryPtr, typeof ( T ) );
            } finally {
                Marshal.FreeHGlobal( entryPtr );
            }
        }

        /// <summary>
        /// Writes exactly EntryLength bytes per entry: an entry shorter than its marshaled struct is
        /// cut to that length, a longer one is padded with zero bytes. Types other than 1 are
        /// written as zipx entries, as DeSerialize reads them.
        /// </summary>
        private Byte[] Serialize() {
            List<byte> buffer = new List<Byte>();
            foreach ( TOCEntryBase entry in TOCData ) {
                ushort          length  = entry.EntryLength;
                int             size    = Marshal.SizeOf( entry );
                // data has EntryLength bytes and starts zeroed, which provides the padding for
                // longer entries.
                Byte[]          data    = new Byte[length];
                IntPtr          entryPtr = Marshal.AllocHGlobal( size );
                
                if ( entry.EntryType == ENTRY_TYPE_HEX ) {
                    // The cast follows the type byte the same way DeSerialize reads it, so each
                    // entry object's class has to match its type.
                    Marshal.StructureToPtr( (TOCEntryHex) entry, entryPtr, true );
                } else {
                    Marshal.StructureToPtr( (TOCEntryZipx) entry, entryPtr, true );
                }
                
                Marshal.Copy( entryPtr, data, 0, Math.Min( length, size ) );
                Marshal.FreeHGlobal( entryPtr );
                buffer.AddRange( data );
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Each get serializes the list anew, and each set reparses the whole buffer and discards
        /// the current entries.
        /// </summary>
        public Byte[] Bytes {
            get {
                return Serialize();
            }

            set {
                DeSerialize( value );
            }
        }
        #endregion

        //------------------------------------
        //Add a File to TOC 
        //------------------------------------
        public TOCEntryBase Add( int entryType, uint fileAddress, uint fileSize, byte[] UpdateInfoBlock, byte[] IdentInfoBlock ){
            return Add( entryType, fileAddress, fileSize, UpdateInfoBlock, IdentInfoBlock, false );
        }

        /// <summary>
        /// Builds a hex entry when both blocks are given, or a zipx entry when the ident block is
        /// given, sets its EntryLength to the marshaled size (173 or 93), appends it and returns
        /// it. Any other case returns null and adds nothing. The first 80 bytes of each block are
        /// copied, so a shorter block makes Array.Copy throw ArgumentException. No overlap check is
        /// made; Management picks the address with FindFreeSpace.
        /// </summary>
        public TOCEntryBase Add( int entryType, uint fileAddress, uint fileSize, byte[] UpdateInfoBlock, byte[] IdentInfoBlock, bool isAutoInstall ) {
            if ( entryType == ENTRY_TYPE_HEX ) {
                if (UpdateInfoBlock == null || IdentInfoBlock == null ) return null;
                TOCEntryHex hexEntry             = new TOCEntryHex( true );
                hexEntry.EntryLength            = (ushort) Marshal.SizeOf( hexEntry );
                hexEntry.FlashSize              = fileSize;
                hexEntry.FlashStartAddress      = fileAddress;
                // Auto-install sets the flags byte to 0x02; otherwise it is 0.
                if ( isAutoInstall ) hexEntry.CalvinoHexFlags         = 0x02; else hexEntry.CalvinoHexFlags = 0;
                Array.Copy( UpdateInfoBlock, hexEntry.UpdateInfoBlock, hexEntry.UpdateInfoBlock.Length );
                Array.Copy( IdentInfoBlock, hexEntry.IdentInfoBlock, hexEntry.IdentInfoBlock.Length );
                TOCData.Add( hexEntry );
                return hexEntry;
            } else if ( entryType == ENTRY_TYPE_ZIPX ) {
                if ( IdentInfoBlock == null ) return null;
                TOCEntryZipx zipxEntry          = new TOCEntryZipx( true );
                zipxEntry.EntryLength           = (ushort) Marshal.SizeOf( zipxEntry );
                zipxEntry.FlashSize             = fileSize;
                zipxEntry.FlashStartAddress     = fileAddress;
                if ( isAutoInstall ) zipxEntry.CalvinoHexFlags         = 0x02; else zipxEntry.CalvinoHexFlags = 0;
                Array.Copy( IdentInfoBlock, zipxEntry.IdentInfoBlock, zipxEntry.IdentInfoBlock.Length );
                TOCData.Add( zipxEntry );
                return zipxEntry;
            }
            return null;
        }

        /// <summary>
        /// Starts empty, so a new TOC has no entries until Bytes is set or Add is called.
        /// </summary>
        private List< TOCEntryBase >  TOCData = new List< TOCEntryBase >() ;

    }
}
