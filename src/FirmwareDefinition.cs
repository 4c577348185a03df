/*
 * Holds what discovery learned about one firmware block: its PTA position, the raw ident and
 * update blocks, and the parsed type, version and build. UpdateInfo decodes the update block on
 * each read, Exists treats an empty Version as missing, and FormattedVersionString builds the
 * display text from these.
 */
using ValteLin.Utils;
using System;
using ValteLin.ViewModel;
using static ValteLin.Types.KBusFlasherTypes;

namespace ValteLin
{
    public class FirmwareDefinition : ViewModelBase
    {
        public Pta Pta { get; set; }
        public uint IdentInfoAddr { get; set; }
        public byte[] IdentInfoBlock { get; set; }
        public byte[] UpdateInfoBlock { get; set; }

        /// <summary>
        /// A null block yields a default UpdateInfo instead of being parsed; every access parses
        /// the block again.
        /// </summary>
        public UpdateInfo UpdateInfo =>
            UpdateInfoBlock == null ? new UpdateInfo() : BytesToUpdateInfo(UpdateInfoBlock);

        public string DeviceTypeId { get; set; }
        public string SubTypeName { get; set; }
        public string Version { get; set; }
        public string BuildNumber { get; set; }

        public bool Exists => !string.IsNullOrEmpty(Version);

        /// <summary>
        /// Example: SubTypeName " Pro ", Version "1.2" and BuildNumber "34" give "Pro 1.2 (Build
        /// 34)".
        /// </summary>
        public string FormattedVersionString
        {
            get
            {
                if (!Exists)
                {
                    return Localization.Translate.Get("NOT_AVAILABLE");
                }
                if (!String.IsNullOrEmpty(SubTypeName))
                    return $"{SubTypeName.Trim()} {Version} (Build {BuildNumber})";
                return Version + " (Build " + BuildNumber + ")";
            }
        }

        /// <summary>
        /// True only at PTA 0,0,1, the position at which both discovery scans set DeviceName.
        /// </summary>
        public bool IsMainwareType => Pta != null && Pta.Is(0, 0, 1);
    }
}
