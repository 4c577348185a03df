/*
 * Finds KBUS devices on USB, reads which firmware they carry and later opens one for a flash
 * update. SearchDevices fills a static map from USB path to connection info, and Discover works
 * only for paths in the latest scan. Discover connects a UsbTransmitter and reads the bootloader
 * and application ident blocks. It returns a UsbDevice whose Firmwares list gets a bootloader
 * entry and an application entry when those reads succeed. ConnectForUpdate finds the same path
 * among the devices KbusFlasher enumerates, opens it with retries, resets it into the bootloader
 * and raises the baud rate when the definition allows more than 19200.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using ValteLin.Types;
using Landezo.DeviceCommunication;


namespace ValteLin
{

    class UsbDevice: AbstractDevice
    {
        /// <summary>
        /// Shared by all instances and replaced on each scan; Discover reads it, so SearchDevices
        /// must run first, and a device missing from the latest scan is not discovered.
        /// </summary>
        private static Dictionary<string, HidConnectionInfo> _discoveredDevices;
        public string UsbPath { get; private set; }
        public string SerialNumber { get; private set; }


        public static Dictionary<string, HidConnectionInfo> SearchDevices()
        {
            // Each call replaces the cached map, so the results of any earlier scan are dropped.
            _discoveredDevices = UsbTransmitter.Scan();
            return _discoveredDevices;
        }


        public static UsbDevice Discover(string selectedUsbPath, DeviceTypes.AbstractDeviceType deviceDefinition)
        {
            // Returns null without touching the device for an empty path, before any scan, or when
            // the path was not in the last scan.
            if (string.IsNullOrEmpty(selectedUsbPath)) return null;
            if (_discoveredDevices == null) return null;
            if (!_discoveredDevices.ContainsKey(selectedUsbPath)) return null;
            // Only definitions with IdentVersion 0 or below are handled; any higher value gives
            // null.
            if (deviceDefinition.IdentVersion > 0)
            {
                Trace.TraceError("USB devices with IdentVersion later than 0 currently not supported.");
                return null;
            }
            UsbDevice usbDevice = new UsbDevice
            {
                UsbPath = selectedUsbPath,
                DeviceDefinition = deviceDefinition
            };

            UsbTransmitter transmitter = new UsbTransmitter(selectedUsbPath,
                _discoveredDevices[selectedUsbPath].Serial,
                _discoveredDevices[selectedUsbPath].Product,
                _discoveredDevices[selectedUsbPath].Manufacturer);
            // Connect sits outside the try below, so any exception it throws goes to the caller
            // and no UsbDevice is returned.
            transmitter.Connect();
            try
            {
                usbDevice.SerialNumber = transmitter.UsbSerial;
                usbDevice.DeviceName = deviceDefinition.DeviceTypeName + " (" + transmitter.UsbSerial + ")";

                KbusCommandResult result = null;
                try
                {
                    // The bootloader is first asked with BootloaderIdentBlockOld; on a
                    // CommandException it is asked with Ident instead. If that also throws, the
                    // outer catch returns the device before any firmware entry is added.
                    result = KbusCommandExecutor.Exec(transmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "BootloaderIdentBlockOld", new byte[0], false);
                }
                catch (CommandException)
                {
                    result = KbusCommandExecutor.Exec(transmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "Ident", new byte[0], false);
                }
                // Bootloader entry at Pta(0, 0, 0) with the raw ident block and the fallback
                // update info; its DeviceType sets DeviceTypeId, which the application ident below
                // may replace.
                FirmwareDefinition bootloader = new FirmwareDefinition
                {
                    Pta = new Utils.Pta(0, 0, 0),
                    UpdateInfoBlock = deviceDefinition.FallbackUpdateInfoBlock,
                    IdentInfoBlock = result.RawData
                };
                usbDevice.Firmwares.Add(bootloader);
                usbDevice.DeviceTypeId = result.GetValueAsAscii("DeviceType");

                // Ident is asked again for the application firmware; an empty DeviceType is
                // treated like an error result.
                result = KbusCommandExecutor.Exec(transmitter, KbusHidFactory.KBUS_STARTUP_ADDRESS, "Ident", new byte[0], false);
                if (result.GetValueAsAscii("DeviceType").Equals("")) result.IsErrorResult = true;

                // On error the device gets a placeholder application entry at Pta(0, 0, 1) with no
                // ident data, and DeviceTypeId keeps the bootloader value.
                if (result.IsErrorResult)
                {
                    transmitter.Disconnect();
                    usbDevice.Firmwares.Add(new FirmwareDefinition
                    {
                        UpdateInfoBlock = deviceDefinition.FallbackUpdateInfoBlock,
                        Pta = new Utils.Pta(0, 0, 1)
                    });
                    return usbDevice;
                }
                // Filled from the ident fields; only BuildNumber is trimmed, and DeviceTypeId is
                // then overwritten with the application's DeviceType.
                FirmwareDefinition firmware = new FirmwareDefinition
                {
                    UpdateInfoBlock = deviceDefinition.FallbackUpdateInfoBlock,
                    IdentInfoBlock = result.RawData,
                    BuildNumber = result.GetValueAsVersion("BuildNumber").Trim(),
                    Version = result.GetValueAsVersion("FirmwareVersion"),
                    DeviceTypeId = result.GetValueAsAscii("DeviceType"),
                    Pta = new Utils.Pta(0, 0, 1)
                };
                usbDevice.Firmwares.Add(firmware);
                usbDevice.DeviceTypeId = result.GetValueAsAscii("DeviceType");
            }
            catch (CommandException ex)
            {
                // A failed command closes the connection and returns the device with the entries
                // added so far.
                transmitter.Disconnect();
                Trace.TraceError(ex.Message);
                return usbDevice;
            }
            transmitter.Disconnect();
            return usbDevice;
        }


        /// <summary>
        /// Returns true only once the device at UsbPath is open in KbusFlasher, reset into its
        /// bootloader and, where needed, switched to the higher baud rate; any failed step returns
        /// false.
        /// </summary>
        public override bool ConnectForUpdate()
        {
            uint nofDevices;
            KbusFlasher.KBF_HIDGetNumDevices(out nofDevices);

            KBusFlasherTypes.ReturnCode returnCode = KBusFlasherTypes.ReturnCode.KBF_DEVICE_ACCESS_ERROR;
            uint index = 0;
            // If no path matches, index ends equal to nofDevices and the update connection fails.
            for (; index < nofDevices; index++)
            {
                // A new buffer on each pass, so a path written for the previous index is never
                // compared again.
                StringBuilder pathname = new StringBuilder(10000);
                try
                {
                    ushort vid;
                    ushort pid;
                    returnCode = KbusFlasher.KBF_HIDScanPathNumDevice(index, out vid, out pid, pathname);
                }
                catch (Exception ex)
                {
                    returnCode = KBusFlasherTypes.ReturnCode.KBF_DEVICE_ACCESS_ERROR;
                    Trace.WriteLine(ex.ToString());
                }
                // A failed scan is only logged; the loop moves on to the next index.
                if (returnCode != KBusFlasherTypes.ReturnCode.KBF_SUCCESS)
                    Trace.TraceError("KBF_HIDScanPathNumDevice failed:" + returnCode);
                if (pathname.ToString().Equals(UsbPath))
                {
                    break;
                }
            }
            if (index == nofDevices) return false;

            // The open is retried with growing pauses: 0, 3 s, 6 s, then 12 s, about 21 s in
            // total. A failure on the last try fails the update connection.
            int[] timeoutsInMs = new int[] { 0, 3000, 6000, 12000 };
            foreach (int timeoutInMs in timeoutsInMs)
            {
                System.Threading.Thread.Sleep(timeoutInMs);
                // The index found by the path search selects the device, and the definition's
                // maximum baud rate is passed for the open.
                returnCode = KbusFlasher.KBF_OpenHIDDevice(index, (int)DeviceDefinition.FallbackUpdateInfo.MaxBaudrate); // Raw Communication
                Trace.WriteLine(string.Format("resultCode: {0}", returnCode));
                if (returnCode == KBusFlasherTypes.ReturnCode.KBF_SUCCESS) break;
            }
            if (returnCode != KBusFlasherTypes.ReturnCode.KBF_SUCCESS) return false;
            // If the reset into the bootloader fails, the flash session is closed and, after 3 s,
            // the reset is tried once more without opening the device again.
            returnCode = KbusFlasher.KBF_MakeResetGoToBootloader();
            if (returnCode != KBusFlasherTypes.ReturnCode.KBF_SUCCESS)
            {
                KbusFlasher.KBF_CloseFlashUpdate();
                System.Threading.Thread.Sleep(3000);
                returnCode = KbusFlasher.KBF_MakeResetGoToBootloader();
                if (returnCode != KBusFlasherTypes.ReturnCode.KBF_SUCCESS)
                {
                    Trace.TraceError(returnCode + "");
                    return false;
                }
            }
            // At 19200 or below the link keeps its current rate. Above it, the new rate is first
            // written to the device over the existing link, then the host side switches to it;
            // either failure returns false.
            if (DeviceDefinition.FallbackUpdateInfo.MaxBaudrate > 19200)
            {
                returnCode = KbusFlasher.KBF_KBusWriteLongword(0x01, 200, DeviceDefinition.FallbackUpdateInfo.MaxBaudrate, 0x01, new byte[1]); // CommType: 1=KBusHID!
                if (returnCode != KBusFlasherTypes.ReturnCode.KBF_SUCCESS)
                {
                    Trace.TraceError("KBF_KBusWriteLongword: " + returnCode);
                    return false;
                }

                returnCode = KbusFlasher.KBF_HIDSetBaudrate((int)DeviceDefinition.FallbackUpdateInfo.MaxBaudrate); // Raw Communication
                if (returnCode != KBusFlasherTypes.ReturnCode.KBF_SUCCESS)
                {
                    Trace.TraceError("KBF_HIDSetBaudrate: " + returnCode);
                    return false;
                }
            }
            return true;
        }

    }
}
