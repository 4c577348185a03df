/*
 * Checks device type definitions without a bus: reading fallback ident blocks with the command
 * list, the empty results for errors, unknown fields and short replies, mapping type ids to PTAs
 * and sub-type names, matching main and sub device types, and looking up product names. Most facts
 * build their own device type instances; only the loop over fallback blocks walks
 * TestData.Model.DeviceTypeList.
 */
using System.Linq;
using Landezo.DeviceCommunication;
using ValteLin.DeviceTypes;
using ValteLin.Utils;
using Xunit;

namespace ValteLin.Tests
{
    public class DeviceTypeTests
    {
        /// <summary>
        /// xUnit builds an instance for each fact, so the command list that BuildKbusCommandResult
        /// reads by names such as IdentBlockOfPDA is loaded before every test.
        /// </summary>
        public DeviceTypeTests()
        {
            TestData.LoadCommandList();
        }

        [Fact]
        public void FallbackIdentBlocksReadAsLoadFileAndSetDeviceTypeReadsThem()
        {
            // PDA layout: the eight-character type at 8.
            var pda = KbusCommandExecutor.BuildKbusCommandResult(new StratosA405DeviceType().FallbackIdentBlock, "IdentBlockOfPDA");
            // 00004888 is also the id that DeviceTypeId2Pta maps to 0_0_2 below.
            Assert.Equal("00004888", pda.GetValueAsAscii("DeviceType"));
            Assert.Equal("01.00.02", pda.GetValueAsVersion("FirmwareVersion"));
            // The build field is read as a version and asserted trimmed, so spaces around the
            // digits do not count.
            Assert.Equal("131", pda.GetValueAsVersion("BuildNumber").Trim());
            Assert.Equal("A405BASE", pda.GetValueAsAscii("FirmwareName").Trim());

            // Old layout of IdentVersion 0: the six-character type at 10.
            var old = KbusCommandExecutor.BuildKbusCommandResult(new MemoRailAnalogDeviceType().FallbackIdentBlock, "BootloaderIdentBlockOld");
            Assert.Equal("000300", old.GetValueAsAscii("DeviceType"));
            Assert.Equal("01.00.00", old.GetValueAsVersion("FirmwareVersion"));
            Assert.Equal("108", old.GetValueAsVersion("BuildNumber").Trim());

            // Every type with fallback blocks recognises its own block, as the file detection needs.
            foreach (var type in TestData.Model.DeviceTypeList.Where(t => t.FallbackIdentBlock?.Length == 80))
            {
                // IdentVersion 0 picks the old layout; every other version reads the PDA layout.
                var result = KbusCommandExecutor.BuildKbusCommandResult(type.FallbackIdentBlock, type.IdentVersion == 0 ? "BootloaderIdentBlockOld" : "IdentBlockOfPDA");
                // The type name is the assertion message, so a failure names the type whose block
                // did not match.
                Assert.True(AbstractDevice.CheckMainDeviceType(result.GetValueAsAscii("DeviceType"), type.MainDeviceTypeId), type.DeviceTypeName);
            }
        }

        [Fact]
        public void ResultFieldsAreEmptyForErrorsUnknownFieldsAndShortReplies()
        {
            var block = new StratosA405DeviceType().FallbackIdentBlock;
            // A result made with true and no data gives an empty string for a known field.
            Assert.Equal("", new KbusCommandResult(true, "IdentBlockOfPDA").GetValueAsAscii("DeviceType"));
            // A field name that the command does not define gives an empty string, not an
            // exception.
            Assert.Equal("", KbusCommandExecutor.BuildKbusCommandResult(block, "IdentBlockOfPDA").GetValueAsAscii("NoSuchField"));
            // A one-byte reply is too short for FirmwareName, so the field reads as empty.
            Assert.Equal("", KbusCommandExecutor.BuildKbusCommandResult(new byte[] { 0x04 }, "IdentBlockOfPDA").GetValueAsAscii("FirmwareName"));
            // GotoBootloader has no FirmwareVersion field, so the valid A405 block still gives an
            // empty version.
            Assert.Equal("", KbusCommandExecutor.BuildKbusCommandResult(block, "GotoBootloader").GetValueAsVersion("FirmwareVersion"));
        }

