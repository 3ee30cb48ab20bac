namespace TheGreatestMap
{
    /// <summary>
    /// "Hide your markers": the map button's right-click, the list's "hide all" and the settings
    /// row. It is the corner switch's hide-all mode, so the list's light follows it.
    /// </summary>
    internal static class MarkerToggle
    {
        internal static void ToggleAll()
        {
            Corner.Press(Corner.Mode.HideAll);
            // The list's buttons read the mode only when painted, so an open list is rebuilt.
            KindMenu.Relayout();
            TheGreatestMapMod.Message(Corner.Now == Corner.Mode.HideAll
                ? "Your markers are hidden. Right-click the marker button to bring them back."
                : "Your markers are back.", true);
        }
    }
}
