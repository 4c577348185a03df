using System.Runtime.InteropServices;

namespace ValteLin.StorageCard {
    /// <summary>
    /// The card's own description, at the start of page 0. The layout is chosen: its sub type
    /// comes first.
    /// </summary>
    internal class CardInfo {
        public const byte CARD_INFO_SUBTYPE_RCARD = 2;

        [StructLayout( LayoutKind.Sequential, Pack=1 )]
        public struct tCardInfo {
            public byte      SubType                ; //Untertyp, R-Karte installiert selbst
        }
    }
}
