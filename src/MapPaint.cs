using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// Paints player buildings on the Valheim world map itself.
    ///
    /// The game keeps one texture for the whole map: the biome and
    /// forest colours. The minimap and the large map both draw from it,
    /// so the painting appears on both maps, in the same place, and it
    /// is restored exactly when it disappears.
    ///
    /// Painting a cell saves the colour that was underneath it, and
    /// removing one puts that back. A settling delay keeps a repaint
    /// from running while the map is still filling or after the game
    /// has redrawn it.
    /// </summary>
    internal static class MapPaint
    {
        /// <summary>
        /// Cell width used until UseCellSize is given another value.
        /// </summary>
        internal const float DefaultCellSize = 1f;

        /// <summary>
        /// Smaller than one map pixel makes nothing: the buildings are
        /// covered with their own foundation pieces.
        /// </summary>
        internal const float CellFloor = 0.5f;

        /// <summary>
        /// Larger than eight map pixels paints pits and overhangs as
        /// solid blocks.
        /// </summary>
        internal const float CellCeiling = 16f;
        /// <summary>
        /// Offset that lets negative block coordinates pack into two 16-bit fields. bz round-trips
        /// from -16384 to 49151 and bx from -49152 to 16383. Example: bx = -3 packs as 16381.
        /// </summary>
        private const int BlockBias = 1 << 14;

        /// <summary>
        /// The width of a coarse block, in meters: see Block.
        /// </summary>
        internal const float SupportMeters = 12f;

        /// <summary>
        /// Adopt can replace this dictionary with one the caller still holds. Take copies into it
        /// instead.
        /// </summary>
        private static Dictionary<int, BuiltKind> _cells = new Dictionary<int, BuiltKind>();
        private static Texture2D _painted;
        private static bool _dirty;
        private static float _nextApply;
        /// <summary>
        /// Paint runs at most once per Settle seconds of unscaled time, so it also runs while the
        /// game is paused.
        /// </summary>
        private const float Settle = 1.5f;

        /// <summary>
        /// The original colour under each cell, for restoring it.
        /// </summary>
        private static readonly Dictionary<int, Color32> _under = new Dictionary<int, Color32>();

        private const float CheckSeconds = 2f;
        /// <summary>
        /// Sentinels is both the bit shift in Pack, Neighbor, Cell and the block keys, and the
        /// number of pixels Wiped samples. Changing it changes the key layout and the check
        /// together.
        /// </summary>
        private const int Sentinels = 16;
        private static float _nextCheck;
        /// <summary>
        /// Fingerprint of the last accepted cells. Reset leaves it, and the count check in Take and
        /// Adopt still lets the same cells back in afterwards.
        /// </summary>
        private static int _cellsHash;
        /// <summary>
        /// The game's forest-mask colour and height for each pixel key, saved only the first time
        /// that pixel is changed.
        /// </summary>
        private static readonly Dictionary<int, Color32> _underMask = new Dictionary<int, Color32>();
        private static readonly Dictionary<int, float> _underHeight = new Dictionary<int, float>();

        /// <summary>
        /// How far above the sea a building's ground is lifted, so a
        /// dock shows on water. A little is enough: the height texture
        /// counts in meters the same way the world does.
        /// </summary>
        private const float Lift = 1f;
        /// <summary>
        /// The colour last written to each pixel. Paint skips pixels already showing their fill,
        /// and Wiped samples these to detect a rewrite.
        /// </summary>
        private static readonly Dictionary<int, Color32> _shown = new Dictionary<int, Color32>();

        /// <summary>
        /// The paint's colors at the moment the pixels were last written,
        /// so this is how MapPaint notices a change that no config event
        /// ever reported.
        /// </summary>
        private static string _lastColors = "";

        /// <summary>
        /// How wide a building patch is, in meters.
        /// </summary>
        internal static float CellSize { get; private set; } = DefaultCellSize;

        /// <summary>
        /// Changing the size throws away the old pattern: leaving the old
        /// pixels under would mix the two sizes.
        /// </summary>
        internal static bool WouldRegrid(float meters)
        {
            // This clamps the same way UseCellSize does, so asking for 40 m while 16 m is in use
            // is no change.
            return !Mathf.Approximately(Mathf.Clamp(meters, CellFloor, CellCeiling), CellSize);
        }

        /// <summary>
        /// The last out-of-range value warned about, so each distinct value is logged once rather
        /// than every call. NaN compares unequal to every value, so the first one is always logged.
        /// </summary>
        private static float _complained = float.NaN;

        internal static void UseCellSize(float meters)
        {
            float asGiven = meters;
            meters = Mathf.Clamp(meters, CellFloor, CellCeiling);
            if (!Mathf.Approximately(asGiven, meters) && !Mathf.Approximately(asGiven, _complained))
            {
                _complained = asGiven;
                TheGreatestMapMod.Log.LogWarning(string.Format(
                    "[TheGreatestMap] Paint Detail Meters is {0:0.###}, which is outside ", asGiven) +
                    string.Format("{0:0.##} to {1:0.#} m; recording at {2:0.##} m instead.",
                        CellFloor, CellCeiling, meters));
            }

            // The comparison happens after clamping, so repeated out-of-range settings that land
            // on the same size keep the cells.
            if (Mathf.Approximately(meters, CellSize))
            {
                return;
            }

            CellSize = meters;
            // Keys are grid indices in CellSize steps, so every stored key means a different place
            // once the size changes. The cells are dropped, not converted; the painted pixels stay
            // on record, so the next paint puts the game's own back.
            _cells.Clear();
            MapHighRes.Forget();
            _dirty = true;
        }

        /// <summary>
        /// A patch's identity: its position on the grid of CellSize steps.
        /// Read back with Cell or Center.
        /// </summary>
        internal static int Key(Vector3 world)
        {
            // Example: with CellSize 1, world (-0.5, 0, 2.3) gives cell (-1, 2).
            return Pack(Mathf.FloorToInt(world.x / CellSize), Mathf.FloorToInt(world.z / CellSize));
        }

        internal static int KeyOf(int cx, int cz)
        {
            return Pack(cx, cz);
        }

        private static int Pack(int cx, int cz)
        {
            // cx goes in the high 16 bits and cz in the low 16, and each round-trips from -32768
            // to 32767. Example: (-3, -1) packs as 0xFFFDFFFF.
            return (cx << Sentinels) | (cz & 0xFFFF);
        }

        private static int Low(int key)
        {
            // The short cast restores cz's sign, so 0xFFFF reads back as -1. The high half needs
            // only the arithmetic shift.
            return (short)(key & 0xFFFF);
        }

        /// <summary>
        /// A coarser key for what belongs together rather than for where
        /// the patch is, on a grid of SupportMeters steps. The picture
        /// itself keeps the exact CellSize patches.
        /// </summary>
        internal static int Block(Vector3 world)
        {
            // Block keys use BlockOf's biased layout, not Pack. Read them with BlockCell, never
            // with Cell or Center. Example: world x = -30 is block -3.
            return BlockOf(Mathf.FloorToInt(world.x / SupportMeters),
                           Mathf.FloorToInt(world.z / SupportMeters));
        }

        internal static int BlockNear(Vector3 world, int dx, int dz)
        {
            return BlockOf(Mathf.FloorToInt(world.x / SupportMeters) + dx,
                           Mathf.FloorToInt(world.z / SupportMeters) + dz);
        }

        internal static int BlockAt(int bx, int bz)
        {
            return BlockOf(bx, bz);
        }

        internal static void BlockCell(int key, out int bx, out int bz)
        {
            bx = (key >> Sentinels) - BlockBias;
            bz = (key & 0xFFFF) - BlockBias;
        }

        private static int BlockOf(int bx, int bz)
        {
            return ((bx + BlockBias) << Sentinels) | ((bz + BlockBias) & 0xFFFF);
        }

        internal static int Neighbor(int key, int dx, int dz)
        {
            // The key is unpacked before adding, so stepping a negative cz cannot borrow from cx.
            int cx = (key >> Sentinels) + dx;
            int cz = Low(key) + dz;
            return Pack(cx, cz);
        }

        internal static void Cell(int key, out int cx, out int cz)
        {
            cx = key >> Sentinels;
            cz = Low(key);
        }

        internal static Vector3 Center(int key)
        {
            int cx = key >> Sentinels;
            int cz = Low(key);
            // The patch's middle in world meters. y is always 0.
            return new Vector3((cx + 0.5f) * CellSize, 0f, (cz + 0.5f) * CellSize);
        }

        internal static int CellCount
        {
            get { return _cells.Count; }
        }

        /// <summary>
        /// Pixels standing with our colour on them.
        /// </summary>
        internal static int PaintedPixels
        {
            // This counts pixels, not cells. One cell may cover several pixels, and spread adds
            // more.
            get { return _under.Count; }
        }

        private static void Forget()
        {
            // Forget drops the records only. It writes no pixel back, and it marks the map for a
            // full repaint.
            MapHighRes.Forget();
            _under.Clear();
            _underMask.Clear();
            _underHeight.Clear();
            _shown.Clear();
            _dirty = true;
        }

        /// <summary>
        /// Drops every painted pixel when the authority is gone: a map that
        /// still draws buildings nobody sent is worse than a blank one.
        /// </summary>
        internal static void Reset()
        {
            _cells.Clear();
            _under.Clear();
            _underMask.Clear();
            _underHeight.Clear();
            _shown.Clear();
            // With _painted cleared, the next Update treats the current texture as new.
            _painted = null;
            // Unlike Forget, Reset marks nothing dirty. The map stays unpainted until cells or
            // colours change.
            _dirty = false;
            _nextApply = 0f;
        }

        /// <summary>
        /// Takes the patches the local server computed, and schedules a
        /// repaint for when the map's texture is ready.
        /// </summary>
        internal static bool Take(Dictionary<int, BuiltKind> cells)
        {
            if (cells == null)
            {
                return false;
            }
            int fingerprint = Fingerprint(cells);
            // Both the fingerprint and the count must match for the cells to count as unchanged.
            if (fingerprint == _cellsHash && cells.Count == _cells.Count)
            {
                return false;
            }
            // This is a copy, so later edits to the caller's dictionary do not reach the map.
            _cells.Clear();
            foreach (KeyValuePair<int, BuiltKind> pair in cells)
            {
                _cells[pair.Key] = pair.Value;
            }
            _cellsHash = fingerprint;
            _dirty = true;
            return true;
        }

        /// <summary>
        /// Keeps the dictionary the server sent, without copying it.
        /// </summary>
        internal static bool Adopt(Dictionary<int, BuiltKind> cells)
        {
            if (cells == null)
            {
                return false;
            }
            int fingerprint = Fingerprint(cells);
            if (fingerprint == _cellsHash && cells.Count == _cells.Count)
            {
                return false;
            }
            // From here the caller's dictionary is _cells. Later edits to it reach Paint with no
            // new fingerprint, so they show only when something else marks the map dirty.
            _cells = cells;
            _cellsHash = fingerprint;
            _dirty = true;
            return true;
        }

        /// <summary>
        /// One number for everything that can change the picture, so the
        /// sweep's own recompute does not repaint a map already right.
        /// </summary>
        private static int Fingerprint(Dictionary<int, BuiltKind> cells)
        {
            // XOR makes the result independent of enumeration order. Example: one cell, key 2,
            // kind byte 3 gives 1 ^ (2 * 31 + 3) = 64.
            int hash = cells.Count;
            foreach (KeyValuePair<int, BuiltKind> pair in cells)
            {
                // unchecked lets key * 31 wrap instead of throwing under checked arithmetic.
                hash = hash ^ unchecked(pair.Key * 31 + (byte)pair.Value);
            }
            return hash;
        }

        internal static int CellsHash
        {
            get { return _cellsHash; }
        }

        internal static void Update()
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return;
            }
            Texture2D tex = map.m_mapTexture;
            if (tex == null)
            {
                return;
            }
            // The game creates a fresh texture when a world loads: every
            // pixel we had painted belongs to the old one, so we forget
            // our record of it rather than trying to restore pixels we
            // may not really own.
            if ((object)tex != (object)_painted)
            {
                _painted = tex;
                Forget();
            }

            // Check a fixed sample only, so this never walks the whole
            // texture.
            if (Time.unscaledTime >= _nextCheck)
            {
                // Sampling has its own CheckSeconds interval, separate from the Settle interval.
                _nextCheck = Time.unscaledTime + CheckSeconds;
                if (Wiped(tex, map.m_textureSize))
                {
                    TheGreatestMapMod.Log.LogDebug("[TheGreatestMap] The game rewrote the world map; painting it again.");
                    Forget();
                }
            }

            // The config values are compared directly every frame; no change event is needed.
            string colors = ColorSignature();
            if (colors != _lastColors)
            {
                _lastColors = colors;
                // A color that changed does not reach the world map any other
                // way: the painted pixel belongs to the old picture.
                _dirty = true;
            }
            // A repaint needs a pending change and an elapsed settle time. A change arriving
            // during the wait stays pending.
            if (!_dirty || Time.unscaledTime < _nextApply)
            {
                return;
            }
            // _dirty is cleared before painting, so a Paint that fails or returns early is not
            // retried until the next change.
            _dirty = false;
            _nextApply = Time.unscaledTime + Settle;
            Paint(map, tex);
        }

        /// <summary>
        /// The big layer should move with the player's view, not with a
        /// texture that changed: it has no texture of ours to watch.
        /// </summary>
        internal static void FollowView()
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return;
            }
            // The cells and the colour signature together decide when the sharp layer redraws.
            MapHighRes.Update(map, _cells, Signature(_lastColors));
        }

        /// <summary>
        /// Whether our pixels are still there. A game map written fresh by
        /// DrawMap would call for a repaint soon anyway; this notices the
        /// case where it does not.
        /// </summary>
        private static bool Wiped(Texture2D tex, int size)
        {
            // With nothing painted there is nothing to compare.
            if (_shown.Count == 0 || size <= 0)
            {
                return false;
            }
            try
            {
                int checkedCount = 0;
                foreach (KeyValuePair<int, Color32> pair in _shown)
                {
                    // Keys are y * size + x, as PixelsOf builds them.
                    Color32 here = tex.GetPixel(pair.Key % size, pair.Key / size);
                    // Only RGB is compared, the same way Paint compares.
                    if (!Same(here, pair.Value))
                    {
                        return true;
                    }
                    // Only the first Sentinels entries in enumeration order are sampled.
                    if (++checkedCount >= Sentinels)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Never readable: nothing for us to do either way.
                return false;
            }
            return false;
        }

        /// <summary>
        /// Everything a turn of the dial changes, so the view signature
        /// turns too and the view redraws.
        /// </summary>
        private static int Signature(string colors)
        {
            // String hash codes are stable within one process run, which is all this in-memory
            // comparison needs.
            return (colors != null ? colors.GetHashCode() : 0) * 31 + _cellsHash;
        }

        /// <summary>
        /// Everything that decides the colors: the master switch, the
        /// individual kinds, and the chosen colors.
        /// </summary>
        private static string ColorSignature()
        {
            // Coarse is part of the signature, so the sharp layer starting or stopping coverage
            // repaints the bitmap.
            return (Wanted() ? "1" : "0") + "|" + (Coarse() ? "1" : "0") + "|" + SpreadPixels()
                + "|" + (OverWater() ? "1" : "0")
                + "|" + (Outlined() ? "1" : "0")
                + "|" + Show(BuiltKind.Wood) + Show(BuiltKind.Stone) + Show(BuiltKind.Iron)
                + Show(BuiltKind.Marble) + Show(BuiltKind.Paved) + Show(BuiltKind.Dirt)
                + Show(BuiltKind.Farm);
        }

        /// <summary>
        /// How far each built cell's color reaches, in map pixels.
        /// </summary>
        private static int SpreadPixels()
        {
            // A missing entry means 1, and the value is held to 0..4. Example: 4 colours a 9 x 9
            // block around each pixel.
            return Mathf.Clamp(TgmConfig.PaintSpread != null ? TgmConfig.PaintSpread.Value : 1, 0, 4);
        }

        private static bool OverWater()
        {
            // A missing entry counts as on, as for every option here except PaintEnabled.
            return TgmConfig.PaintOverWater == null || TgmConfig.PaintOverWater.Value;
        }

        private static float WaterLine()
        {
            // 30 stands in for the water level until ZoneSystem exists.
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        }

        /// <summary>
        /// The game keeps its map's pictures in fields that are named but
        /// not public. They are looked up once; the names are runtime game
        /// data, so the absence handling stays.
        /// </summary>
        private static bool _lookedForFields;

        private static void FindFields()
        {
            if (_lookedForFields)
            {
                return;
            }
            // The flag is set before the lookup, so a missing field is searched for and warned
            // about once, not on every paint.
            _lookedForFields = true;
            _maskField = AccessTools.Field(typeof(Minimap), "m_forestMaskTexture");
            _heightField = AccessTools.Field(typeof(Minimap), "m_heightTexture");
            if (_maskField == null || _heightField == null)
            {
                TheGreatestMapMod.Log.LogWarning(
                    "[TheGreatestMap] The map's forest or height picture has moved in this version of "
                    + "the game. The painting will still color the map, but forest will draw over it "
                    + "and anything over water will not show. Markers are not affected.");
            }
        }

        private static FieldInfo _maskField;
        private static FieldInfo _heightField;

        private static Texture2D MaskTexture(Minimap map)
        {
            FindFields();
            // as yields null if the field holds anything but a Texture2D.
            return _maskField != null ? _maskField.GetValue(map) as Texture2D : null;
        }

        private static Texture2D HeightTexture(Minimap map)
        {
            FindFields();
            return _heightField != null ? _heightField.GetValue(map) as Texture2D : null;
        }

        private static bool _maskRefused;
        private static bool _heightRefused;
        private static long _lastPaintMs;
        private static int _lastPaintPixels;

        /// <summary>
        /// Makes a pixel's forest transparent, saving what was there, so
        /// a building shows even where it was built under a tree -- which
        /// is most of every town. The game draws its own forest and
        /// outlines after the white texture in the same pass, so clearing
        /// the mask is the only way the trees get out of the way.
        /// </summary>
        private static bool ClearForest(Texture2D mask, int pixel, int x, int y)
        {
            if (mask == null || _maskRefused)
            {
                return false;
            }
            try
            {
                // Only the first original is kept. A repeat visit would otherwise save the
                // transparent colour as the original.
                if (!_underMask.ContainsKey(pixel))
                {
                    _underMask[pixel] = mask.GetPixel(x, y);
                }
                // Clear has alpha 0.
                mask.SetPixel(x, y, Clear);
                return true;
            }
            catch (Exception ex)
            {
                // Nothing here resets _maskRefused, so one failed write stops forest clearing for
                // the rest of the run, and the saved originals go with it.
                _maskRefused = true;
                _underMask.Clear();
                TheGreatestMapMod.Log.LogWarning(
                    "[TheGreatestMap] The map's forest picture would not take a write (" + ex.Message
                    + "); the painting will show but forest will draw over it.");
                return false;
            }
        }

        /// <summary>
        /// Lifts a pixel's land above the water so a dock over shallow
        /// water shows as itself: the large map draws land only where
        /// the height is above the sea. The lift is only a little --
        /// enough to clear the waterline -- and the original height is
        /// saved so the pixel is restored exactly.
        /// </summary>
        private static bool LiftAboveWater(Texture2D height, int pixel, int x, int y, float line)
        {
            if (height == null || _heightRefused)
            {
                return false;
            }
            try
            {
                // Height is read from the red channel, in meters like the world.
                float was = height.GetPixel(x, y).r;
                // Dry pixels stay out of _underHeight, so a restore touches only lifted ones.
                if (was >= line)
                {
                    // Already dry land: nothing to save or change.
                    return false;
                }
                if (!_underHeight.ContainsKey(pixel))
                {
                    _underHeight[pixel] = was;
                }
                // Example: water level 30 gives a line of 31. A pixel at 28 becomes 31, and 28 is
                // saved.
                height.SetPixel(x, y, new Color(line, 0f, 0f, 0f));
                return true;
            }
            catch (Exception ex)
            {
                _heightRefused = true;
                _underHeight.Clear();
                TheGreatestMapMod.Log.LogWarning(
                    "[TheGreatestMap] The map's height picture would not take a write (" + ex.Message
                    + "); the painting will show on land but not over water.");
                return false;
            }
        }

        private static string Show(BuiltKind kind)
        {
            // A kind that is off shows as "-", so switching it off changes the signature even when
            // its colour has not changed.
            return Wants(kind) ? ColorFor(kind).ToString() : "-";
        }

        internal static bool On()
        {
            // Unlike every other option here, a missing PaintEnabled entry means off.
            return TgmConfig.PaintEnabled != null && TgmConfig.PaintEnabled.Value;
        }

        internal static bool Wanted()
        {
            return On() && (TgmConfig.ShowMapPaint == null || TgmConfig.ShowMapPaint.Value);
        }

        internal static bool SharpMinimap()
        {
            return TgmConfig.PaintSharpMinimap == null || TgmConfig.PaintSharpMinimap.Value;
        }

        /// <summary>
        /// Whether the game's own 12 m bitmap is painted at all. While the
        /// sharp layer covers the area, the 12 m picture under it would
        /// only be half-erased and blurry showing at the edges; once the
        /// layer has given up on an area that player is back at 12 m and
        /// needs the painted bitmap as much as anyone.
        /// </summary>
        internal static bool Coarse()
        {
            // This is false only while the sharp layer covers and the sharp minimap is on.
            return !MapHighRes.Covering || !SharpMinimap();
        }

        internal static bool Outlined()
        {
            return TgmConfig.PaintOutlines == null || TgmConfig.PaintOutlines.Value;
        }

        internal static bool Wants(BuiltKind kind)
        {
            if (!Wanted())
            {
                return false;
            }
            switch (kind)
            {
                case BuiltKind.Paved: return TgmConfig.PaintRoads == null || TgmConfig.PaintRoads.Value;
                case BuiltKind.Dirt: return TgmConfig.PaintDirtPaths == null || TgmConfig.PaintDirtPaths.Value;
                case BuiltKind.Farm: return TgmConfig.PaintFarmland == null || TgmConfig.PaintFarmland.Value;
                // Wood, Stone, Iron, Marble and any other kind share PaintBuildings.
                default: return TgmConfig.PaintBuildings == null || TgmConfig.PaintBuildings.Value;
            }
        }

        internal static Color ColorFor(BuiltKind kind)
        {
            switch (kind)
            {
                // Each fallback colour applies only when its config entry is missing.
                case BuiltKind.Wood: return Cfg(TgmConfig.WoodColor, new Color(0.541f, 0.333f, 0.141f));
                case BuiltKind.Stone: return Cfg(TgmConfig.StoneColor, new Color(0.50f, 0.50f, 0.52f));
                case BuiltKind.Iron: return Cfg(TgmConfig.IronColor, new Color(0.33f, 0.35f, 0.40f));
                case BuiltKind.Marble: return Cfg(TgmConfig.MarbleColor, new Color(0.07f, 0.07f, 0.09f));
                case BuiltKind.Dirt: return Cfg(TgmConfig.DirtColor, new Color(0.47f, 0.38f, 0.26f));
                case BuiltKind.Farm: return Cfg(TgmConfig.FarmColor, new Color(0.290f, 0.208f, 0.125f));
                default: return Cfg(TgmConfig.PavedColor, new Color(0.62f, 0.60f, 0.55f));
            }
        }

        /// <summary>
        /// The outline around a patch: the same color, darkened on light
        /// fills and lightened on dark ones, and nearly opaque.
        /// </summary>
        internal static Color Ink(Color fill)
        {
            // Luma weights 0.299, 0.587 and 0.114. Example: Stone's default (0.50, 0.50, 0.52) has
            // brightness about 0.50, over 0.22, so its ink is about (0.17, 0.17, 0.18).
            float brightness = fill.r * 0.299f + fill.g * 0.587f + fill.b * 0.114f;
            Color ink = brightness > 0.22f
                ? new Color(fill.r * 0.34f, fill.g * 0.34f, fill.b * 0.34f, fill.a)
                : Color.Lerp(fill, new Color(0.62f, 0.60f, 0.56f, fill.a), 0.55f);
            // The ink keeps at least 0.85 opacity, even on a translucent fill.
            ink.a = Mathf.Max(fill.a, 0.85f);
            return ink;
        }

        private static Color Cfg(ConfigEntry<Color> entry, Color fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        private static void Paint(Minimap map, Texture2D tex)
        {
            try
            {
                // A map without a size or scale is skipped. _dirty is already clear, so nothing
                // retries until the next change.
                int size = map.m_textureSize;
                float pixelSize = map.m_pixelSize;
                if (size <= 0 || pixelSize <= 0f)
                {
                    return;
                }
                System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
                Texture2D mask = MaskTexture(map);
                Texture2D height = HeightTexture(map);
                bool overWater = OverWater();
                float waterLine = WaterLine() + Lift;

                // One cell per pixel it covers, with a count of what
                // covers it, so a pixel that patch walls and patch
                // floors share is one color rather than two coats of it.
                Dictionary<int, Tally> tallies = new Dictionary<int, Tally>();
                // The patch grid colors only while the 12 m bitmap is
                // painted at all (Coarse).
                bool coarse = Coarse();
                foreach (KeyValuePair<int, BuiltKind> cell in _cells)
                {
                    if (!coarse)
                    {
                        // With Coarse off the loop ends at once and tallies stays empty. Every
                        // standing pixel is then released below, and the bitmap returns to the
                        // game's colours.
                        break;
                    }
                    if (!Wants(cell.Value))
                    {
                        continue;
                    }
                    // PixelsOf returns a shared list, which must be consumed before the next call.
                    foreach (int pixel in PixelsOf(cell.Key, size, pixelSize))
                    {
                        Tally tally;
                        tallies.TryGetValue(pixel, out tally);
                        tally.Add(cell.Value);
                        // The tally is read, added to and stored back under the pixel.
                        tallies[pixel] = tally;
                    }
                }

                Dictionary<int, BuiltKind> want = new Dictionary<int, BuiltKind>();
                foreach (KeyValuePair<int, Tally> pair in tallies)
                {
                    BuiltKind kind = pair.Value.Winner();
                    // A pixel whose winner is None stays unpainted.
                    if (kind != BuiltKind.None)
                    {
                        want[pair.Key] = kind;
                    }
                }
                // The fills reach past their own pixels, so a building's
                // patches unite instead of listing their outlines against
                // one another.
                want = Spread(want, size);

                // Each kind's color is read once, up front.
                Array kinds = Enum.GetValues(typeof(BuiltKind));
                int kindCount = 0;
                foreach (BuiltKind kind in kinds)
                {
                    // The array is sized by the largest byte value of the kinds, so (byte)kind
                    // indexes it even with gaps in the enum.
                    kindCount = Mathf.Max(kindCount, (byte)kind + 1);
                }
                Color32[] color32ByKind = new Color32[kindCount];
                foreach (BuiltKind kind in kinds)
                {
                    // Each colour is converted to Color32 once, so every pixel of a kind compares
                    // equal in Same.
                    color32ByKind[(byte)kind] = ColorFor(kind);
                }
                int repainted = 0;
                bool changed = false;
                bool forestChanged = false;
                bool heightChanged = false;
                foreach (KeyValuePair<int, BuiltKind> pair in want)
                {
                    Color32 fill = color32ByKind[(byte)pair.Value];
                    Color32 shown;
                    int x = pair.Key % size;
                    int z = pair.Key / size;
                    // A pixel already showing this RGB is not written again. Its land is lifted
                    // again only where Paint Over Water has put it back.
                    if (_shown.TryGetValue(pair.Key, out shown) && Same(shown, fill))
                    {
                        if (overWater && LiftAboveWater(height, pair.Key, x, z, waterLine))
                        {
                            heightChanged = true;
                        }
                        continue;
                    }
                    // The original is saved only on the first paint. A pixel that changes kind
                    // still restores to the game's colour, not to an earlier fill.
                    if (!_under.ContainsKey(pair.Key))
                    {
                        _under[pair.Key] = tex.GetPixel(x, z);
                    }
                    // Straight onto the full-resolution picture.
                    tex.SetPixel(x, z, fill);
                    _shown[pair.Key] = fill;
                    changed = true;
                    repainted++;
                    // Clear the forest over the building: both maps
                    // draw it after the white texture, so without this
                    // every painted pixel under a tree stays hidden --
                    // on the small map and the large map both.
                    if (ClearForest(mask, pair.Key, x, z))
                    {
                        forestChanged = true;
                    }
                    // And over water, where the sea level would mask it.
                    if (overWater && LiftAboveWater(height, pair.Key, x, z, waterLine))
                    {
                        heightChanged = true;
                    }
                }

                // Switching Paint Over Water off hands the pixels back
                // where the game put them: a lift still standing would keep
                // the dock drawing over the sea long after the option said
                // otherwise, and no repaint is due for it.
                if (!overWater && height != null && _underHeight.Count > 0)
                {
                    // Every lifted pixel goes back to its saved height, including pixels still
                    // painted.
                    foreach (KeyValuePair<int, float> kv in _underHeight)
                    {
                        height.SetPixel(kv.Key % size, kv.Key / size, new Color(kv.Value, 0f, 0f, 0f));
                    }
                    _underHeight.Clear();
                    heightChanged = true;
                }

                // Patches that are gone put their pixels back.
                List<int> released = new List<int>();
                // Pixels are collected first, because _under cannot change while it is being
                // enumerated.
                foreach (KeyValuePair<int, Color32> pair in _under)
                {
                    if (!want.ContainsKey(pair.Key))
                    {
                        released.Add(pair.Key);
                    }
                }
                foreach (int pixel in released)
                {
                    int x = pixel % size;
                    int z = pixel / size;
                    tex.SetPixel(x, z, _under[pixel]);
                    _under.Remove(pixel);
                    _shown.Remove(pixel);
                    changed = true;
                    repainted++;
                    Color32 mask32;
                    if (_underMask.TryGetValue(pixel, out mask32))
                    {
                        if (mask != null)
                        {
                            mask.SetPixel(x, z, mask32);
                            forestChanged = true;
                        }
                        _underMask.Remove(pixel);
                    }
                    float heightWas;
                    if (_underHeight.TryGetValue(pixel, out heightWas))
                    {
                        if (height != null)
                        {
                            height.SetPixel(x, z, new Color(heightWas, 0f, 0f, 0f));
                            heightChanged = true;
                        }
                        _underHeight.Remove(pixel);
                    }
                }

                // SetPixel changes stay in the CPU copy until Apply uploads them. Each touched
                // texture is applied once per paint.
                if (changed)
                {
                    tex.Apply();
                }
                if (forestChanged && mask != null)
                {
                    mask.Apply();
                }
                if (heightChanged && height != null)
                {
                    height.Apply();
                }
                if (repainted > 0)
                {
                    _lastPaintMs = timer.ElapsedMilliseconds;
                    _lastPaintPixels = repainted;
                    TheGreatestMapMod.Log.LogDebug(string.Format(
                        "[TheGreatestMap] Painted {0} map pixel(s) in {1} ms; ",
                        repainted, _lastPaintMs) + string.Format("{0} standing.", _under.Count));
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, not thrown, so the game's map update carries on.
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not paint the map: " + ex.Message);
            }
        }

        private static bool Same(Color32 a, Color32 b)
        {
            // Alpha is left out of the comparison.
            return a.r == b.r && a.g == b.g && a.b == b.b;
        }

        /// <summary>
        /// Colors the map pixels within SpreadPixels of each wanted one.
        /// Where two reaches meet, the higher rank wins.
        /// </summary>
        private static Dictionary<int, BuiltKind> Spread(Dictionary<int, BuiltKind> want, int size)
        {
            int reach = SpreadPixels();
            if (reach <= 0 || want.Count == 0)
            {
                return want;
            }
            // The rim wins where two reaches meet, so a wall beside a floor
            // keeps its edge rather than being worn away by it.
            Dictionary<int, BuiltKind> result = new Dictionary<int, BuiltKind>(want);
            // This enumerates the original want, so spread pixels do not spread again. Example:
            // reach 1 around pixel (10, 10) on a 2048 map, key 20490, covers x and z 9..11.
            foreach (KeyValuePair<int, BuiltKind> pair in want)
            {
                int x = pair.Key % size;
                int z = pair.Key / size;
                for (int dz = -reach; dz <= reach; dz++)
                {
                    int sz = z + dz;
                    // Out-of-range rows and columns are skipped rather than wrapped. Without this,
                    // x - 1 at x = 0 would land on the previous row's last pixel.
                    if (sz < 0 || sz >= size)
                    {
                        continue;
                    }
                    for (int dx = -reach; dx <= reach; dx++)
                    {
                        int sx = x + dx;
                        if (sx < 0 || sx >= size)
                        {
                            continue;
                        }
                        int key = sz * size + sx;
                        // Pixels painted in their own right keep their kind. Spread only fills the
                        // gaps.
                        if (want.ContainsKey(key))
                        {
                            continue;
                        }
                        BuiltKind kept;
                        // The comparison is strict, so on a tie the kind enumerated first keeps
                        // the pixel.
                        if (!result.TryGetValue(key, out kept) || Rank(kept) < Rank(pair.Value))
                        {
                            result[key] = pair.Value;
                        }
                    }
                }
            }
            return result;
        }

        internal static int Rank(BuiltKind kind)
        {
            switch (kind)
            {
                // Walls outrank floors. The three ground kinds tie at 1 and None is 0.
                case BuiltKind.Marble: return 5;
                case BuiltKind.Stone: return 4;
                case BuiltKind.Iron: return 3;
                case BuiltKind.Wood: return 2;
                case BuiltKind.Paved: return 1;
                case BuiltKind.Dirt: return 1;
                case BuiltKind.Farm: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// One list is reused by every PixelsOf call.
        /// </summary>
        private static readonly List<int> _pixels = new List<int>();

        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        /// <summary>
        /// Every pixel a patch touches: its rectangle in the map's own
        /// coordinates.
        /// </summary>
        private static List<int> PixelsOf(int key, int size, float pixelSize)
        {
            _pixels.Clear();
            Vector3 center = Center(key);
            // The world origin sits at the texture's centre: pixel = world / pixelSize + size / 2.
            float half = size * 0.5f;
            float span = CellSize * 0.5f;
            // Example: size 2048, pixelSize 12, CellSize 1, cell (0, 0). It spans 0..1 m, that is
            // 1024.00..1024.08, so only pixel 1024. An edge ending exactly on a boundary takes the
            // next pixel too.
            float min = (center.x - span) / pixelSize + half;
            float max = (center.x + span) / pixelSize + half;
            float zMin = (center.z - span) / pixelSize + half;
            float zMax = (center.z + span) / pixelSize + half;
            // The clamp puts a patch beyond the map edge on the border pixels.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(min), 0, size - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt(max), 0, size - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(zMin), 0, size - 1);
            int z1 = Mathf.Clamp(Mathf.FloorToInt(zMax), 0, size - 1);
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    _pixels.Add(z * size + x);
                }
            }
            return _pixels;
        }

        /// <summary>
        /// What is known about the map and what we have done to it, for
        /// the diagnostic command.
        /// </summary>
        internal static List<string> Describe()
        {
            List<string> lines = new List<string>();
            Minimap map = Minimap.instance;
            if (map == null)
            {
                lines.Add("No map yet.");
                return lines;
            }
            // Diagnostic text only. Nothing here changes state, apart from the one-time field
            // lookup.
            lines.Add("map texture " + map.m_textureSize + " px across, "
                + map.m_pixelSize.ToString("0.#") + " m per pixel "
                + "(a cell is " + CellSize.ToString("0") + " m, so about "
                + Mathf.Max(1f, map.m_pixelSize / CellSize).ToString("0.0")
                + " cell(s) per pixel)");
            lines.Add("drawing: " + (!On() ? "OFF (Server Shares Player Developments, the server's)" : (Wanted() ? "on" : "OFF (Show Player Developments)")) + ", buildings "
                + (Wants(BuiltKind.Wood) ? "on" : "off") + ", roads "
                + (Wants(BuiltKind.Paved) ? "on" : "off"));
            Tally counted = new Tally();
            foreach (BuiltKind kind in _cells.Values)
            {
                counted.Add(kind);
            }
            lines.Add("cells from the server: " + _cells.Count + " (wood " + counted.Wood
                + ", stone " + counted.Stone + ", "
                + "iron " + counted.Iron + ", marble " + counted.Marble + ", paved "
                + counted.Paved + ", "
                + "dirt " + counted.Dirt + ", farm " + counted.Farm + ")");
            lines.Add((Coarse()
                    ? "the game's own 12 m map texture is painted too, for "
                        + (!MapHighRes.Covering ? "the sharp layer having given up" : "the minimap, which is not drawn sharp")
                        + "; "
                    : "the game's own 12 m map texture is left alone, so there is no blur under the sharp "
                        + "layer; ")
                + "map pixels painted: " + _under.Count
                + ", spread " + SpreadPixels() + " pixel(s) around each"
                + (_lastPaintPixels > 0
                    ? "; last repaint " + _lastPaintPixels + " pixel(s) in " + _lastPaintMs + " ms"
                    : ""));
            FindFields();
            lines.Add("forest cleared under the paint: "
                + (MaskTexture(map) != null && !_maskRefused ? "yes" : "NO -- the map's forest picture could not be written to"));
            lines.Add("lifted above water: " + (!OverWater() ? "off (Paint Over Water)"
                : (HeightTexture(map) != null && !_heightRefused)
                    ? "yes, to " + (WaterLine() + Lift).ToString("0.#") + " m"
                        + ", for " + _underHeight.Count + " pixel(s)"
                    : "NO -- the map's height picture could not be written to"));
            return lines;
        }
    }
}
