/*
 * Base for a connected device that keeps its name, type id and handle as view-model values read
 * and written through GetValue and SetValue, and holds its list of firmware definitions.
 * MainFirmware and GetFirmwareForPta pick entries from that list and return a new empty
 * FirmwareDefinition instead of null when nothing fits. The two static checks compare type id
 * strings: CheckMainDeviceType by a four- or five-character prefix plus a few fixed cross-type
 * pairs, CheckSubDeviceType by the whole string with two wildcard endings. Subclasses supply
 * ConnectForUpdate.
 */
using System;
using ValteLin.DeviceTypes;
using System.Collections.Generic;
using static ValteLin.StorageCard.TOC;
using ValteLin.ViewModel;

namespace ValteLin
{
    internal abstract class AbstractDevice : ViewModelBase
    {

        public abstract bool ConnectForUpdate();

        public AbstractDeviceType DeviceDefinition { get; set; }

        public string DeviceName {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string DeviceTypeId {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public uint Handle
        {
            get { return (uint) GetValue(); }
            set { SetValue(value); }
        }

        public List<FirmwareDefinition> Firmwares { get; protected set; }

        public FirmwareDefinition MainFirmware
        {
            // Index 1 is treated as the main firmware. With fewer than two entries, or an empty
            // version at index 1, a fresh empty definition is returned, so callers never receive
            // null.
            get
            {
                //takes second eliment (Reset -> APPL)
                return Firmwares.Count <= 1 || String.IsNullOrEmpty(Firmwares[1].Version) ? new FirmwareDefinition() : Firmwares[1];
            }
        }

        protected AbstractDevice()
        {
            // Starts empty so MainFirmware and GetFirmwareForPta can be called before any firmware
            // is added.
            Firmwares = new List<FirmwareDefinition>();
        }

        public static bool CheckMainDeviceType(string deviceTypeId, string primaryTypeId)
        {
            if (String.IsNullOrEmpty(deviceTypeId)) return false;
            // A six-character id compares only its first four characters, e.g. "123456" matches
            // primary "1234".
            if (deviceTypeId.Length == 6) return deviceTypeId.Substring(0, 4).Equals(primaryTypeId);
            // Fixed pairs accepted across types. From here on five characters are read, so a
            // non-empty id shorter than five characters makes Substring throw
            // ArgumentOutOfRangeException.
            if (deviceTypeId.Substring(0, 5) == "00005" && primaryTypeId == "00004") return true;
            if (deviceTypeId.Substring(0, 5) == "00003" && primaryTypeId == "00005") return true;
            if (deviceTypeId.Substring(0, 5) == "00003" && primaryTypeId == "00004") return true;
            if (deviceTypeId.Substring(0, 5) == "00003" && primaryTypeId == "00001") return true;
            // A primary id of "00000" matches any device id that got past the checks above.
            if (primaryTypeId == "00000") return true;
            // Otherwise the first five characters must equal the primary id exactly.
            return deviceTypeId.Substring(0, 5).Equals(primaryTypeId);
        }

        public static bool CheckSubDeviceType(string fileDeviceType, string deviceDeviceType)
        {
            if (String.IsNullOrEmpty(fileDeviceType) || String.IsNullOrEmpty(deviceDeviceType)) return false;

            // A device type ending in "000" or "888" accepts any file type; any other device type
            // needs an exact, case-sensitive match.
            return deviceDeviceType.EndsWith("000") || deviceDeviceType.EndsWith("888")
                ? true
                : fileDeviceType.Equals(deviceDeviceType);
        }

        /// <summary>
        /// Search for a Firmware definiton with a given PTA inside the Firmware List
        /// </summary>
        /// <param name="pta">AtCommand request-Parameter "PRIMARY TYPE ADDRESS"</param>
        /// <returns></returns>
        public FirmwareDefinition GetFirmwareForPta(Utils.Pta pta)
        {
            // Linear search that returns the first match, so later entries with the same PTA are
            // never returned; no match gives an empty definition, not null.
            foreach (var f in Firmwares)
            {
                if (f.Pta.Equal(pta))
                {
                    return f;
                }
            }
            return new FirmwareDefinition();
        }
    }
}
