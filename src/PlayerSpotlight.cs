namespace TheGreatestMap
{
    // The other players sharing their position, drawn large with the rest of the map put away.
    internal static class PlayerSpotlight
    {
        internal const float Scale = 1.6f;

        internal static bool On { get; private set; }

        internal static void Reset() { On = false; }

        internal static int Players(Minimap map)
        {
            int n = 0;
            if (map == null) return 0;
            foreach (Minimap.PinData pin in Access.Pins(map))
                if (pin != null && pin.m_type == Minimap.PinType.Player) n++;
            return n;
        }

        // Only comes on while somebody is sharing.
        internal static void Toggle(Minimap map)
        {
            On = !On && Players(map) > 0;
            ClientPins.Restyle();
        }

        internal static void AfterLayout(Minimap map)
        {
            if (!On || map == null) return;
            // The last player to stop sharing ends it.
            if (Players(map) == 0) { On = false; ClientPins.Restyle(); return; }
            foreach (Minimap.PinData pin in Access.Pins(map))
            {
                if (pin == null || pin.m_uiElement == null) continue;
                if (pin.m_type == Minimap.PinType.Player)
                {
                    pin.m_uiElement.localScale = new UnityEngine.Vector3(Scale, Scale, 1f);
                    pin.m_uiElement.SetAsLastSibling();
                }
                // Pings stay: they are players speaking.
                else if (pin.m_type != Minimap.PinType.Ping && pin.m_uiElement.gameObject.activeSelf)
                    pin.m_uiElement.gameObject.SetActive(false);
            }
        }
    }
}
