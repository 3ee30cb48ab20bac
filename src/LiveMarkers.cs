namespace TheGreatestMap
{
    // What pulses on the map from one update to the next: a search being pointed at, and the
    // markers just crossed off.
    internal static class LiveMarkers
    {
        internal static void AfterLayout(Minimap map)
        {
            Locate.Paint();
            JustCrossedOff.Paint();
        }
    }
}
