/*
 * Tests whole jobs through FirmwareUpgradeModel on the bus that TestData builds: hex files that
 * choose the device type, checks of files against a found A405, the update with its progress and
 * factory-mode repeats, an update after a USB device is unplugged, and storing, reading and
 * deleting entries on the storage card. A405Device and Card build the device folders and wait
 * until the search has selected the device. The model works on its own thread, so tests set flags
 * such as DoFileLoad, LetsGo and Again to move it on, then wait on CurrentStep or ErrorId, or
 * sleep a fixed time before asserting that the step did not change.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using ValteLin.DeviceTypes;
using ValteLin.Models;
using ValteLin.Properties;
using ValteLin.StorageCard;
using ValteLin.Types;
using Xunit;
using static ValteLin.Tests.TestData;

namespace ValteLin.Tests
{
    /// <summary>
    /// Files against device types and devices, the update, and the storage card, on the native
    /// stand-ins.
    /// </summary>
    public class FirmwareJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test starts with NewBus.
        /// </summary>
        public FirmwareJobTests()
        {
            NewBus();
        }

        /// <summary>
        /// A Stratos A405 on COM5 with its bootloader, application and base firmware.
        /// </summary>
        private static string A405Device()
        {
            // The folder path is returned so that tests can look for the image files the update
            // writes into it.
            var com = Device("COM5");
            Part(com, "0_0_0", Ident("00004000", "010000", "11"));
            Part(com, "0_0_1", Ident("00004000", "010100", "12"));
            var a405 = Type<StratosA405DeviceType>();
            Part(com, "0_0_2", a405.FallbackIdentBlock, a405.FallbackUpdateInfoBlock);
            Select(a405, "COM5");
            // The wait needs both the step and a selected device, not the step alone.
            WaitFor(() => Model.CurrentStep == "DeviceSelected" && Model.SelectedDevice != null, "device");
            return com;
        }

        [Fact]
        public void FileChoosesDeviceType()
        {
            var a405 = Type<StratosA405DeviceType>();
            // The universal type is chosen first, so the assertion below shows the file's ident
            // switching the type to the A405.
            Select(Type<UniversalDeviceType>());
            // The fallback ident block is put at the update info's IdentBlockAdr, the address from
            // which KBF_LoadHexFile hands back the 80-byte ident.
            Model.LoadFileAndSetDeviceType(Hex("base.hex", a405.FallbackUpdateInfo.IdentBlockAdr, a405.FallbackIdentBlock));

            Assert.Same(a405, Model.SelectedDeviceType);
            var file = Model.SelectedMainwareFile;
            Assert.True(file.IsValid);
            Assert.Equal("00004888", file.DeviceTypeId);
            Assert.Equal("01.00.02", file.Version);
            Assert.Equal("131", file.BuildNumber);
            Assert.Equal("BASE", file.SubTypeName);
            Assert.Equal("base.hex", Model.UpdateFileOrArchiveFileName);
            // With no device found yet, the file waits for the search.
            Thread.Sleep(500);
            // The step stays ReadyForSearch because no device has been found yet.
            Assert.Equal("ReadyForSearch", Model.CurrentStep);

            // Old ident layout of IdentVersion 0.
            var memoRail = Type<MemoRailAnalogDeviceType>();
            Model.LoadFileAndSetDeviceType(Hex("memorail.hex", memoRail.FallbackUpdateInfo.IdentBlockAdr, memoRail.FallbackIdentBlock));
            Assert.Same(memoRail, Model.SelectedDeviceType);
            Assert.Equal("000300", Model.SelectedMainwareFile.DeviceTypeId);
            Assert.Equal("01.00.00", Model.SelectedMainwareFile.Version);

            // No type knows this one: the placeholder stays, invalid.
            Model.LoadFileAndSetDeviceType(Hex("unknown.hex", 0x106000, Ident("00099001", "010000", "1")));
            // The type chosen by the previous file, MemoRail, stays.
            Assert.IsType<MemoRailAnalogDeviceType>(Model.SelectedDeviceType);
            Assert.False(Model.SelectedMainwareFile.IsValid);
            Assert.Equal("", Model.SelectedMainwareFile.DeviceTypeId);
            Assert.Equal("unknown.hex", Model.UpdateFileOrArchiveFileName);
        }

        [Fact]
        public void ChecksFilesAgainstFoundDevice()
        {
            A405Device();
            // The file carries type 00004888, version 02.00.00, so it is checked against the
            // device's base part at 0_0_2.
            Model.LoadFileAndSetDeviceType(Hex("base.hex", 0x106000, Ident("00004888", "020000", "21")));
            WaitForStep("ReadyForUpdate");
            Assert.True(Model.SelectedMainwareFile.IsValidated);
            Assert.True(Model.SelectedMainwareFile.Pta.Is(0, 0, 2));

            // A file for another device type loads into the same blocks, but does not fit.
            Model.SelectedMainwareFile = new UpdateFile { FilePath = Hex("a451.hex", 0x106000, Ident("00010001", "010000", "1")) };
            // Setting DoFileLoad makes the model load the newly assigned file and check it.
            Model.DoFileLoad = true;
            WaitFor(() => Model.ErrorId == FirmwareUpgradeModel.ErrorState.WrongFile, "WrongFile");
            Assert.False(Model.SelectedMainwareFile.IsValid);

            // A ticked file that does not fit fails the check, whatever fits after it.
            Model.SelectedMainwareFile = null;
            // LoadFiles returns the loaded files; ticking them and assigning SelectedFiles starts
            // the check.
            var files = Model.LoadFiles(new[] { Hex("a451.hex", 0x106000, Ident("00010001", "010000", "1")), Hex("base.hex", 0x106000, Ident("00004888", "020000", "21")) });
            foreach (var file in files)
                file.IsSelected = true;
            Model.SelectedFiles = files.ToList();
            Thread.Sleep(500);
            // After 500 ms the model has not moved on to ReadyForUpdate.
            Assert.Equal("DeviceSelected", Model.CurrentStep);
            Assert.Equal(FirmwareUpgradeModel.ErrorState.WrongFile, Model.ErrorId);
        }

        [Fact]
        public void UpdatesDeviceAndShowsProgress()
        {
            var com = A405Device();
            Model.LoadFileAndSetDeviceType(Hex("base.hex", 0x106000, Ident("00004888", "020000", "21"), 24 * 256));
            WaitForStep("ReadyForUpdate");

            Model.LetsGo = true;
            WaitForStep("UpdateCompleted");

            // After the update, an image named after the PTA 0_0_2 of the flashed part has been
            // written into the device folder.
            Assert.True(File.Exists(Path.Combine(com, "image_0_0_2.bin")));
            var status = Model.UpdateStatus;
            // One file was flashed, so the count and the maximum are both 1.
            Assert.Equal(1, status.FirmwareCount);
            Assert.Equal(1, status.FirmwareMax);
            Assert.Equal(25, status.UpdateMaximum);
            Assert.InRange(status.UpdatePercentages, 1, 100);

            // In factory mode Again searches anew and updates the next device in turn; the search
            // shows the new version.
            Settings.Default["FactoryMode"] = true;
            try
            {
                Model.Again = true;
                WaitForStep("UpdateRunning");
                WaitForStep("UpdateCompleted");
            }
            finally
            {
                Settings.Default["FactoryMode"] = false;
            }
            // The base part now reads 02.00.00, the version of the file just flashed, so the
            // repeated search read the device anew.
            Assert.Equal("02.00.00", Model.SelectedDevice.GetFirmwareForPta(new Utils.Pta(0, 0, 2)).Version);

            // Outside factory mode, Again leads back to ReadyForSearch without an error.
            Model.Again = true;
            WaitFor(() => Model.CurrentStep == "ReadyForSearch", "Initial, then ready for the search");
            Assert.Equal(FirmwareUpgradeModel.ErrorState.NoError, Model.ErrorId);
        }

        [Fact]
        public void UpdateOfUnpluggedUsbDeviceFails()
        {
            var usb = Device("USB1", "vid=0x10C4 pid=0xEA80 product=904_PH serial=P1 manufacturer=Test");
            var portavo = Type<Portavo904DeviceType>();
            Part(usb, "0_0_0", portavo.FallbackIdentBlock);
            Part(usb, "0_0_1", Ident("002100", "010500", "8"));
            Select(portavo);
            WaitFor(() => Model.CurrentStep == "DeviceSelected" && Model.SelectedDevice != null, "device");
            Model.LoadFileAndSetDeviceType(Hex("904.hex", portavo.FallbackUpdateInfo.IdentBlockAdr, Ident("002100", "020000", "9")));
            WaitForStep("ReadyForUpdate");

            // Unplugged after the search, while the flasher still holds a device of an earlier run.
            File.Delete(Path.Combine(usb, "hid.txt"));
            // COM5 is opened through the flasher itself, so it holds a serial device from an
            // earlier run; the update must not flash the USB file onto it.
            var com = Device("COM5");
            KbusFlasher.KBF_OpenRSDevice(5, 19200, -1, -1);
            Model.LetsGo = true;
            // The wait allows 5000 ms for the failure to show.
            WaitFor(() => Model.CurrentStep == "FailedUpdate", "failed update", 5000);
            // No image of the 904 mainware part 0_0_1 reached the COM5 folder.
            Assert.False(File.Exists(Path.Combine(com, "image_0_0_1.bin")));
        }

        /// <summary>
        /// The update/repair card in CARD1; subType 2 makes it an R-card.
        /// </summary>
        private static void Card(byte? subType = null)
        {
            var card = Device("CARD1", "vid=0x2447 pid=0x0007 product=UCard serial=C1");
            if (subType != null)
            {
                // 8 << 20 is 8,388,608 bytes of 0xFF, with only byte 0 set to the subtype.
                var memory = Enumerable.Repeat((byte)0xFF, 8 << 20).ToArray();
                memory[0] = subType.Value;
                File.WriteAllBytes(Path.Combine(card, "card.bin"), memory);
            }
            Select(Type<UCardDeviceType>());
            // The wait needs StorageCardManagement as well as the step, since the card tests use
            // it at once.
            WaitFor(() => Model.CurrentStep == "DeviceSelected" && Model.StorageCardManagement != null, "card");
        }

        [Fact]
        public void StoresFirmwareOnCard()
        {
            Card();
            var hex = Hex("lr641.hex", 0xFFFE0000, Ident("00101001", "010000", "1"));
            // EncodeFile is given the hex path, and the test then loads the .LCR path beside it.
            var lcr = Path.ChangeExtension(Hex("lr720.hex", 0xA0000, Ident("00140001", "020000", "2")), ".LCR");
            Management.EncodeFile(Path.ChangeExtension(lcr, ".hex"), new StorageCardUpdateFile());
            var zip = NewFolder() + "lr651.zip";
            // The archive holds an 80-byte IDENTBLOCK.bin and a 3000-byte data.bin.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var entry = archive.CreateEntry("IDENTBLOCK.bin").Open())
                    entry.Write(Ident("00170001", "030000", "3"), 0, 80);
                using (var entry = archive.CreateEntry("data.bin").Open())
                    entry.Write(new byte[3000], 0, 3000);
            }
            var binx = NewFolder() + "lr680t.binx";
            // The binx file is the 80-byte ident followed by 500 zero bytes.
            File.WriteAllBytes(binx, Ident("00120002", "040000", "4").Concat(new byte[500]).ToArray());

            // As MainWindow opens files for a card.
            var paths = new[] { hex, lcr, zip, binx };
            // SelectedFiles is set before LoadFiles, in the same order as the paths.
            Model.SelectedFiles = paths.Select(p => (UpdateFile)new StorageCardUpdateFile { FilePath = p }).ToList();
            Model.LoadFiles(paths);
            WaitForStep("ReadyForUpdate");
            // The archive is read and released.
            File.Open(zip, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            Model.LetsGo = true;
            WaitForStep("UpdateCompleted");

            // The card lists the four files in the order of the paths, each with the type and
            // version from its ident.
            var expected = new[] { "00101001 01.00.00", "00140001 02.00.00", "00170001 03.00.00", "00120002 04.00.00" };
            Assert.Equal(expected, Model.StorageCardManagement.FwInfos.Select(f => f.DeviceTypeId + " " + f.Version));
            // ReadTOC reads the list again and gives the same four entries, so the TOC was written
            // to the card.
            Model.StorageCardManagement.ReadTOC();
            Assert.Equal(expected, Model.StorageCardManagement.FwInfos.Select(f => f.DeviceTypeId + " " + f.Version));
            Model.UpdateStatus.RefreshStorageCard(Model.StorageCardManagement);
            // A card with entries reports action 90 and a percentage above zero; the empty card in
            // the last test reports 0 for both.
            Assert.Equal(90, Model.UpdateStatus.CurrentAction);
            Assert.True(Model.UpdateStatus.UpdatePercentages > 0);

            // A file for no device the card updates.
            var unknown = new StorageCardUpdateFile { FilePath = Hex("unknown.hex", 0xFFFE0000, Ident("00999001", "010000", "1")) };
            Model.SelectedFiles = new List<UpdateFile> { unknown };
            Model.LoadFiles(new[] { unknown.FilePath });
            // The unknown file is checked at once: it is validated but not valid.
            Assert.True(unknown.IsValidated);
            Assert.False(unknown.IsValid);
        }

        [Fact]
        public void RemovesFirmwareFromCard()
        {
            Card();
            var management = Model.StorageCardManagement;
            // Both files carry the same type 00101001, in versions 01.00.00 and 02.00.00.
            management.StoreFile(Management.LoadFileHex(Hex("a.hex", 0xFFFE0000, Ident("00101001", "010000", "1")), null));
            management.StoreFile(Management.LoadFileHex(Hex("b.hex", 0xFFFE0000, Ident("00101001", "020000", "2")), null));

            // As MainWindow removes the selected entry.
            management.DeleteFromTOC(management.FwInfos[0]);
            management.WriteTOC();

            management.ReadTOC();
            // ReadTOC reloads the list, so the single 02.00.00 entry left shows that the delete
            // was written and not just held in FwInfos.
            Assert.Equal("02.00.00", Assert.Single(management.FwInfos).Version);
        }

        [Fact]
        public void RCardInstallsItselfAndAFullCardRefuses()
        {
            Card(CardInfo.CARD_INFO_SUBTYPE_RCARD);
            var management = Model.StorageCardManagement;
            var status = new UpdateStatus();
            // A fresh UpdateStatus on an R-card with no entries reports 0 percent and action 0.
            status.RefreshStorageCard(management);
            Assert.Equal(0, status.UpdatePercentages);
            Assert.Equal(0, status.CurrentAction);

            var file = Management.LoadFileHex(Hex("a.hex", 0xFFFE0000, Ident("00101001", "010000", "1")), null);
            management.StoreFile(file);
            // On an R-card the stored hex entry gets CalvinoHexFlags 0x02.
            Assert.Equal(0x02, ((TOC.TOCEntryHex)file.TOCentry).CalvinoHexFlags);

            // Size 8 << 20 is the whole card memory that Card builds, so storing it throws
            // OutOfMemoryException and the TOC keeps its one entry.
            var tooLarge = new StorageCardUpdateFile { IsValid = true, Type = TOC.ENTRY_TYPE_ZIPX, Size = 8 << 20, IdentInfoBlock = file.IdentInfoBlock };
            Assert.Throws<System.OutOfMemoryException>(() => management.StoreFile(tooLarge));
            Assert.Single(management.FwInfos);
        }
    }
}
