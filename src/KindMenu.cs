/*
 * Builds and runs a scrollable marker list over the game's large map, drawn with Unity UI and
 * TextMeshPro. Open counts the client pins into static tallies, groups the types by kind, and
 * builds a head strip, a masked body of headings, kind rows, type rows and vanilla pin rows, then
 * a foot and the corner buttons. Each row leaves delegates in _entries, _lights, _hovers and
 * _rowCounts, and Refresh recounts and replays them to repaint labels and lights without building
 * anything. Changes that alter which rows exist only set _rebuildWanted, and Update later calls
 * Rebuild, which closes and reopens at the same spot with the same scroll and search text.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    /// <summary>
    /// A menu of markers anchored at a screen position: a header, then one row per kind that
    /// has any markers (with its count), that kind's own types folded under it, and the vanilla
    /// pins. The kind's switch and the types' switches both toggle
    /// immediately and the list stays open.
    /// </summary>
    internal static class KindMenu
    {
        /// <summary>
        /// Panel width in canvas units. RowWidth (364) leaves a 6-unit strip on the right, where
        /// the scroll bar track sits at x 365 with width 3, inside the 370.
        /// </summary>
        private const float Width = 370f;
        private const float Bar = 6f;
        private const float RowWidth = Width - Bar;
        private const float RowHeight = 26f;
        private const float HeaderHeight = 26f;
        private const float Pad = 4f;
        private const float IconSize = 20f;
        private const float GlyphSize = 16f;
        /// <summary>
        /// Width of a fold triangle's hit area. Twisty puts it at indent - Twist + 2, so under a
        /// heading (indent 14) it starts at x 2, and on a kind row (indent 30) at x 18, just left
        /// of the row icon at 8 + indent.
        /// </summary>
        private const float Twist = 14f;

        /// <summary>
        /// Left insets for headings, kind rows and type rows. SwitchRow puts the icon at 8 + indent
        /// and the label at indent + IconSize + 14, so a kind row's label starts at 64 and a type
        /// row's at 80; a heading, drawn with no icon, starts its label at indent + 8, which is 22.
        /// </summary>
        private const float GroupIndent = Twist;
        private const float KindIndent = 30f;
        private const float TypeIndent = 46f;

        /// <summary>
        /// Least height the body is given when the map is short (156, six rows); a list shorter
        /// than that still gets only its own height.
        /// </summary>
        private const float MinViewport = 6f * RowHeight;

        private const float CornerButtons = 76f;
        /// <summary>
        /// HeadSlot is the width of the two text buttons in the head. LeftSlot is where "hide all"
        /// starts and also how far the drag strip reaches; "show all" runs from RightSlot (230) to
        /// 288, clear of the fold-all button whose left edge is at 370 - 54 - 22 = 294.
        /// </summary>
        private const float HeadSlot = 58f;
        private const float RightSlot = 230f;
        private const float LeftSlot = 168f;

        /// <summary>
        /// _root doubles as the open flag: IsOpen and most methods test it. _camera is the root
        /// canvas's camera, or null for a screen-space-overlay canvas, which is what the
        /// RectTransformUtility screen-point calls expect.
        /// </summary>
        private static GameObject _root;
        private static RectTransform _rect;
        private static Camera _camera;

        private static TMP_InputField _find;
        /// <summary>
        /// Screen point the panel was opened at or last dragged to; Rebuild reopens the panel
        /// there.
        /// </summary>
        private static Vector2 _screenPos;

        /// <summary>
        /// Matches submitted with Enter. While non-null, BuildList draws the flat list of matches
        /// and the title reads "Matches"; Open clears it unless it is rebuilding, so a fresh open
        /// starts on the kinds.
        /// </summary>
        private static List<Focus.TypeCount> _results;
        /// <summary>
        /// Search text and focus carried across a rebuild: Rebuild reads them from the old box and
        /// Open writes them into the new one, then clears both.
        /// </summary>
        private static string _pendingText;
        private static bool _pendingFocus;

        /// <summary>
        /// _rebuilding is set only while Rebuild is inside Open, which keeps the scroll and matches
        /// and stops Close from shutting the settings menu. _rebuildWanted defers a rebuild to
        /// Update, so rows are torn down from there and not from inside a button's own click
        /// handler.
        /// </summary>
        private static bool _rebuilding;
        private static bool _rebuildWanted;

        /// <summary>
        /// _content holds every body row and is moved up by _scroll inside the masking _viewport.
        /// Heights are canvas units; _wheel holds the last nonzero wheel value noted since the
        /// previous Update.
        /// </summary>
        private static RectTransform _viewport;
        private static RectTransform _content;
        private static Image _barTrack;
        private static Image _barHandle;
        private static float _contentHeight;
        private static float _viewportHeight;
        private static float _scroll;
        private static float _wheel;

        // Built before anything is placed at all, so that nothing has to be placed twice.
        private static Dictionary<Category, List<Focus.TypeCount>> _types;

        /// <summary>
        /// All types as Focus.Types returns them, kept so SortPlants can split the grown kinds into
        /// farmed and gathered halves.
        /// </summary>
        private static List<Focus.TypeCount> _allTypes;

        // Only the first list that comes out taller than the map is logged.
        private static bool _warnedTall;

        /// <summary>
        /// Corner button images and glows, kept so PaintPin, PaintGear and PaintFoldAll can
        /// recolour them each frame from hover and state.
        /// </summary>
        private static Image _pinImage;
        private static MenuKit.Glow _pinGlow;
        private static Image _gearImage;
        private static MenuKit.Glow _gearGlow;
        private static Image _foldImage;
        private static RectTransform _foldRect;
        private static MenuKit.Glow _foldGlow;
        /// <summary>
        /// Top of the scroll track in panel units, equal to the head's height; PaintScrollBar
        /// measures the handle down from it.
        /// </summary>
        private static float _barTop;
        /// <summary>
        /// The heading whose rows are being built right now; Counts files each row's counter under
        /// it, so it must be set before the first row of a heading is made.
        /// </summary>
        private static Group _counting;

        /// <summary>
        /// One record per labelled row, read by Refresh to repaint text, colour and icon.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Repaint actions for buttons whose look depends on live state; each Refresh runs all of
        /// them.
        /// </summary>
        private static readonly List<Action> _lights = new List<Action>();
        /// <summary>
        /// Frames of the last open and close. -10 keeps both checks false before anything has
        /// happened. Open refuses to run in the frame the list closed, and Restore and Rebuild
        /// reset _closedFrame to get past that.
        /// </summary>
        private static int _openedFrame = -10;
        private static int _closedFrame = -10;
        /// <summary>
        /// Fold state. Kinds and plant halves start shut and are listed when opened; headings start
        /// open and are listed when shut. None of these are cleared by Close, so the folding
        /// survives reopening. _headed holds the headings drawn in the last build, which fold-all
        /// works over.
        /// </summary>
        private static readonly HashSet<Category> _unfolded = new HashSet<Category>();
        private static readonly HashSet<Harvest> _unfoldedPlants = new HashSet<Harvest>();
        private static readonly HashSet<Group> _foldedGroups = new HashSet<Group>();
        private static readonly HashSet<Group> _headed = new HashSet<Group>();
        /// <summary>
        /// Grown types split into the Farm and Gather halves by SortPlants.
        /// </summary>
        private static readonly Dictionary<Harvest, List<Focus.TypeCount>> _plantTypes = new Dictionary<Harvest, List<Focus.TypeCount>>();
        /// <summary>
        /// Tallies refilled by Recount. _counts and _shown are client pins per kind and how many of
        /// them are shown; _shownByIcon is keyed by Focus.TypeKey(kind, icon) and _shownByBiome by
        /// Biomes.Key; _done counts crossed-off pins per kind, _doneByIcon per normalised icon, and
        /// _doneOther per crossed-off group for pins with no kind. String keys compare ignoring
        /// case.
        /// </summary>
        private static readonly Dictionary<Category, int> _counts = new Dictionary<Category, int>();
        private static readonly Dictionary<Category, int> _shown = new Dictionary<Category, int>();
        private static readonly Dictionary<string, int> _shownByIcon = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> _shownByBiome = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Category, int> _done = new Dictionary<Category, int>();
        private static readonly Dictionary<string, int> _doneByIcon = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> _doneOther = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-row actions that show or hide a row's buttons from hover and lit state; run every
        /// Update and every Refresh.
        /// </summary>
        private static readonly List<Action> _hovers = new List<Action>();
        /// <summary>
        /// Kinds whose Focus.Types list AddPlaceTypes has already dropped in this build, so the
        /// drop happens once per kind and the placed types are not thrown away by a later mark.
        /// </summary>
        private static readonly HashSet<Category> _cleared = new HashSet<Category>();
        /// <summary>
        /// Shared empty list handed back for missing lookups; its callers only read it.
        /// </summary>
        private static readonly List<Focus.TypeCount> Empty = new List<Focus.TypeCount>();
        private static readonly Harvest[] Halves = { Harvest.Farm, Harvest.Gather };
        /// <summary>
        /// Per heading, one counter per row. Rows register a counter even under a shut heading, so
        /// heading captions and the summary row add up every row whether or not it is drawn.
        /// </summary>
        private static readonly Dictionary<Group, List<Func<int[]>>> _rowCounts = new Dictionary<Group, List<Func<int[]>>>();

        internal static bool IsOpen => _root != null;

        // Whether the pointer is over the menu's own plate, in screen space.
        internal static bool Hovered =>
            _root != null && _rect != null &&
            RectTransformUtility.RectangleContainsScreenPoint(_rect, ZInput.pointerPosition, _camera);

        /// <summary>
        /// The half-unit margin keeps float rounding from showing a bar when the content exactly
        /// fits.
        /// </summary>
        internal static bool CanScroll => _root != null && _contentHeight > _viewportHeight + 0.5f;
        /// <summary>
        /// A missing config entry counts as not pinned.
        /// </summary>
        private static bool Pinned => TgmConfig.PinMarkerMenu != null && TgmConfig.PinMarkerMenu.Value;

        /// <summary>
        /// Stored as fractions of the screen; a zero spot is treated as unset by SpotOr.
        /// </summary>
        private static Vector2 PinnedSpot
        {
            get => TgmConfig.PinnedMenuSpot != null ? TgmConfig.PinnedMenuSpot.Value : Vector2.zero;
            set { if (TgmConfig.PinnedMenuSpot != null) TgmConfig.PinnedMenuSpot.Value = value; }
        }

        /// <summary>
        /// Turns the stored fractions into a screen point. Example: a stored (0.5, 0.25) on a 1920
        /// x 1080 screen gives (960, 270). A zero spot, or a screen with no size, returns the
        /// fallback.
        /// </summary>
        internal static Vector2 SpotOr(Vector2 fallback)
        {
            Vector2 spot = PinnedSpot;
            if (spot == Vector2.zero || Screen.width <= 0 || Screen.height <= 0) return fallback;
            return new Vector2(spot.x * Screen.width, spot.y * Screen.height);
        }

        // Called from the map opening and re-asserting itself: the list is this mod's own and
        // outlives both, so a map that returns should be given the list back where it was left.
        internal static void Restore(Minimap map)
        {
            // Only brings back a pinned list that is not already open, on a map whose large root
            // exists.
            if (!Pinned || _root != null || map == null || map.m_largeRoot == null) return;
            // Checked here so Open does not print its "no markers" message when the map merely
            // reappears.
            if (ClientPins.Count == 0) return;
            if (!(map.m_largeRoot.transform is RectTransform)) return;

            // Lets Open past its same-frame guard even if the list closed earlier in this frame.
            _closedFrame = -10;
            // The fallback is a screen point 72% across and 75% up from the bottom left, used when
            // no spot has been saved.
            Open(SpotOr(new Vector2(Screen.width * 0.72f, Screen.height * 0.75f)));
        }

        // --- The gear ---------------------------------------------------------------------

        private static void BuildGear()
        {
            GameObject button = new GameObject("Gear", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(MenuKit.Glow));
            button.transform.SetParent(_root.transform, false);

            RectTransform rect = (RectTransform)button.transform;
            rect.pivot = new Vector2(1f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            // Anchored top-right: its right edge is 30 in from the panel's right (Pad +
            // RowHeight), leaving room for the pin button, and the square is 22 across.
            rect.anchoredPosition = new Vector2(-Pad - RowHeight, -6f);
            rect.sizeDelta = new Vector2(RowHeight - 4f, RowHeight - 4f);

            Image plate = button.GetComponent<Image>();
            plate.color = new Color(1f, 1f, 1f, 0.07f);
            // The faint plate takes the clicks; the cog above it has raycastTarget off so it does
            // not swallow them.
            plate.raycastTarget = true;

            GameObject cog = new GameObject("Cog", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            cog.transform.SetParent(button.transform, false);
            RectTransform face = (RectTransform)cog.transform;
            face.pivot = new Vector2(0.5f, 0.5f);
            face.anchorMin = face.anchorMax = new Vector2(0.5f, 0.5f);
            face.anchoredPosition = Vector2.zero;
            face.sizeDelta = new Vector2(GlyphSize, GlyphSize);

            _gearImage = cog.GetComponent<Image>();
            _gearImage.sprite = MenuKit.Gear();
            _gearImage.preserveAspect = true;
            _gearImage.raycastTarget = false;

            _gearGlow = button.GetComponent<MenuKit.Glow>();

            Button control = button.GetComponent<Button>();
            control.transition = Selectable.Transition.None;
            control.targetGraphic = plate;
            // The settings menu opens at the pointer, not at the gear.
            control.onClick.AddListener(delegate { SettingsMenu.Toggle(ZInput.pointerPosition); });

            MenuKit.Tip(button, "Settings", "What this list shows, and how the map draws it");
            // Painted once now so the first frame already has its colour; Update repaints it after
            // that.
            PaintGear();
        }

        /// <summary>
        /// Hover wins over state: hovered, then gold while the settings menu is open, then dim.
        /// Update calls this each frame because neither hover nor the menu's state raises any row
        /// event.
        /// </summary>
        private static void PaintGear()
        {
            if (_gearImage == null) return;
            bool hovered = _gearGlow != null && _gearGlow.Over;
            _gearImage.color = hovered ? MenuKit.HoverColor
                : SettingsMenu.IsOpen ? new Color(1f, 0.85f, 0.45f, 1f)
                : new Color(0.75f, 0.73f, 0.7f, 0.55f);
        }

        // --- Expand all / fold all ------------------------------------------------------

        // A triangle that opens or shuts every heading below it. Same placement and
        // styling as the pin / settings buttons so it reads as part of the menu's head strip.
        private static void BuildFoldAll()
        {
            GameObject button = new GameObject("FoldAll", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(MenuKit.Glow));
            button.transform.SetParent(_root.transform, false);

            RectTransform rect = (RectTransform)button.transform;
            rect.pivot = new Vector2(1f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            // One slot left of the gear, against the top-right corner.
            rect.anchoredPosition = new Vector2(-54f, -6f);
            rect.sizeDelta = new Vector2(RowHeight - 4f, RowHeight - 4f);

            Image plate = button.GetComponent<Image>();
            plate.color = new Color(1f, 1f, 1f, 0.07f);
            plate.raycastTarget = true;

            GameObject arrow = new GameObject("Triangle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            arrow.transform.SetParent(button.transform, false);
            RectTransform face = (RectTransform)arrow.transform;
            face.pivot = new Vector2(0.5f, 0.5f);
            face.anchorMin = face.anchorMax = new Vector2(0.5f, 0.5f);
            face.anchoredPosition = Vector2.zero;
            face.sizeDelta = new Vector2(12f, 12f);

            _foldImage = arrow.GetComponent<Image>();
            _foldImage.sprite = MenuKit.Triangle();
            _foldImage.preserveAspect = true;
            _foldImage.raycastTarget = false;
            _foldRect = face;

            _foldGlow = button.GetComponent<MenuKit.Glow>();

            Button control = button.GetComponent<Button>();
            control.transition = Selectable.Transition.None;
            control.targetGraphic = plate;
            control.onClick.AddListener(delegate
            {
                // If any drawn heading is shut the press opens all of them; only when every drawn
                // heading is open does it shut them. The fold sets only change the next build, so
                // a rebuild is asked for.
                if (AnythingFolded()) OpenEverything();
                else ShutEverything();
                _rebuildWanted = true;
            });

            MenuKit.Tip(button, "Open or shut", "Open every heading at once, or shut them all. The kinds under them keep their own triangles.");
            PaintFoldAll();
        }

        /// <summary>
        /// Gold and turned -90 degrees when every drawn heading is open, the same turn Twisty uses
        /// for an open triangle.
        /// </summary>
        private static void PaintFoldAll()
        {
            if (_foldImage == null) return;
            bool allOpen = !AnythingFolded();
            bool hovered = _foldGlow != null && _foldGlow.Over;
            _foldImage.color = hovered ? MenuKit.HoverColor
                : allOpen ? new Color(1f, 0.85f, 0.45f, 1f)
                : new Color(0.75f, 0.73f, 0.7f, 0.55f);
            if (_foldRect != null) _foldRect.localRotation = Quaternion.Euler(0f, 0f, allOpen ? -90f : 0f);
        }

        /// <summary>
        /// Only headings drawn in the last build count, so a shut heading that has no rows this
        /// time does not make the button think something is folded.
        /// </summary>
        private static bool AnythingFolded()
        {
            foreach (Group group in _headed)
                if (_foldedGroups.Contains(group)) return true;
            return false;
        }

        /// <summary>
        /// Clears every shut heading, including ones not drawn in the last build.
        /// </summary>
        private static void OpenEverything() => _foldedGroups.Clear();

        /// <summary>
        /// Shuts only the headings drawn in the last build.
        /// </summary>
        private static void ShutEverything()
        {
            foreach (Group group in _headed) _foldedGroups.Add(group);
        }

        // --- Pin the list open ------------------------------------------------------------

        private static void BuildPin()
        {
            GameObject button = new GameObject("Pin", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(MenuKit.Glow));
            button.transform.SetParent(_root.transform, false);

            RectTransform rect = (RectTransform)button.transform;
            rect.pivot = new Vector2(1f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-6f, -6f);
            rect.sizeDelta = new Vector2(RowHeight - 4f, RowHeight - 4f);

            Image plate = button.GetComponent<Image>();
            plate.color = new Color(1f, 1f, 1f, 0.07f);
            plate.raycastTarget = true;

            GameObject pin = new GameObject("Tack", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            pin.transform.SetParent(button.transform, false);
            RectTransform face = (RectTransform)pin.transform;
            face.pivot = new Vector2(0.5f, 0.5f);
            face.anchorMin = face.anchorMax = new Vector2(0.5f, 0.5f);
            face.anchoredPosition = Vector2.zero;
            face.sizeDelta = new Vector2(GlyphSize, GlyphSize);

            _pinImage = pin.GetComponent<Image>();
            _pinImage.sprite = MenuKit.Tack();
            _pinImage.preserveAspect = true;
            _pinImage.raycastTarget = false;

            _pinGlow = button.GetComponent<MenuKit.Glow>();

            Button control = button.GetComponent<Button>();
            control.transition = Selectable.Transition.None;
            control.targetGraphic = plate;
            control.onClick.AddListener(delegate
            {
                // With no config entry the button does nothing.
                if (TgmConfig.PinMarkerMenu == null) return;
                TgmConfig.PinMarkerMenu.Value = !TgmConfig.PinMarkerMenu.Value;
                // Repainted at once; Update would only catch it in the next frame.
                PaintPin();
            });

            MenuKit.Tip(button, "Pin the list", "Keep this list open: it stops closing when you click the map, and comes back with the map");
            PaintPin();
        }

        private static void PaintPin()
        {
            if (_pinImage == null) return;
            bool pinned = Pinned;
            bool hovered = _pinGlow != null && _pinGlow.Over;
            _pinImage.color = hovered ? MenuKit.HoverColor
                : pinned ? new Color(1f, 0.85f, 0.45f, 1f)
                : new Color(0.75f, 0.73f, 0.7f, 0.55f);
            // Upright when pinned, turned -90 degrees when not.
            _pinImage.transform.localRotation = Quaternion.Euler(0f, 0f, pinned ? 0f : -90f);
        }

        // Where the list has been put, as a fraction of the screen - so it comes
        // back to the same place whatever size the screen is when it is reopened.
        private static void RememberSpot()
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[1]
            // is the top-left, the same corner Open places at the opening point. Example: a
            // top-left at (480, 810) on 1920 x 1080 is stored as (0.25, 0.75).
            if (_rect == null) return;
            Vector3[] corners = new Vector3[4];
            _rect.GetWorldCorners(corners);
            Vector2 spot = RectTransformUtility.WorldToScreenPoint(_camera, corners[1]);
            _screenPos = spot;
            if (Screen.width > 0 && Screen.height > 0)
                PinnedSpot = new Vector2(spot.x / Screen.width, spot.y / Screen.height);
        }

        /// <summary>
        /// Update reads this so Escape clears the search instead of closing the list while the box
        /// has focus.
        /// </summary>
        internal static bool Typing => _find != null && _find.isFocused;
        /// <summary>
        /// A missing config entry counts as showing all; when the master switch is off, every row's
        /// lit check below fails.
        /// </summary>
        private static bool AllShown => TgmConfig.ShowAllMarkers == null || TgmConfig.ShowAllMarkers.Value;

        /// <summary>
        /// Only asks for a rebuild; does nothing while the list is closed.
        /// </summary>
        internal static void Relayout()
        {
            if (_root != null) _rebuildWanted = true;
        }

        // The list's height is not looked for in the middle of building it: it is counted
        // from what it is about to hold, once, and the parts are placed against that total.
        internal static void Open(Vector2 screenPos)
        {
            // Ignores an open in the frame the list closed, so whatever closed it cannot reopen it
            // in the same frame.
            if (Time.frameCount == _closedFrame) return;

            // A rebuild keeps the scroll position; a fresh open starts at the top. Close does not
            // reset _scroll, so it is read before Close runs.
            float bodyScroll = _rebuilding ? _scroll : 0f;
            Close();

            _screenPos = screenPos;
            if (!_rebuilding) _results = null;
            Minimap map = Minimap.instance;
            // These returns come after Close, so a failed open leaves the list closed.
            if (map == null || map.m_largeRoot == null) return;
            if (!(map.m_largeRoot.transform is RectTransform frame)) return;
            if (ClientPins.Count == 0)
            {
                TheGreatestMapMod.Message("No markers on your map yet.", true);
                return;
            }

            // Recount fills the shown counts, the lit hand-placed marks' among them.
            Recount();

            // Types are grouped by kind, skipping those with no kind. SortPlants needs _allTypes
            // first, AddPlaceTypes then replaces the lists of kinds that have hand-placed marks,
            // and AddOffers runs last so offered types merge with whatever was counted.
            _types = new Dictionary<Category, List<Focus.TypeCount>>();
            _allTypes = Focus.Types("");
            SortPlants();
            foreach (Focus.TypeCount type in _allTypes)
            {
                if (type.Kind == null) continue;
                if (!_types.TryGetValue(type.Kind.Value, out List<Focus.TypeCount> list))
                    _types[type.Kind.Value] = list = new List<Focus.TypeCount>();
                list.Add(type);
            }
            AddPlaceTypes();
            AddOffers(Category.Fish);
            AddOffers(Category.BigGame);

            // Anchor and pivot at the top-left, so anchoredPosition (left, -top) is measured from
            // the map's top-left corner.
            Image panel = MenuKit.Panel(frame, "TGM_KindMenu");
            _root = panel.gameObject;
            _rect = panel.rectTransform;
            _rect.anchorMax = _rect.anchorMin = new Vector2(0f, 1f);
            _rect.pivot = new Vector2(0f, 1f);

            _entries.Clear();
            // The head is built and measured before the body. With the three head rows it comes to
            // Pad + 3 x 26 = 82; the foot is 26 when the ping row is on and 0 otherwise.
            float head = BuildHead(map);
            float foot = FootHeight();

            // The body is a mask, and is never sized to show more than the viewport allows.
            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(_root.transform, false);
            _viewport = (RectTransform)viewport.transform;

            GameObject body = new GameObject("Content", typeof(RectTransform));
            body.transform.SetParent(viewport.transform, false);
            _content = (RectTransform)body.transform;
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0f, 1f);
            _content.sizeDelta = Vector2.zero;

            // BuildList returns the y below its last row, which is negative; negating it gives the
            // content height, so ten rows give 260.
            _contentHeight = -BuildList(map);
            _content.sizeDelta = new Vector2(0f, _contentHeight);

            Rect mapFrame = frame.rect;

            // The map's own height, less what the menu wants above and below the body, is all
            // the body is ever given: anything bigger scrolls.
            float fit = Mathf.Max(MinViewport, mapFrame.height - head - foot - 12f);
            _viewportHeight = Mathf.Min(_contentHeight, fit);
            Place(_viewport, 0f, -head, RowWidth, _viewportHeight);
            BuildScrollBar(head);

            // Head, viewport and foot, plus Pad. With the numbers above, BuildFoot returns -788,
            // so the panel is 788 + 4 = 792 tall, inside the 800 map.
            float height = -BuildFoot(-head - _viewportHeight) + Pad;
            // Logged at most once while the game runs, because _warnedTall is static and never
            // reset.
            if (height > mapFrame.height + 0.5f && !_warnedTall)
            {
                _warnedTall = true;
                TheGreatestMapMod.Log.LogWarning($"[TheGreatestMap] The marker list came out {height:0} tall in a map {mapFrame.height:0} tall " +
                    $"(head {head:0}, viewport {_viewportHeight:0}, foot {foot:0}): its last rows are off the " +
                    "bottom of the screen. The foot is being measured as a different height than it is drawn.");
            }
            _rect.sizeDelta = new Vector2(Width, height);

            // Drawn after the contents, so they sit on top of them.
            BuildFoldAll();
            BuildGear();
            BuildPin();

            // The pointer is in screen space, so it is turned into the map's own space first.
            Canvas canvas = frame.GetComponentInParent<Canvas>();
            // The pointer is a screen point, and the conversion needs the canvas camera unless the
            // canvas is screen-space overlay.
            _camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(frame, screenPos, _camera, out Vector2 mapLocal);
            float left = mapLocal.x - mapFrame.xMin;
            float top = mapFrame.yMax - mapLocal.y;

            // Kept inside the map. Example: a map 1000 wide and a click giving left 800: 800 + 370
            // > 1000, so left becomes 630. The height is pulled up the same way, never past the
            // top.
            if (left + Width > mapFrame.width) left = Mathf.Max(0f, mapFrame.width - Width);
            if (top + height > mapFrame.height) top = Mathf.Max(0f, mapFrame.height - height);

            _rect.anchoredPosition = new Vector2(left, -top);
            // Drawn above the map's other children.
            _root.transform.SetAsLastSibling();
            // Update ignores outside clicks for this frame and the next.
            _openedFrame = Time.frameCount;

            if (_pendingText != null && _find != null)
            {
                // Set without firing the value-changed listener, so the search is not run again
                // and no Refresh happens mid-build; the focus is given back only if the old box
                // had it.
                _find.SetTextWithoutNotify(_pendingText);
                if (_pendingFocus) _find.ActivateInputField();
            }
            _pendingText = null;
            _pendingFocus = false;

            // Scroll is restored and then clamped to the new content height, and Refresh paints
            // every light and label for the first time.
            _scroll = bodyScroll;
            ClampScroll();
            Refresh();
        }

        // Built again with the current search and height, laid over the old one.
        private static void Rebuild()
        {
            if (_root == null) return;

            // Cleared first, so a rebuild asked for during Open waits for the next Update.
            _rebuildWanted = false;
            _pendingText = _find != null ? _find.text : null;
            _pendingFocus = _find != null && _find.isFocused;
            Vector2 spot = _screenPos;

            _rebuilding = true;
            // Close stamps _closedFrame, which is reset so Open's same-frame guard lets the reopen
            // through.
            Close();
            _closedFrame = -10;
            // The finally clears _rebuilding even if Open throws, so later opens act as fresh
            // ones.
            try { Open(spot); }
            finally { _rebuilding = false; }
        }

        // The strip above the body: the title, the hide / show buttons, the search, and the
        // row that says how much is shown.
        private static float BuildHead(Minimap map)
        {
            // y runs down from -Pad in panel space, one RowHeight per head row.
            float y = -Pad;
            // The drag strip is built first, so the title and buttons made after it draw over it.
            BuildMover();
            Header(_results != null ? "Matches" : "Markers", 0f, y);

            // Lit while the corner mode is HideAll; the press goes through MarkerToggle.ToggleAll.
            HeadButton(LeftSlot, -7f, HeadSlot, "hide all", MarkerToggle.ToggleAll, "Hide your markers",
                "Take every marker that is on the map because of you off it at once -- this mod's markers, the pins you placed by hand, your death markers and your bed -- whatever the switches in this list say. What the game marks for the world stays, and so do other players, their pings and their shouts. Press it again and all of it comes back exactly as it was: it holds the markers off rather than switching any of them off, so it costs you none of the hiding you have set up here. The same switch as \"Hide your markers\" behind the gear, and as a right-click on the map's pin button.",
                () => Corner.Now == Corner.Mode.HideAll, null);

            // Show all presses the corner mode and repaints. Its tooltip body is rebuilt on each
            // Refresh from tipNow, saying what it would put back or what pressing again would
            // hide.
            HeadButton(RightSlot, -7f, HeadSlot, "show all", delegate
                {
                    Corner.Press(Corner.Mode.ShowAll);
                    Refresh();
                }, "Show all",
                "Put back everything the switches are hiding, \"hide all\" included -- the same work as tgm_show. Press it again and the hiding returns, exactly what this cleared and nothing you have hidden since.",
                () => Corner.Now == Corner.Mode.ShowAll,
                () => Corner.Now == Corner.Mode.ShowAll
                    ? PutBackAgainText() + ". Everything is being shown, which is what the light means"
                    : PutBackText() + ". \"hide all\" beside it goes off too, so this is everything on the map back at once, and the light comes on. Press it again and the hiding returns");
            y -= RowHeight;

            FindBox(0f, y);
            y -= RowHeight;

            // The summary row clears any focus when clicked. Its text adds up every row counter:
            // with 12 of 40 shown it reads "Showing 12 of 40 markers", with all shown "Showing all
            // 40 markers", and while a focus is on it names the focus. It is dimmed when no focus
            // is on.
            ActionRow(_root.transform, 0f, y, Focus.Clear, delegate
            {
                int[] counts = AllCounts();
                if (Focus.On) return $"Only {Focus.What()} — {counts[0]} of {counts[1]}, click for all";
                if (counts[0] >= counts[1]) return $"Showing all {counts[1]} markers";
                return $"Showing {counts[0]} of {counts[1]} markers";
            }, () => !Focus.On);
            y -= RowHeight;

            // Returned positive, as the head's height.
            return -y;
        }

        // --- The body ---------------------------------------------------------------------

        private static float BuildList(Minimap map)
        {
            // y runs down from 0 in content space. _headed and _rowCounts are emptied before any
            // row registers into them.
            float y = 0f;
            _headed.Clear();
            _rowCounts.Clear();

            // Match mode: a back row, a "nothing matches" line when empty, and one row per match.
            // No row here calls Counts, so AllCounts falls back to counting every client pin.
            if (_results != null)
            {
                ActionRow(_content, 0f, y, delegate
                {
                    // Going back clears the box without firing a new search, drops the focus and
                    // the matches, and rebuilds into the kinds.
                    if (_find != null) _find.SetTextWithoutNotify("");
                    Focus.Clear();
                    _results = null;
                    _rebuildWanted = true;
                }, () => "Back to the kinds", null);
                y -= RowHeight;

                if (_results.Count == 0)
                {
                    TextMeshProUGUI none = MenuKit.Text(_content, "None", "Nothing on the map matches.", 13f, MenuKit.Dim);
                    Place(none.rectTransform, 10f, y, 344f, RowHeight);
                    none.alignment = TextAlignmentOptions.MidlineLeft;
                    y -= RowHeight;
                }

                foreach (Focus.TypeCount match in _results)
                {
                    // Shown and total are both the match's count, so Named prints "label (n)". The
                    // switch focuses the map on that icon and is lit while the focus is that icon.
                    SwitchRow(map, _content, 0f, y, 0f, match.Icon, Named(match.Label, match.Count, match.Count),
                        delegate { Focus.SetIcon(match.Icon); },
                        () => Focus.Icon != null && IconRegistry.SameKey(Focus.Icon, match.Icon),
                        onLocate: delegate { Locate.Icon(match.Icon, match.Label); });
                    y -= RowHeight;
                }
                return y;
            }

            // Headings come in Categories.AllGroups order, and kinds inside each in Categories.All
            // order, filtered by Listed.
            foreach (Group group in Categories.AllGroups)
            {
                // Set before any row of this heading so every Counts call lands under it.
                _counting = group;

                List<Category> kinds = new List<Category>();
                foreach (Category kind in Categories.All)
                    if (Categories.GroupOf(kind) == group && Listed(kind)) kinds.Add(kind);

                List<Minimap.PinType> vanilla = VanillaRows(map, group);
                // A heading with neither listed kinds nor vanilla rows is not drawn at all.
                if (kinds.Count == 0 && vanilla.Count == 0) continue;

                _headed.Add(group);
                // A heading of resources only gets the "used up" wording on its done button.
                bool allResources = AllResources(kinds);

                RectTransform heading = SwitchRow(map, _content, 0f, y, GroupIndent, null, GroupHeading(map, group, kinds),
                    delegate
                    {
                        // The heading switches everything under it one way: if any of it is shown
                        // the press hides all of it, and only when nothing is shown does it show
                        // all. Under Places it also covers the world landmarks and the game's boss
                        // pins.
                        bool show = !GroupShown(map, group, kinds);
                        SetKinds(kinds, show);
                        VanillaPins.SetAll(map, group, show);
                        if (group == Group.Places)
                        {
                            WorldPins.SetAll(show);
                            VanillaPins.SetDrawn(map, Minimap.PinType.Boss, show);
                        }
                    },
                    () => AllShown && GroupShown(map, group, kinds),
                    caption: () => GroupHeading(map, group, kinds),
                    onFold: AnyFoldable(kinds)
                        ? (Action)delegate
                        {
                            // Opens every foldable kind and plant half if any is shut, otherwise
                            // shuts them; opening also opens the heading itself so the result can
                            // be seen.
                            bool open = !ChildrenOpen(kinds);
                            SetChildrenOpen(kinds, open);
                            if (open) _foldedGroups.Remove(group);
                            _rebuildWanted = true;
                        }
                        : null,
                    foldOpen: () => ChildrenOpen(kinds),
                    doneCount: () => DoneIn(kinds),
                    doneShown: () => GroupDoneShown(kinds),
                    doneToggle: delegate { SetKindsDone(kinds, !GroupDoneShown(kinds)); },
                    gone: allResources, head: true, icon: false, tip: Categories.GroupTip(group));

                // The heading's own triangle shuts or opens the heading by toggling it in
                // _foldedGroups; the rebuild happens in Twisty's click handler.
                Twisty(heading, GroupIndent, !_foldedGroups.Contains(group), delegate
                {
                    if (!_foldedGroups.Remove(group)) _foldedGroups.Add(group);
                });
                y -= RowHeight;

                // Rows under a shut heading are still visited with draw false, so their counters
                // register and the heading's caption stays right.
                bool draw = !_foldedGroups.Contains(group);
                if (group == Group.Places)
                {
                    y = PlacesRows(map, kinds, y, draw);
                    continue;
                }

                bool plants = false;
                foreach (Category kind in kinds)
                {
                    // With plants split, the first grown kind that has types puts the Gather row
                    // where it stands and the rest are skipped; the Farm row follows after all the
                    // kinds.
                    if (kind == Category.Player)
                        y = PlayersRow(map, y, draw);
                    else if (SplitPlants && Categories.IsGrown(kind) && HasTypes(kind))
                    {
                        if (!plants)
                        {
                            plants = true;
                            y = PlantRow(map, Harvest.Gather, y, draw);
                        }
                    }
                    else
                        y = KindRow(map, kind, y, draw);
                }
                if (plants) y = PlantRow(map, Harvest.Farm, y, draw);

                // The vanilla pin rows come after the heading's own kinds.
                foreach (Minimap.PinType type in vanilla)
                    y = VanillaRow(map, type, y, draw);
            }

            // Crossed-off groups with no kind go after every heading and register no counters.
            return LooseEnds(y);
        }

        /// <summary>
        /// Kinds placed only by hand are always listed; live kinds when their list exists; others
        /// when a client pin has the kind, when the game marks it, or when it has groups not being
        /// recorded.
        /// </summary>
        private static bool Listed(Category kind)
        {
            if (Categories.IsPlacedOnly(kind)) return true;
            if (Categories.IsLive(kind))
                return kind == Category.Portal ? Portals.HaveList : Transports.HaveList;
            return _counts.ContainsKey(kind) || Categories.MarkedByGame(kind) || Quiet(kind).Count > 0;
        }

        // The groups of a kind that are not being recorded, when the user asked to see them.
        private static List<Catalog.GroupRow> Quiet(Category kind)
        {
            List<Catalog.GroupRow> quiet = new List<Catalog.GroupRow>();
            // Empty unless the show-not-recording option is on. A group qualifies when it belongs
            // to this kind, has a non-default tier and is not recording; the result is sorted by
            // label, ignoring case in the current culture.
            if (TgmConfig.ShowNotRecording == null || !TgmConfig.ShowNotRecording.Value) return quiet;

            foreach (Catalog.GroupRow row in Catalog.Groups())
                if (row.Cat == kind && row.Tier != default(Tier) && !Tiers.Recording(row.Label))
                    quiet.Add(row);

            quiet.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.CurrentCultureIgnoreCase));
            return quiet;
        }

        // The marks placed by hand take over their kind's types, one type per icon.
        private static void AddPlaceTypes()
        {
            // Example: three marks of a kind with icon A and one with icon B replace that kind's
            // types with two placed types, A with count 3 and B with count 1. Kinds with no marks
            // keep the types from Focus.Types.
            Dictionary<Category, List<Focus.TypeCount>> placed = new Dictionary<Category, List<Focus.TypeCount>>();
            _cleared.Clear();

            foreach (OwnMarks.Mark mark in OwnMarks.Marks)
            {
                // Marks without an icon are skipped and do not clear their kind's types.
                if (string.IsNullOrEmpty(mark.Icon)) continue;
                Category kind = mark.Cat;
                // The kind's counted types are dropped at its first mark only, so its placed types
                // built up in this loop are kept.
                if (_types.ContainsKey(kind) && !_cleared.Contains(kind))
                {
                    _cleared.Add(kind);
                    _types.Remove(kind);
                }

                if (!placed.TryGetValue(kind, out List<Focus.TypeCount> list))
                    placed[kind] = list = new List<Focus.TypeCount>();

                // One type per icon, matched by IconRegistry.SameKey; the label is the mark's
                // name, else the icon's display name, else the kind's label.
                Focus.TypeCount type = Holding(list, mark.Icon);
                if (type == null)
                {
                    type = new Focus.TypeCount
                    {
                        Place = true,
                        Icon = mark.Icon,
                        Label = string.IsNullOrEmpty(mark.Name)
                            ? IconRegistry.DisplayName(mark.Icon) ?? Categories.Label(kind)
                            : mark.Name,
                        Kind = kind
                    };
                    list.Add(type);
                }
                type.Count++;
            }

            foreach (KeyValuePair<Category, List<Focus.TypeCount>> pair in placed)
            {
                // Sorted by catalog order, then by label ignoring case. By this point any old list
                // for the kind has been removed, so the new list holds placed types only.
                pair.Value.Sort((a, b) =>
                {
                    int orderA = Catalog.OrderOf(a.Icon);
                    int orderB = Catalog.OrderOf(b.Icon);
                    if (orderA == orderB) return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
                    return orderA.CompareTo(orderB);
                });

                if (!_types.TryGetValue(pair.Key, out List<Focus.TypeCount> list))
                    _types[pair.Key] = list = new List<Focus.TypeCount>();
                list.AddRange(pair.Value);
            }
        }

        // Every type a kind offers is listed first, whether or not it is on the map.
        private static void AddOffers(Category kind)
        {
            // Offered types are listed first in offer order, whether counted or not. Example:
            // offers A and B with counted types B (4) and C (2) give A (0), B (4, relabelled from
            // the offer) and then C (2). Kinds with no offers are left unchanged.
            List<Sightings.Offer> offers = Sightings.Offered(kind);
            if (offers.Count == 0) return;

            _types.TryGetValue(kind, out List<Focus.TypeCount> found);
            List<Focus.TypeCount> listed = new List<Focus.TypeCount>();
            foreach (Sightings.Offer offer in offers)
            {
                Focus.TypeCount held = found != null ? Holding(found, offer.Icon) : null;
                if (held != null)
                {
                    held.Label = offer.Label;
                    listed.Add(held);
                    found.Remove(held);
                }
                else
                    listed.Add(new Focus.TypeCount { Icon = offer.Icon, Label = offer.Label, Kind = kind });
            }
            if (found != null) listed.AddRange(found);
            _types[kind] = listed;
        }

        /// <summary>
        /// First type whose icon matches by IconRegistry.SameKey, or null.
        /// </summary>
        private static Focus.TypeCount Holding(List<Focus.TypeCount> list, string icon)
        {
            foreach (Focus.TypeCount type in list)
                if (IconRegistry.SameKey(type.Icon, icon)) return type;
            return null;
        }

        /// <summary>
        /// The counter is registered before the draw check, so the heading counts this kind even
        /// when folded away.
        /// </summary>
        private static float KindRow(Minimap map, Category kind, float y, bool draw = true)
        {
            Counts(() => KindCounts(kind));
            if (!draw) return y;

            RectTransform row = SwitchRow(map, _content, 0f, y, KindIndent, IconKeyFor(kind), KindLabel(kind),
                delegate
                {
                    // Flips the kind's own config switch; a kind with no switch is not changed.
                    if (TgmConfig.ShowKind.TryGetValue(kind, out ConfigEntry<bool> on)) on.Value = !on.Value;
                },
                () => AllShown && IsShown(kind),
                Categories.PlaceableByHand(kind)
                    ? (Action)delegate
                    {
                        // The + button and a right-click on the row arm hand placement, or cancel
                        // it if it is already armed for this kind. A pinned list stays open and
                        // repaints; otherwise the list closes and the map is left for the
                        // double-click the + tooltip describes. If arming fails nothing changes.
                        if (ManualPlace.IsArmed(kind, null)) { ManualPlace.Cancel(); Refresh(); return; }
                        if (!ManualPlace.Arm(map, kind)) return;
                        if (Pinned) { Refresh(); return; }
                        Close();
                    }
                    : null,
                delegate { Focus.SetKind(kind); },
                delegate { Locate.Kind(kind); },
                () => KindLabel(kind),
                kind,
                tint: kind == Category.Portal ? (Func<Color>)Portals.MarkerColor : null,
                doneCount: () => DoneOf(kind),
                doneShown: () => DoneShown(kind),
                doneToggle: delegate { ToggleDone(kind); },
                gone: Categories.IsResource(kind));
            y -= RowHeight;
            // Unfold adds the triangle and, when open, the kind's type rows under it.
            return Unfold(map, row, y, kind);
        }

        // --- Plants, split by whether they are farmed -----------------------------------

        private static bool SplitPlants => TgmConfig.SplitPlantsByFarming != null && TgmConfig.SplitPlantsByFarming.Value;

        /// <summary>
        /// True when the kind has at least one type after AddPlaceTypes and AddOffers.
        /// </summary>
        private static bool HasTypes(Category kind) =>
            _types != null && _types.TryGetValue(kind, out List<Focus.TypeCount> types) && types.Count > 0;

        /// <summary>
        /// A half with no types gets no row and no counter.
        /// </summary>
        private static float PlantRow(Minimap map, Harvest half, float y, bool draw = true)
        {
            List<Focus.TypeCount> types = PlantTypes(half);
            if (types.Count == 0) return y;

            Counts(() => PlantCounts(half));
            if (!draw) return y;

            RectTransform row = SwitchRow(map, _content, 0f, y, KindIndent, Categories.HarvestIcon(half), PlantHeading(half),
                delegate { SetPlantsShown(half, !AnyPlantShown(half)); },
                () => AllShown && AnyPlantShown(half),
                caption: () => PlantHeading(half),
                doneCount: () => DonePlants(half),
                doneShown: () => ClearedShown(PlantTypes(half)),
                doneToggle: delegate
                {
                    // Draws the cleared markers of every icon in the half if none are drawn,
                    // otherwise hides them all.
                    CrossedOff.SetClearedDrawn(PlantIcons(half), !CrossedOff.AnyClearedDrawn(PlantIcons(half)));
                },
                gone: true, tip: Categories.HarvestTip(half));
            y -= RowHeight;

            // Plant halves fold separately from kinds, through _unfoldedPlants.
            Twisty(row, KindIndent, _unfoldedPlants.Contains(half), delegate
            {
                if (!_unfoldedPlants.Remove(half)) _unfoldedPlants.Add(half);
            });
            if (!_unfoldedPlants.Contains(half)) return y;

            foreach (Focus.TypeCount type in types)
            {
                // Each type row uses the type's own kind, since one half mixes several grown
                // kinds.
                TypeRow(map, y, type.Kind.Value, type);
                y -= RowHeight;
            }
            return y;
        }

        private static List<string> PlantIcons(Harvest half)
        {
            List<string> icons = new List<string>();
            foreach (Focus.TypeCount type in PlantTypes(half)) icons.Add(type.Icon);
            return icons;
        }

        /// <summary>
        /// Empty when the half has no types.
        /// </summary>
        private static List<Focus.TypeCount> PlantTypes(Harvest half) =>
            _plantTypes.TryGetValue(half, out List<Focus.TypeCount> types) ? types : Empty;

        /// <summary>
        /// Runs on every open, after _allTypes is set.
        /// </summary>
        private static void SortPlants()
        {
            _plantTypes.Clear();
            if (_allTypes == null) return;

            foreach (Focus.TypeCount type in _allTypes)
            {
                if (type.Kind == null || !Categories.IsGrown(type.Kind.Value)) continue;
                // A type goes to Farm when the catalog says its icon can be farmed, otherwise to
                // Gather.
                Harvest half = Catalog.CanBeFarmed(type.Icon) ? Harvest.Farm : Harvest.Gather;
                if (!_plantTypes.TryGetValue(half, out List<Focus.TypeCount> list))
                    _plantTypes[half] = list = new List<Focus.TypeCount>();
                list.Add(type);
            }

            // When a non-default type order is set, the halves keep Focus.Types order; otherwise
            // they sort by plant order, then catalog order, then label.
            if (TgmConfig.TypeRowOrder != null && TgmConfig.TypeRowOrder.Value != default) return;

            foreach (KeyValuePair<Harvest, List<Focus.TypeCount>> pair in _plantTypes)
            {
                pair.Value.Sort((a, b) =>
                {
                    int plantA = Catalog.PlantOrderOf(a.Icon);
                    int plantB = Catalog.PlantOrderOf(b.Icon);
                    if (plantA != plantB) return plantA.CompareTo(plantB);
                    int orderA = Catalog.OrderOf(a.Icon);
                    int orderB = Catalog.OrderOf(b.Icon);
                    if (orderA != orderB) return orderA.CompareTo(orderB);
                    return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
                });
            }
        }

        /// <summary>
        /// Example: two types counting 5 and 3, with 2 and 3 of them shown, give {5, 8}, printed as
        /// "(5 of 8)".
        /// </summary>
        private static int[] PlantCounts(Harvest half)
        {
            int total = 0;
            int shown = 0;
            foreach (Focus.TypeCount type in PlantTypes(half))
            {
                total += type.Count;
                // Shown counts are keyed by kind and icon together, the same key that Recount
                // writes.
                _shownByIcon.TryGetValue(Focus.TypeKey(type.Kind, type.Icon), out int lit);
                shown += lit;
            }
            return new[] { shown, total };
        }

        private static string PlantHeading(Harvest half)
        {
            int[] counts = PlantCounts(half);
            return Named(Categories.HarvestLabel(half), counts[0], counts[1]);
        }

        /// <summary>
        /// Crossed-off counts are keyed by normalised icon alone, not by kind, matching how Recount
        /// writes _doneByIcon.
        /// </summary>
        private static int DonePlants(Harvest half)
        {
            int done = 0;
            foreach (Focus.TypeCount type in PlantTypes(half))
            {
                _doneByIcon.TryGetValue(type.Icon, out int n);
                done += n;
            }
            return done;
        }

        /// <summary>
        /// A type counts as shown when its kind is on and its icon is not hidden.
        /// </summary>
        private static bool AnyPlantShown(Harvest half)
        {
            foreach (Focus.TypeCount type in PlantTypes(half))
                if (IsShown(type.Kind.Value) && !TgmConfig.IsIconHidden(type.Icon)) return true;
            return false;
        }

        private static void SetPlantsShown(Harvest half, bool show)
        {
            foreach (Focus.TypeCount type in PlantTypes(half))
                SetTypeShown(type.Kind.Value, type.Icon, show);
        }

        // --- Players and places -----------------------------------------------------------

        private static float PlayersRow(Minimap map, float y, bool draw = true)
        {
            // Players are counted live on each call, not from Recount. The shown count is zero
            // while the Player kind is off or the master switch is off.
            Func<int> players = () => PlayerSpotlight.Players(map);
            Counts(() => new[] { AllShown && IsShown(Category.Player) ? players() : 0, players() });
            if (!draw) return y;

            SwitchRow(map, _content, 0f, y, KindIndent, "pin:Player", "Players",
                delegate
                {
                    // The switch toggles the player spotlight, and only when someone is sharing a
                    // position; otherwise it prints a message and changes nothing.
                    if (players() > 0) { PlayerSpotlight.Toggle(map); return; }
                    TheGreatestMapMod.Message("No other players are sharing their position.", true);
                },
                () => players() > 0,
                delegate
                {
                    if (ManualPlace.IsArmed(Category.Player, null)) { ManualPlace.Cancel(); Refresh(); return; }
                    if (!ManualPlace.Arm(map, Category.Player)) return;
                    if (Pinned) { Refresh(); return; }
                    Close();
                },
                delegate { Focus.SetKind(Category.Player); },
                delegate { Locate.Players(map); },
                () => players() > 0 ? Named("Players", players(), players()) : "Players (none sharing)",
                Category.Player);
            return y - RowHeight;
        }

        /// <summary>
        /// Fixed order: the centre landmark, boss altars, traders, the Hildir row (the kind's own
        /// row if listed, else the landmark row), other landmarks, then the heading's remaining
        /// kinds.
        /// </summary>
        private static float PlacesRows(Minimap map, List<Category> kinds, float y, bool draw = true)
        {
            y = LandmarkRow(map, WorldPins.Kind.Center, y, draw);
            if (kinds.Contains(Category.BossAltar)) y = PlaceRow(map, Category.BossAltar, y, draw);
            if (kinds.Contains(Category.Trader)) y = PlaceRow(map, Category.Trader, y, draw);
            if (kinds.Contains(Category.HildirQuest)) y = PlaceRow(map, Category.HildirQuest, y, draw);
            else y = LandmarkRow(map, WorldPins.Kind.Hildir, y, draw);
            y = LandmarkRow(map, WorldPins.Kind.Other, y, draw);

            foreach (Category kind in kinds)
                if (kind != Category.BossAltar && kind != Category.Trader && kind != Category.HildirQuest)
                    y = KindRow(map, kind, y, draw);
            return y;
        }

        /// <summary>
        /// A landmark with no pins gets no row and no counter.
        /// </summary>
        private static float LandmarkRow(Minimap map, WorldPins.Kind landmark, float y, bool draw = true)
        {
            if (WorldPins.CountOf(landmark) == 0) return y;

            Func<string> label = () => Named(WorldPins.Label(landmark), WorldPins.ShownCount(landmark), WorldPins.CountOf(landmark));
            Counts(() => new[] { WorldPins.ShownCount(landmark), WorldPins.CountOf(landmark) });
            if (!draw) return y;

            SwitchRow(map, _content, 0f, y, KindIndent, WorldPins.IconKey(landmark), label(),
                delegate { WorldPins.Toggle(landmark); },
                () => AllShown && WorldPins.Wanted(landmark),
                onLocate: delegate { Locate.Spots(WorldPins.Label(landmark), WorldPins.Spots(landmark)); },
                caption: label,
                pingLit: () => false,
                tip: WorldPins.Tip(landmark));
            return y - RowHeight;
        }

        private static float PlaceRow(Minimap map, Category kind, float y, bool draw = true)
        {
            // Each place kind is paired with a landmark kind, and boss altars also with the game's
            // Boss pins.
            WorldPins.Kind landmark = kind == Category.HildirQuest ? WorldPins.Kind.Hildir
                : kind == Category.BossAltar ? WorldPins.Kind.Boss
                : WorldPins.Kind.Trader;
            Minimap.PinType? type = kind == Category.BossAltar ? Minimap.PinType.Boss : (Minimap.PinType?)null;

            Func<string> label = () => PlaceLabel(map, kind, landmark, type);
            Counts(() => PlaceCounts(map, kind, landmark, type));
            if (!draw) return y;

            RectTransform row = SwitchRow(map, _content, 0f, y, KindIndent, IconKeyFor(kind), label(),
                delegate { SetPlaceShown(map, kind, landmark, type, !PlaceShown(map, kind, landmark, type)); },
                () => AllShown && PlaceShown(map, kind, landmark, type),
                delegate
                {
                    if (ManualPlace.IsArmed(kind, null)) { ManualPlace.Cancel(); Refresh(); return; }
                    if (!ManualPlace.Arm(map, kind)) return;
                    if (Pinned) { Refresh(); return; }
                    Close();
                },
                delegate { Focus.SetKind(kind); },
                delegate { Locate.Kind(kind); },
                label,
                kind,
                doneCount: () => DoneOf(kind),
                doneShown: () => DoneShown(kind),
                doneToggle: delegate { ToggleDone(kind); },
                tip: kind == Category.BossAltar
                    ? "Every boss altar on your map: the ones the world marks as you find them, the ones a vegvisir pointed you to, and any this mod recorded. One row, because they are one thing."
                    : "Everyone who will trade with you: the pins the game puts down when you meet one, and any marker this mod recorded. Nothing records a trader by default -- the game has already marked him -- but the button still places one by hand, for telling somebody who has not met him.");
            y -= RowHeight;
            return Unfold(map, row, y, kind);
        }

        /// <summary>
        /// Example: 1 of 2 counted trader pins shown plus 3 of 3 world pins gives {4, 5}, printed
        /// as "label (4 of 5)".
        /// </summary>
        private static string PlaceLabel(Minimap map, Category kind, WorldPins.Kind landmark, Minimap.PinType? type)
        {
            int[] counts = PlaceCounts(map, kind, landmark, type);
            return Named(Categories.Label(kind), counts[0], counts[1]);
        }

        private static int[] PlaceCounts(Minimap map, Category kind, WorldPins.Kind landmark, Minimap.PinType? type)
        {
            // Boss altars and the Hildir quest are tallied by OwnMarks for the landmark instead of
            // from the kind's counts.
            if (kind == Category.BossAltar || kind == Category.HildirQuest)
            {
                OwnMarks.Tally(landmark, out int all, out int lit);
                return new[] { lit, all };
            }

            _counts.TryGetValue(kind, out int counted);
            _shown.TryGetValue(kind, out int shown);
            // Other places add the kind's counted pins, the landmark's world pins and, when a
            // vanilla type is paired, the game's pins of that type.
            int total = counted + WorldPins.CountOf(landmark);
            int drawn = shown + WorldPins.ShownCount(landmark);
            if (type.HasValue)
            {
                total += VanillaPins.CountOf(type.Value);
                drawn += VanillaPins.ShownCount(map, type.Value);
            }
            return new[] { drawn, total };
        }

        /// <summary>
        /// Lit if the kind is on and its vanilla pins are drawn (or there are none paired, or the
        /// custom boss mode is on), or if the landmark has pins that are drawn, or if the paired
        /// vanilla type has pins that are drawn.
        /// </summary>
        private static bool PlaceShown(Minimap map, Category kind, WorldPins.Kind landmark, Minimap.PinType? type)
        {
            if (IsShown(kind) && (!type.HasValue || WorldPins.CustomBoss || VanillaPins.Drawn(map, type.Value))) return true;
            if (WorldPins.CountOf(landmark) > 0 && WorldPins.Drawn(landmark)) return true;
            return type.HasValue && VanillaPins.CountOf(type.Value) > 0 && VanillaPins.Drawn(map, type.Value);
        }

        /// <summary>
        /// Sets the kind's switch and the landmark's drawing to the same value; the game's Boss
        /// pins follow only when the custom boss mode is off.
        /// </summary>
        private static void SetPlaceShown(Minimap map, Category kind, WorldPins.Kind landmark, Minimap.PinType? type, bool show)
        {
            if (TgmConfig.ShowKind.TryGetValue(kind, out ConfigEntry<bool> on)) on.Value = show;
            WorldPins.SetDrawn(landmark, show);
            if (type.HasValue && !WorldPins.CustomBoss) VanillaPins.SetDrawn(map, type.Value, show);
        }

        // Crossed-off markers that belong to no kind, each with its own button.
        private static float LooseEnds(float y)
        {
            // A single fixed group, skipped while none of its pins are crossed off.
            foreach (string group in new[] { "Placed Markers" })
            {
                if (!_doneOther.TryGetValue(group, out int done) || done == 0) continue;

                // Read again on each repaint, so the button's number follows Recount.
                Func<int> count = () =>
                {
                    _doneOther.TryGetValue(group, out int n);
                    return n;
                };

                TextMeshProUGUI label = MenuKit.Text(_content, "Other", group, 13f, MenuKit.Dim);
                Place(label.rectTransform, 24f, y, 204f, RowHeight);
                label.alignment = TextAlignmentOptions.MidlineLeft;

                // A null row makes DoneButton build a free-standing button in the body at x 306 on
                // this line.
                DoneButton(null, y, count, () => !CrossedOff.IsGroupHidden(group),
                    delegate { CrossedOff.SetGroupHidden(group, !CrossedOff.IsGroupHidden(group)); }, false, 6f);
                y -= RowHeight;
            }
            return y;
        }

        // --- The foot -------------------------------------------------------------------

        private static bool PingRowShown =>
            VanillaPins.HidingControls && (TgmConfig.PingRow == null || TgmConfig.PingRow.Value);

        /// <summary>
        /// Must count the same rows BuildFoot draws; Open logs a warning when the built panel comes
        /// out taller than the map.
        /// </summary>
        private static float FootHeight()
        {
            int rows = 0;
            if (PingRowShown) rows++;
            return rows * RowHeight;
        }

        /// <summary>
        /// Built on the panel itself below the viewport, so the foot does not scroll with the body.
        /// </summary>
        private static float BuildFoot(float y)
        {
            if (PingRowShown)
            {
                ActionRow(_root.transform, 0f, y, delegate { VanillaPins.TogglePing(Minimap.instance); },
                    () => VanillaPins.PingArmed(Minimap.instance)
                        ? "Pinging - double-click the map, or click here to stop"
                        : "Ping a spot out loud", null);
                y -= RowHeight;
            }
            return y;
        }

        // --- Moving the list ------------------------------------------------------------

        private static void BuildMover()
        {
            // A transparent plate that is still a raycast target, so it catches drags while
            // showing nothing. It is LeftSlot (168) wide and KindIndent (30) tall; the end of a
            // drag saves the spot.
            GameObject strip = new GameObject("Mover", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(MenuKit.DragHandle));
            strip.transform.SetParent(_root.transform, false);

            Image plate = strip.GetComponent<Image>();
            plate.color = new Color(1f, 1f, 1f, 0f);
            plate.raycastTarget = true;

            // Only the left stretch of the head grabs a drag - the buttons to its right are not drags.
            Place((RectTransform)strip.transform, 0f, 0f, LeftSlot, KindIndent);

            MenuKit.DragHandle drag = strip.GetComponent<MenuKit.DragHandle>();
            drag.OnDrag = OnMoveDrag;
            drag.OnEnd = RememberSpot;
        }

        /// <summary>
        /// Example: a 30-pixel drag on a canvas scaled 1.5 moves the panel 20 units. A zero or
        /// negative scale is treated as 1.
        /// </summary>
        private static void OnMoveDrag(Vector2 screenDelta)
        {
            if (_rect == null) return;

            // A drag is turned into the panel's own space before it is applied.
            Canvas rootCanvas = _root != null ? _root.GetComponentInParent<Canvas>() : null;
            float scale = rootCanvas != null ? rootCanvas.rootCanvas.scaleFactor : 1f;
            _rect.anchoredPosition += screenDelta / (scale > 0f ? scale : 1f);

            ClampToMap();
        }

        // Only where the map is: a second drag measures from this position, so a list once
        // flung away could never come back inside the map again.
        private static void ClampToMap()
        {
            // Example: a map 1000 x 800 and a panel 370 x 500 keep x in [0, 630] and y in [-300,
            // 0]; y is negative because the panel hangs down from the map's top edge. A panel
            // larger than the map is held at 0.
            if (!(_rect.parent is RectTransform frame)) return;

            Rect bounds = frame.rect;
            Vector2 size = _rect.sizeDelta;
            Vector2 at = _rect.anchoredPosition;

            _rect.anchoredPosition = new Vector2(
                Mathf.Clamp(at.x, 0f, Mathf.Max(0f, bounds.width - size.x)),
                Mathf.Clamp(at.y, Mathf.Min(0f, -(bounds.height - size.y)), 0f));
        }

        // --- Scrolling ------------------------------------------------------------------

        private static void BuildScrollBar(float head)
        {
            // Track and handle start the size of the viewport at x 365. Neither is a raycast
            // target, so the bar only shows the position; scrolling comes from the wheel.
            GameObject track = new GameObject("BarTrack", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            track.transform.SetParent(_root.transform, false);
            _barTrack = track.GetComponent<Image>();
            _barTrack.color = new Color(1f, 1f, 1f, 0.05f);
            _barTrack.raycastTarget = false;
            Place((RectTransform)track.transform, 365f, -head, 3f, _viewportHeight);

            GameObject thumb = new GameObject("BarHandle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            thumb.transform.SetParent(_root.transform, false);
            _barHandle = thumb.GetComponent<Image>();
            _barHandle.color = new Color(1f, 0.85f, 0.45f, 0.45f);
            _barHandle.raycastTarget = false;
            Place((RectTransform)thumb.transform, 365f, -head, 3f, _viewportHeight);

            _barTop = head;
            PaintScrollBar();
        }

        /// <summary>
        /// Example: viewport 300 and content 900 give a handle 100 tall with 200 to travel over 600
        /// of scroll, so a scroll of 300 puts its top 100 below the track's top. The handle is
        /// never shorter than 18.
        /// </summary>
        private static void PaintScrollBar()
        {
            bool needed = CanScroll;
            if (_barTrack != null) _barTrack.enabled = needed;
            if (_barHandle == null) return;

            _barHandle.enabled = needed;
            if (!needed) return;

            float fraction = _viewportHeight / _contentHeight;
            float height = Mathf.Max(18f, _viewportHeight * fraction);
            float travel = _viewportHeight - height;
            float passed = Mathf.Max(1f, _contentHeight - _viewportHeight);
            Place((RectTransform)_barHandle.transform, 365f, -(_barTop + travel * Mathf.Clamp01(_scroll / passed)), 3f, height);
        }

        // The content is moved inside the masked viewport.
        private static void ClampScroll()
        {
            // The scroll is held between 0 and content minus viewport; a list that fits has a
            // limit of 0. A positive value moves the content up.
            float limit = Mathf.Max(0f, _contentHeight - _viewportHeight);
            _scroll = Mathf.Clamp(_scroll, 0f, limit);

            if (_content != null)
                _content.anchoredPosition = new Vector2(0f, _scroll);
            PaintScrollBar();
        }

        /// <summary>
        /// Zero is ignored, and only the last nonzero value before the next Update is kept.
        /// </summary>
        internal static void NoteWheel(float value)
        {
            if (value != 0f) _wheel = value;
        }

        /// <summary>
        /// True when any crossed-off group of the category is not hidden.
        /// </summary>
        private static bool AnyShown(Category cat)
        {
            foreach (string group in CrossedOff.GroupsOf(cat)) if (!CrossedOff.IsGroupHidden(group)) return true;
            return false;
        }

        // --- Counts -----------------------------------------------------------------------

        private static int[] AllCounts()
        {
            // Adds every row counter of every heading; a counter that returns null or fewer than
            // two numbers is skipped.
            int total = 0;
            int shown = 0;
            foreach (List<Func<int[]>> group in _rowCounts.Values)
                foreach (Func<int[]> row in group)
                {
                    int[] counts = row?.Invoke();
                    if (counts == null || counts.Length < 2) continue;
                    shown += counts[0];
                    total += counts[1];
                }
            // No row counter ran at all means no rows were drawn, and every client pin is then
            // counted once each.
            if (_rowCounts.Count == 0)
                foreach (SharedPin pin in ClientPins.All)
                {
                    total++;
                    if (ClientPins.IsShown(pin)) shown++;
                }
            return new[] { shown, total };
        }

        /// <summary>
        /// Sums only this heading's counters, including those of rows not drawn because the heading
        /// is shut.
        /// </summary>
        private static string GroupHeading(Minimap map, Group group, List<Category> kinds)
        {
            int total = 0;
            int shown = 0;
            if (_rowCounts.TryGetValue(group, out List<Func<int[]>> rows))
                foreach (Func<int[]> row in rows)
                {
                    int[] counts = row?.Invoke();
                    if (counts == null || counts.Length < 2) continue;
                    shown += counts[0];
                    total += counts[1];
                }
            return Named(Categories.GroupLabel(group), shown, total);
        }

        // --- Folding ----------------------------------------------------------------------

        // A row is foldable when it has children to show beneath it.
        private static bool Foldable(Category kind)
        {
            // A kind folds when it has more than one type, or a single type whose label reads
            // differently from the kind's, as with a type "Berry" under a kind "Rocks". Grown
            // kinds do not fold while plants are split, since their types go under the halves.
            if (_types == null || !_types.TryGetValue(kind, out List<Focus.TypeCount> types) || types.Count == 0) return false;
            if (SplitPlants && Categories.IsGrown(kind)) return false;
            return types.Count > 1 || !SaysTheSame(types[0].Label, Categories.Label(kind));
        }

        /// <summary>
        /// True when plants are split and one of these kinds is grown with types, so the heading
        /// holds plant halves.
        /// </summary>
        private static bool Halved(List<Category> kinds)
        {
            if (!SplitPlants) return false;
            foreach (Category kind in kinds)
                if (Categories.IsGrown(kind) && HasTypes(kind)) return true;
            return false;
        }

        // Whether any row under this heading has anything to open.
        private static bool AnyFoldable(List<Category> kinds)
        {
            // Decides whether the heading's own fold button is drawn.
            foreach (Category kind in kinds)
                if (Foldable(kind)) return true;
            if (Halved(kinds))
                foreach (Harvest half in Halves)
                    if (PlantTypes(half).Count > 0) return true;
            return false;
        }

        // Whether every folding row under this heading is open already.
        private static bool ChildrenOpen(List<Category> kinds)
        {
            // With nothing foldable this is true, so the first press of the heading's fold button
            // would shut; that button is only drawn when AnyFoldable holds.
            foreach (Category kind in kinds)
                if (Foldable(kind) && !_unfolded.Contains(kind)) return false;
            if (Halved(kinds))
                foreach (Harvest half in Halves)
                    if (PlantTypes(half).Count > 0 && !_unfoldedPlants.Contains(half)) return false;
            return true;
        }

        private static void SetChildrenOpen(List<Category> kinds, bool open)
        {
            foreach (Category kind in kinds)
                if (Foldable(kind))
                {
                    if (open) _unfolded.Add(kind);
                    else _unfolded.Remove(kind);
                }
            if (!Halved(kinds)) return;
            foreach (Harvest half in Halves)
                if (PlantTypes(half).Count > 0)
                {
                    if (open) _unfoldedPlants.Add(half);
                    else _unfoldedPlants.Remove(half);
                }
        }

        // A heading is on while anything under it is, the minimap's and the vanilla pins'.
        private static bool GroupShown(Minimap map, Group group, List<Category> kinds)
        {
            // Lit while any listed kind is on or any of the heading's vanilla pins are shown;
            // Places also counts the world landmarks.
            if (AnyKindShown(kinds) || VanillaPins.AnyShown(map, group)) return true;
            return group == Group.Places && WorldPins.AnyShown();
        }

        // --- Vanilla pins -------------------------------------------------------------------

        // The vanilla pins behind a heading, the ones that hold anything.
        private static List<Minimap.PinType> VanillaRows(Minimap map, Group group)
        {
            // Only the Yours and Places headings have vanilla rows. Under Yours a type the player
            // can place always gets a row even when empty; other types need game pins or marks of
            // this map wearing the icon.
            List<Minimap.PinType> types = new List<Minimap.PinType>();
            Minimap.PinType[] listed = group == Group.Yours ? VanillaPins.Yours
                : group == Group.Places ? VanillaPins.Theirs
                : null;
            if (listed == null) return types;

            foreach (Minimap.PinType type in listed)
            {
                if (group == Group.Yours && VanillaPins.Placeable(type))
                    types.Add(type);               // a kind of your own making always has a row, holding or not
                else if (VanillaPins.CountOf(type) > 0 || VanillaPins.OursWearing(type) > 0)
                    types.Add(type);
            }
            return types;
        }

        // A row for one of the vanilla pins: the game's pins and this map's own marks wearing
        // the same icon, counted and switched together.
        private static float VanillaRow(Minimap map, Minimap.PinType type, float y, bool draw = true)
        {
            // The game's pins and this map's own marks with the same icon share the row. Example:
            // 4 game pins drawn and 2 own marks switched off give {4, 6}.
            string key = VanillaPins.IconKey(type);
            Func<int> counting = () => VanillaPins.CountOf(type);
            Func<int> own = () => VanillaPins.OursWearing(type);

            Func<bool> lit = () => VanillaPins.Drawn(map, type);
            Func<bool> ownLit = () => VanillaPins.OursLit(type);
            Func<string> countedAs = () => Named(VanillaPins.Label(type),
                (lit() ? counting() : 0) + (ownLit() ? own() : 0), counting() + own());
            Counts(() => new[] { (lit() ? counting() : 0) + (ownLit() ? own() : 0), counting() + own() });
            if (!draw) return y;

            SwitchRow(map, _content, 0f, y, KindIndent, key,
                countedAs(), delegate
                {
                    // If either source is off, both are switched on; only when both are on are
                    // both switched off.
                    bool show = !lit() || !ownLit();
                    VanillaPins.SetDrawn(map, type, show);
                    VanillaPins.SetOursDrawn(type, show);
                }, () => AllShown && lit() && ownLit(),
                VanillaPins.Placeable(type)
                    ? (Action)delegate { VanillaPins.Place(map, type); } : null,
                onLocate: delegate
                {
                    // With own marks present the ping points at them by icon, otherwise at the
                    // game's pins of the type.
                    if (own() > 0) Locate.Icon(key, VanillaPins.Label(type));
                    else Locate.Vanilla(map, type, VanillaPins.Label(type));
                },
                caption: countedAs,
                pingLit: () => own() > 0 ? Locate.PointingAt(key) : Locate.Pointing(type),
                placeLit: () => VanillaPins.Armed(map, type),
                tip: VanillaPins.Tip(type));
            return y - RowHeight;
        }

        /// <summary>
        /// Live kinds count their live objects, players are counted from the spotlight, and other
        /// kinds read _counts, giving 0 when absent.
        /// </summary>
        private static int KindCount(Minimap map, Category kind)
        {
            if (Categories.IsLive(kind))
                return kind == Category.Portal ? Portals.Count : Transports.CountOf(kind == Category.Cart);
            if (kind == Category.Player) return PlayerSpotlight.Players(map);
            _counts.TryGetValue(kind, out int count);
            return count;
        }

        private static bool AnyKindShown(List<Category> kinds)
        {
            foreach (Category kind in kinds)
                if (IsShown(kind)) return true;
            return false;
        }

        /// <summary>
        /// Writes only the switches whose value differs; kinds with no switch are left alone.
        /// </summary>
        private static void SetKinds(List<Category> kinds, bool show)
        {
            foreach (Category kind in kinds)
                if (TgmConfig.ShowKind.TryGetValue(kind, out ConfigEntry<bool> on) && on.Value != show)
                    on.Value = show;
        }

        /// <summary>
        /// An empty list is not counted as all resources.
        /// </summary>
        private static bool AllResources(List<Category> kinds)
        {
            foreach (Category kind in kinds)
                if (!Categories.IsResource(kind)) return false;
            return kinds.Count > 0;
        }

        // --- Crossed off ------------------------------------------------------------------

        private static int DoneIn(List<Category> kinds)
        {
            // Total crossed-off pins across the kinds.
            int done = 0;
            foreach (Category kind in kinds) done += DoneOf(kind);
            return done;
        }

        /// <summary>
        /// True when any kind with crossed-off pins still draws them.
        /// </summary>
        private static bool GroupDoneShown(List<Category> kinds)
        {
            foreach (Category kind in kinds)
                if (DoneOf(kind) > 0 && DoneShown(kind)) return true;
            return false;
        }

        /// <summary>
        /// Kinds with nothing crossed off are left alone.
        /// </summary>
        private static void SetKindsDone(List<Category> kinds, bool show)
        {
            foreach (Category kind in kinds)
                if (DoneOf(kind) > 0) SetKindDone(kind, show);
        }

        private static int DoneOf(Category kind)
        {
            _done.TryGetValue(kind, out int done);
            return done;
        }

        /// <summary>
        /// Resources ask whether their cleared icons are drawn, kinds that split by type ask their
        /// crossed-off groups, and the rest ask the single group named by the kind's label.
        /// SetKindDone follows the same three cases.
        /// </summary>
        private static bool DoneShown(Category kind)
        {
            if (Categories.IsResource(kind)) return ClearedShown(TypesOf(kind));
            if (CrossedOff.Splits(kind)) return AnyShown(kind);
            return !CrossedOff.IsGroupHidden(Categories.Label(kind));
        }

        private static List<Focus.TypeCount> TypesOf(Category kind) =>
            _types != null && _types.TryGetValue(kind, out List<Focus.TypeCount> types) ? types : Empty;

        /// <summary>
        /// True when any type has a crossed-off pin and its cleared icon is drawn.
        /// </summary>
        private static bool ClearedShown(IEnumerable<Focus.TypeCount> types)
        {
            if (types == null) return false;
            foreach (Focus.TypeCount type in types)
            {
                _doneByIcon.TryGetValue(type.Icon, out int done);
                if (done > 0 && CrossedOff.ClearedDrawn(type.Icon)) return true;
            }
            return false;
        }

        /// <summary>
        /// The kind's cleared icons from CrossedOff, followed by every type icon listed under the
        /// kind.
        /// </summary>
        private static List<string> ClearedIcons(Category kind)
        {
            List<string> icons = CrossedOff.ClearedIconsOf(kind);
            foreach (Focus.TypeCount type in TypesOf(kind)) icons.Add(type.Icon);
            return icons;
        }

        private static void ToggleDone(Category kind) => SetKindDone(kind, !DoneShown(kind));

        private static void SetKindDone(Category kind, bool show)
        {
            if (Categories.IsResource(kind))
            {
                CrossedOff.SetClearedDrawn(ClearedIcons(kind), show);
                return;
            }
            if (CrossedOff.Splits(kind))
            {
                CrossedOff.SetTypesHidden(kind, !show);
                return;
            }
            CrossedOff.SetGroupHidden(Categories.Label(kind), !show);
        }

        // --- Shared building blocks -----------------------------------------------------

        private static void ActionRow(Transform host, float x, float y, Action onClick, Func<string> text, Func<bool> quiet)
        {
            // Every click runs the row's action, restyles the client pins and repaints the whole
            // list. The label's text comes from the text delegate on each Refresh, dimmed while
            // quiet returns true.
            RectTransform row = MenuKit.Row(host, "", true, delegate
            {
                onClick();
                ClientPins.Restyle();
                Refresh();
            });
            Place(row, x, y, RowWidth, RowHeight);

            TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null) label.alignment = TextAlignmentOptions.MidlineLeft;

            _entries.Add(new Entry
            {
                Text = text,
                Quiet = quiet ?? (() => false),
                Label = label
            });
        }

        // One switch row: its icon and label, and the buttons that show on hover or while lit -
        // place by hand, only, ping, and the crossed-off count.
        private static RectTransform SwitchRow(Minimap map, Transform host, float x, float y, float indent, string iconKey, string text,
            Action onClick, Func<bool> shown, Action onPlace = null, Action onOnly = null, Action onLocate = null,
            Func<string> caption = null, Category? placeKind = null, Func<bool> onlyLit = null, Func<bool> pingLit = null,
            Func<bool> placeLit = null, Action onFold = null, Func<bool> foldOpen = null, Func<Color> tint = null,
            Func<int> doneCount = null, Func<bool> doneShown = null, Action doneToggle = null,
            bool gone = false, bool head = false, bool icon = true, string tip = null)
        {
            // The row's click switches, then restyles pins and repaints. onPlace is bound to
            // right-click as well as to the + button.
            RectTransform row = MenuKit.Row(host, "", true, delegate
            {
                onClick();
                ClientPins.Restyle();
                Refresh();
            });
            if (onPlace != null) MenuKit.AlsoOnRightClick(row.gameObject, onPlace);
            Place(row, x, y, RowWidth, RowHeight);

            Entry entry = new Entry { Shown = shown, Caption = caption, Head = head, Tint = tint };
            MenuKit.Tip(row.gameObject, null, tip);

            if (icon)
            {
                // An unknown or null key falls back to the "pin:Icon3" sprite.
                Sprite sprite = (iconKey != null ? IconRegistry.Resolve(map, iconKey) : null)
                    ?? IconRegistry.Resolve(map, "pin:Icon3");

                GameObject picture = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                picture.transform.SetParent(row, false);
                RectTransform at = (RectTransform)picture.transform;
                at.anchorMin = new Vector2(0f, 0.5f);
                at.anchorMax = new Vector2(0f, 0.5f);
                at.pivot = new Vector2(0f, 0.5f);
                at.anchoredPosition = new Vector2(8f + indent, 0f);
                at.sizeDelta = new Vector2(IconSize, IconSize);

                entry.Icon = picture.GetComponent<Image>();
                entry.Icon.sprite = sprite;
                entry.Icon.raycastTarget = false;
                entry.Icon.preserveAspect = true;
            }

            // The fold button takes the + slot, so it is only made for rows with no place action,
            // which are the headings.
            if (onFold != null && onPlace == null)
            {
                GameObject fold = RowIcon(row, MenuKit.Triangle(), 6f, 18f, delegate { onFold(); }, foldOpen,
                    "Open or shut", "Open everything under this heading, or shut it all. Each kind keeps its own triangle.");
                RectTransform face = fold.transform.Find("Glyph") as RectTransform;
                if (face != null && foldOpen != null)
                    _lights.Add(delegate { face.localRotation = Quaternion.Euler(0f, 0f, foldOpen() ? -90f : 0f); });
            }

            // Buttons take fixed slots from the right edge: + at 6, only at 28, ping at 66 and the
            // done count at 92, ending at 144. A missing button still takes its slot, so the
            // buttons line up from row to row.
            bool any = onPlace != null || onOnly != null || onLocate != null || doneToggle != null;
            float right = 6f;
            List<GameObject> group = new List<GameObject>(4);
            List<Func<bool>> lit = new List<Func<bool>>(4);

            if (any)
            {
                if (onPlace != null)
                {
                    // Without a given check, + is lit while placement is armed for this row's kind
                    // with no particular icon.
                    Func<bool> armed = placeLit ?? (() => placeKind.HasValue && ManualPlace.IsArmed(placeKind.Value, null));
                    group.Add(RowButton(row, "+", 15f, right, 18f, onPlace, armed,
                        "Place Manually", "Double-click on the map to place this marker manually"));
                    lit.Add(armed);
                }
                right += 22f;

                if (onOnly != null)
                {
                    // Without a given check, only is lit while the focus is this row's kind.
                    Func<bool> only = onlyLit ?? (() => placeKind.HasValue && Focus.Kind.HasValue && Focus.Kind.Value == placeKind.Value);
                    group.Add(RowButton(row, "only", 11f, right, 34f, delegate
                    {
                        onOnly();
                        Refresh();
                    }, only, "Only", "Hide every other kind of marker"));
                    lit.Add(only);
                }
                right += 38f;

                if (onLocate != null)
                {
                    // Without a given check, ping is lit while Locate points at this row's kind.
                    Func<bool> pointing = pingLit ?? (() => placeKind.HasValue && Locate.Pointing(placeKind.Value));
                    group.Add(RowIcon(row, MenuKit.Ping(), right, 22f, onLocate, pointing,
                        "Ping", "Make every marker of this kind wave"));
                    lit.Add(pointing);
                }
                right += 26f;

                if (doneToggle != null && doneCount != null && doneShown != null)
                {
                    GameObject done = DoneButton(row, 0f, doneCount, doneShown, doneToggle, gone, right);
                    if (done != null)
                    {
                        group.Add(done);
                        // The done button lights up only while counts are hidden, something is
                        // crossed off and it is not drawn, since with counts hidden it has to
                        // signal on its own.
                        lit.Add(() => TgmConfig.ShowCounts != null && !TgmConfig.ShowCounts.Value
                            && doneCount() > 0 && !doneShown());
                    }
                }
                right += 52f;
            }

            // The label is pulled in from the right to clear the buttons. With hidden buttons and
            // no fold button it reaches to 6 from the edge; the hover action below changes that.
            float buttons = right;
            entry.Label = row.GetComponentInChildren<TextMeshProUGUI>();
            if (entry.Label != null)
            {
                entry.Label.text = text;
                entry.Label.alignment = TextAlignmentOptions.MidlineLeft;
                entry.Label.rectTransform.offsetMin = new Vector2(icon ? indent + IconSize + 14f : indent + 8f, 0f);
                entry.Label.rectTransform.offsetMax = new Vector2(group.Count > 0 && onFold == null ? -6f : -buttons, 0f);
                entry.Label.overflowMode = TextOverflowModes.Ellipsis;
            }
            _entries.Add(entry);

            if (group.Count > 0)
            {
                MenuKit.Glow glow = row.gameObject.GetComponent<MenuKit.Glow>() ?? row.gameObject.AddComponent<MenuKit.Glow>();
                TextMeshProUGUI label = entry.Label;
                // The buttons start hidden. The hover action shows each while the row is hovered
                // or the button is lit, and pulls the label in only while any is showing or the
                // row has a fold button.
                foreach (GameObject button in group) button.SetActive(false);

                // The buttons show while the row is hovered or while they are lit, and the
                // label gives way to them only while any is showing.
                _hovers.Add(delegate
                {
                    bool over = glow.Over;
                    bool showing = over;
                    for (int i = 0; i < group.Count; i++)
                    {
                        bool on = over || lit[i]();
                        if (group[i].activeSelf != on) group[i].SetActive(on);
                        if (on) showing = true;
                    }
                    if (label != null)
                        label.rectTransform.offsetMax = new Vector2(showing || onFold != null ? -buttons : -6f, 0f);
                });
            }

            return row;
        }

        // The crossed-off count: on a row as one of its buttons, or on its own in the body.
        private static GameObject DoneButton(RectTransform row, float y, Func<int> count, Func<bool> shownNow, Action toggle, bool gone, float right = 6f)
        {
            // Made only if something is crossed off when the row is built; a count that starts
            // later shows a button only after a rebuild.
            if (count() == 0) return null;

            string tip = gone
                ? "Stop drawing the ones of these that have been used up, keeping the record of them"
                : "Stop drawing the ones you have crossed off, keeping the record of them";
            Func<string> words = () => $"{count()} done";
            Action press = delegate
            {
                toggle();
                ClientPins.Restyle();
                Refresh();
            };

            // On a row it is lit while the crossed-off pins are not drawn, and its text is renewed
            // on each Refresh.
            if (row != null)
            {
                GameObject button = RowButton(row, words(), 11f, right, 52f, press,
                    () => count() > 0 && !shownNow(), gone ? "Used up" : "Finished with", tip);
                TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>();
                if (text != null) _lights.Add(delegate { text.text = words(); });
                return button;
            }

            // The free-standing form sits at x 306, 4 below the line's top, 52 x 18, and repaints
            // text and colours on each Refresh.
            GameObject plate = new GameObject("DoneButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            plate.transform.SetParent(_content, false);
            Place((RectTransform)plate.transform, 306f, y - 4f, 52f, 18f);

            Image back = plate.GetComponent<Image>();
            back.color = MenuKit.ButtonIdle;
            back.raycastTarget = true;

            Button control = plate.GetComponent<Button>();
            control.transition = Selectable.Transition.None;
            control.targetGraphic = back;
            control.onClick.AddListener(delegate { press(); });
            MenuKit.Tip(plate, gone ? "Used up" : "Finished with", tip);

            TextMeshProUGUI word = MenuKit.Text(plate.transform, "Glyph", words(), 11f, MenuKit.GlyphIdle);
            word.alignment = TextAlignmentOptions.Center;
            word.raycastTarget = false;
            RectTransform fill = word.rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;

            _lights.Add(delegate
            {
                bool on = !shownNow();
                word.text = words();
                back.color = on ? MenuKit.ButtonOn : MenuKit.ButtonIdle;
                word.color = on ? MenuKit.GlyphOn : MenuKit.GlyphIdle;
            });
            return plate;
        }

        /// <summary>
        /// Anchored by its right edge at the given distance from the row's right, 18 tall and
        /// vertically centred. Its back turns on while lit returns true; the glyph is named
        /// "Glyph", which SwitchRow looks up to turn the fold triangle.
        /// </summary>
        private static GameObject RowIcon(RectTransform row, Sprite sprite, float right, float width, Action onClick, Func<bool> lit = null, string tipTopic = null, string tip = null)
        {
            GameObject button = new GameObject("RowIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            button.transform.SetParent(row, false);

            RectTransform rect = (RectTransform)button.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-right, 0f);
            rect.sizeDelta = new Vector2(width, 18f);

            Image back = button.GetComponent<Image>();
            back.color = MenuKit.ButtonIdle;
            back.raycastTarget = true;

            Button control = button.GetComponent<Button>();
            control.transition = Selectable.Transition.None;
            control.targetGraphic = back;
            control.onClick.AddListener(delegate { onClick(); });
            MenuKit.Tip(button, tipTopic, tip);

            if (lit != null)
                _lights.Add(delegate { back.color = lit() ? MenuKit.ButtonOn : MenuKit.ButtonIdle; });

            GameObject glyph = new GameObject("Glyph", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            glyph.transform.SetParent(button.transform, false);
            RectTransform face = (RectTransform)glyph.transform;
            face.pivot = new Vector2(0.5f, 0.5f);
            face.anchorMin = face.anchorMax = new Vector2(0.5f, 0.5f);
            face.anchoredPosition = Vector2.zero;
            face.sizeDelta = new Vector2(13f, 13f);

            Image picture = glyph.GetComponent<Image>();
            picture.sprite = sprite;
            picture.preserveAspect = true;
            picture.raycastTarget = false;
            picture.color = new Color(1f, 0.85f, 0.45f, 0.9f);
            return button;
        }

        /// <summary>
        /// Like RowIcon but with a text glyph, whose colour also follows lit.
        /// </summary>
        private static GameObject RowButton(RectTransform row, string glyph, float size, float right, float width, Action onClick, Func<bool> lit = null, string tipTopic = null, string tip = null)
        {
            GameObject button = new GameObject("RowButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            button.transform.SetParent(row, false);

            RectTransform rect = (RectTransform)button.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-right, 0f);
            rect.sizeDelta = new Vector2(width, 18f);

            Image back = button.GetComponent<Image>();
            back.color = MenuKit.ButtonIdle;
            back.raycastTarget = true;

            Button control = button.GetComponent<Button>();
            control.transition = Selectable.Transition.None;
            control.targetGraphic = back;
            control.onClick.AddListener(delegate { onClick(); });
            MenuKit.Tip(button, tipTopic, tip);

            TextMeshProUGUI text = MenuKit.Text(button.transform, "Glyph", glyph, size, MenuKit.GlyphIdle);
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            RectTransform fill = text.rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;

            if (lit != null)
                _lights.Add(delegate
                {
                    bool on = lit();
                    back.color = on ? MenuKit.ButtonOn : MenuKit.ButtonIdle;
                    text.color = on ? MenuKit.GlyphOn : MenuKit.GlyphIdle;
                });
            return button;
        }

        /// <summary>
        /// Placed on the panel at (x, y) with IconSize height. With a lit check it is painted once
        /// now and again on each Refresh; without one it stays in the on colours.
        /// </summary>
        private static void HeadButton(float x, float y, float width, string text, Action press, string tipTopic, string tip, Func<bool> lit = null, Func<string> tipNow = null)
        {
            GameObject button = new GameObject("HeadButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            button.transform.SetParent(_root.transform, false);
            Place((RectTransform)button.transform, x, y, width, IconSize);

            Image back = button.GetComponent<Image>();
            back.color = MenuKit.ButtonOn;
            back.raycastTarget = true;

            Button control = button.GetComponent<Button>();
            control.transition = Selectable.Transition.None;
            control.targetGraphic = back;
            control.onClick.AddListener(delegate { press(); });
            MenuKit.Tip(button, tipTopic, tip);

            TextMeshProUGUI label = MenuKit.Text(button.transform, "Glyph", text, 11f, MenuKit.GlyphOn);
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            RectTransform fill = label.rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;

            if (lit != null)
            {
                Action paint = delegate
                {
                    bool on = lit();
                    back.color = on ? MenuKit.ButtonOn : MenuKit.ButtonIdle;
                    label.color = on ? MenuKit.GlyphOn : MenuKit.GlyphIdle;
                };
                paint();
                _lights.Add(paint);
            }

            // The live tooltip needs the Hint component that MenuKit.Tip may add; without it, or
            // without tipNow, the tooltip stays as built.
            MenuKit.Hint hint = tipNow != null ? button.GetComponent<MenuKit.Hint>() : null;
            if (hint != null)
            {
                hint.Body = tipNow();
                _lights.Add(delegate { hint.Body = tipNow(); });
            }
        }

        /// <summary>
        /// A box mark at x 5 with a tick at x 6.5 and the label from x 22. The tick shows, and the
        /// colours turn on, while the on check returns true, repainted on each Refresh.
        /// </summary>
        private static void CheckBox(float x, float y, float width, string text, Func<bool> on, Action toggle, string tipTopic, string tip)
        {
            GameObject button = new GameObject("CheckBox", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            button.transform.SetParent(_root.transform, false);
            Place((RectTransform)button.transform, x, y, width, IconSize);

            Image back = button.GetComponent<Image>();
            back.color = MenuKit.ButtonIdle;
            back.raycastTarget = true;

            Button control = button.GetComponent<Button>();
            control.transition = Selectable.Transition.None;
            control.targetGraphic = back;
            control.onClick.AddListener(delegate { toggle(); });
            MenuKit.Tip(button, tipTopic, tip);

            Image box = Mark(button.transform, MenuKit.Box(), 13f, 5f);
            Image tick = Mark(button.transform, MenuKit.Check(), 10f, 6.5f);

            TextMeshProUGUI label = MenuKit.Text(button.transform, "Glyph", text, 11f, MenuKit.GlyphIdle);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.raycastTarget = false;
            RectTransform fill = label.rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = new Vector2(22f, 0f);
            fill.offsetMax = Vector2.zero;

            _lights.Add(delegate
            {
                bool checkedNow = on();
                tick.enabled = checkedNow;
                back.color = checkedNow ? MenuKit.ButtonOn : MenuKit.ButtonIdle;
                box.color = checkedNow ? MenuKit.GlyphOn : MenuKit.GlyphIdle;
                label.color = checkedNow ? MenuKit.GlyphOn : MenuKit.GlyphIdle;
            });
        }

        /// <summary>
        /// A square image anchored to the host's left middle at the given inset, not a raycast
        /// target.
        /// </summary>
        private static Image Mark(Transform host, Sprite sprite, float size, float left)
        {
            GameObject mark = new GameObject("Mark", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            mark.transform.SetParent(host, false);
            RectTransform rect = (RectTransform)mark.transform;
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(left, 0f);
            rect.sizeDelta = new Vector2(size, size);

            Image image = mark.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        // The search: typing narrows the map, Enter lists what matches.
        private static void FindBox(float x, float y)
        {
            // The box is 348 wide at x + 8, 2 below the line. Typing narrows the map through
            // Focus.Search and only repaints; Enter also stores the matching types and rebuilds
            // the body into match mode.
            GameObject box = new GameObject("Find", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(TMP_InputField));
            box.transform.SetParent(_root.transform, false);
            Place((RectTransform)box.transform, x + 8f, y - 2f, 348f, IconSize);
            box.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.14f);

            TextMeshProUGUI text = MenuKit.Text(box.transform, "Text", "", 13f, MenuKit.Body);
            text.alignment = TextAlignmentOptions.MidlineLeft;
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(6f, 0f);
            textRect.offsetMax = new Vector2(-6f, 0f);

            TextMeshProUGUI hint = MenuKit.Text(box.transform, "Hint", "find a marker...", 13f, MenuKit.Dim);
            hint.alignment = TextAlignmentOptions.MidlineLeft;
            RectTransform hintRect = hint.rectTransform;
            hintRect.anchorMin = Vector2.zero;
            hintRect.anchorMax = Vector2.one;
            hintRect.offsetMin = new Vector2(6f, 0f);
            hintRect.offsetMax = new Vector2(-6f, 0f);

            _find = box.GetComponent<TMP_InputField>();
            _find.textViewport = (RectTransform)box.transform;
            _find.textComponent = text;
            _find.placeholder = hint;
            _find.lineType = TMP_InputField.LineType.SingleLine;
            _find.customCaretColor = true;
            _find.caretColor = new Color(1f, 0.85f, 0.45f, 1f);
            _find.caretWidth = 2;
            _find.caretBlinkRate = 0.8f;
            _find.selectionColor = new Color(1f, 0.85f, 0.45f, 0.45f);

            _find.onValueChanged.AddListener(delegate (string typed)
            {
                Focus.Search(typed);
                Refresh();
            });
            _find.onSubmit.AddListener(delegate (string typed)
            {
                Focus.Search(typed);
                _results = Focus.Types(typed);
                _rebuildWanted = true;
            });
        }

        // The title.
        private static void Header(string text, float x, float y)
        {
            // The title is 148 wide, ending before the drag strip's edge at 168.
            TextMeshProUGUI title = MenuKit.Text(_root.transform, "Header", text, 15f, MenuKit.Header);
            Place(title.rectTransform, x + 10f, y, 148f, HeaderHeight);
            title.alignment = TextAlignmentOptions.MidlineLeft;
        }

        /// <summary>
        /// Live kinds count all their live objects as shown, or none while the kind or the master
        /// switch is off; other kinds read Recount's tallies.
        /// </summary>
        private static int[] KindCounts(Category kind)
        {
            if (Categories.IsLive(kind))
            {
                int live = kind == Category.Portal ? Portals.Count : Transports.CountOf(kind == Category.Cart);
                return new[] { AllShown && IsShown(kind) ? live : 0, live };
            }
            _counts.TryGetValue(kind, out int total);
            _shown.TryGetValue(kind, out int shown);
            return new[] { shown, total };
        }

        private static string KindLabel(Category kind)
        {
            int[] counts = KindCounts(kind);
            return Named(Categories.Label(kind), counts[0], counts[1]);
        }

        // Counted for the heading that is being built when this is asked -- see _counting.
        private static void Counts(Func<int[]> row)
        {
            // Files the counter under the heading in _counting, making the list for it on first
            // use.
            if (!_rowCounts.TryGetValue(_counting, out List<Func<int[]>> rows))
                _rowCounts[_counting] = rows = new List<Func<int[]>>();
            rows.Add(row);
        }

        /// <summary>
        /// Example: ("label", 3, 7) gives "label (3 of 7)", (7, 7) gives "label (7)", and a total
        /// of 0 or counts switched off give the bare label.
        /// </summary>
        private static string Named(string label, int shown, int total)
        {
            if (TgmConfig.ShowCounts != null && !TgmConfig.ShowCounts.Value) return label;
            if (total <= 0) return label;
            if (shown >= total) return $"{label} ({total})";
            return $"{label} ({shown} of {total})";
        }

        /// <summary>
        /// The vanilla and world pins are recounted and the own marks made ready before the tallies
        /// are cleared and refilled, so every Refresh reads current numbers.
        /// </summary>
        private static void Recount()
        {
            VanillaPins.Recount(Minimap.instance);
            WorldPins.Recount(Minimap.instance);
            OwnMarks.Ensure();

            _counts.Clear();
            _shown.Clear();
            _shownByIcon.Clear();
            _shownByBiome.Clear();
            _done.Clear();
            _doneByIcon.Clear();
            _doneOther.Clear();

            foreach (SharedPin pin in ClientPins.All)
            {
                bool shown = ClientPins.IsShown(pin);
                // A pin with no kind still counts by icon under the kind-less TypeKey; a missing
                // icon is counted as "pin:Icon3".
                Category? kind = ClientPins.KindOf(pin);

                if (kind.HasValue)
                {
                    _counts.TryGetValue(kind.Value, out int counted);
                    _counts[kind.Value] = counted + 1;
                    if (shown)
                    {
                        _shown.TryGetValue(kind.Value, out int lit);
                        _shown[kind.Value] = lit + 1;
                    }
                }

                if (shown)
                {
                    string key = Focus.TypeKey(kind, IconRegistry.Normalize(ClientPins.IconOf(pin)) ?? "pin:Icon3");
                    _shownByIcon.TryGetValue(key, out int byIcon);
                    _shownByIcon[key] = byIcon + 1;

                    // Biome tallies are kept only for kinds that group by biome, and only once
                    // biomes are known.
                    if (kind.HasValue && Categories.GroupsByBiome(kind.Value) && Biomes.Known)
                    {
                        string biomeKey = Biomes.Key(kind.Value, Biomes.Of(pin.Pos));
                        _shownByBiome.TryGetValue(biomeKey, out int byBiome);
                        _shownByBiome[biomeKey] = byBiome + 1;
                    }
                }

                // Only crossed-off pins count toward the done tallies: by group for pins with no
                // kind, by kind and by icon otherwise.
                if (!pin.Checked) continue;

                if (!kind.HasValue)
                {
                    string group = CrossedOff.GroupOf(pin);
                    if (group != null)
                    {
                        _doneOther.TryGetValue(group, out int other);
                        _doneOther[group] = other + 1;
                    }
                }
                else
                {
                    _done.TryGetValue(kind.Value, out int done);
                    _done[kind.Value] = done + 1;
                    string icon = IconRegistry.Normalize(ClientPins.IconOf(pin)) ?? "pin:Icon3";
                    _doneByIcon.TryGetValue(icon, out int doneByIcon);
                    _doneByIcon[icon] = doneByIcon + 1;
                }
            }

            // Lit hand-placed marks count as shown under their kind and icon, as AddPlaceTypes
            // lists them.
            foreach (OwnMarks.Mark mark in OwnMarks.Marks)
            {
                if (string.IsNullOrEmpty(mark.Icon) || !OwnMarks.Lit(mark)) continue;
                string key = Focus.TypeKey(mark.Cat, mark.Icon);
                _shownByIcon.TryGetValue(key, out int shown);
                _shownByIcon[key] = shown + 1;
            }
        }

        // A kind's own types, and the groups it is not recording, folded under its row.
        private static float Unfold(Minimap map, RectTransform row, float y, Category kind)
        {
            // No twisty is added when the kind has nothing to fold, or when its one type reads the
            // same as the kind and no quiet groups exist.
            if (row == null) return y;

            List<Focus.TypeCount> types = null;
            if (_types != null) _types.TryGetValue(kind, out types);
            int count = types == null ? 0 : types.Count;
            List<Catalog.GroupRow> quiet = Quiet(kind);

            if (count + quiet.Count == 0) return y;
            if (quiet.Count == 0 && count == 1 && SaysTheSame(types[0].Label, Categories.Label(kind))) return y;

            Twisty(row, KindIndent, _unfolded.Contains(kind), delegate
            {
                if (!_unfolded.Remove(kind)) _unfolded.Add(kind);
            });
            if (!_unfolded.Contains(kind)) return y;

            // Types are listed first, then the groups not being recorded.
            if (types != null)
                foreach (Focus.TypeCount type in types)
                {
                    TypeRow(map, y, kind, type);
                    y -= RowHeight;
                }

            foreach (Catalog.GroupRow group in quiet)
            {
                QuietRow(map, y, group);
                y -= RowHeight;
            }
            return y;
        }

        // A group that is not being recorded: its switch starts recording it.
        private static void QuietRow(Minimap map, float y, Catalog.GroupRow group)
        {
            // The tooltip explains why the group is quiet: either off until asked for, or switched
            // off.
            string label = group.Label;
            string tip = string.IsNullOrEmpty(group.Why)
                ? "Not recorded. Switch it on to start writing markers for these, or use the + to write one down by hand."
                : group.Why + (group.Tier == Tier.Off
                    ? " Off until asked for; switch it on to start writing markers for these, or use the + for just this one."
                    : " Switched off by you; switch it on to start again, or use the + for just this one.");
            Category kind = group.Cat;
            string icon = string.IsNullOrEmpty(group.Icon) ? Catalog.FallbackIcon(group.Cat) : group.Icon;

            SwitchRow(map, _content, 0f, y, TypeIndent, icon, label,
                delegate
                {
                    // Switching starts or stops recording and says so. The row stays lit while
                    // recording, and drops out of the quiet list at the next build.
                    bool record = !Tiers.Recording(label);
                    Tiers.SetRecording(label, record);
                    TheGreatestMapMod.Message((record ? "Recording " : "No longer recording ") + label, true);
                },
                () => Tiers.Recording(label),
                Categories.PlaceableByHand(group.Cat)
                    ? (Action)delegate
                    {
                        // Arming here is for this group's icon, falling back to the catalog's icon
                        // for the kind.
                        if (ManualPlace.IsArmed(kind, icon)) { ManualPlace.Cancel(); Refresh(); return; }
                        if (!ManualPlace.Arm(map, kind, icon)) return;
                        if (Pinned) { Refresh(); return; }
                        Close();
                    }
                    : null,
                caption: () => label,
                placeLit: () => ManualPlace.IsArmed(kind, icon),
                tip: tip);
        }

        /// <summary>
        /// True when either string is the other one or one of its plurals; an empty or null string
        /// never matches.
        /// </summary>
        private static bool SaysTheSame(string type, string kind)
        {
            if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(kind)) return false;
            return Plural(type, kind) || Plural(kind, type);
        }

        // The two written the way one of their plurals is.
        private static bool Plural(string one, string many)
        {
            // Example: "Box" matches "Boxes" by the "es" rule and "Berry" matches "Berries" by the
            // "y" to "ies" rule, all ignoring case.
            if (string.Equals(one, many, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(one + "s", many, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(one + "es", many, StringComparison.OrdinalIgnoreCase)) return true;
            return one.EndsWith("y", StringComparison.OrdinalIgnoreCase)
                && string.Equals(one.Substring(0, one.Length - 1) + "ies", many, StringComparison.OrdinalIgnoreCase);
        }

        // --- One row ---------------------------------------------------------------------

        private static void Twisty(RectTransform row, float indent, bool open, Action toggle)
        {
            // The plate is invisible but clickable. A click flips the fold and asks for a rebuild;
            // the triangle is turned -90 degrees and drawn brighter when open.
            GameObject twisty = new GameObject("Twisty", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            twisty.transform.SetParent(row, false);
            RectTransform rect = (RectTransform)twisty.transform;

            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(indent - Twist + 2f, 0f);
            rect.sizeDelta = new Vector2(Twist, IconSize);

            Image plate = twisty.GetComponent<Image>();
            plate.color = new Color(1f, 1f, 1f, 0f);
            plate.raycastTarget = true;

            Button button = twisty.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = plate;
            button.onClick.AddListener(delegate
            {
                toggle();
                _rebuildWanted = true;
            });

            GameObject face = new GameObject("Triangle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            face.transform.SetParent(twisty.transform, false);
            RectTransform glyph = (RectTransform)face.transform;
            glyph.pivot = new Vector2(0.5f, 0.5f);
            glyph.anchorMin = glyph.anchorMax = new Vector2(0.5f, 0.5f);
            glyph.anchoredPosition = Vector2.zero;
            glyph.sizeDelta = new Vector2(9f, 9f);
            glyph.localRotation = Quaternion.Euler(0f, 0f, open ? -90f : 0f);

            Image arrow = face.GetComponent<Image>();
            arrow.sprite = MenuKit.Triangle();
            arrow.preserveAspect = true;
            arrow.raycastTarget = false;
            arrow.color = open ? MenuKit.Header : new Color(1f, 0.85f, 0.45f, 0.5f);
        }

        // A type's own row: told apart by its icon, or by its biome where it has one.
        private static void TypeRow(Minimap map, float y, Category kind, Focus.TypeCount type)
        {
            // The row is told apart by biome when the type has one, otherwise by icon; the
            // crossed-off group comes from the kind and icon.
            string group = CrossedOff.GroupFor(kind, type.Icon);
            bool gone = Categories.IsResource(kind);

            bool byBiome = type.Biome != null;
            Heightmap.Biome where = type.Biome ?? Heightmap.Biome.None;

            SwitchRow(map, _content, 0f, y, TypeIndent, type.Icon,
                TypeLabel(type), delegate
                {
                    // Biome rows show when the kind is off or the biome is hidden, and hide
                    // otherwise; placed types flip their own hidden flag; others go through
                    // ToggleType.
                    if (byBiome) SetBiomeShown(kind, where, !IsShown(kind) || TgmConfig.IsBiomeHidden(kind, where));
                    else if (type.Place) TgmConfig.SetPlaceHidden(type.Icon, PlaceLit(kind, type));
                    else ToggleType(kind, type.Icon);
                }, () => byBiome
                    ? AllShown && IsShown(kind) && !TgmConfig.IsBiomeHidden(kind, where)
                    : type.Place ? PlaceLit(kind, type) : AllShown && IsShown(kind) && !TgmConfig.IsIconHidden(type.Icon),
                Categories.PlaceableByHand(kind)
                    ? (Action)delegate
                    {
                        if (ManualPlace.IsArmed(kind, type.Icon)) { ManualPlace.Cancel(); Refresh(); return; }
                        if (!ManualPlace.Arm(map, kind, type.Icon)) return;
                        if (Pinned) { Refresh(); return; }
                        Close();
                    }
                    : null,
                delegate
                {
                    if (byBiome) Focus.SetBiome(kind, where); else Focus.SetIcon(type.Icon);
                },
                delegate
                {
                    if (byBiome) Locate.Biome(kind, where, type.Label);
                    else Locate.Icon(type.Icon, type.Label);
                },
                delegate { return TypeLabel(type); },
                onlyLit: delegate
                {
                    // What a biome row compares is the biome, whatever its icon.
                    return byBiome
                        ? Focus.BiomeKind == kind && Focus.BiomeShown == where
                        : Focus.Icon != null && IconRegistry.SameKey(Focus.Icon, type.Icon);
                },
                pingLit: delegate { return byBiome ? Locate.PointingAt(kind, where) : Locate.PointingAt(type.Icon); },
                placeLit: delegate { return ManualPlace.IsArmed(kind, type.Icon); },
                doneCount: delegate { int n; _doneByIcon.TryGetValue(type.Icon, out n); return n; },
                doneShown: delegate
                {
                    return gone ? CrossedOff.ClearedDrawn(type.Icon) : !CrossedOff.IsGroupHidden(group);
                },
                doneToggle: delegate
                {
                    if (gone) CrossedOff.SetClearedDrawn(new[] { type.Icon }, !CrossedOff.ClearedDrawn(type.Icon));
                    else CrossedOff.SetGroupHidden(group, !CrossedOff.IsGroupHidden(group));
                },
                gone: gone);
        }

        // Whether a placed type's own switch is on, as the user has it.
        private static bool PlaceLit(Category kind, Focus.TypeCount type) =>
            AllShown && IsShown(kind) && !TgmConfig.IsPlaceHidden(type.Icon);

        /// <summary>
        /// Shows the type when its kind is off or its icon is hidden, and hides it otherwise.
        /// </summary>
        private static void ToggleType(Category kind, string icon)
        {
            SetTypeShown(kind, icon, !IsShown(kind) || TgmConfig.IsIconHidden(icon));
        }

        /// <summary>
        /// Example: a hidden kind with types A, B and C, when B is shown, hides A and C by icon,
        /// switches the kind on and unhides B, leaving only B lit. Hiding adds just this icon.
        /// </summary>
        private static void SetTypeShown(Category kind, string icon, bool show)
        {
            bool lit = IsShown(kind) && !TgmConfig.IsIconHidden(icon);
            if (lit == show) return;

            if (!show)
            {
                TgmConfig.AddHiddenIcon(icon);
                return;
            }

            // Showing one type out of a hidden kind does not switch everything else back on:
            // the kind's other types are hidden as the kind itself is switched on.
            if (!IsShown(kind))
            {
                if (_types != null && _types.TryGetValue(kind, out List<Focus.TypeCount> all))
                    foreach (Focus.TypeCount other in all)
                        if (!IconRegistry.SameKey(other.Icon, icon)) TgmConfig.AddHiddenIcon(other.Icon);
                if (TgmConfig.ShowKind.TryGetValue(kind, out ConfigEntry<bool> switchOn)) switchOn.Value = true;
            }

            TgmConfig.RemoveHiddenIcon(icon);
        }

        /// <summary>
        /// Biome types read the biome tally; others read the kind-and-icon tally. The total is the
        /// type's own count.
        /// </summary>
        private static string TypeLabel(Focus.TypeCount type)
        {
            int shown;
            if (type.Biome.HasValue && type.Kind.HasValue)
                _shownByBiome.TryGetValue(Biomes.Key(type.Kind.Value, type.Biome.Value), out shown);
            else
                _shownByIcon.TryGetValue(Focus.TypeKey(type.Kind, type.Icon), out shown);
            return Named(type.Label, shown, type.Count);
        }

        /// <summary>
        /// Works like SetTypeShown: showing one biome of a hidden kind hides the kind's other
        /// biomes before switching the kind on.
        /// </summary>
        private static void SetBiomeShown(Category kind, Heightmap.Biome where, bool show)
        {
            if ((IsShown(kind) && !TgmConfig.IsBiomeHidden(kind, where)) == show) return;

            if (!show)
            {
                TgmConfig.SetBiomeHidden(kind, where, true);
                return;
            }

            // Showing a biome's markers of a hidden kind does not switch the kind's other biomes on.
            if (!IsShown(kind))
            {
                if (_types != null && _types.TryGetValue(kind, out List<Focus.TypeCount> all))
                    foreach (Focus.TypeCount other in all)
                        if (other.Biome != null && other.Biome != where)
                            TgmConfig.SetBiomeHidden(kind, other.Biome.Value, true);
                if (TgmConfig.ShowKind.TryGetValue(kind, out ConfigEntry<bool> switchOn)) switchOn.Value = true;
            }

            TgmConfig.SetBiomeHidden(kind, where, false);
        }

        // --- "Show all" -------------------------------------------------------------------

        // Whether anything that "show all" would put back is currently hidden.
        private static bool AnythingPutBack()
        {
            // True when any switch that show all resets is holding something back.
            if (TgmConfig.ShowAllMarkers != null && !TgmConfig.ShowAllMarkers.Value) return true;
            if (TgmConfig.HiddenKindCount() > 0 || TgmConfig.HiddenIconCount() > 0) return true;
            if (TgmConfig.HiddenPlaceCount() > 0) return true;
            if (ViewPrefs.Count > 0 || CrossedOff.HiddenGroupCount() > 0) return true;
            if (CrossedOff.HiddenClearedCount() > 0 || WorldPins.HiddenCount() > 0) return true;
            return TgmConfig.ShowClearedDeposits != null && !TgmConfig.ShowClearedDeposits.Value;
        }

        /// <summary>
        /// Example: two hidden kinds and one hidden type give "Show everything hidden — 2 kinds, 1
        /// type".
        /// </summary>
        private static string PutBackText()
        {
            List<string> parts = new List<string>(5);
            int kinds = TgmConfig.HiddenKindCount();
            int types = TgmConfig.HiddenIconCount();
            int markers = ViewPrefs.Count;
            int crossed = CrossedOff.HiddenGroupCount() + CrossedOff.HiddenClearedCount();

            if (kinds > 0) parts.Add(kinds == 1 ? "1 kind" : kinds + " kinds");
            if (types > 0) parts.Add(types == 1 ? "1 type" : types + " types");
            if (markers > 0) parts.Add(markers == 1 ? "1 marker" : markers + " markers");
            if (crossed > 0) parts.Add(crossed == 1 ? "1 crossed off" : crossed + " crossed off");

            int landmarks = WorldPins.HiddenCount();
            if (landmarks > 0) parts.Add(landmarks == 1 ? "1 landmark" : landmarks + " landmarks");

            if (TgmConfig.ShowClearedDeposits != null && !TgmConfig.ShowClearedDeposits.Value)
                parts.Add("cleared deposits");

            if (parts.Count != 0) return "Show everything hidden — " + string.Join(", ", parts.ToArray());
            return "Show everything hidden";
        }

        /// <summary>
        /// Lists what PutBack would hide again, if it reports any counts.
        /// </summary>
        private static string PutBackAgainText()
        {
            string counts = PutBack.Counts();
            if (counts.Length != 0) return "Hide again what \"show all\" showed -- " + counts;
            return "Hide again what \"show all\" showed";
        }

        /// <summary>
        /// The configured icon for the kind, or the kind's default when none is set.
        /// </summary>
        private static string IconKeyFor(Category kind) =>
            TgmConfig.CategoryIcon.TryGetValue(kind, out ConfigEntry<string> icon) ? icon.Value : Categories.DefaultIcon(kind);

        /// <summary>
        /// A kind without a switch counts as shown.
        /// </summary>
        private static bool IsShown(Category kind) =>
            !TgmConfig.ShowKind.TryGetValue(kind, out ConfigEntry<bool> on) || on.Value;

        /// <summary>
        /// Anchors to the parent's top-left, so y is zero or negative going down.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(width, height);
        }

        // Every row's light and label is repainted together.
        private static void Refresh()
        {
            // Recounts first so every caption and light reads the same fresh tallies.
            Recount();
            foreach (Action light in _lights) light();
            foreach (Action hover in _hovers) hover();

            foreach (Entry entry in _entries)
            {
                if (entry.Label == null) continue;

                // Action rows take their text from the delegate, in header colour or dim while
                // quiet.
                if (entry.Text != null)
                {
                    entry.Label.text = entry.Text();
                    entry.Label.color = entry.Quiet() ? MenuKit.Dim : MenuKit.Header;
                    continue;
                }

                if (entry.Caption != null) entry.Label.text = entry.Caption();
                // Rows with no lit check count as shown. Unlit rows are dimmed and their icon
                // drops to alpha 0.3 with its tint kept.
                bool shown = entry.Shown == null || entry.Shown();
                entry.Label.color = shown ? (entry.Head ? MenuKit.Header : MenuKit.Body) : MenuKit.Dim;
                if (entry.Icon != null)
                {
                    Color tint = entry.Tint != null ? entry.Tint() : Color.white;
                    entry.Icon.color = shown ? tint : new Color(tint.r, tint.g, tint.b, 0.3f);
                }
            }

            // If show all is in force but something has since been hidden again, the corner mode
            // is dropped so its button goes dark.
            if (Corner.Now == Corner.Mode.ShowAll && AnythingPutBack()) Corner.Forget();
        }

        /// <summary>
        /// Unity destroys the object at the end of the frame, but every reference is dropped now so
        /// nothing touches the old rows. Fold state, scroll and matches are left as they are.
        /// </summary>
        internal static void Close()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _rect = null;
            _viewport = null;
            _content = null;
            _barTrack = null;
            _barHandle = null;
            _contentHeight = 0f;
            _viewportHeight = 0f;
            _wheel = 0f;
            _entries.Clear();
            _lights.Clear();
            _hovers.Clear();
            _find = null;
            _pinImage = null;
            _pinGlow = null;
            _gearImage = null;
            _gearGlow = null;
            // The settings menu hangs off the gear, so it closes with the list, though not when the
            // list is only built again.
            if (!_rebuilding) SettingsMenu.Close();
            _closedFrame = Time.frameCount;
        }

        /// <summary>
        /// Runs each frame the list is open. The list closes when the map leaves its large mode.
        /// </summary>
        internal static void Update()
        {
            if (_root == null) return;

            Minimap map = Minimap.instance;
            if (map == null || map.m_mode != Minimap.MapMode.Large)
            {
                Close();
                return;
            }

            if (_rebuildWanted)
            {
                // The rebuild replaces every row, so nothing else runs this frame.
                Rebuild();
                return;
            }

            ClampToMap();
            PaintPin();
            PaintGear();
            PaintFoldAll();
            SettingsMenu.Update();

            // Example: one wheel notch of 1 moves the scroll up by 3 rows, 78 units, before
            // clamping.
            float wheel = _wheel;
            _wheel = 0f;
            if (Mathf.Abs(wheel) > 0.001f)
            {
                _scroll -= wheel * RowHeight * 3f;
                ClampScroll();
            }

            foreach (Action hover in _hovers) hover();

            // Escape closes the list unless the search box has focus.
            if (ZInput.GetKeyDown(KeyCode.Escape, true) && !Typing)
            {
                Close();
                return;
            }

            // Clicks in the frame of opening and the next one are ignored, so the opening press
            // does not close it at once.
            if (Time.frameCount - _openedFrame <= 1) return;

            // A pinned list ignores any click that misses it.
            if (Pinned) return;
            if (!ZInput.GetMouseButtonDown(0) && !ZInput.GetMouseButtonDown(1)) return;
            if (SettingsMenu.Hovered) return;
            // A left or right press outside the panel closes it, unless the pointer is over the
            // settings menu.
            if (!RectTransformUtility.RectangleContainsScreenPoint(_rect, ZInput.pointerPosition, _camera)) Close();
        }

        /// <summary>
        /// Text and Quiet mark an action row; Shown, Caption, Head and Tint drive a switch row's
        /// label and icon on each Refresh.
        /// </summary>
        private sealed class Entry
        {
            public Func<bool> Shown;
            public Func<string> Text;
            public Func<string> Caption;
            public Func<bool> Quiet;
            public bool Head;
            public TextMeshProUGUI Label;
            public Image Icon;
            public Func<Color> Tint;
        }
    }
}
