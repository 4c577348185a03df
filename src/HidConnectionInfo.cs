using System.Collections.Generic;

namespace ValteLin
{
    /// <summary>
    /// Provides information about a connected device using a HID connection.
    /// </summary>
    public class HidConnectionInfo
    {
        /// <summary>
        /// Keys are compared without spaces and without regard to case, so keys that differ only in
        /// spaces would match the same product.
        /// </summary>
        private static readonly Dictionary<string, string> DeviceModels = new Dictionary<string, string>()
        {
            {"UNKNOWN", "Portavo"},
            {"CP2110 HID USB-to-UART Bridge", "Portavo"},
            {"904 PH", "Portavo 904 pH"},
            {"904X PH", "Portavo 904 X pH"},
            {"904 COND", "Portavo 904 Cond"},
            {"904X COND", "Portavo 904 X Cond"},
            {"904 OXY", "Portavo 904 Oxy"},
            {"904 MULTI", "Portavo 904 Multi"},
            {"904X MULTI", "Portavo 904 X Multi"},
            {"907 MULTI PH", "Portavo 907 Multi pH"},
            {"907 MULTI COND", "Portavo 907 Multi Cond"},
            {"907 MULTI OXY", "Portavo 907 Multi Oxy"},
            {"908 MULTI", "Portavo 908 Multi"},

            { "HL 750", "HandyLab 750"},
            { "HL 750 EX", "HandyLab 750 EX"},
            { "HL 780", "HandyLab 780" },
            {"CYM290", "CYM290"},
            {"CYM291", "CYM291"},
            { "HL 750 PH", "HandyLab 750" },
            { "HL 750 EX PH", "HandyLab 750 EX" },
            { "HL 780 PH", "HandyLab 780" },
            { "HL 780 MULTI PH", "HandyLab 780" }
        };

        internal HidConnectionInfo(KbusHidFactory.HidIdentification hidIdentification)
        {
            Path=hidIdentification.DevicePath;
            Vid = hidIdentification.Vid;
            Pid = hidIdentification.Pid;
            Serial = hidIdentification.SerialNumber;
            Manufacturer = hidIdentification.Manufacturer;
            Product = hidIdentification.Product;
        }

        /// <summary>
        /// Gets the identifiable device path.
        /// </summary>
        public string Path { get; internal set; }
        /// <summary>
        /// Gets the device index. Perhaps obsolete.
        /// </summary>
        public int Index { get; internal set; }
        /// <summary>
        /// Gets the VID of the device.
        /// </summary>
        public uint Vid { get; internal set; }
        /// <summary>
        /// Gets the PID of the device.
        /// </summary>
        public uint Pid { get; internal set; }
        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        public string Serial { get; internal set; }
        /// <summary>
        /// Gets the name of the manufacturer.
        /// </summary>
        public string Manufacturer { get; internal set; }
        /// <summary>
        /// Gets a HID like product name.
        /// </summary>
        public string Product { get; internal set; }
        /// <summary>
        /// Gets a human readable, user friendly product name. (Lookup information must be provided in a Dictinary.)
        /// </summary>
        public string ProductName
        {
            get
            {
                // Returns null for products not in the table.
                return LookupProductName(Product);
            }
        }

        /// <summary>
        /// Gets a human readable product name containing inventory information.
        /// </summary>
        public string ProductNameWithSerial
        {
            get
            {
                return $"{ProductName} ({Serial})";
            }
        }

        /// <summary>
        /// Performs a lookup and returns the name of a device depending on the given match key.
        /// </summary>
        /// <param name="matchKey">The product string as reported by the device.</param>
        /// <returns>Returns a nice device name e.g. "Portavo 907 Multi Oxy" for product string "907 MULTI OXY".</returns>
        public static string LookupProductName(string matchKey)
        {
            if (matchKey == null)
                return null;

            // remove spaces and convert to uppercase
            matchKey = matchKey.Replace(" ", string.Empty);
            matchKey = matchKey.ToUpper();

            // The table is searched one entry at a time instead of by dictionary lookup, because
            // each key is normalized the same way before comparing.
            foreach (var modelName in DeviceModels.Keys)
            {
                // normalize the key string
                var deviceKey = modelName.Replace(" ", string.Empty);
                deviceKey = deviceKey.ToUpper();

                if (deviceKey.Equals(matchKey))
                    return DeviceModels[modelName];
            }

            return null;
        }
    }
}
