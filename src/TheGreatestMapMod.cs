using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace TheGreatestMap
{
    // The start: BepInEx loads this class, which binds the settings and applies the patches.
    [BepInPlugin(Guid, "TheGreatestMap", Version)]
    public class TheGreatestMapMod : BaseUnityPlugin
    {
        public const string Guid = "thegreatestmap";
        public const string Version = "4.18.2";

        internal static ManualLogSource Log;

        // True where the server runs this plug-in too: single player and a host always; a
        // client learns it from the server.
        internal static bool ServerHasThisMod = true;

        // Shows the player a message: in the middle of the screen for a direct action, in the
        // corner for a background find.
        internal static void Message(string text, bool center = false)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
            else if (Log != null)
                Log.LogInfo("[TheGreatestMap] " + text);
        }

        private void Awake()
        {
            Log = Logger;
            Colors.Register();
            TgmConfig.Bind(Config);
            Catalog.Bind(Config);
            Progress.Load(Config);
            new Harmony(Guid).PatchAll();
            Commands.Register();
        }

        // The per-frame entry points of the files.
        private void Update()
        {
            Watchdog.Update();
            SyncEngine.Update();
            Recorder.Update();
            Migrations.Update();
            Reveals.Update();
            Tilled.Update();
            OwnMarks.Update();
            StrayWatch.Update();
            SurveyPreview.Update();
            Transports.Update();
            Buildings.Update();
            MapPaint.Update();
            MapPaint.FollowView();
            MapFrame.Update();
            KindMenu.Update();
            PicturePanel.Update();
            ManualPlace.Update();
            PauseButton.Update();
            MapPause.Refresh();
        }

        private void OnDestroy()
        {
            MapPause.Release();
        }
    }

    // What the files keep for one world is forgotten at each game start, so a second world in
    // one run doesn't inherit the first one's answers.
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class Game_Start_Forget_Patch
    {
        private static void Postfix()
        {
            Biomes.Forget();
            Tiers.Forget();
            Locate.Reset();
            JustCrossedOff.Reset();
            Migrations.Reset();
            Reveals.Reset();
            Tilled.Reset();
            OwnMarks.Reset();
            StrayWatch.Reset();
            SurveyPreview.Reset();
            Rediscover.Forget();
            Watchdog.Reset();
            PauseButton.Reset();
        }
    }

    // A pause the map holds is let go when the game shuts down.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class ZNet_Shutdown_Release_Patch
    {
        private static void Prefix() => MapPause.Release();
    }
}
