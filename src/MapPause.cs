namespace TheGreatestMap
{
    using UnityEngine;

    /// <summary>
    /// Pauses the game while the large map or the legend is open.
    ///
    /// The rule is a flag and one line -- Game.Pause() on the way in,
    /// Game.Unpause() on the way out. The flag, not the game's state,
    /// is what closing checks.
    ///
    /// Nothing here opens or closes the map.
    /// </summary>
    internal static class MapPause
    {
        /// <summary>
        /// Whether we pushed a pause.
        /// </summary>
        private static bool _holding;

        internal static bool Holding
        {
            get { return _holding; }
        }

        /// <summary>
        /// Held while either window is open and there is a local player.
        /// </summary>
        internal static void Refresh()
        {
            Minimap map = Minimap.instance;
            // An open legend counts too, even when the map is not in its large mode.
            bool showing = (map != null && map.m_mode == Minimap.MapMode.Large) || KindMenu.IsOpen;
            bool wanted = TgmConfig.PauseWhileMapOpen != null && TgmConfig.PauseWhileMapOpen.Value
                && showing && Player.m_localPlayer != null;
            // The game is called only when the wanted state changes, so each Pause pairs with
            // exactly one Unpause.
            if (wanted == _holding)
            {
                return;
            }
            _holding = wanted;
            if (wanted)
            {
                Game.Pause();
            }
            else
            {
                Game.Unpause();
            }
        }

        /// <summary>
        /// Releases whatever pause we hold.
        /// </summary>
        internal static void Release()
        {
            if (!_holding)
            {
                return;
            }
            // The flag is cleared first, so a second Release does nothing. A pause this class did
            // not push is never lifted here.
            _holding = false;
            Game.Unpause();
        }
    }
}
