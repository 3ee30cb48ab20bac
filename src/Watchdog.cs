using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    // Whether the game ran. A frame that took this long is logged when the next one runs,
    // so the log holds a record of when and how long the game stopped. A stop that lasts
    // until the game closes is never recorded.
    //
    // Gaps before the game has settled into running, such as loading a world, are not
    // stalls; a long one is logged as loading instead.
    internal static class Watchdog
    {
        private const float StallSeconds = 0.5f;

        // How long the game must run with frames under the threshold before a long gap
        // counts as a stall.
        private const float WarmupSeconds = 2f;

        private static float _lastFrame;
        private static float _worst;

        // Time spent in short frames since the game last began, and whether that has reached
        // WarmupSeconds.
        private static float _healthy;
        private static bool _running;

        internal static void Reset()
        {
            _lastFrame = 0f;
            _worst = 0f;
            _healthy = 0f;
            _running = false;
        }

        private static string Now { get { return System.DateTime.Now.ToString("HH:mm:ss"); } }

        internal static void Update()
        {
            float now = Time.unscaledTime;
            // Zero means no frame yet, as after Reset. The first call only records the time.
            if (_lastFrame > 0f)
            {
                float gap = now - _lastFrame;
                if (gap < StallSeconds)
                {
                    if (!_running)
                    {
                        // Warmup adds up short frames. At 0.02 s per frame, running starts after
                        // 100 frames.
                        _healthy += gap;
                        if (_healthy >= WarmupSeconds) _running = true;
                    }
                }
                else if (_running)
                {
                    if (gap > _worst) _worst = gap;
                    TheGreatestMapMod.Log.LogWarning(
                        string.Format("[TheGreatestMap] {0} the game stopped for {1:0.0} s (worst so far {2:0.0} s). ",
                            Now, gap, _worst) +
                        "A stop of 30 s is long enough for the server to close the connection.");
                }
                else
                {
                    // Not a stop, but worth saying: a long gap before the game runs is loading.
                    _healthy = 0f;
                    // Gaps from 0.5 s up to 1 s still reset the warmup, but are not logged.
                    if (gap >= 1f)
                        TheGreatestMapMod.Log.LogInfo(
                            string.Format("[TheGreatestMap] {0} {1:0.0} s of loading before the game started running. ",
                                Now, gap) +
                            "Not a stall: watching for those starts once the game keeps up.");
                }
            }
            _lastFrame = now;
        }
    }
}
