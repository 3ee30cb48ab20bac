using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace TheGreatestMap
{
    // Paints the building plan a second time, into a texture of its own covering only the part
    // of the map being shown, and lays it over the large map or the minimap. Same colours and
    // the same explored mask as the ordinary painting.
    //
    // Fails soft, like every draw path in this mod: if building it throws once, this draws no
    // more this session and the map keeps its ordinary painting.
    internal static class MapHighRes
    {
        /// <summary>
        /// At ARGB32 this is 16 MiB, kept until Update finds nothing to show.
        /// </summary>
        private const int Size = 2048;   // the layer's texture, a side
        private const float EverySeconds = 0.08f;  // zooming emits a value per event; do not draw it 10 times then
        /// <summary>
        /// The minimap slice is twice its view and is redrawn once the view comes within 8% of the
        /// slice's width of an edge. For example, a view 0.05 wide in a 0.1 slice may move about
        /// 0.017 either way first.
        /// </summary>
        private const float SmallPad = 2f;
        private const float SmallSlack = 0.08f;   // the small map moves far more often than it is worth redoing
        /// <summary>
        /// This leaves 6% of the view's width as margin on each side.
        /// </summary>
        private const float LargePad = 1.12f;

        private static RenderTexture _rt;
        private static RawImage _layer;     // on the large map
        private static RawImage _small;     // on the minimap
        private static Material _flat;

        // The slice of the map the layer was last drawn for, and the cell set it was drawn from.
        private static Rect _drawnFor = new Rect(-999, -999, 0, 0);
        private static int _drawnSignature;
        private static float _nextDraw;
        private static bool _failed;

        // The cells grouped by kind, sorted once per change of the cell set.
        private static readonly Dictionary<BuiltKind, List<int>> _byKind = new Dictionary<BuiltKind, List<int>>();
        private const float PatchMeters = 6f;     // ground is mottled in patches about this size
        private const float GrainMeters = 1.5f;   // ...and a little finer on top, so a big pixel is not
                                                  // one flat blob while a small one shows the pattern
        private static readonly HashSet<int> _pixels = new HashSet<int>();  // map pixels already drawn this pass
        // Quads pushed before the batch is closed and begun again.
        private const int BatchQuads = 8192;

        private const float BlockMeters = 32f;   // the bigger map is built per 32 m block, so only the blocks on screen are sorted
        private const int MostBlocks = 8192;     // ...unless there are this many of them in view
        private static readonly Dictionary<BuiltKind, Dictionary<int, List<int>>> _blocked = new Dictionary<BuiltKind, Dictionary<int, List<int>>>();
        private static readonly List<List<int>> _slices = new List<List<int>>();
        private static int _sortedHash = int.MinValue;   // grouping walks every placed piece, so it is done once a change rather than every paint
        private static float _sortedCell = -1f;

        private const int ReindexLoudMillis = 60;    // a sort or a draw slower than these is logged
        private const int DrawLoudMillis = 40;

        internal static bool Covering
        {
            get { return !_failed; }
        }

        // Frees the layer's texture; it is built again when a map next opens.
        private static void Release()
        {
            if (_rt == null) { return; }
            _rt.Release();
            UnityEngine.Object.Destroy(_rt);
            _rt = null;
            _drawnFor = new Rect(-999, -999, 0, 0);
        }

        // Drops both layers and the shaping copied onto them, so the next update builds them afresh.
        internal static void Forget()
        {
            Discard(ref _layer);
            Discard(ref _small);
            _shapers.Clear();
            _drawnFor = new Rect(-999, -999, 0, 0);
            _drawnSignature = 0;
        }

        private static void Discard(ref RawImage image)
        {
            if (image != null && image.gameObject != null) { UnityEngine.Object.Destroy(image.gameObject); }
            image = null;
        }

        private static void Hide()
        {
            if (_layer != null) { _layer.enabled = false; }
            if (_small != null) { _small.enabled = false; }
        }

        // The rect scaled about its own centre.
        private static Rect Pad(Rect r, float by)
        {
            float w = r.width * by, h = r.height * by;
            return new Rect(r.center.x - w * 0.5f, r.center.y - h * 0.5f, w, h);
        }

        // Where the part of the map being shown sits inside the slice the layer was drawn for,
        // as the layer's uv rect. uv y runs up the screen.
        private static Rect Within(Rect seen, Rect view)
        {
            // A slice with no area would divide by zero, so the whole texture is shown instead.
            if (view.width <= 0.0000001f || view.height <= 0.0000001f) { return new Rect(0f, 0f, 1f, 1f); }
            float w = seen.width / view.width, h = seen.height / view.height;
            // The offset is clamped so the sampled rect never leaves 0..1. For example, a view 0.1
            // wide in a 0.112 slice gives w of about 0.893.
            float u = Mathf.Clamp((seen.x - view.x) / view.width, 0f, Mathf.Max(0f, 1f - w));
            float v = Mathf.Clamp((seen.y - view.y) / view.height, 0f, Mathf.Max(0f, 1f - h));
            return new Rect(u, v, w, h);
        }

        // Whether the drawn slice still covers the part being shown, with slack to spare at each
        // edge, at much the same zoom it was drawn for.
        private static bool Holds(Rect window, Rect seen, float pad, float slack)
        {
            return seen.xMin >= window.xMin + window.width * slack
                && seen.xMax <= window.xMax - window.width * slack
                && seen.yMin >= window.yMin + window.height * slack
                && seen.yMax <= window.yMax - window.height * slack
                && Mathf.Abs(seen.width * pad - window.width) < window.width * 0.05f;
        }

        internal static void Update(Minimap map, Dictionary<int, BuiltKind> cells, int signature)
        {
            if (_failed) { return; }
            // No buildings showing: hide now and free the texture.
            if (map == null || !MapPaint.Wanted() || cells == null || cells.Count == 0)
            {
                Hide();
                Release();
                return;
            }

            bool large = map.m_mode == Minimap.MapMode.Large;
            bool small = map.m_mode == Minimap.MapMode.Small && MapPaint.SharpMinimap();
            // Hide keeps the texture for when a map shows again; only an empty plan frees it.
            if (!large && !small) { Hide(); return; }

            try
            {
                // Ready returns false only when the large map image is missing. Its other failures
                // throw and land in the catch below.
                if (!Ready(map)) { return; }
                Rect view;
                if (large)
                {
                    // Only one of the two layers shows at a time.
                    if (_small != null) { _small.enabled = false; }
                    _layer.enabled = true;
                    view = map.m_mapImageLarge.uvRect;
                    // The throttle only delays. Until _nextDraw passes, the old texture keeps
                    // showing through a uv rect clamped inside it. A changed cell set redraws even
                    // when the view still holds.
                    if ((!Holds(_drawnFor, view, LargePad, 0f) || signature != _drawnSignature)
                        && Time.unscaledTime >= _nextDraw)
                    {
                        _nextDraw = Time.unscaledTime + EverySeconds;
                        _drawnFor = Pad(view, LargePad);
                        _drawnSignature = signature;
                        Draw(map, cells, _drawnFor);
                    }
                    _layer.uvRect = Within(view, _drawnFor);
                }
                else
                {
                    if (_layer != null) { _layer.enabled = false; }
                    _small.enabled = true;
                    view = map.m_mapImageSmall.uvRect;
                    if ((!Holds(_drawnFor, view, SmallPad, SmallSlack) || signature != _drawnSignature)
                        && Time.unscaledTime >= _nextDraw)
                    {
                        _nextDraw = Time.unscaledTime + EverySeconds;
                        _drawnFor = Pad(view, SmallPad);
                        _drawnSignature = signature;
                        Draw(map, cells, _drawnFor);
                    }
                    _small.uvRect = Within(view, _drawnFor);
                }
            }
            catch (Exception e)
            {
                // Nothing in this class clears _failed, so Covering stays false from here on.
                _failed = true;
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] The sharp map layer could not be drawn (" + e.Message +
                    "), so the large map keeps the ordinary painting. Nothing else is affected.");
                Hide();
            }
        }

        private static bool Ready(Minimap map)
        {
            if (map.m_mapImageLarge == null) { return false; }

            // A render texture can lose its contents, and IsCreated then turns false. It is made
            // again here, and _drawnFor is reset so it gets redrawn.
            if (_rt == null || !_rt.IsCreated())
            {
                if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
                _rt = new RenderTexture(Size, Size, 0, RenderTextureFormat.ARGB32);
                _rt.name = "TGM sharp map";
                // Point filtering keeps each cell a hard-edged block when the layer is stretched.
                _rt.filterMode = FilterMode.Point;
                _rt.wrapMode = TextureWrapMode.Clamp;
                _rt.autoGenerateMips = false;
                _rt.Create();
                _drawnFor = new Rect(-999, -999, 0, 0);
            }
            if (_flat == null)
            {
                // The built-in coloured shader, found by name or else among the loaded shaders.
                Shader flat3d = Shader.Find("Hidden/Internal-Colored");
                if (flat3d == null)
                {
                    foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                    {
                        if (s != null && s.name == "Hidden/Internal-Colored") { flat3d = s; break; }
                    }
                }
                if (flat3d == null) { throw new Exception("no Hidden/Internal-Colored shader"); }
                _flat = new Material(flat3d);
                _flat.hideFlags = HideFlags.HideAndDontSave;
                _flat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                _flat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                // The texture has no depth buffer, so depth writes are off, and culling is off so
                // quads draw whichever way their corners wind.
                _flat.SetInt("_Cull", (int)CullMode.Off);
                _flat.SetInt("_ZWrite", 0);
            }
            // Behind the icons, and stretched over the whole large map.
            if (_layer == null || _layer.gameObject == null)
            {
                GameObject go = new GameObject("TGM_SharpMap", typeof(RectTransform));
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.SetParent(map.m_mapImageLarge.transform, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                _layer = go.AddComponent<RawImage>();
                _layer.texture = _rt;
                _layer.raycastTarget = false;
                rt.SetAsFirstSibling();   // behind the icons
            }
            // Set on every call because _rt is replaced when it has to be made again.
            _layer.texture = _rt;
            // The minimap's own layer, stretched over the whole small map the same way.
            if (map.m_mapImageSmall != null)
            {
                if (_small == null || _small.gameObject == null)
                {
                    GameObject go = new GameObject("TGM_SharpMinimap", typeof(RectTransform));
                    RectTransform rt = go.GetComponent<RectTransform>();
                    rt.SetParent(map.m_mapImageSmall.transform, false);
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = Vector2.zero;
                    rt.offsetMax = Vector2.zero;
                    _small = go.AddComponent<RawImage>();
                    _small.raycastTarget = false;
                    rt.SetAsFirstSibling();
                }
            }
            if (_small != null)
            {
                _small.texture = _rt;
                // Whatever mesh effects shape the minimap are worn by its layer too.
                MatchShapeOf(_small, map.m_mapImageSmall);
            }
            return true;
        }

        // The mesh effects shaping the map's own pixels, copied onto the layer rather than
        // reproduced here, so whatever other mods do to the board is what the plan is drawn on.
        // What the map no longer wears is taken off the layer again.
        private static readonly List<BaseMeshEffect> _shapers = new List<BaseMeshEffect>();
        private static void MatchShapeOf(Graphic layer, Graphic shaped)
        {
            if (layer == null || shaped == null) { return; }
            BaseMeshEffect[] wanted = shaped.GetComponents<BaseMeshEffect>();

            // What the map no longer wears is taken off the layer, and the layer is dirtied so
            // it stops drawing that shape.
            for (int i = _shapers.Count - 1; i >= 0; i--)
            {
                BaseMeshEffect kept = _shapers[i];
                if (kept == null) { _shapers.RemoveAt(i); continue; }
                Type type = kept.GetType();
                if (Wears(wanted, type)) { continue; }
                _shapers.RemoveAt(i);
                UnityEngine.Object.Destroy(kept);
                layer.SetVerticesDirty();
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] The minimap is no longer reshaped by " + type.Name +
                    ", so the building layer is square again, the same as the minimap.");
            }

            for (int i = 0; wanted != null && i < wanted.Length; i++)
            {
                BaseMeshEffect effect = wanted[i];
                if (effect == null) { continue; }
                Type type = effect.GetType();
                BaseMeshEffect copy = layer.GetComponent(type) as BaseMeshEffect;
                if (copy == null)
                {
                    try { copy = layer.gameObject.AddComponent(type) as BaseMeshEffect; }
                    catch (Exception e)
                    {
                        TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] The minimap is reshaped by " + type.Name +
                            ", which could not be applied to the building layer (" + e.Message + "); it will draw square on a shaped minimap.");
                        continue;
                    }
                    if (copy == null) { continue; }
                    TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] The minimap is reshaped by " + type.Name +
                        "; the building layer wears the same shape so it does not draw outside it.");
                }
                if (!_shapers.Contains(copy)) { _shapers.Add(copy); }
                CopyDeclared(effect, copy, type);
            }
        }

        private static bool Wears(BaseMeshEffect[] effects, Type kind)
        {
            for (int i = 0; effects != null && i < effects.Length; i++)
            {
                if (effects[i] != null && effects[i].GetType() == kind) { return true; }
            }
            return false;
        }

        // Copies the public properties and fields declared below BaseMeshEffect; a property is
        // written only where it is both readable and writable, and what throws is skipped.
        private static void CopyDeclared(object from, object to, Type type)
        {
            // Stopping at BaseMeshEffect with DeclaredOnly copies only each level's own members,
            // so Unity's inherited component members are left alone.
            for (Type current = type; current != null && current != typeof(BaseMeshEffect); current = current.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
                foreach (PropertyInfo property in current.GetProperties(flags))
                {
                    // Indexers would need index arguments, and a member that is only readable or
                    // only writable cannot be copied.
                    if (property.GetIndexParameters().Length > 0 || !property.CanRead || !property.CanWrite) { continue; }
                    try { property.SetValue(to, property.GetValue(from, null), null); }
                    catch (Exception) { }
                }
                foreach (FieldInfo field in current.GetFields(flags))
                {
                    try { field.SetValue(to, field.GetValue(from)); }
                    catch (Exception) { }
                }
            }
        }

        // The authored colours are gamma; under linear rendering they are converted.
        private static Color Shade(Color authored)
        {
            return QualitySettings.activeColorSpace != ColorSpace.Linear ? authored : authored.linear;
        }

        // How much ground is mottled.
        private static float Variation()
        {
            // With no setting, ground is left flat.
            return TgmConfig.PaintGroundVariation != null ? Mathf.Clamp01(TgmConfig.PaintGroundVariation.Value) : 0f;
        }

        // Ground is mottled; walls are not, so a building still reads as itself.
        private static bool IsGround(BuiltKind kind)
        {
            return kind == BuiltKind.Dirt || kind == BuiltKind.Paved || kind == BuiltKind.Farm;
        }

        // World-anchored, so a pixel is the same pixel when the layer is redrawn and when the
        // map is panned: the picture sits still while the view moves. Smooth value noise at two
        // scales rather than one.
        private static float Mottle(float x, float z)
        {
            // The weights add to 1, so the result stays within 0..1 as each field does.
            return Field(x, z, PatchMeters) * 0.65f + Field(x, z, GrainMeters) * 0.35f;
        }

        private static float Field(float x, float z, float meters)
        {
            float fx = x / meters, fz = z / meters;
            int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
            // Floor, not truncation, keeps negative coordinates on the right lattice cell: -0.5
            // goes to cell -1 with fraction 0.5.
            float tx = Smooth(fx - ix), tz = Smooth(fz - iz);
            float a = Mathf.Lerp(Hashed(ix, iz), Hashed(ix + 1, iz), tx);
            float b = Mathf.Lerp(Hashed(ix, iz + 1), Hashed(ix + 1, iz + 1), tx);
            return Mathf.Lerp(a, b, tz);
        }

        /// <summary>
        /// Smoothstep has zero slope at 0 and 1, so the noise shows no creases along lattice lines.
        /// </summary>
        private static float Smooth(float t) { return t * t * (3f - 2f * t); }

        // Cheap and stable: an integer hash of the lattice point, so there is nothing to cache
        // and no state to invalidate.
        private static float Hashed(int x, int z)
        {
            // The multiplications overflow by design, and unchecked keeps them wrapping even in a
            // checked build.
            unchecked
            {
                int n = x * 73856093 ^ z * 19349663;
                n = (n ^ n >> 13) * 1274126177;
                // >> binds tighter than & and ^, so this takes 16 bits of the mixed value and
                // divides by 65535, giving 0..1 inclusive.
                return ((n ^ n >> 16) >> 8 & 0xffff) / 65535f;
            }
        }

        /// <summary>
        /// bz is masked to its low 16 bits so that a negative row cannot set the high bits that
        /// hold bx. Keys stay distinct for block numbers in -32768..32767; for example, bx 1 and bz
        /// -1 give 0x1FFFF.
        /// </summary>
        private static int BlockKey(int bx, int bz) { return (bx << 16) | (bz & 0xffff); }

        // Which 32 m block a cell belongs to.
        private static int BlockOfCell(int key)
        {
            int cx, cz;
            MapPaint.Cell(key, out cx, out cz);
            float cellSize = MapPaint.CellSize;
            // Flooring puts negative positions in negative blocks. With 2 m cells, cx -5 is -10 m,
            // which is block -1 rather than 0.
            return BlockKey(Mathf.FloorToInt(cx * cellSize / BlockMeters), Mathf.FloorToInt(cz * cellSize / BlockMeters));
        }

        // Groups the cells by kind, and per 32 m block, once per change of the cell set or of
        // the cell size, so a zoomed-in view draws the blocks it is on instead of the whole world.
        private static Dictionary<BuiltKind, List<int>> Sorted(Dictionary<int, BuiltKind> cells, int hash)
        {
            // _sortedCell starts at -1 so that the first call sorts.
            if (hash == _sortedHash && Mathf.Approximately(_sortedCell, MapPaint.CellSize)) { return _byKind; }
            _sortedHash = hash;
            _sortedCell = MapPaint.CellSize;   // the same map repainted at a different detail has the same count, so it re-sorts too
            // Lists are emptied rather than dropped so their storage is reused. A kind or block
            // with no cells left keeps an empty list, which Draw passes over by its Count.
            foreach (KeyValuePair<BuiltKind, List<int>> pair in _byKind) { pair.Value.Clear(); }
            foreach (KeyValuePair<BuiltKind, Dictionary<int, List<int>>> pair in _blocked)
            {
                foreach (KeyValuePair<int, List<int>> inner in pair.Value) { inner.Value.Clear(); }
            }
            if (cells != null)
            {
                foreach (KeyValuePair<int, BuiltKind> cell in cells)
                {
                    List<int> keys;
                    if (!_byKind.TryGetValue(cell.Value, out keys)) { _byKind[cell.Value] = keys = new List<int>(); }
                    keys.Add(cell.Key);
                    Dictionary<int, List<int>> perKind;
                    if (!_blocked.TryGetValue(cell.Value, out perKind)) { _blocked[cell.Value] = perKind = new Dictionary<int, List<int>>(); }
                    int block = BlockOfCell(cell.Key);
                    List<int> members;
                    if (!perKind.TryGetValue(block, out members)) { perKind[block] = members = new List<int>(); }
                    members.Add(cell.Key);
                }
            }
            return _byKind;
        }

        // Draws the cells the slice reaches into the layer's texture. Every coordinate below is
        // in pixels of the layer's own texture, which covers the slice; world z grows up it.
        private static void Draw(Minimap map, Dictionary<int, BuiltKind> cells, Rect view)
        {
            int size = map.m_textureSize;
            float metres = map.m_pixelSize;
            if (size <= 0 || metres <= 0f || view.width <= 0f || view.height <= 0f) { return; }

            Stopwatch timer = Stopwatch.StartNew();
            int drawn = 0, quads = 0;
            BitArray explored = Explored.Of(map);         // null leaves everything drawn
            BitArray shared = ExploredOthers.Of(map);     // what the large map draws as explored by others
            float cell = MapPaint.CellSize;              // the working grid, not its finest resolution
            // The slice in world metres, then a cell and a metre in layer pixels.
            float spanX = view.width * size * metres, spanZ = view.height * size * metres;
            // For example, a 2048-pixel map at 12 m a pixel, seen through a slice 0.1 wide, spans
            // 2457.6 m. A 2 m cell is then 2 / 2457.6 * 2048, about 1.67 layer pixels.
            float cellX = cell / spanX * Size, cellZ = cell / spanZ * Size;
            float quadX = Mathf.Max(1f, cellX), quadZ = Mathf.Max(1f, cellZ);   // never thinner than a pixel
            bool crowded = cellX < 1f || cellZ < 1f;   // several cells to a pixel: each pixel is drawn once
            float strokeX = Size / spanX, strokeZ = Size / spanZ;
            // World x 0 sits at map uv 0.5 (see the u formula below), so a stroke point at x
            // metres lands at x * strokeX + vx.
            float vx = (0.5f - view.xMin) / view.width * Size, vz = (0.5f - view.yMin) / view.height * Size;   // the world origin on the layer
            // The outline's full width in layer pixels is about 0.56 px per world metre, held
            // between 1.5 and 5 px.
            float strokeMap = Mathf.Clamp(strokeX * 0.56f, 1.5f, 5f);
            // 0.75 px a metre means a span of at most about 2731 m (2048 / 0.75); wider slices
            // draw no outlines.
            bool outlines = strokeX >= 0.75f && MapPaint.Outlined();

            Stopwatch sorting = Stopwatch.StartNew();
            Dictionary<BuiltKind, List<int>> byKind = Sorted(cells, MapPaint.CellsHash);
            if (outlines) { MapOutline.Trace(byKind, MapPaint.CellsHash); }
            sorting.Stop();
            if (sorting.ElapsedMilliseconds >= ReindexLoudMillis)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Sorting the map picture for drawing took " +
                    sorting.ElapsedMilliseconds + " ms " +
                    "in one frame for " + cells.Count + " cell(s) at " + MapPaint.CellSize.ToString("0.##") + " m" +
                    (outlines ? ", outlines included" : "") + ". Raise Paint Detail Meters, or turn Draw Outlines off, if it keeps happening.");
            }

            // Which blocks the map is showing: the window the map is on, a little past each edge.
            float hw = view.width * 0.55f * size * metres, hh = view.height * 0.55f * size * metres;
            float cxw = (view.center.x - 0.5f) * size * metres, czw = (view.center.y - 0.5f) * size * metres;
            int bx0 = Mathf.FloorToInt((cxw - hw) / BlockMeters), bx1 = Mathf.FloorToInt((cxw + hw) / BlockMeters);
            int bz0 = Mathf.FloorToInt((czw - hh) / BlockMeters), bz1 = Mathf.FloorToInt((czw + hh) / BlockMeters);
            // Counted in long so a very wide slice cannot overflow. For example, a square slice
            // 2703 m wide reaches about 86 blocks a side, some 7400 blocks, which is under 8192,
            // so only those blocks are visited.
            bool windowOnly = (long)(bx1 - bx0 + 1) * (bz1 - bz0 + 1) <= MostBlocks;

            // The active render texture and the GL matrices are put back after drawing, so what
            // renders next in the frame is unaffected.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = _rt;
            GL.PushMatrix();
            // The pixel matrix has y at 0 at the bottom, matching vv * Size, so world z grows up
            // the texture as uv y does on the map.
            GL.LoadPixelMatrix(0f, Size, 0f, Size);
            // Cleared to fully transparent, so the map's own painting shows wherever no cell is
            // drawn.
            GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
            _flat.SetPass(0);
            GL.Begin(GL.QUADS);
            int queued = 0;
            foreach (BuiltKind kind in Order)
            {
                List<int> keys;
                if (!MapPaint.Wants(kind) || !byKind.TryGetValue(kind, out keys)) { continue; }
                Color tint = MapPaint.ColorFor(kind);
                Color shading = Shade(tint);
                GL.Color(shading);
                float variation = IsGround(kind) ? Variation() : 0f;
                bool mottled = variation > 0f;

                // Cleared per kind, so in a crowded view each kind can still claim a pixel, and a
                // later kind draws over an earlier one there.
                if (crowded) { _pixels.Clear(); }
                // Either the cells of the blocks the window reaches, or the whole group when
                // there are too many of those blocks to index.
                _slices.Clear();
                if (windowOnly && _blocked.TryGetValue(kind, out Dictionary<int, List<int>> perBlock))
                {
                    for (int bz = bz0; bz <= bz1; bz++)
                    {
                        for (int bx = bx0; bx <= bx1; bx++)
                        {
                            List<int> members;
                            if (perBlock.TryGetValue(BlockKey(bx, bz), out members) && members.Count > 0) { _slices.Add(members); }
                        }
                    }
                }
                else { _slices.Add(keys); }

                for (int s = 0; s < _slices.Count; s++)
                {
                    List<int> slice = _slices[s];
                    for (int i = 0; i < slice.Count; i++)
                    {
                        Vector3 world = MapPaint.Center(slice[i]);
                        // World metres to map uv, then to where the slice is showing it.
                        float u = (world.x / metres + size * 0.5f) / size;
                        float v = (world.z / metres + size * 0.5f) / size;
                        float vu = (u - view.xMin) / view.width;
                        float vv = (v - view.yMin) / view.height;
                        // drawn counts the cells inside this margin before the pixel and
                        // exploration tests, and that is the number the slow-draw warning reports.
                        if (vu < -0.05f || vu > 1.05f || vv < -0.05f || vv > 1.05f) { continue; }
                        drawn++;

                        // Several cells can belong to one layer pixel once they are finer than one.
                        if (crowded && !_pixels.Add((Mathf.FloorToInt(vu * Size) + 256) << 12 | (Mathf.FloorToInt(vv * Size) + 256))) { continue; }

                        // Drawn only where its own ground is known, so uncovering neighbouring
                        // space never reveals where buildings are.
                        if (explored != null && !Seen(explored, shared, size, world.x, world.z, metres)) { continue; }

                        if (mottled)
                        {
                            // Noise centred on 0.5 is scaled by 3.2 and clamped, so a value 0.3125
                            // or more from the middle gives the full ±variation. For example,
                            // noise 0.6 with variation 0.5 gives 1 + 0.32 * 0.5 = 1.16 times the
                            // tint. Alpha is kept as authored.
                            float shade = 1f + Mathf.Clamp((Mottle(world.x, world.z) - 0.5f) * 3.2f, -1f, 1f) * variation;
                            GL.Color(Shade(new Color(Mathf.Clamp01(tint.r * shade), Mathf.Clamp01(tint.g * shade),
                                Mathf.Clamp01(tint.b * shade), tint.a)));
                        }

                        float cx = vu * Size, cy = vv * Size;
                        float x0 = cx - quadX * 0.5f, x1 = cx + quadX * 0.5f, y0 = cy - quadZ * 0.5f, y1 = cy + quadZ * 0.5f;
                        GL.Vertex3(x0, y0, 0f);
                        GL.Vertex3(x1, y0, 0f);
                        GL.Vertex3(x1, y1, 0f);
                        GL.Vertex3(x0, y1, 0f);
                        quads++;
                        // queued counts cell quads and outline strips alike, across kinds. The
                        // reopened batch gets the kind's plain colour again; a mottled cell sets
                        // its own colour before its quad.
                        if (++queued >= BatchQuads)
                        {
                            GL.End();
                            GL.Begin(GL.QUADS);
                            GL.Color(shading);
                            queued = 0;
                        }
                    }
                }

                // Each kind's outlines follow its own cells, so later kinds in Order cover earlier
                // kinds' outlines as well as their ground.
                if (outlines)
                {
                    List<MapOutline.Stroke> lines = MapOutline.Of(kind);
                    if (lines == null) { continue; }
                    Color ink = Shade(MapPaint.Ink(tint));
                    GL.Color(ink);
                    float line = strokeMap * 0.5f;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        MapOutline.Stroke stroke = lines[i];
                        float x0 = stroke.X0 * cell * strokeX + vx, y0 = stroke.Z0 * cell * strokeZ + vz;
                        float x1 = stroke.X1 * cell * strokeX + vx, y1 = stroke.Z1 * cell * strokeZ + vz;
                        // A stroke is culled only when both ends lie more than a stroke width past
                        // the same edge, so one crossing the slice is kept.
                        if (x0 < -strokeMap && x1 < -strokeMap) { continue; }
                        if (y0 < -strokeMap && y1 < -strokeMap) { continue; }
                        if (x0 > Size + strokeMap && x1 > Size + strokeMap) { continue; }
                        if (y0 > Size + strokeMap && y1 > Size + strokeMap) { continue; }
                        // Exploration is tested at the stroke's midpoint, converted from cells to
                        // metres.
                        if (explored != null && !Seen(explored, shared, size,
                            (stroke.X0 + stroke.X1) * 0.5f * cell, (stroke.Z0 + stroke.Z1) * 0.5f * cell, metres)) { continue; }

                        float dx = x1 - x0, dy = y1 - y0;
                        float length = Mathf.Sqrt(dx * dx + dy * dy);
                        // A zero-length stroke has no direction to widen along, and dividing by
                        // its length would give NaN.
                        if (length < 0.001f) { continue; }
                        float nx = dx / length * line, ny = dy / length * line;

                        // A strip centred on the stroke, reaching half its width past each end.
                        float px = -ny, py = nx;
                        x0 -= nx;
                        y0 -= ny;
                        x1 += nx;
                        y1 += ny;

                        GL.Vertex3(x0 + px, y0 + py, 0f);
                        GL.Vertex3(x1 + px, y1 + py, 0f);
                        GL.Vertex3(x1 - px, y1 - py, 0f);
                        GL.Vertex3(x0 - px, y0 - py, 0f);
                        if (++queued >= BatchQuads)
                        {
                            GL.End();
                            GL.Begin(GL.QUADS);
                            GL.Color(ink);
                            queued = 0;
                        }
                    }
                }
            }
            GL.End();
            GL.PopMatrix();
            RenderTexture.active = previous;

            timer.Stop();
            if (timer.ElapsedMilliseconds >= DrawLoudMillis)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Drawing the map layer took " +
                    timer.ElapsedMilliseconds + " ms: " + quads + " quad(s) " +
                    "from " + drawn + " on-screen cell(s) of " + cells.Count + " at " + MapPaint.CellSize.ToString("0.##") + " m, " +
                    (windowOnly ? "window only" : "the whole world, the window being too large to index") +
                    (crowded ? ", crowded (" + cellX.ToString("0.##") + " px a cell)" : "") +
                    ". Zooming asks for a dozen of these a second, so this is felt as the map being heavy.");
            }
        }

        // Whether a world point is explored, by this player or as shared by others.
        private static bool Seen(BitArray explored, BitArray shared, int size, float worldX, float worldZ, float metersPerMapPixel)
        {
            // Clamping puts points beyond the map onto its border pixels. The mask is row-major,
            // one row per z.
            int px = Mathf.Clamp((int)(worldX / metersPerMapPixel + size * 0.5f), 0, size - 1);
            int pz = Mathf.Clamp((int)(worldZ / metersPerMapPixel + size * 0.5f), 0, size - 1);
            int bit = pz * size + px;
            // Checked against Length, so a mask shorter than size times size reads as unexplored
            // past its end.
            if (bit < explored.Length && explored[bit]) { return true; }
            return shared != null && bit < shared.Length && shared[bit];
        }

        internal static List<string> Describe()
        {
            List<string> lines = new List<string>();
            lines.Add(_failed ? "sharp large map: OFF, it threw once and was switched off for the session"
                : _rt == null ? "sharp large map: not built yet (it is built when the large map first opens)"
                : "sharp large map: " + Size + " px over the window, " +
                  (_layer != null && _layer.enabled ? "showing" : "hidden") + ", " +
                  MapOutline.Count + " straightened wall(s)" + (MapPaint.Outlined() ? "" : " (outlines switched off)"));
            return lines;
        }

        // Typed access to one of the map's private exploration masks, looked up once by name.
        // A missing field or a value of another type downgrades this to drawing everything
        // there is rather than drawing nothing.
        private sealed class FieldInfoCache
        {
            private readonly string _name;
            private FieldInfo _field;
            private bool _looked;

            internal FieldInfoCache(string name)
            {
                _name = name;
            }

            internal BitArray Of(Minimap map)
            {
                // _looked is set before the lookup, so a missing field is searched for only once.
                if (!_looked)
                {
                    _looked = true;
                    _field = AccessTools.Field(typeof(Minimap), _name);
                }
                // A value that is not a BitArray reads as null, the same as a missing field.
                return _field != null ? _field.GetValue(map) as BitArray : null;
            }
        }

        private static readonly FieldInfoCache Explored = new FieldInfoCache("m_explored");
        private static readonly FieldInfoCache ExploredOthers = new FieldInfoCache("m_exploredOthers");

        // Drawing order: a later kind draws over an earlier one where they share a pixel.
        private static readonly BuiltKind[] Order = new BuiltKind[]
        {
            BuiltKind.Farm, BuiltKind.Dirt, BuiltKind.Paved, BuiltKind.Wood, BuiltKind.Iron, BuiltKind.Stone, BuiltKind.Marble
        };
    }
}
