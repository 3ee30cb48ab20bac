/*
 * Binds every setting of the plug-in to its BepInEx config file, keeps the entries in static
 * fields, and offers helpers that read and edit the hidden lists. Bind must run before anything
 * else here: until it does, every entry is null, the per-kind dictionaries are empty and Entry has
 * no file to bind to. The hidden lists are stored as comma text. Items splits a list afresh on
 * every call, Holds compares case-insensitively, and Mark rebuilds and writes the text only when
 * an item's state changes. ShowEverything empties every list and turns every show switch on, after
 * PutBack.Take has kept the old state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// Every setting, bound once from the plug-in's Awake. The hidden lists are comma lists of
    /// icon keys (biomes as Kind:Biome), which PutBack takes and puts back whole.
    /// </summary>
    internal static class TgmConfig
    {
        /// <summary>
        /// Every entry stays null until Bind has run, which is why readers test for null before
        /// using Value.
        /// </summary>
        internal static ConfigEntry<bool> ShowAllMarkers, ShowClearedDeposits, ThinMarkers, CustomBossMarkers,
            CustomHildirMarkers, PulseCrossedOff, AllowErasingMarkers, RequireMapOutToEdit;
        internal static ConfigEntry<float> ThinSpacing, RevealNewMarkers, RevealCrossedOff, LocateSeconds;
        internal static ConfigEntry<int> MostMarkersDrawn;

        internal static ConfigEntry<bool> ShowMarkerLabels, ShowPortalLabels, ShowBossLabels, ShowTransportLabels, ShowPrefabNames;
        internal static ConfigEntry<string> VanillaPinNames;

        internal static ConfigEntry<bool> ShowCounts, SplitPlantsByFarming, ShowNotRecording, PinMarkerMenu, MarkerButton,
            HideVanillaControls, PingRow, ShowPauseButton, PauseWhileMapOpen;
        internal static ConfigEntry<TypeOrder> TypeRowOrder;
        internal static ConfigEntry<Vector2> PinnedMenuSpot;

        internal static ConfigEntry<bool> RecordInBase, ForgetTilledCrops, CrossOffMinedCopper, CrossOffMinedSilver;
        internal static ConfigEntry<string> RecordingExceptions, AdoptPinMeanings, AdoptNameHints;
        internal static ConfigEntry<float> LookDistance, TransportLiveSeconds, TransportSweepSeconds;

        internal static ConfigEntry<bool> PaintEnabled, ShowMapPaint, PaintSharpMinimap, PaintOutlines, PaintRoads,
            PaintDirtPaths, PaintFarmland, PaintBuildings, PaintOverWater;
        internal static ConfigEntry<int> PaintSpread;
        internal static ConfigEntry<float> PaintGroundVariation, PaintDetailMeters;
        internal static ConfigEntry<Color> WoodColor, StoneColor, IronColor, MarbleColor, DirtColor, FarmColor, PavedColor;

        internal static ConfigEntry<string> HiddenIcons, HiddenOwnIcons, HiddenPlaces, HiddenBiomes, HiddenLandmarks,
            HiddenCleared, HiddenSearched;

        /// <summary>
        /// Each dictionary holds one entry per Category value, keyed by the kind and filled by
        /// Bind; in the file, each kind's key is its enum name, under one section per dictionary.
        /// </summary>
        internal static readonly Dictionary<Category, ConfigEntry<bool>> ShowKind = new Dictionary<Category, ConfigEntry<bool>>();
        internal static readonly Dictionary<Category, ConfigEntry<bool>> CategoryEnabled = new Dictionary<Category, ConfigEntry<bool>>();
        internal static readonly Dictionary<Category, ConfigEntry<string>> CategoryIcon = new Dictionary<Category, ConfigEntry<string>>();
        internal static readonly Dictionary<Category, ConfigEntry<float>> MarkerSpacing = new Dictionary<Category, ConfigEntry<float>>();
        internal static readonly Dictionary<Category, ConfigEntry<float>> LabelSpacing = new Dictionary<Category, ConfigEntry<float>>();
        internal static readonly Dictionary<Category, ConfigEntry<int>> MarkerSize = new Dictionary<Category, ConfigEntry<int>>();

        /// <summary>
        /// The file Bind was given, kept so that Entry can bind without taking it as an argument.
        /// </summary>
        private static ConfigFile _config;

        internal static void Bind(ConfigFile config)
        {
            // _config must be set before the first Entry call, because Entry binds through it.
            _config = config;
            // Written once at the end rather than once for every entry.
            bool save = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            // BepInEx keeps a value already in the file and uses the default given here only when
            // the key is missing, so changing a default here leaves existing files as they are.
            const string M = "Markers";
            ShowAllMarkers = Entry(M, "Show All Markers", true, "Off hides every marker that is on the map because of you.");
            ShowClearedDeposits = Entry(M, "Show Cleared Deposits", true, "Draw deposits and plants that are used up.");
            ThinMarkers = Entry(M, "Thin Markers", true, "Draw one of the markers of a kind that overlap until you zoom in.");
            ThinSpacing = Entry(M, "Thin Spacing", 1f, "How close, at full marker size, counts as overlapping.");
            MostMarkersDrawn = Entry(M, "Most Markers Drawn", 0, "The most markers drawn at once; 0 means no limit.");
            CustomBossMarkers = Entry(M, "Custom Boss Markers", true, "Draw this mod's marker for a boss altar instead of the game's pin.");
            CustomHildirMarkers = Entry(M, "Custom Hildir Markers", true, "Draw this mod's markers for Hildir's places instead of the game's.");
            RevealNewMarkers = Entry(M, "Reveal New Markers", 10f, "Seconds a new marker stays lit; 0 turns it off.");
            RevealCrossedOff = Entry(M, "Reveal Crossed Off", 10f, "Seconds a marker just crossed off stays lit; 0 turns it off.");
            PulseCrossedOff = Entry(M, "Pulse Crossed Off", true, "A marker just crossed off pulses while it is lit.");
            LocateSeconds = Entry(M, "Locate Seconds", 6f, "How long Locate points at what it found.");
            AllowErasingMarkers = Entry(M, "Allow Erasing Markers", true, "Shift-click erases a marker.");
            RequireMapOutToEdit = Entry(M, "Require Map Out To Edit", false, "Markers can only be placed and edited with the map out.");

            const string L = "Labels";
            ShowMarkerLabels = Entry(L, "Show Marker Labels", true, "Write a marker's label beside it.");
            ShowPortalLabels = Entry(L, "Show Portal Labels", true, "Write a portal's tag beside it.");
            ShowBossLabels = Entry(L, "Show Boss Labels", true, "Write a boss altar's name beside it.");
            ShowTransportLabels = Entry(L, "Show Transport Labels", true, "Write a cart's or ship's name beside it.");
            ShowPrefabNames = Entry(L, "Show Prefab Names", false, "Add the game's own name and the icon key to a marker's tooltip.");
            // The default list of pin names comes from VanillaPins.DefaultNames, so a new file
            // starts with whatever names that field holds.
            VanillaPinNames = Entry(L, "Vanilla Pin Names", VanillaPins.DefaultNames, "What the game's pin types are called, as Type=Name pairs.");

            const string U = "Menu";
            ShowCounts = Entry(U, "Show Counts", true, "Write how many each heading, kind and type has.");
            SplitPlantsByFarming = Entry(U, "Split Plants By Farming", false, "List plants as Farm and Gather.");
            ShowNotRecording = Entry(U, "Show Not Recording", false, "Add a row for each group that is not being recorded.");
            TypeRowOrder = Entry(U, "Type Row Order", TypeOrder.Progression, "How the types under a kind are ordered.");
            PinMarkerMenu = Entry(U, "Pin Marker Menu", false, "Keep the marker list open where it was left.");
            PinnedMenuSpot = Entry(U, "Pinned Menu Spot", Vector2.zero, "Where the pinned list stands, as a fraction of the screen.");
            MarkerButton = Entry(U, "Marker Button", true, "Put this mod's marker button on the large map.");
            HideVanillaControls = Entry(U, "Hide Vanilla Controls", false, "Take the game's row of pin buttons off the large map.");
            PingRow = Entry(U, "Ping Row", true, "Keep the ping line at the foot of the marker list.");
            ShowPauseButton = Entry(U, "Show Pause Button", true, "Put a pause button on the large map.");
            PauseWhileMapOpen = Entry(U, "Pause While Map Open", false, "Pause the game while the large map is open.");

            const string R = "Recording";
            RecordInBase = Entry(R, "Record In Base", false, "Record markers inside your bases too.");
            ForgetTilledCrops = Entry(R, "Forget Tilled Crops", true, "Drop crop markers where crops have been planted.");
            CrossOffMinedCopper = Entry(R, "Cross Off Mined Copper", false, "Cross off a copper deposit once it is mined.");
            CrossOffMinedSilver = Entry(R, "Cross Off Mined Silver", false, "Cross off a silver vein once it is mined.");
            RecordingExceptions = Entry(R, "Recording Exceptions", "", "Groups recorded or not against their default, as label=on|label=off.");
            LookDistance = Entry(R, "Look Distance", 50f, "How far away a place you look at is labelled.");
            AdoptPinMeanings = Entry(R, "Adopt Pin Meanings", "", "What a pin type means to tgm_adopt, as Type=Meaning pairs.");
            AdoptNameHints = Entry(R, "Adopt Name Hints", "", "What a typed pin name means to tgm_adopt, as name=kind pairs.");

            const string T = "Transports";
            TransportLiveSeconds = Entry(T, "Live Seconds", 0.25f, "How often moving carts and ships are sent.");
            TransportSweepSeconds = Entry(T, "Sweep Seconds", 5f, "How often the server looks over every cart and ship.");

            const string P = "Paint";
            PaintEnabled = Entry(P, "Server Shares Player Developments", true, "The server records what is built and shares it to be painted on the map.");
            ShowMapPaint = Entry(P, "Show Player Developments", true, "Paint what players have built on your map.");
            PaintSharpMinimap = Entry(P, "Paint Sharp Minimap", true, "Draw the paint sharp on the minimap too.");
            PaintOutlines = Entry(P, "Draw Outlines", true, "Outline painted buildings.");
            PaintRoads = Entry(P, "Paint Roads", true, "Paint paved ground.");
            PaintDirtPaths = Entry(P, "Paint Dirt Paths", true, "Paint dirt paths.");
            PaintFarmland = Entry(P, "Paint Farmland", true, "Paint cultivated ground.");
            PaintBuildings = Entry(P, "Paint Buildings", true, "Paint wood, stone, iron and marble buildings.");
            PaintOverWater = Entry(P, "Paint Over Water", true, "Paint what is built over water.");
            PaintSpread = Entry(P, "Paint Spread", 1, "How many pixels around each painted pixel are coloured too.");
            PaintGroundVariation = Entry(P, "Paint Ground Variation", 0.5f, "How mottled painted roads, paths and farmland look, 0 to 1.");
            PaintDetailMeters = Entry(P, "Paint Detail Meters", MapPaint.DefaultCellSize, "How wide a painted cell is, in meters.");
            WoodColor = Entry(P, "Wood Color", new Color(0.541f, 0.333f, 0.141f), "The colour of wood.");
            StoneColor = Entry(P, "Stone Color", new Color(0.50f, 0.50f, 0.52f), "The colour of stone.");
            IronColor = Entry(P, "Iron Color", new Color(0.33f, 0.35f, 0.40f), "The colour of iron.");
            MarbleColor = Entry(P, "Marble Color", new Color(0.07f, 0.07f, 0.09f), "The colour of marble.");
            DirtColor = Entry(P, "Dirt Color", new Color(0.47f, 0.38f, 0.26f), "The colour of dirt paths.");
            FarmColor = Entry(P, "Farm Color", new Color(0.290f, 0.208f, 0.125f), "The colour of farmland.");
            PavedColor = Entry(P, "Paved Color", new Color(0.62f, 0.60f, 0.55f), "The colour of paved ground.");

            const string H = "Hidden";
            HiddenIcons = Entry(H, "Icons", "", "Marker types hidden, by icon.");
            HiddenOwnIcons = Entry(H, "Own Icons", "", "Your own pin types hidden, by icon.");
            HiddenPlaces = Entry(H, "Places", "", "Places the game marks that are hidden, by icon.");
            HiddenBiomes = Entry(H, "Biomes", "", "Kinds hidden in a biome, as Kind:Biome.");
            HiddenLandmarks = Entry(H, "Landmarks", "", "Landmarks hidden.");
            HiddenCleared = Entry(H, "Cleared", "", "Types whose cleared markers are hidden.");
            HiddenSearched = Entry(H, "Searched", "", "Groups whose crossed-off markers are hidden.");

            // The dictionaries are emptied first so that, whatever they held before, they end with
            // exactly the entries of this binding.
            ShowKind.Clear(); CategoryEnabled.Clear(); CategoryIcon.Clear();
            MarkerSpacing.Clear(); LabelSpacing.Clear(); MarkerSize.Clear();
            // Enum.GetValues walks every Category value, so a kind added to the enum gets all six
            // entries without any change here.
            foreach (Category kind in Enum.GetValues(typeof(Category)))
            {
                string k = kind.ToString();
                ShowKind[kind] = Entry("Shown", k, true, "Draw this kind on the map.");
                CategoryEnabled[kind] = Entry("Recorded", k, true, "Record markers of this kind.");
                // A kind with no default icon is bound with an empty string, not null.
                CategoryIcon[kind] = Entry("Icon", k, Categories.DefaultIcon(kind) ?? "", "The icon this kind's markers wear.");
                MarkerSpacing[kind] = Entry("Marker Spacing", k, 5f, "Markers of this kind closer than this, in meters, are one.");
                // Spawners default to -1, which is below zero, so their markers carry no label;
                // every other kind defaults to 0.
                LabelSpacing[kind] = Entry("Label Spacing", k, kind == Category.Spawner ? -1f : 0f,
                    "Only one marker with the same label within this, in meters; below 0 never labels.");
                MarkerSize[kind] = Entry("Marker Size", k, 100, "Marker size in percent, 20 to 100.");
            }

            // The caller's saving choice is put back before the single Save, so later edits save
            // just as they did before Bind.
            config.SaveOnConfigSet = save;
            config.Save();
        }

        /// <summary>
        /// Calling this before Bind sets _config throws a null reference exception.
        /// </summary>
        private static ConfigEntry<T> Entry<T>(string section, string key, T value, string description)
        {
            return _config.Bind(section, key, value, description);
        }

        /// <summary>
        /// The kind is not used: every kind gets the same distance, which is 50 when the setting is
        /// unbound, matching its bound default.
        /// </summary>
        internal static float LookDistanceFor(Category kind)
        {
            return LookDistance != null ? LookDistance.Value : 50f;
        }

        /// <summary>
        /// Each hidden list has a query and a setter built on Holds and Mark, so all of them share
        /// the same case-insensitive matching and the same write rules.
        /// </summary>
        internal static bool IsIconHidden(string icon) { return Holds(HiddenIcons, icon); }
        internal static void AddHiddenIcon(string icon) { Mark(HiddenIcons, icon, true); }
        internal static void RemoveHiddenIcon(string icon) { Mark(HiddenIcons, icon, false); }

        internal static bool IsPlaceHidden(string icon) { return Holds(HiddenPlaces, icon); }
        /// <summary>
        /// The place and own-icon setters take the wanted state directly; the icon list has
        /// separate add and remove calls, which do the same work through Mark.
        /// </summary>
        internal static void SetPlaceHidden(string icon, bool hidden) { Mark(HiddenPlaces, icon, hidden); }

        internal static bool IsOwnIconHidden(string icon) { return Holds(HiddenOwnIcons, icon); }
        internal static void SetOwnIconHidden(string icon, bool hidden) { Mark(HiddenOwnIcons, icon, hidden); }

        /// <summary>
        /// A biome pair is the kind's enum name, a colon, and the biome's enum name; kind Portal in
        /// Meadows becomes "Portal:Meadows".
        /// </summary>
        internal static bool IsBiomeHidden(Category kind, Heightmap.Biome biome) { return Holds(HiddenBiomes, kind + ":" + biome); }
        internal static void SetBiomeHidden(Category kind, Heightmap.Biome biome, bool hidden) { Mark(HiddenBiomes, kind + ":" + biome, hidden); }

        /// <summary>
        /// Counts the kinds switched off under Shown; the result is 0 before Bind, while ShowKind
        /// is still empty.
        /// </summary>
        internal static int HiddenKindCount()
        {
            int n = 0;
            foreach (ConfigEntry<bool> on in ShowKind.Values) if (!on.Value) n++;
            return n;
        }

        /// <summary>
        /// Hidden icons, own icons and biome pairs add up to one number; with "a,b" hidden and one
        /// biome pair, the result is 3.
        /// </summary>
        internal static int HiddenIconCount() { return Items(HiddenIcons).Count + Items(HiddenOwnIcons).Count + Items(HiddenBiomes).Count; }
        internal static int HiddenPlaceCount() { return Items(HiddenPlaces).Count; }

        /// <summary>
        /// Puts back everything the switches hide, the same work as tgm_show. The hiding is taken
        /// first, so that "hide again" (PutBack.Apply) can restore it.
        /// </summary>
        internal static void ShowEverything()
        {
            PutBack.Take();
            // Unbound lists are passed over; when saving on set is on, each bound list written
            // here saves the file.
            foreach (ConfigEntry<string> list in new[] { HiddenIcons, HiddenOwnIcons, HiddenPlaces, HiddenBiomes,
                HiddenLandmarks, HiddenCleared, HiddenSearched })
                if (list != null) list.Value = "";
            if (ShowAllMarkers != null) ShowAllMarkers.Value = true;
            if (ShowClearedDeposits != null) ShowClearedDeposits.Value = true;
            // Every kind's switch in the Shown section is turned on; kinds switched off under
            // Recorded stay as they are.
            foreach (ConfigEntry<bool> on in ShowKind.Values) on.Value = true;
            // These calls run after every value has been written; WorldPins.ForgetHidden drops its
            // parsed set of hidden landmarks.
            ViewPrefs.Clear();
            WorldPins.ForgetHidden();
            CrossedOff.ForgetHidden();
            CrossedOff.ForgetCleared();
        }

        private static List<string> Items(ConfigEntry<string> list)
        {
            List<string> items = new List<string>();
            if (list == null) return items;
            // A null value reads as empty; pieces that are blank after trimming are dropped, and
            // the rest are kept trimmed, so " a, B ,,c" gives a, B and c.
            foreach (string raw in (list.Value ?? "").Split(','))
                if (raw.Trim().Length > 0) items.Add(raw.Trim());
            return items;
        }

        private static bool Holds(ConfigEntry<string> list, string item)
        {
            // A null or empty item is never held; matching ignores case, so "b" is held by " a, B
            // ,,c".
            return !string.IsNullOrEmpty(item) && Items(list).Exists(one => string.Equals(one, item, StringComparison.OrdinalIgnoreCase));
        }

        // Adds or removes one item; the list is written only when it changes.
        private static void Mark(ConfigEntry<string> list, string item, bool hidden)
        {
            // Nothing is written when the item is already in the wanted state, so a repeated call
            // leaves the file untouched.
            if (list == null || string.IsNullOrEmpty(item) || Holds(list, item) == hidden) return;
            List<string> items = Items(list);
            // Removing every case-insensitive copy before adding keeps the item in the list only
            // once.
            items.RemoveAll(one => string.Equals(one, item, StringComparison.OrdinalIgnoreCase));
            if (hidden) items.Add(item.Trim());
            // The list is rewritten without spaces: hiding "d" in "a, B ,,c" stores "a,B,c,d", and
            // showing "b" again stores "a,c".
            list.Value = string.Join(",", items.ToArray());
        }
    }
}
