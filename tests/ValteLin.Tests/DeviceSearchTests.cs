/*
 * Tests the model's device search on device folders that the TestData helpers build. Each test
 * adds folders with Device and Part, picks a device type and port with Select, then waits on
 * Model.CurrentStep or Model.ErrorId before it asserts on the selected device, its firmware list
 * or the error. The search runs on another thread, so every assertion comes after WaitFor or
 * WaitForStep, or after a fixed sleep where the test checks that nothing changed. The cases cover
 * a serial device, a scan that ends early, a USB device, a storage card, a wrong device, a port
 * that cannot be opened and a port where nothing answers.
 */
using System.Linq;
using System.Threading;
using ValteLin.DeviceTypes;
using ValteLin.Models;
using Xunit;
using static ValteLin.Tests.TestData;

namespace ValteLin.Tests
{
    /// <summary>
    /// The searches of the handler thread, on device folders of the kbus.dll stand-in.
    /// </summary>
    public class DeviceSearchTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so NewBus runs before every test.
        /// </summary>
        public DeviceSearchTests()
        {
            NewBus();
        }

        [Fact]
        public void FindsStratosDeviceWithItsFirmwaresOnComPort()
        {
            // Part folder names are PTA triples: the assertions below read 0_0_2 back as Pta
            // ByteString "002".
            var com = Device("COM5");
            Part(com, "0_0_0", Ident("00004000", "010000", "11"));
            Part(com, "0_0_1", Ident("00004000", "010100", "12"));
            var a405 = Type<StratosA405DeviceType>();
            // The base part takes the A405 fallback blocks, so its version 01.00.02 and build 131
            // come from that block and not from Ident.
            Part(com, "0_0_2", a405.FallbackIdentBlock, a405.FallbackUpdateInfoBlock);
            Part(com, "0_1_0", Ident("00003000", "030000", "14"));

            Select(a405, "COM5");
            WaitForStep("DeviceSelected");

            var device = Model.SelectedDevice;
            Assert.IsType<ComDevice>(device);
            Assert.Equal("00004000", device.DeviceTypeId);
            Assert.EndsWith("COM5", device.DeviceName);
            // The four parts come back as four firmwares, in the order 000, 001, 002, 010.
            Assert.Equal(new[] { "000", "001", "002", "010" }, device.Firmwares.Select(f => f.Pta.ByteString));
            var baseFirmware = device.GetFirmwareForPta(new Utils.Pta(0, 0, 2));
            Assert.Equal("01.00.02", baseFirmware.Version);
            Assert.Equal("131", baseFirmware.BuildNumber);
            Assert.Equal(a405.FallbackUpdateInfoBlock, baseFirmware.UpdateInfoBlock);
            // The base part's type id is 00004888 from the fallback block, which gives BASE;
            // 00003000 on part 0_1_0 gives IF3000, as GetSubTypeName does in DeviceTypeTests.
            Assert.Equal("BASE", baseFirmware.SubTypeName);
            Assert.Equal("IF3000", device.GetFirmwareForPta(new Utils.Pta(0, 1, 0)).SubTypeName);
            // MainFirmware is asserted with the 0_0_1 version: Ident "010100" reads as 01.01.00.
            Assert.Equal("01.01.00", device.MainFirmware.Version);
        }

        [Fact]
        public void ComScanEndsAtPartThatDoesNotAnswerAndConnectFollowsThePort()
        {
            var com = Device("COM5");
            Part(com, "0_0_0", Ident("00004000", "010000", "11"));
            Part(com, "0_0_1", Ident("00004000", "010100", "12"));
            // An empty reply stands for a part that does not answer, so the list stops at 000 and
            // 001.
            Part(com, "0_0_2", new byte[0]);
            var a405 = Type<StratosA405DeviceType>();
            Select(a405, "COM5");
            WaitForStep("DeviceSelected");
            Assert.Equal(new[] { "000", "001" }, Model.SelectedDevice.Firmwares.Select(f => f.Pta.ByteString));

            // After a connect that failed on one port, the next connect talks to its own port.
            Select(a405);
            // COM8 gets a device folder but no parts, so the connect there gives null.
            Device("COM8");
            Assert.Null(ComDevice.Connect("COM8", a405));
            var device = ComDevice.Connect("COM5", a405);
            Assert.EndsWith("COM5", device.DeviceName);
            // Discover gives false here, and the device still lists the two parts that answered on
            // COM5.
            Assert.False(device.Discover());
            Assert.Equal(2, device.Firmwares.Count);
        }