        [Fact]
        public void DeviceTypeIdsMapToPtaAndSubTypes()
        {
            var a405 = new StratosA405DeviceType();
            // Each A405 id maps to its own PTA: 00004888 to 0_0_2, 00004004 to 0_0_6, 00003001 to
            // 0_1_1; 00003002 and null give no PTA.
            Assert.True(a405.DeviceTypeId2Pta("00004888", null).Is(0, 0, 2));
            Assert.True(a405.DeviceTypeId2Pta("00004004", null).Is(0, 0, 6));
            Assert.True(a405.DeviceTypeId2Pta("00003001", null).Is(0, 1, 1));
            Assert.Null(a405.DeviceTypeId2Pta("00003002", null));
            Assert.Null(a405.DeviceTypeId2Pta(null, null));
            Assert.Equal("CONDI", a405.GetSubTypeName("00004004"));
            Assert.Equal("IF3000", a405.GetSubTypeName("00003000"));
            // An id too short to match any sub-type gives an empty name, not null.
            Assert.Equal("", a405.GetSubTypeName("00"));

            var a402 = new StratosA402DeviceType();
            Assert.True(a402.DeviceTypeId2Pta("00005001", null).Is(0, 0, 3));
            // The A402 rejects an id of the A405 range, 00004001, although CheckMainDeviceType
            // below accepts A402 ids under the A405 main type.
            Assert.Null(a402.DeviceTypeId2Pta("00004001", null));
            Assert.Equal("PH", a402.GetSubTypeName("00005001"));

            var a451 = new StratosA451DeviceType();
            Assert.True(a451.DeviceTypeId2Pta("00030001", null).Is(0, 1, 1));
            // The A451 names the prefix 00010 itself App-Firmware.
            Assert.Equal("App-Firmware", a451.GetSubTypeName("00010"));

            // Universal types keep the proposed PTA and name the id itself; single-firmware types
            // always give the mainware.
            var proposed = new Pta(0, 0, 88);
            // The same reference comes back, not a copy of the proposed Pta.
            Assert.Same(proposed, new UniversalDeviceType().DeviceTypeId2Pta("00099001", proposed));
            Assert.Equal("00099001", new UniversalDeviceType().GetSubTypeName("00099001"));
            // MemoRail ignores the id, even a null one, and gives the mainware PTA 0_0_1.
            Assert.True(new MemoRailAnalogDeviceType().DeviceTypeId2Pta(null, proposed).Is(0, 0, 1));
            Assert.True(new Portavo904DeviceType().DeviceTypeId2Pta("002100", proposed).Is(0, 0, 1));
        }

        [Fact]
        public void MainAndSubDeviceTypesMatch()
        {
            // The main id matches as a prefix: 000300 fits 0003, but 000200 does not.
            Assert.True(AbstractDevice.CheckMainDeviceType("000300", "0003"));
            Assert.False(AbstractDevice.CheckMainDeviceType("000200", "0003"));
            Assert.True(AbstractDevice.CheckMainDeviceType("00004001", "00004"));
            Assert.False(AbstractDevice.CheckMainDeviceType("00004001", "00010"));
            // 00005001 passes under the main type 00004, while 00004001 fails under 00005, so the
            // match is not a plain prefix test in both directions.
            Assert.True(AbstractDevice.CheckMainDeviceType("00005001", "00004"));
            Assert.False(AbstractDevice.CheckMainDeviceType("00004001", "00005"));
            Assert.True(AbstractDevice.CheckMainDeviceType("00003001", "00001"));
            // Main type 00000 accepts 00099001, but an empty id fails.
            Assert.True(AbstractDevice.CheckMainDeviceType("00099001", "00000"));
            Assert.False(AbstractDevice.CheckMainDeviceType("", "00000"));

            Assert.True(AbstractDevice.CheckSubDeviceType("00004001", "00004001"));
            // The sub-type check accepts 00004001 against itself, 00004888 and 00004000, rejects
            // 00004002, and rejects a null first id.
            Assert.True(AbstractDevice.CheckSubDeviceType("00004001", "00004888"));
            Assert.True(AbstractDevice.CheckSubDeviceType("00004001", "00004000"));
            Assert.False(AbstractDevice.CheckSubDeviceType("00004001", "00004002"));
            Assert.False(AbstractDevice.CheckSubDeviceType(null, "00004000"));
        }

        [Fact]
        public void ProductNamesAreLookedUpWithoutSpacesAndCase()
        {
            // The lookup ignores spaces and case, so "907 multi oxy" and "904XPH" find their full
            // product names.
            Assert.Equal("Portavo 907 Multi Oxy", HidConnectionInfo.LookupProductName("907 multi oxy"));
            Assert.Equal("Portavo 904 X pH", HidConnectionInfo.LookupProductName("904XPH"));
            // An unknown product, or null, gives null and not an empty string.
            Assert.Null(HidConnectionInfo.LookupProductName("905 PH"));
            Assert.Null(HidConnectionInfo.LookupProductName(null));
        }
    }
}
