/*
 * Builds a settings panel over the large map's view and keeps it in step with the config. Open
 * throws away any earlier panel and stacks headings and rows downward from a running y offset. It
 * then sizes the panel to fit them, places it at the cursor clamped onto the map, and paints every
 * row through Refresh. Pressing a row runs its action, restyles the pins, lays out the kind menu
 * again and repaints every row. All the static state belongs to the one open panel: Close destroys
 * it and clears that state, and Update, when called, closes the panel on Escape, on leaving the
 * large map or on a click outside it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    // The map's settings gathered into a panel on the large map, in the rows, boxes and ticks
    // of the map's own marker list.
    internal static class SettingsMenu
    {
        /// <summary>
        /// Rows span this whole width, and headings sit inside it with a 10-unit inset on each side
        /// (Width - 20).
        /// </summary>
        private const float Width = 260f;
        private const float RowHeight = 26f;
        private const float HeadHeight = 22f;
        /// <summary>
        /// Pad is both the top margin, because building starts at y = -Pad, and the bottom margin,
        /// because the height is -y + Pad.
        /// </summary>
        private const float Pad = 4f;

        /// <summary>
        /// One row's on-check together with the three graphics that Refresh recolours from it.
        /// </summary>
        private sealed class Entry
        {
            public Func<bool> On;
            public TextMeshProUGUI Label;
            public Image Box;
            public Image Tick;
        }

        /// <summary>
        /// Filled by RowAt in build order while Open runs, and emptied by Close, so Refresh only
        /// ever walks the rows of the current panel.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();
        private static GameObject _root;
        private static RectTransform _rect;
        private static Camera _camera;
        /// <summary>
        /// Starts far enough back that the one-frame guard in Update cannot match before a panel
        /// has been opened.
        /// </summary>
        private static int _openedFrame = -10;

        /// <summary>
        /// True exactly while a panel object exists; Open can return without building one, and then
        /// this stays false.
        /// </summary>
        internal static bool IsOpen => _root != null;

        /// <summary>
        /// Uses the camera chosen in Open, so the hit test matches how the panel was placed; a null
        /// camera means plain screen pixels for an overlay canvas.
        /// </summary>
        internal static bool Hovered =>
            _root != null && _rect != null && RectTransformUtility.RectangleContainsScreenPoint(
                _rect, ZInput.pointerPosition, _camera);

        /// <summary>
        /// A second call closes the panel wherever the cursor is, rather than moving it.
        /// </summary>
        internal static void Toggle(Vector2 screenPos)
        {
            if (_root != null) Close();
            else Open(screenPos);
        }

        internal static void Open(Vector2 screenPos)
        {
            // Closing first means a reopen never leaves two panels or stale entries behind.
            Close();
            Minimap minimap = Minimap.instance;
            // Without a minimap or its large view nothing is built and _root stays null.
            if (minimap == null || minimap.m_largeRoot == null) return;
            var view = minimap.m_largeRoot.transform as RectTransform;
            if (view == null) return;

            Image panel = MenuKit.Panel(view, "TGM_SettingsMenu");
            _root = panel.gameObject;
            _rect = panel.rectTransform;
            // Top-left anchored on the panel's own terms: the cursor is the menu's corner, and
            // whatever height the rows come to is simply how far down it hangs.
            _rect.pivot = new Vector2(0f, 1f);
            _rect.anchorMin = _rect.anchorMax = new Vector2(0f, 1f);
            _entries.Clear();

            // y is a negative offset from the panel's top, and each builder returns it lowered by
            // its own height; for example, -4 becomes -26 after the first heading and -52 after
            // the first switch.
            float y = -Pad;
            y = Heading("Counts", y);
            y = Switch(y, () => TgmConfig.ShowCounts, "Show counts",
                "Write how many each heading, kind and type has after its name, and how many of " +
                "those are drawn where the two differ. The count of what you are finished with " +
                "keeps its button either way, that one being the switch for them as well as the " +
                "number.");
            y = Heading("Grouping", y);
            y = Switch(y, () => TgmConfig.SplitPlantsByFarming, "Split plants by farming",
                "Stand two rows in place of the five plant kinds -- Farm and Gather. What you can " +
                "plant you only have to find once, so those are worth folding away; what you cannot " +
                "plant you have to go out and gather again, which is what a map is for. Ore is a row " +
                "of its own either way.");
            y = Switch(y, () => TgmConfig.ShowNotRecording, "Show what you are not recording",
                "Add a row for each group of things this mod knows about and is not writing markers " +
                "for -- the Black Forest ruins, the swamp's buildings, the volture nests -- so you " +
                "can see what they are and switch any of them on, or place one by hand with the +. " +
                "The rows sit under the kind they belong to and are dim, like everything else in " +
                "here that is not on your map. Turning one on also fills in the ones you have walked " +
                "past recently, so changing your mind costs nothing.");
            y = Heading("The Map's Own Buttons", y);
            y = Switch(y, () => TgmConfig.HideVanillaControls, "Hide vanilla controls",
                "Take the game's row of pin buttons off the large map. This list covers every one " +
                "of them now: a row for each icon pressing the same switch its button does, a " +
                "place-by-hand button on the five you can drop, and a line at the foot of this " +
                "list for pinging out loud. Nothing else of the map's is touched, and nothing is " +
                "hidden while the marker button is off, that being the way in here.");
            y = Switch(y, () => TgmConfig.PingRow, "Ping row",
                "Keep the line at the foot of the marker list that arms the game's ping, which " +
                "stands in for the ping button hidden above. Turn it off if you ping by " +
                "middle-clicking the map: that gesture is the game's own and this mod never touched " +
                "it, so the row is a second way to something you have. Only ever drawn while the " +
                "game's buttons are hidden.");
            y = Heading("Marker Order", y);
            // The three order rows act as radio buttons: each one is ticked only while the
            // configured order equals its own value.
            y = Order(y, TypeOrder.Progression, "Progression",
                "The order the catalog lists them in, which is the order you meet them: a dandelion " +
                "before a thistle, copper before silver. Reorder a Catalog line and these follow it.");
            y = Order(y, TypeOrder.MostFirst, "Most first", "The commonest at the top, which is what this list did before there was a choice");
            y = Order(y, TypeOrder.AToZ, "A to Z", "By name");

            y = Heading("The Whole Map", y);
            // Ticked while markers are hidden, that is while ShowAllMarkers exists and is false;
            // pressing hands the change to MarkerToggle rather than flipping a config value here.
            y = Row(y, "Hide your markers",
                "Take every marker that is there because of you off the map at once: this mod's recorded markers, the pins you placed by hand, your death markers and your " +
                "bed. What the game pins for the world stays -- boss altars, traders, Hildir's quests, the center of the world -- and so do players, pings and " +
                "shouts. It is not one of the switches in the marker list but an override of all of them: turning it back off leaves every switch in that list exactly as it was. " +
                "The same switch as \"hide all\" in the list's title strip, and as a right-click on the map's pin button.",
                () => TgmConfig.ShowAllMarkers != null && !TgmConfig.ShowAllMarkers.Value,
                MarkerToggle.ToggleAll);

            y = Row(y, "Show erased markers",
                "Draw the markers somebody has erased, so you can see what went and put it back. For finding out why a marker is not where you left it " +
                "rather than for reading the map.",
                () => Erasures.On, Erasures.Toggle);

            y = Switch(y, () => TgmConfig.ThinMarkers, "Thin overlapping markers",
                "Where markers of one kind are drawn on top of each other -- the same berry bush forty times over one meadow -- draw one of them and hold the rest back until " +
                "you zoom in. Only ever markers whose pictures are touching, so nothing with a gap around it goes, and never a marker near you, one you have " +
                "just recorded or one you asked for by name. Drawing a crowded map is the slowest thing it does, so this is also what makes the full map quick. tgm_status says what " +
                "it is doing.");

            y = Heading("What the Game Marks Itself", y);
            y = Switch(y, () => TgmConfig.CustomBossMarkers, "Custom boss markers",
                "Draw this mod's marker for a boss altar instead of the game's pin. Off, the game's pin stands alone; the altars are recorded and shared either way");
            y = Switch(y, () => TgmConfig.CustomHildirMarkers, "Custom Hildir markers",
                "Draw this mod's markers for the three places Hildir sends you instead of the game's. Nothing is recorded for her errands either way");

            y = Heading("Labels", y);
            y = Switch(y, () => TgmConfig.ShowMarkerLabels, "Marker labels",
                "Write a marker's label beside it, where it has one");
            y = Switch(y, () => TgmConfig.ShowPortalLabels, "Portal names",
                "Write a portal's tag beside it on the map");
            y = Switch(y, () => TgmConfig.ShowBossLabels, "Boss names",
                "Write a boss altar's name beside it, as the game does when you find one");

            y = Heading("Troubleshooting", y);
            y = Switch(y, () => TgmConfig.ShowPrefabNames, "Prefab names in tooltips",
                "Add a line to a marker's tooltip with the game's own name for the thing and the icon key it wears. Handy when a marker draws the wrong picture; noise the " +
                "rest of the time");

            // Eight headings (176) and seventeen rows (442) bring y down to -622, so the height
            // comes to 626.
            float height = -y + Pad;
            _rect.sizeDelta = new Vector2(Width, height);

            var canvas = view.GetComponentInParent<Canvas>();
            // RectTransformUtility takes a null camera for an overlay canvas, and the root
            // canvas's world camera otherwise.
            _camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;

            // Where the cursor is, clamped onto the map: a panel opened at the right-hand edge
            // would otherwise open off that edge.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(view, screenPos, _camera, out var local);
            var bounds = view.rect;
            // px and py are measured from the view's top-left corner in local units, with py
            // counting downward.
            float px = local.x - bounds.xMin, py = bounds.yMax - local.y;
            // For a view 1000 wide and a cursor at px 900, 900 + 260 passes the edge, so px
            // becomes 740; Max keeps the left edge on the map when the view is narrower than the
            // panel.
            if (px + Width > bounds.width) px = Mathf.Max(0f, bounds.width - Width);
            if (py + height > bounds.height) py = Mathf.Max(0f, bounds.height - height);
            // The y value is negated because the panel is anchored top-left, where going down is
            // negative.
            _rect.anchoredPosition = new Vector2(px, -py);
            // Becoming the last sibling draws the panel above the view's other children.
            _root.transform.SetAsLastSibling();
            _openedFrame = Time.frameCount;
            Refresh();
        }

        private static float Heading(string text, float y)
        {
            var label = MenuKit.Text(_root.transform, "Heading", text, 13f, MenuKit.Header);
            // Headings are inset 10 from the left and are 20 narrower than the panel.
            Place(label.rectTransform, 10f, y, Width - 20f, HeadHeight);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            return y - HeadHeight;
        }

        /// <summary>
        /// Its press sets the order and lays the kind menu out; the wrapper in RowAt then lays it
        /// out a second time and repaints every row, which clears the ticks on the other orders.
        /// </summary>
        private static float Order(float y, TypeOrder order, string text, string tip)
        {
            RowAt(y, text, tip,
                () => TgmConfig.TypeRowOrder != null && TgmConfig.TypeRowOrder.Value == order,
                () =>
                {
                    // If the config entry is missing, the press only lays the menu out again.
                    if (TgmConfig.TypeRowOrder != null) TgmConfig.TypeRowOrder.Value = order;
                    KindMenu.Relayout();
                });
            return y - RowHeight;
        }

        /// <summary>
        /// The entry is fetched on every check and press rather than once, so the row always reads
        /// the current value; a missing entry shows as ticked and its press does nothing.
        /// </summary>
        private static float Switch(float y, Func<ConfigEntry<bool>> entry, string text, string tip)
        {
            Row(y, text, tip,
                () =>
                {
                    ConfigEntry<bool> e = entry();
                    return e == null || e.Value;
                },
                () =>
                {
                    ConfigEntry<bool> e = entry();
                    if (e != null) e.Value = !e.Value;
                });
            return y - RowHeight;
        }

        private static float Row(float y, string text, string tip, Func<bool> on, Action press)
        {
            RowAt(y, text, tip, on, press);
            return y - RowHeight;
        }

        // The marker list's row with a box and tick, its label set to the given text.
        private static void RowAt(float y, string text, string tip, Func<bool> on, Action press)
        {
            // Every row is refreshed, not just this one, because choosing one order clears the
            // tick on the others; the marker list is built again, as a setting may change it.
            RectTransform row = MenuKit.Row(_root.transform, "", true, () =>
            {
                // The press comes first so that Restyle, Relayout and Refresh all see the new
                // value.
                press();
                ClientPins.Restyle();
                KindMenu.Relayout();
                Refresh();
            });
            Place(row, 0f, y, Width, RowHeight);
            MenuKit.Tip(row.gameObject, null, tip);

            // The tick is drawn over the box, with its 11-unit square starting 1.5 further right
            // than the 14-unit box. Neither mark takes raycasts, so clicks on them reach the row.
            Image box = Mark(row, MenuKit.Box(), 14f, 14f);
            Image tick = Mark(row, MenuKit.Check(), 11f, 15.5f);
            // If MenuKit.Row supplies no text component, the row still works without a label and
            // its Entry holds a null label.
            var label = row.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
            {
                label.text = text;
                label.alignment = TextAlignmentOptions.MidlineLeft;
                // The 38-unit left offset keeps the text clear of the box, which ends at 28.
                label.rectTransform.offsetMin = new Vector2(38f, 0f);
            }
            _entries.Add(new Entry { On = on, Label = label, Box = box, Tick = tick });
        }

        private static Image Mark(RectTransform row, Sprite sprite, float size, float left)
        {
            // Pivot and anchors on the left middle make "left" the gap from the row's left edge to
            // the mark's left edge, centred vertically.
            var go = new GameObject("Mark", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(row, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(left, 0f);
            rt.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        private static void Place(RectTransform rt, float x, float y, float width, float height)
        {
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(width, height);
        }

        private static void Refresh()
        {
            foreach (Entry entry in _entries)
            {
                // A row with no on-check counts as on.
                bool on = entry.On == null || entry.On();
                if (entry.Tick != null) entry.Tick.enabled = on;
                // Rows that are off get a translucent amber box in place of the header colour.
                if (entry.Box != null) entry.Box.color = on ? MenuKit.Header : new Color(1f, 0.85f, 0.45f, 0.4f);
                if (entry.Label != null) entry.Label.color = on ? MenuKit.Body : MenuKit.Dim;
            }
        }

        internal static void Close()
        {
            // Unity's Destroy is deferred to the end of the frame, but it takes every row with it,
            // since they are children of the panel.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // The references are cleared at once so that IsOpen and Hovered read false
            // immediately, without waiting for the deferred destroy.
            _root = null;
            _rect = null;
            _entries.Clear();
        }

        // Escape, leaving the large map, or a click outside the panel closes it.
        internal static void Update()
        {
            if (_root == null) return;
            Minimap minimap = Minimap.instance;
            // Leaving the large map, or losing the minimap, closes the panel before any input is
            // looked at.
            if (minimap == null || minimap.m_mode != Minimap.MapMode.Large)
            {
                Close();
                return;
            }
            // Returning after Escape keeps that frame from also handling a click.
            if (ZInput.GetKeyDown(KeyCode.Escape, true)) { Close(); return; }
            // The click that opened the panel is not the one that closes it.
            if (Time.frameCount - _openedFrame <= 1) return;
            // Either mouse button closes the panel from outside it; clicks inside go through to
            // the rows.
            if (ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1))
            {
                if (!RectTransformUtility.RectangleContainsScreenPoint(_rect, ZInput.pointerPosition, _camera))
                    Close();
            }
        }
    }
}
