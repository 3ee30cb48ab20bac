// Stand-in for the host game's platform layer (namespace Splatform): the id of a player on their platform,
// as the map's pins carry it for their author.
using System;

namespace Splatform
{
    public partial struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform ?? "";
            m_userID = userID ?? "";
        }

        /// <summary>Parses the "platform_user" form that ToString writes; anything else is an empty id.</summary>
        public PlatformUserID(string text)
        {
            int cut = string.IsNullOrEmpty(text) ? -1 : text.IndexOf('_');
            m_platform = cut > 0 ? text.Substring(0, cut) : "";
            m_userID = cut > 0 ? text.Substring(cut + 1) : "";
        }

        public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);

        public bool Equals(PlatformUserID other) => (m_platform ?? "") == (other.m_platform ?? "") && (m_userID ?? "") == (other.m_userID ?? "");
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => ((m_platform ?? "") + "_" + (m_userID ?? "")).GetHashCode();
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
    }
}
