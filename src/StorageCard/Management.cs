/*
 * Manages a flash storage card over a KBUS command channel. It reads the card info and the table
 * of contents (TOC), keeps a list of stored firmware images, and stores or removes images. The
 * static Load methods parse an Intel HEX file, a binx file or a zip archive into a
 * StorageCardUpdateFile, and StoreFile places that file in the first free run of sectors. The toc
 * object and the _FwInfos list are kept in step: ReadTOC rebuilds both, StoreFile and
 * DeleteFromTOC change both, and WriteTOC puts the in-memory TOC back on flash. ReadTOC or
 * ClearTOC must run before Sectors, StoreFile or FindFreeSpace are used, and DetectCardType must
 * run before StoreFile if the card subtype is to count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

using ValteLin.DeviceTypes;
using ValteLin.Properties;
using ValteLin.Types;
using static ValteLin.Types.KBusFlasherTypes;
using DevCom;

using Localization;


namespace ValteLin.StorageCard {
    /// <summary>
    /// View model for one card. All flash access goes through _cmd, and each failed KBUS call is
    /// logged and turned into an IOException that carries the page or sector number.
    /// </summary>
    internal class Management : ViewModel.ViewModelBase {
        private KbusCommands _cmd;
        /// <summary>
        /// Holds one item per hex or zipx TOC entry. The public FwInfos returns a sorted copy of it
        /// instead.
        /// </summary>
        private List<StorageCardUpdateFile> _FwInfos;
        /// <summary>
        /// Filled by DetectCardType from page 0. Until then it holds the struct's default values,
        /// and StoreFile reads them to choose the auto-install flag.
        /// </summary>
        public CardInfo.tCardInfo cardInfo;
        /// <summary>
        /// Stays null until ReadTOC or ClearTOC runs. Sectors, StoreFile and FindFreeSpace use it
        /// without a null check, while WriteTOC and DeleteFromTOC return early on null.
        /// </summary>
        private ValteLin.StorageCard.TOC toc;

        public Management( uint kbusHandle ){
            KbusHidFactory.Kbus_EnableLogging( 0 );
            this._cmd       = new KbusCommands( kbusHandle );
            this._FwInfos   = new List<StorageCardUpdateFile>();
        }

        /// <summary>
        /// Gives one value per sector, 1 where some TOC entry lies and 0 elsewhere. An entry marks
        /// the sectors from the one holding FlashStartAddress through the one holding
        /// FlashStartAddress + FlashSize. FindFreeSpace builds its map the same way.
        /// </summary>
        public uint[] Sectors {
            get {
                uint[] flashMap = new uint[FlashInfo.SectorCount];

                foreach ( TOC.TOCEntryBase entry in this.toc.Entries ) {
                    for ( uint sec = FlashInfo.Adr2SectorNo( entry.FlashStartAddress ); sec < FlashInfo.SectorCount; sec++ ){
                        uint secEnd = entry.FlashStartAddress + entry.FlashSize;
                        if ( sec > FlashInfo.Adr2SectorNo( secEnd ) ){
                            break;
                        }
                        flashMap[sec] = 1;
                    }
                }
                return flashMap;
            }
        }

        /// <summary>
        /// Returns a new list sorted by StartAddress, so callers can change it without touching
        /// _FwInfos. Array.Sort is not stable, so items with equal addresses may come back in any
        /// order.
        /// </summary>
        public List<StorageCardUpdateFile> FwInfos {
            get {
                var orderedArray = _FwInfos.ToArray();
                Array.Sort(orderedArray, delegate(StorageCardUpdateFile file1, StorageCardUpdateFile file2)
                {
                    return file1.StartAddress.CompareTo(file2.StartAddress);
                });
                return orderedArray.ToList();
            }
        }

        /// <summary>
        /// Starts an empty TOC in memory only. Flash is unchanged until WriteTOC runs.
        /// </summary>
        public void ClearTOC() {
            this.toc = new ValteLin.StorageCard.TOC();
            _FwInfos.Clear();
        }


        /// <summary>
        /// Reads page 0 into a buffer of TOC size and lays its first Marshal.SizeOf(tCardInfo)
        /// bytes over the card info struct through unmanaged memory. The struct has to fit in that
        /// buffer, or Marshal.Copy fails.
        /// </summary>
        public void DetectCardType() {
            uint pageNo = 0;
            Byte[] dataBuffer = new Byte[FlashInfo.BytesPerPageCount * FlashInfo.TOCpageCount];
            KbusTypes.KbusReturnCodes result = this._cmd.ReadPage( pageNo, dataBuffer, 0 );
            if ( result != KbusTypes.KbusReturnCodes.KBUS_SUCCESS ) {
                Trace.TraceError( "Read page {0} failed.", pageNo );
                throw new IOException( "Read page failed.", (int) pageNo );
            }
            int size = Marshal.SizeOf( typeof (ValteLin.StorageCard.CardInfo.tCardInfo) );
            IntPtr intPtr = Marshal.AllocHGlobal( size );
            Marshal.Copy( dataBuffer, 0, intPtr, size );
            cardInfo = (ValteLin.StorageCard.CardInfo.tCardInfo) Marshal.PtrToStructure(intPtr, typeof (ValteLin.StorageCard.CardInfo.tCardInfo));
            Marshal.FreeHGlobal( intPtr );
        }

        //
        // return null if empty or CRC error
        //
        private Byte[] ReadTOCRawData( int which ) {
            int offsetInDataBuffer = 0;
            Byte[] dataBuffer = new Byte[FlashInfo.BytesPerPageCount * FlashInfo.TOCpageCount];

            // The copy number is handed to FlashInfo before the page range below is read. ReadTOC
            // passes 1 first and then 2.
            FlashInfo.SwitchTOC(which);
            Trace.TraceInformation( "Read pages from {0}.TOC ...", which );
            // Page reads fill the buffer back to back, one page size apart. A failed read throws
            // rather than returning null.
            for ( uint pageNo = FlashInfo.TOCfirstPage; pageNo <= FlashInfo.TOClastPage; pageNo++ ) {
                KbusTypes.KbusReturnCodes result = this._cmd.ReadPage( pageNo, dataBuffer, offsetInDataBuffer );
                if ( result != KbusTypes.KbusReturnCodes.KBUS_SUCCESS ) {
                    Trace.TraceError( "Read page {0} failed.", pageNo );
                    throw new IOException( "Read page failed.", (int) pageNo );
                }
                offsetInDataBuffer += (int) FlashInfo.BytesPerPageCount;
            }
            
            // check if data is present
            ushort crcRead = BitConverter.ToUInt16(new byte[] { dataBuffer[dataBuffer.Length - 2], dataBuffer[dataBuffer.Length - 1] }, 0);
            // The CRC covers every byte but the last two, and the stored value is read in
            // BitConverter's byte order. WriteTOC computes the CRC with the same 0x8408 argument
            // and writes it the same way, so both must change together.
            ushort crcCalc = Crc16.ComputeChecksum(0x8408, dataBuffer, dataBuffer.Length - 2);
            if ( crcRead != crcCalc ) {
                Trace.TraceInformation( "Read pages... TOC not present." );
                return null;
            }
            Trace.TraceInformation( "Read pages... completed." );
            return dataBuffer;
        }


        /// <summary>
        /// Tries copy 1 and falls back to copy 2. If both fail the CRC, it uses an all-zero buffer,
        /// whose first length word is 0, so DeSerialize yields an empty TOC. Read errors are not
        /// caught and end the whole call.
        /// </summary>
        public void ReadTOC() {
            _FwInfos.Clear();
            Byte[] dataBuffer = ReadTOCRawData( 1 );
            if ( dataBuffer == null ) {
                dataBuffer = ReadTOCRawData( 2 );
            }
            if ( dataBuffer == null ) {
                dataBuffer = new Byte[FlashInfo.BytesPerPageCount * FlashInfo.TOCpageCount];
            }
            this.toc = new TOC();
            this.toc.Bytes = dataBuffer;
            // Entries of a type other than hex or zipx stay in the TOC and still occupy sectors,
            // but they get no FwInfos item.
            foreach ( TOC.TOCEntryBase entry in this.toc.Entries ) {
                if ( entry.EntryType == TOC.ENTRY_TYPE_HEX ) {
                    TOC.TOCEntryHex hexEntry = entry as TOC.TOCEntryHex;
                    if ( hexEntry == null ) continue;
                    // Version, build and product name come from the ident block stored in the
                    // entry itself, so no image data is read from flash.
                    IdentInfo identInfo = hexEntry.IdentInfoBlock.BytesToIdentInfo();
                    _FwInfos.Add( new StorageCardUpdateFile {
                        TOCentry         = hexEntry,
                        BuildNumber      = identInfo.Build.Trim(),
                        Version          = DottedVersion( identInfo.SwVersion ),
                        DeviceTypeId     = identInfo.Id,
                        SubTypeName      = ProductNameById( identInfo.Id ),
                        Size             = (int) entry.FlashSize
                    } );
                } else if ( entry.EntryType == TOC.ENTRY_TYPE_ZIPX ) {
                    TOC.TOCEntryZipx zipxEntry = entry as TOC.TOCEntryZipx;
                    if ( zipxEntry == null ) continue;
                    IdentInfo identInfo = zipxEntry.IdentInfoBlock.BytesToIdentInfo();
                    _FwInfos.Add( new StorageCardUpdateFile {
                        TOCentry         = zipxEntry,
                        BuildNumber      = identInfo.Build.Trim(),
                        Version          = DottedVersion( identInfo.SwVersion ),
                        DeviceTypeId     = identInfo.Id,
                        SubTypeName      = ProductNameById( identInfo.Id ),
                        Size             = (int) entry.FlashSize
                    } );
                }
            }
            OnPropertyChanged( "FwInfos" );
            OnPropertyChanged( "Sectors" );
        }
        
        /// <summary>
        /// Removes the file in memory only, and by reference: file.TOCentry must be the object that
        /// ReadTOC or StoreFile put into this TOC, or nothing leaves the TOC. The image data stays
        /// on flash, the change reaches the card only with WriteTOC, and no property change is
        /// raised here.
        /// </summary>
        public void DeleteFromTOC( StorageCardUpdateFile file ) {
            if ( toc == null ) return;
            toc.Entries.Remove( file.TOCentry );
            _FwInfos.Remove( file );
        }


        /// <summary>
        /// Rewrites the whole TOC area from the in-memory entries. It erases every TOC sector,
        /// writes the serialized bytes page by page, then writes the CRC into the last TOC page. It
        /// uses whatever TOC page range FlashInfo holds when called and does not call SwitchTOC
        /// itself.
        /// </summary>
        public void  WriteTOC() {
            if ( toc == null ) return;

            Trace.TraceInformation( "Erase TOC sectors." );
            foreach ( uint sector in FlashInfo.TOCsectors ) {
                KbusTypes.KbusReturnCodes result = this._cmd.EraseSector( sector );

                if ( result != KbusTypes.KbusReturnCodes.KBUS_SUCCESS ) {
                    Trace.TraceError( "Erase sector {0} failed.", sector );
                    throw new IOException( "Erase sector failed.", (int) sector );
                }
            }

            Byte[] tocData  = toc.Bytes;
            // tocRaw mirrors the TOC area as it will read back: 0xFF wherever no TOC byte is
            // written, without the two CRC bytes. The CRC is computed over it, so it matches what
            // ReadTOCRawData computes.
            Byte[] tocRaw   = Enumerable.Repeat<byte>( 0xFF, (int) (FlashInfo.TOCpageCount * FlashInfo.BytesPerPageCount) - 2 ).ToArray();
            int dataIndex = 0;
            Trace.TraceInformation( "Write pages..." );
            for ( uint pageNo = FlashInfo.TOCfirstPage; pageNo <= FlashInfo.TOClastPage; pageNo++ ) {
                if ( tocData.Length <= dataIndex ) break;
                uint length = FlashInfo.BytesPerPageCount;
                // The last data page may be short, and only its own bytes are written. Example
                // with 256-byte pages and 430 TOC bytes: page one takes 256 bytes, page two the
                // remaining 174, and the loop then stops because dataIndex 512 is past the data.
                if ( tocData.Length - dataIndex < FlashInfo.BytesPerPageCount ) length = (uint) tocData.Length - (uint) dataIndex;
                byte[] pageData = new byte[length];
                Array.Copy( tocData, dataIndex, tocRaw , dataIndex, length );
                Array.Copy( tocData, dataIndex, pageData , 0, length );

                KbusTypes.KbusReturnCodes result = this._cmd.WritePage( pageNo, pageData );
                if ( result != KbusTypes.KbusReturnCodes.KBUS_SUCCESS ) {
                    Trace.TraceError( "Write TOC page {0} failed.", pageNo );
                    throw new IOException( "Write TOC page failed.", (int) pageNo );
                }
                dataIndex += (int) FlashInfo.BytesPerPageCount;
            }
            Trace.TraceInformation( "Write pages... completed." );
            ushort crc = Crc16.ComputeChecksum( 0x8408, tocRaw );

            // Written as a second page write to TOClastPage; only its last two bytes differ from
            // 0xFF.
            byte[] crcData = Enumerable.Repeat<byte>( 0xFF, (int) FlashInfo.BytesPerPageCount ).ToArray();
            crcData[crcData.Length - 2] = BitConverter.GetBytes( crc )[0];
            crcData[crcData.Length - 1] = BitConverter.GetBytes( crc )[1];
            KbusTypes.KbusReturnCodes crcResult = this._cmd.WritePage( FlashInfo.TOClastPage, crcData );
            if ( crcResult != KbusTypes.KbusReturnCodes.KBUS_SUCCESS ) {
                Trace.TraceError( "Write Crc to page {0} failed.", FlashInfo.TOClastPage );
                throw new IOException( "Write Crc to page failed.", (int) FlashInfo.TOClastPage );
            }

            OnPropertyChanged( "FwInfos" );
            OnPropertyChanged( "Sectors" );
        }

        /// <summary>
        /// Decodes into a new temp file and points the update file at it. lcr_Free runs before a
        /// failure is thrown, and the temp file is deleted then.
        /// </summary>
        public static void DecodeFile( string filePath, StorageCardUpdateFile updFile ){
            updFile.FilePath    = Path.GetTempFileName();
            LibCrypt.lcr_u32InitLib( LibCrypt.au32Bucket );
            // The decoded output goes to the temp path created above, with a token taken from
            // GetNextToken for this call.
            LibCrypt.ReturnCode result = LibCrypt.lcr_u32DecodeFile( LibCrypt.GetNextToken(), filePath, updFile.FilePath );
            LibCrypt.lcr_Free();
            if ( result != LibCrypt.ReturnCode.LCR_OK ) {
                File.Delete( updFile.FilePath );
                throw new FileFormatException( "Decode LCR-file failed" );
            }
        }

        /// <summary>
        /// Writes the encoded file next to the source with its extension swapped. A .binx source in
        /// any letter case becomes .LCRI and any other becomes .LCR, so fw.hex gives fw.LCR.
        /// updFile.FilePath points at the output.
        /// </summary>
        public static void EncodeFile( string filePath, StorageCardUpdateFile updFile ) {
            if ( Path.GetExtension( filePath ).ToUpper( ) == ".BINX" )
                updFile.FilePath = filePath.Replace( Path.GetExtension( filePath ), ".LCRI" );
            else
                updFile.FilePath = filePath.Replace( Path.GetExtension( filePath ), ".LCR" );

            LibCrypt.lcr_u32InitLib( LibCrypt.au32Bucket );
            LibCrypt.ReturnCode result = LibCrypt.lcr_u32EncodeFile( LibCrypt.GetNextToken(), filePath, updFile.FilePath );
            if ( result != LibCrypt.ReturnCode.LCR_OK ) throw new FileFormatException( "Decode LCR-file failed" );
            LibCrypt.lcr_Free();
        }

        /// <summary>
        /// File layout is an 80-byte ident block followed by the payload. A file shorter than 80
        /// bytes makes the payload length negative, which is caught like a read error.
        /// </summary>
        public static StorageCardUpdateFile LoadBinx( string filePath, StorageCardUpdateFile updateFile ) {
            // A null argument gets a new object; otherwise the given one is filled in place. The
            // object is returned either way.
            if ( updateFile == null ) updateFile = new StorageCardUpdateFile();
            updateFile.Type         = TOC.ENTRY_TYPE_ZIPX;
            Byte[] fileData;
            IdentInfo identInfo;
            try {
                fileData                = File.ReadAllBytes( filePath );
                updateFile.IdentInfoBlock = new Byte[80];
                updateFile.BinData        = new Byte[fileData.Length - updateFile.IdentInfoBlock.Length];
                Array.Copy( fileData, updateFile.IdentInfoBlock, updateFile.IdentInfoBlock.Length );
                Array.Copy( fileData, updateFile.IdentInfoBlock.Length, updateFile.BinData, 0, fileData.Length - updateFile.IdentInfoBlock.Length );
        
            } catch ( Exception e ) when ( e is IOException || e is OverflowException ) {
                // On a read or size failure the file is marked as checked and invalid instead of
                // throwing, and StoreFile ignores invalid files.
                updateFile.IsValidated  = true;
                updateFile.IsValid      = false;
                return updateFile;
            } 
            identInfo						        = updateFile.IdentInfoBlock.BytesToIdentInfo();
            updateFile.FilePath				        = filePath;
            updateFile.IsValid				        = true;
            updateFile.Size					        = updateFile.BinData.Length;
            // A zipx entry needs only the ident block, so no update info block is kept.
            // IdentInfoAddr is set to 0xFFFF, as in LoadArchive.
            updateFile.UpdateInfoBlock		        = null;
            updateFile.IdentInfoAddr		        = 0xFFFF;
            updateFile.SubTypeName			        = ProductNameById( identInfo.Id );
            updateFile.Version				        = DottedVersion( identInfo.SwVersion );
            updateFile.BuildNumber			        = identInfo.Build.Trim();
            updateFile.DeviceTypeId					= identInfo.Id;
            return updateFile;
        }

        /// <summary>
        /// Reads a zip archive whose entries include an ident block (name starting with IDENTBLOCK,
        /// in any case) and a payload (.zip or .bin). Both are extracted to temp files, read into
        /// memory and deleted, giving a zipx update file like the one LoadBinx returns. Errors
        /// while opening the archive or reading its directory are not caught here.
        /// </summary>
        public static StorageCardUpdateFile LoadArchive( string zipFilePath, StorageCardUpdateFile updateFile ) {
            if ( updateFile == null ) updateFile = new StorageCardUpdateFile();
            updateFile.Type     = TOC.ENTRY_TYPE_ZIPX;
            ZipStorer zip                = ZipStorer.Open( zipFilePath, FileAccess.Read );
            List<ZipStorer.ZipFileEntry> dir = zip.ReadCentralDir();
            // GetTempFileName creates an empty .tmp file. The derived _IdentBlock.bin and
            // _Data.bin names are separate paths, so the finally block deletes both the extracted
            // files and the two .tmp files.
            string identBlockFileName    = Path.GetTempFileName().Replace( ".tmp", "_IdentBlock.bin" );
            string binFileName           = Path.GetTempFileName().Replace( ".tmp", "_Data.bin" );
            foreach ( ZipStorer.ZipFileEntry entry in dir ) {
                if ( entry.FilenameInZip.ToUpper().StartsWith( "IDENTBLOCK" ) ) {
                    zip.ExtractFile( entry, identBlockFileName );
                } else if ( entry.FilenameInZip.ToUpper().EndsWith( ".ZIP" ) || entry.FilenameInZip.ToUpper().EndsWith( ".BIN" ) ) {
                    zip.ExtractFile( entry, binFileName );
                }
            }
            zip.Close();
            IdentInfo identInfo;
            try {
                // A missing ident or payload entry leaves its path unwritten. ReadAllBytes then
                // throws FileNotFoundException, which is an IOException, and the file is marked as
                // checked and invalid.
                updateFile.BinData          = File.ReadAllBytes( binFileName );
                updateFile.IdentInfoBlock   = File.ReadAllBytes( identBlockFileName );
            } catch ( IOException ) {
                updateFile.IsValidated      = true;
                updateFile.IsValid          = false;
                return updateFile;
            } finally {
                File.Delete( identBlockFileName );
                File.Delete( binFileName );
                File.Delete( identBlockFileName.Replace( "_IdentBlock.bin", ".tmp" ) );
                File.Delete( binFileName.Replace( "_Data.bin", ".tmp" ) );
            }
            identInfo = updateFile.IdentInfoBlock.BytesToIdentInfo();

            updateFile.FilePath             = zipFilePath;
            updateFile.IsValid              = true;
            updateFile.Size                 = updateFile.BinData.Length;
            updateFile.UpdateInfoBlock      = null;
            updateFile.IdentInfoAddr        = 0xFFFF;
            updateFile.SubTypeName          = ProductNameById( identInfo.Id );
            updateFile.Version              = DottedVersion( identInfo.SwVersion );
            updateFile.BuildNumber          = identInfo.Build.Trim();
            updateFile.DeviceTypeId         = identInfo.Id;
            return updateFile;
        }

        /// <summary>
        /// Parses the Intel HEX file once per supported device, using that device's update info
        /// block and flash size, until the project id in the parsed ident block equals the device's
        /// key. The first match sets Size, both 80-byte blocks and the ident block address. A parse
        /// failure for any device throws FileFormatException at once, and no match throws
        /// NotSupportedException naming the id seen last.
        /// </summary>
        public static StorageCardUpdateFile LoadFileHex( string hexFilePath, StorageCardUpdateFile updateFile ) {
            UCardDeviceType uCardDev = new UCardDeviceType();

            if ( updateFile == null ) updateFile = new StorageCardUpdateFile();
            uint          flashSize             = 0;
            Byte[]        uiBlock               = new Byte[80];
            Byte[]        iiBlock               = new Byte[80];
            uint          iiAdd                 = 0;

            bool isFound = false;
            string unmatchedId = "";
            foreach (KeyValuePair<string, UpdateInfo> entry in uCardDev.SupportedDevices) {
                UpdateInfo info = entry.Value;
                uiBlock = info.UpdateInfoToBytes();
                // FlashSize is in KiB, so a value of 512 gives a 524288-byte buffer. LoadFile gets
                // the size by ref, and the value left in flashSize becomes updateFile.Size.
                flashSize               = info.FlashSize * 1024;
                updateFile.BinData      = new Byte[flashSize];
                IntelHex.ReturnCode result = IntelHex.LoadFile( hexFilePath, uiBlock, updateFile.BinData, ref flashSize, iiBlock, ref iiAdd );
                if ( result != IntelHex.ReturnCode.HEX_SUCCESS ) throw new FileFormatException( "Parse HEX-file failed" );

                String id = iiBlock.BytesToIdentInfo().Id;
                Trace.TraceInformation("Project-ID from file: {0} vs. Project-ID from supported Devices {1}", id, entry.Key);
                if (id == entry.Key) {
                    Trace.TraceInformation("Hurra");
                    isFound = true;
                    break;
                }
                unmatchedId = id;
            }

            if (!isFound) {
                Trace.TraceInformation("Nicht die passende HEX-Datei.");
                throw new NotSupportedException("No IdentBlock or unknown device ID: " + unmatchedId);
            }

            updateFile.FilePath						= hexFilePath;
            updateFile.Type							= TOC.ENTRY_TYPE_HEX;
            updateFile.IsValid						= true;
            updateFile.Size							= (int) flashSize;
            updateFile.UpdateInfoBlock				= uiBlock;
            updateFile.IdentInfoBlock				= iiBlock;
            updateFile.IdentInfoAddr				= iiAdd;
            // Each property converts iiBlock again, giving the same id that passed the match test.
            updateFile.SubTypeName					= ProductNameById( iiBlock.BytesToIdentInfo().Id );
            updateFile.Version						= DottedVersion( iiBlock.BytesToIdentInfo().SwVersion );
            updateFile.BuildNumber					= iiBlock.BytesToIdentInfo().Build.Trim();
            updateFile.DeviceTypeId					= iiBlock.BytesToIdentInfo().Id;
            return updateFile;
        }

        /// <summary>
        /// Splits the first six characters into pairs, so "010203" gives "01.02.03". Shorter
        /// strings come back unchanged, and characters after the sixth are dropped.
        /// </summary>
        public static string DottedVersion( string version ) {
            if ( version.Length < 6 ) return version;
            return version.Substring( 0, 2 ) + "." + version.Substring(2, 2 ) + "." + version.Substring( 4, 2 );
        }

        /// <summary>
        /// Looks up the localized text under the key PRODUCT_ followed by the id.
        /// </summary>
        public static string ProductNameById( string Id ){
            return Translate.Get( "PRODUCT_" + Id );
        }
        
        /// <summary>
        /// Order of steps: the image data goes to flash first and the TOC is written after it; a
        /// failure while copying takes the new entry out of the TOC again, so no TOC entry points
        /// at a half-written image. On an R-card the new entry carries the auto-install flag.
        /// </summary>
        public void StoreFile(StorageCardUpdateFile updateFile) {
            // Null or invalid files are ignored without an error.
            if ( updateFile == null ) return;
            if ( !updateFile.IsValid ) return;
            uint startIndex = FindFreeSpace( updateFile.Size );
            if ( startIndex == UInt32.MaxValue ) throw new OutOfMemoryException( "No space left on StorageCard, need more than " + updateFile.Size.ToString() + " bytes" );

            TOC.TOCEntryBase newEntry;
            if ( cardInfo.SubType == CardInfo.CARD_INFO_SUBTYPE_RCARD )
                newEntry = toc.Add( updateFile.Type, startIndex, (uint) updateFile.Size, updateFile.UpdateInfoBlock, updateFile.IdentInfoBlock, true );
            else
                newEntry = toc.Add( updateFile.Type, startIndex, (uint) updateFile.Size, updateFile.UpdateInfoBlock, updateFile.IdentInfoBlock );
            // toc.Add returns null when a required block is missing or the type is unknown. In
            // that case nothing is written, but the notifications below still fire.
            if ( newEntry != null ) {
                try {
                    CopyToCard( startIndex, updateFile.BinData, updateFile.Size );
                } catch ( IOException ) {
                    toc.Entries.Remove( newEntry );
                    throw;
                }
                // If WriteTOC throws, newEntry stays in the in-memory TOC and _FwInfos does not
                // get the file.
                WriteTOC();
                updateFile.TOCentry = newEntry;
                _FwInfos.Add( updateFile );
            }
            OnPropertyChanged( "FwInfos" );
            OnPropertyChanged( "Sectors" );
        }


        /// <summary>
        /// Returns true when every byte is 0xFF, the value erased flash holds, so CopyToCard can
        /// skip such pages after erasing.
        /// </summary>
        private Boolean IsEmptyPage( Byte[] content ) {
            for ( int i = 0; i < content.Length; i++ ) {
                if ( content[i] != 0xFF ) return false;
            }
            return true;
        }

        /// <summary>
        /// Progress counters for the copy. TotalPages counts the image's full pages twice, once for
        /// erasing and once for writing. CurrentPages grows by a sector's worth of pages per erased
        /// sector and by one per page handled.
        /// </summary>
        public int TotalPages { get; private set; }
        public int CurrentPages { get; private set; }

        /// <summary>
        /// Erases every sector the image touches, then writes the image page by page from the page
        /// holding startAddress. All-0xFF pages are skipped because erasing already leaves them
        /// that way. A failed erase or write throws IOException, and sectors erased or pages
        /// written before it stay as they are.
        /// </summary>
        private void CopyToCard( uint startAddress, byte[] binData, int binDataLength ) {
            // Integer division comes first, so 1000 bytes with 256-byte pages give 3 * 2 = 6.
            TotalPages = binDataLength / (int) FlashInfo.BytesPerPageCount * 2;
            CurrentPages = 0;

            Trace.AutoFlush = true;
            Trace.TraceInformation("Erase sectors... ");
            // The end sector holds the image's last byte, so an image ending exactly on a boundary
            // leaves the sector after it alone.
            for ( uint secNo = FlashInfo.Adr2SectorNo( startAddress ); secNo <= FlashInfo.Adr2SectorNo( startAddress + (uint) binDataLength - 1 ); secNo++ ) {                
                KbusTypes.KbusReturnCodes result = this._cmd.EraseSector( secNo );
                if ( result != KbusTypes.KbusReturnCodes.KBUS_SUCCESS ) {
                    Trace.TraceError( "Erase sector {0} failed.", secNo );
                    throw new IOException( "Erase sector failed.", (int) secNo );
                }
                CurrentPages += (int)FlashInfo.PagesPerSectorCount;
            }
            Trace.TraceInformation("Erase sectors... completed.");

            int realSize = 0;
            uint dataIndex  = 0;
            Trace.TraceInformation("Write pages... ");
            // dataIndex advances a full page even after a short last page, which also ends the
            // loop.
            for ( uint pageNo = FlashInfo.Adr2PageNo( startAddress ); dataIndex < binDataLength; pageNo++ ){
                int        length      = (int)FlashInfo.BytesPerPageCount;
                if ( binDataLength - dataIndex < FlashInfo.BytesPerPageCount ) length = binDataLength - (int) dataIndex;
                byte[]     pageData    = new byte[length];
                Array.Copy( binData, dataIndex, pageData, 0, length );
                if ( IsEmptyPage( pageData ) ) {
                    dataIndex += FlashInfo.BytesPerPageCount;
                    CurrentPages += 1;
                    continue;
                }

                // realSize counts only the bytes actually written and is used only in the log.
                realSize +=  length;
                KbusTypes.KbusReturnCodes result = this._cmd.WritePage( pageNo, pageData );
                if ( result != KbusTypes.KbusReturnCodes.KBUS_SUCCESS ) {
                    Trace.TraceError( "Write data page {0} failed.", pageNo );
                    throw new IOException( "Write data page {0} failed.", (int) pageNo );
                }
                dataIndex += FlashInfo.BytesPerPageCount;
                CurrentPages += 1;
            }
            Trace.TraceInformation( "Write pages... completed." );
            Trace.TraceInformation("Ungefähre Größe wirklicher Firmware: {0} bytes", realSize);
        }

        /// <summary>
        /// Returns the byte address of the first run of free sectors from DataStartSectorNo on that
        /// holds the data, or UInt32.MaxValue when no run fits. A sector is 16 pages of 256 bytes,
        /// 4096 bytes, so a 10000-byte image needs 3 sectors.
        /// </summary>
        private uint FindFreeSpace( int binDataLength ) {
            // Builds the occupancy map the same way Sectors does.
            uint[] flashMap = new uint[FlashInfo.SectorCount];

            foreach ( TOC.TOCEntryBase entry in this.toc.Entries ) {
                for ( uint sec = FlashInfo.Adr2SectorNo( entry.FlashStartAddress ); sec < FlashInfo.SectorCount; sec++ ){
                    uint secEnd = entry.FlashStartAddress + entry.FlashSize;
                    if ( sec > FlashInfo.Adr2SectorNo( secEnd ) ){
                        break;
                    }
                    flashMap[sec] = 1;
                }
            }

            
            // Sectors below DataStartSectorNo are never handed out.
            for ( uint secNo = FlashInfo.DataStartSectorNo; secNo < FlashInfo.SectorCount; secNo++ ) {
                if ( flashMap[secNo] == 0 ) {
                    int freeSectorCount = 0;
                    for ( uint secTemp = secNo; secTemp < flashMap.Length; secTemp++ ) {
                        if ( flashMap[secTemp] == 1 ) break;
                        freeSectorCount++;
                    }
                    if ( freeSectorCount*FlashInfo.BytesPerPageCount*FlashInfo.PagesPerSectorCount >= binDataLength ) 
                        return secNo*FlashInfo.PagesPerSectorCount*FlashInfo.BytesPerPageCount;
                    // Jumps past the free run just counted, and the loop's increment then steps
                    // over the occupied sector that ended it. Example: with sectors 5 to 7 free,
                    // sector 8 used and too little room, secNo becomes 8 and then 9.
                    secNo = secNo + (uint) freeSectorCount;
                }
            }
            return UInt32.MaxValue;
        }

        /// <summary>
        /// Loads a fixed hex file, empties the TOC and places the image 509 sectors beyond the
        /// first free address. Unlike StoreFile, it writes the TOC before copying the data. The
        /// loop body runs once.
        /// </summary>
        public void Test(){
            StorageCardUpdateFile hexfile = LoadFileHex("C:\\ws\\ValteLin\\test\\protos6M.hex", null);
            ClearTOC();
            uint step = 509;
            for (int i = 0; i < 1; i++) {
                uint startIndex = FindFreeSpace( hexfile.Size );
                if ( startIndex == UInt32.MaxValue ) return;
                startIndex += step*FlashInfo.PagesPerSectorCount*FlashInfo.BytesPerPageCount;
                toc.Add( hexfile.Type, startIndex, (uint) hexfile.Size, hexfile.UpdateInfoBlock, hexfile.IdentInfoBlock );
                WriteTOC();
                CopyToCard( startIndex, hexfile.BinData, hexfile.Size );
            }
        }
    }
}
