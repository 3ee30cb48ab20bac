// Stand-in for the host game's platform layer (namespace Splatform): the id of a player on their platform,
// as the map's pins carry it for their author.
namespace Splatform
{
    public partial struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        /// <summary>Parses the "platform_user" form that ToString writes; anything else is an empty id.</summary>
        public PlatformUserID(string text)
        {
            int cut = string.IsNullOrEmpty(text) ? -1 : text.IndexOf('_');
            m_platform = cut > 0 ? text.Substring(0, cut) : "";
            m_userID = cut > 0 ? text.Substring(cut + 1) : "";
        }

        public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);

        public override string ToString() => IsValid ? m_platform + "_" + m_userID : "";
    }
}