        [Fact]
        public void FindsMemoRailDeviceWithBootloaderAndMainware()
        {
            var com = Device("COM6");
            var memoRail = Type<MemoRailAnalogDeviceType>();
            // MemoRail's fallback block uses the old ident layout of IdentVersion 0, which
            // DeviceTypeTests reads with BootloaderIdentBlockOld.
            Part(com, "0_0_0", memoRail.FallbackIdentBlock);
            Part(com, "0_0_1", Ident("000300", "010100", "6"));

            Select(memoRail, "COM6");
            WaitForStep("DeviceSelected");

            var device = Model.SelectedDevice;
            // The six-character id 000300 belongs to the old layout; CheckMainDeviceType matches
            // it against the main type 0003.
            Assert.Equal("000300", device.DeviceTypeId);
            Assert.Equal(2, device.Firmwares.Count);
            Assert.True(device.Firmwares[0].Pta.Is(0, 0, 0));
            Assert.Equal(memoRail.FallbackUpdateInfoBlock, device.Firmwares[0].UpdateInfoBlock);
            Assert.Equal("01.01.00", device.MainFirmware.Version);
            Assert.Equal("6", device.MainFirmware.BuildNumber);
        }

        [Fact]
        public void ReportsWrongDeviceAndClosedPortAndGoesOnWhereNothingAnswers()
        {
            var com = Device("COM7");
            // Ids 00010000 and 00010001 do not start with the A405 main type, so the search
            // reports WrongDevice and names the port in ErrorArg.
            Part(com, "0_0_0", Ident("00010000", "010000", "1"));
            Part(com, "0_0_1", Ident("00010001", "010000", "1"));
            Select(Type<StratosA405DeviceType>(), "COM7");
            WaitFor(() => Model.ErrorId == FirmwareUpgradeModel.ErrorState.WrongDevice, "WrongDevice");
            Assert.EndsWith("COM7", Model.ErrorArg);
            Assert.Empty(Model.DeviceList);

            // COM9 has no device folder, so opening the port fails with OpenComError.
            Select(Type<StratosA405DeviceType>(), "COM9");
            WaitFor(() => Model.ErrorId == FirmwareUpgradeModel.ErrorState.OpenComError, "OpenComError");

            Device("COM8");
            Select(Type<StratosA405DeviceType>(), "COM8");
            // COM8 exists but nothing answers, so after two seconds the search is still running
            // with no error and no device.
            Thread.Sleep(2000);
            Assert.Equal("SearchRunning", Model.CurrentStep);
            Assert.Equal(FirmwareUpgradeModel.ErrorState.NoError, Model.ErrorId);
            Assert.Empty(Model.DeviceList);
        }

        [Fact]
        public void FindsPortavoOverUsb()
        {
            // Select gets no port here; the device is found from this description line, and its
            // serial P1 shows up in DeviceName and SerialNumber.
            var usb = Device("USB1", "vid=0x10C4 pid=0xEA80 product=904_PH serial=P1 manufacturer=Test");
            var portavo = Type<Portavo904DeviceType>();
            Part(usb, "0_0_0", portavo.FallbackIdentBlock);
            Part(usb, "0_0_1", Ident("002100", "010500", "8"));

            Select(portavo);
            WaitForStep("DeviceSelected");

            var device = Assert.IsType<UsbDevice>(Model.SelectedDevice);
            Assert.Equal("Portavo 904 (P1)", device.DeviceName);
            Assert.Equal("P1", device.SerialNumber);
            Assert.Equal("002100", device.DeviceTypeId);
            Assert.True(device.Firmwares[0].Pta.Is(0, 0, 0));
            Assert.Equal("01.05.00", device.MainFirmware.Version);
        }

        [Fact]
        public void ReadsStorageCard()
        {
            // The card folder has no parts, so the card is found with an empty TOC.
            Device("CARD1", "vid=0x2447 pid=0x0007 product=UCard serial=C1");
            Select(Type<UCardDeviceType>());
            WaitForStep("DeviceSelected");

            var card = Assert.IsType<HidDevice>(Model.SelectedDevice);
            Assert.Equal("UCard (C1)", card.DeviceName);
            // The model hands out the card's own Management object, not another one.
            Assert.Same(card.Management, Model.StorageCardManagement);
            Assert.Empty(Model.StorageCardManagement.FwInfos);

            // A TOC written before is read by the next search.
            var file = StorageCard.Management.LoadFileHex(Hex("lr641.hex", 0xFFFE0000, Ident("00101001", "040506", "9")), null);
            Model.StorageCardManagement.StoreFile(file);
            Model.ReScan(true);
            // The wait asks for a new device object by reference, so the entry has to come from
            // the second search, not from the list held before.
            WaitFor(() => Model.StorageCardManagement?.FwInfos.Count == 1 && !ReferenceEquals(Model.SelectedDevice, card), "card read again");
            var entry = Model.StorageCardManagement.FwInfos[0];
            Assert.Equal("00101001", entry.DeviceTypeId);
            // Ident version "040506" reads back as 04.05.06.
            Assert.Equal("04.05.06", entry.Version);
            Assert.Equal("9", entry.BuildNumber);
            Assert.Equal(file.Size, entry.Size);
        }
    }
}
