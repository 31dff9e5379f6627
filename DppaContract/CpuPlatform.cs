/*
 * Defines the serializable set of CPU platform codes. Each code carries a PlatformInfoAttribute
 * with a display label and a supported flag, which callers read by reflection. Unidentified is the
 * only member marked unsupported.
 */
using System;
using System.Runtime.Serialization;

namespace Intel.Cysafen.Dppa.Contract
{
    [DataContract]
    public enum CpuPlatform : long
    {
        [EnumMember, PlatformInfo("Kabylake Y/U", true)]
        KBLYU = 0x01,
        [EnumMember, PlatformInfo("Kabylake H/S", true)]
        KBLHS = 0x02,
        [EnumMember, PlatformInfo("Kabylake R", true)]
        KBLR = 0x03,
        [EnumMember, PlatformInfo("Whiskeylake", true)]
        WHL = 0x04,
        [EnumMember, PlatformInfo("Coffeelake H/S", true)]
        CFL = 0x05,
        [EnumMember, PlatformInfo("Icelake Y/U", true)]
        ICL = 0x06,
        [EnumMember, PlatformInfo("Cometlake U4/U2", true)]
        CMLU4U2 = 0x07,
        [EnumMember, PlatformInfo("Cometlake U6", true)]
        CMLU6 = 0x08,
        [EnumMember, PlatformInfo("Cometlake H", true)]
        CMLH = 0x09,
        [EnumMember, PlatformInfo("Tigerlake UP3/UP4", true)]
        TGLUP3UP4 = 0x0A,
        [EnumMember, PlatformInfo("Tigerlake H", true)]
        TGLH = 0x0B,
        [EnumMember, PlatformInfo("Unidentified", false)]
        Unidentified = 0x00,
    }

    public class PlatformInfoAttribute : Attribute
    {
        public string DisplayName { get; private set; }
        public bool Supported { get; private set; }

        /// <summary>
        /// The constructor is internal, so only this assembly can apply the attribute, and the
        /// private setters leave each tag read-only after construction.
        /// </summary>
        internal PlatformInfoAttribute(string displayName, bool supported)
        {
            DisplayName = displayName;
            Supported = supported;
        }
    }
}
