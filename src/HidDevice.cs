using System.Collections.Generic;

namespace ValteLin
{
    /// <summary>
    ///     Represents a KBUS device connected with a USB connection.
    /// </summary>
    internal class HidDevice : AbstractDevice
    {
        private static Dictionary<string, KbusHidFactory.HidIdentification> _discoveredDevices;

        /// <summary>
        ///     Storage card management of the device.
        /// </summary>
        public StorageCard.Management Management;

        /// <summary>
        ///     Path of the device in the USB tree.
        /// </summary>
        public string UsbPath { get; private set; }

        /// <summary>
        ///     Serial number of the device
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        ///     Searches for KBUS devices connected with USB.
        /// </summary>
        /// <returns> A string list contain the paths of the discovered devices.</returns>
        public static Dictionary<string, KbusHidFactory.HidIdentification> SearchDevices()
        {
            // At most 100 devices are read. The factory fills the array and returns the count.
            var hidIdentifications = new KbusHidFactory.HidIdentification[100];
            // Searches only for devices with USB vendor ID 0x2447 and product ID 0x0007.
            ushort count = KbusHidFactory.Kbus_u16FindHidDevices(0x2447, 0x0007, hidIdentifications);

            // Each search replaces the earlier results. Discover only accepts paths found by the
            // latest search.
            _discoveredDevices = new Dictionary<string, KbusHidFactory.HidIdentification>();
            for (int i = 0; i < count; i++)
            {
                // DevicePath is the key, so two devices with the same path would make Add throw.
                _discoveredDevices.Add(hidIdentifications[i].DevicePath, hidIdentifications[i]);
            }

            return _discoveredDevices;
        }

        /// <summary>
        ///     Sets the device information.
        /// </summary>
        /// <param name="selectedUsbPath"> Path of the device in USB tree. Should be in the list of discovered devices.</param>
        /// <param name="deviceDefinition"> DeviceDefinition object related to the device.</param>
        /// <returns>True if the device information are correct.</returns>
        public static HidDevice Discover(string selectedUsbPath, DeviceTypes.AbstractDeviceType deviceDefinition)
        {
            // A device is only accepted if its path came from the last SearchDevices call. A path
            // from an earlier selection may no longer be there after the device is replugged.
            if (string.IsNullOrEmpty(selectedUsbPath)) return null;

            // selectedUsbPath kann aus GUI Auswahl eines Geraets resultieren, oder bei umstaeckeln
            if (_discoveredDevices == null) return null;

            if (!_discoveredDevices.ContainsKey(selectedUsbPath)) return null;

            var ret = new HidDevice
            {
                UsbPath = selectedUsbPath,
                SerialNumber = _discoveredDevices[selectedUsbPath].SerialNumber,
                DeviceDefinition = deviceDefinition,
                DeviceTypeId = DeviceTypes.UCardDeviceType.CardDeviceTypeId
            };

            // MMC/SD-Karte antwortet mit Kennung "HID"
            // Device claimen PID #3
            uint tmpHandle = KbusHidFactory.Kbus_u32Open(selectedUsbPath, KbusHidFactory.KBUS_DEVICE_COMMUNICATION_TYPE_HID);
            if (tmpHandle == KbusHidFactory.DEVICE_HANDLE_INVALID) return null;

            // Card type detection must come before reading the TOC.
            ret.Management = new StorageCard.Management(tmpHandle);
            ret.Management.DetectCardType();
            ret.Management.ReadTOC();
            ret.DeviceName = _discoveredDevices[selectedUsbPath].Product + " (" + _discoveredDevices[selectedUsbPath].SerialNumber + ")";
            ret.Handle = tmpHandle;

            return ret;
        }

        /// <summary>
        ///     Prepares the device for the update. Nothing needs to be done for this connection type.
        /// </summary>
        public override bool ConnectForUpdate()
        {
            return true;
        }
    }
}
