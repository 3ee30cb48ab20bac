/*
 * Plays the large map's marker UI as a player would, through EngineHost key presses, clicks,
 * hovers, drags, typing and scrolling. It checks the outcome in ClientPins, Focus, TgmConfig, the
 * console output and the UI tree under Minimap.instance.m_largeRoot. Most tests start from
 * World(), which boots a game with six markers and takes the map out with M. Helpers find panels,
 * rows and buttons by object name and by label. Every input is followed by Boot.Frames before
 * anything is read, and Press bundles a click with two frames.
 */
using System.Collections.Generic;
using System.Linq;
using TheGreatestMap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The large map's panels and buttons, clicked and typed into as a player does: the marker
    // list behind the map's button, its settings, a marker's own menu and the pause.
    public class MapUiTests
    {
        /// <summary>
        /// Markers run along x on the line z = 40, each with source "test" and an empty name. The
        /// done flag is the one pins[4] carries, which the "1 done" button hides and shows.
        /// </summary>
        private static SharedPin Mark(string icon, Category kind, float x, bool done = false) =>
            ClientPins.CreateShared("", new Vector3(x, 0f, 40f), icon, kind.ToString(), true, done, "test");

        // A copper, a silver and two tin deposits, a tin deposit mined out and one trader, on the
        // large map the player has taken out.
        private static List<SharedPin> World()
        {
            Boot.Game();
            foreach (string item in new[] { "CopperOre", "SilverOre", "TinOre", "Coins" }) GameHost.Item(item);
            // Tests rely on this order by index: [0] copper at x = 0, [1] silver at 50, [2] and
            // [3] tin at 100 and 110, [4] mined-out tin at 150 and [5] the trader at 300. That
            // makes five ore markers and one trader.
            var pins = new List<SharedPin> { Mark("item:CopperOre", Category.Ore, 0f), Mark("item:SilverOre", Category.Ore, 50f),
                Mark("item:TinOre", Category.Ore, 100f), Mark("item:TinOre", Category.Ore, 110f),
                Mark("item:TinOre", Category.Ore, 150f, true), Mark("item:Coins", Category.Trader, 300f) };
            // M takes the large map out, and two frames pass before anything under m_largeRoot is
            // looked up.
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames(2);
            return pins;
        }

        /// <summary>
        /// Counts how many of the given markers ClientPins shows, so a count of 6 after World()
        /// means nothing is hidden.
        /// </summary>
        private static int Shown(IEnumerable<SharedPin> pins) => pins.Count(ClientPins.IsShown);
        private static Transform Large => Minimap.instance.m_largeRoot.transform;
        private static Transform List => Large.Find("TGM_KindMenu");
        private static GameObject MapImage => Minimap.instance.m_mapImageLarge.gameObject;

        private static void Press(GameObject control, int button = 0)
        {
            EngineHost.Click(control, button);
            Boot.Frames(2);
        }

        private static void OpenList()
        {
            // EngineHost builds each pointer event from Input.mousePosition, so the mouse is
            // placed before the press.
            EngineHost.SetMouse(new Vector3(400f, 800f, 0f));
            Press(Large.Find("TGM_MarkerButton").gameObject);
        }

        /// <summary>
        /// A row without a Label child reads as an empty string, so it never matches a non-empty
        /// prefix in Row.
        /// </summary>
        private static string Label(GameObject row) => row.transform.Find("Label")?.GetComponent<TextMeshProUGUI>().text ?? "";
        private static IEnumerable<GameObject> Rows(Transform panel) =>
            panel.GetComponentsInChildren<Button>().Select(b => b.gameObject).Where(g => g.name == "Row");
        /// <summary>
        /// Matches by prefix, so "Tin Ore" finds the row shown as "Tin Ore (3)". First throws when
        /// no row matches, which fails the test. When no panel is given, the marker list is
        /// searched.
        /// </summary>
        private static GameObject Row(string label, Transform panel = null) => Rows(panel ?? List).First(r => Label(r).StartsWith(label));
        private static List<string> Labels() => Rows(List).Select(Label).ToList();

        // A button on a row, shown while the pointer rests on the row: by its words or its picture.
        private static GameObject On(string row, string face)
        {
            // The row's buttons are searched for after a hover and one frame. A button's face is
            // the text of its Glyph child, or the name of its Image sprite when the Glyph has no
            // TextMeshProUGUI, as with "TGM_Ping".
            EngineHost.Hover(Row(row), true);
            Boot.Frames();
            return Row(row).GetComponentsInChildren<Button>().Select(b => b.gameObject).First(b => b.transform.Find("Glyph") is Transform g
                && (g.GetComponent<TextMeshProUGUI>()?.text ?? g.GetComponent<Image>().sprite.name) == face);
        }

        private static GameObject Head(string words) =>
            List.GetComponentsInChildren<Button>().First(b => b.name == "HeadButton" && b.GetComponentInChildren<TextMeshProUGUI>().text == words).gameObject;

        private static string Said(System.Action act)
        {
            // Returns only what Boot.Output received while act ran: the writer's length is noted
            // first and the text is cut from there.
            int from = Boot.Output.GetStringBuilder().Length;
            act();
            return Boot.Output.ToString().Substring(from);
        }

        private static TMP_InputField NameInput => Large.GetComponentsInChildren<TMP_InputField>().First(f => f.name == "PinNameInput");

        // "+" on the deposits in the open list, then a double-click on the map and a name for the pin.
        private static void PlaceDeposit(string name)
        {
            // The two clicks on the map image, with one frame between them, make the double-click.
            // Pointer events read Input.mousePosition, so the mouse is moved first.
            Press(On("Deposits", "+"));
            EngineHost.SetMouse(new Vector3(1200f, 300f, 0f));
            EngineHost.Click(MapImage);
            Boot.Frames();
            EngineHost.Click(MapImage);
            EngineHost.Type(NameInput, name);
            EngineHost.Submit(NameInput);
            Boot.Frames(2);
        }

        [Fact]
        public void TheListsSwitchesOnlyPingDoneFoldAndPlaceByHand()
        {
            List<SharedPin> pins = World();
            // Shows the game's own boss pin for Eikthyr, and a three-second frame passes before
            // the list opens. The Boss Altars group counts this pin later in the test.
            Minimap.instance.DiscoverLocation(new Vector3(300f, 0f, -200f), Minimap.PinType.Boss, "Eikthyr", true);
            EngineHost.Frame(3f);
            OpenList();
            Assert.True(KindMenu.IsOpen);

            // A press on the Deposits row hides the five ore markers, leaving only the trader. A
            // second press shows all six again.
            Press(Row("Deposits"));
            Assert.Equal(1, Shown(pins));
            Press(Row("Deposits"));
            Assert.Equal(6, Shown(pins));

            // The row's "only" button narrows the map to deposits, so 5 of 6 are shown. Pressing
            // the "Only Deposits" row turns focus off and shows all six.
            Press(On("Deposits", "only"));
            Assert.Equal(5, Shown(pins));
            Press(Row("Only Deposits"));
            Assert.False(Focus.On);
            Assert.Equal(6, Shown(pins));

            // The deposits wave, the trader does not, and the player is told how many and where.
            Assert.Contains("[Center] 5 markers: Deposits - nearest 40 m N.", Said(() => Press(On("Deposits", "TGM_Ping"))));
            // The four unmined deposits are scaled above 1 as they wave, while the trader stays at
            // scale 1.
            Assert.All(pins.Take(4), p => Assert.True(ClientPins.PinDataFor(p.Key).m_uiElement.localScale.x > 1f));
            Assert.Equal(1f, ClientPins.PinDataFor(pins[5].Key).m_uiElement.localScale.x);

            // The "1 done" button hides the one mined-out tin marker, pins[4]. Pressed again, it
            // shows that marker.
            Press(On("Deposits", "1 done"));
            Assert.False(ClientPins.IsShown(pins[4]));
            Press(On("Deposits", "1 done"));
            Assert.True(ClientPins.IsShown(pins[4]));

            // Folding Resources with its twisty takes the Deposits row out of the list. The second
            // press unfolds it.
            Press(Row("Resources").transform.Find("Twisty").gameObject);
            Assert.DoesNotContain(Labels(), l => l.StartsWith("Deposits"));
            Press(Row("Resources").transform.Find("Twisty").gameObject);
            // The boss altar the game marks is lit, and its row counts it so after the list repaints.
            Press(Row("Boss Altars").transform.Find("Twisty").gameObject);
            Assert.Equal("Eikthyr (1)", Label(Row("Eikthyr")));

            // "+" arms the deposit and puts the list away; the next double-click places one, named.
            PlaceDeposit("Big tin");
            Assert.False(KindMenu.IsOpen);
            // The six markers from World() plus the one placed by hand make seven. The new one is
            // not auto-made and counts as ore.
            Assert.Equal(7, ClientPins.Count);
            Assert.Contains(ClientPins.All, p => p.Name == "Big tin" && !p.Auto && ClientPins.KindOf(p) == Category.Ore);
            // The game's own pin gave way to the marker.
            ClientPins.StrayPins(out int stray, out int _);
            Assert.Equal(0, stray);
        }

        [Fact]
        public void TheFindBoxNarrowsListsMatchesAndSaysWhenNothingIsFound()
        {
            List<SharedPin> pins = World();
            OpenList();
            TMP_InputField find = List.GetComponentInChildren<TMP_InputField>();
            Assert.True(Keys.CanTakeInput());
            // Typing into the find box takes key input away from the game until Submit hands it
            // back. The filter applies while letters are typed, before any submit: "tin" leaves
            // the two tin deposits and the mined-out one.
            EngineHost.Type(find, "tin");
            Assert.False(Keys.CanTakeInput());
            Assert.Equal(3, Shown(pins));
            EngineHost.Submit(find);
            Boot.Frames(2);
            Assert.True(Keys.CanTakeInput());
            Assert.Equal(new[] { "Only \"tin\" — 3 of 6, click for all", "Back to the kinds", "Tin Ore (3)" }, Labels());

            find = List.GetComponentInChildren<TMP_InputField>();
            EngineHost.Type(find, "zzz");
            EngineHost.Submit(find);
            Boot.Frames(2);
            // A search with no match hides every marker and puts a notice in the list. "Back to
            // the kinds" restores all six.
            Assert.Equal(0, Shown(pins));
            Assert.Contains("Nothing on the map matches.", List.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));
            Press(Row("Back to the kinds"));
            Assert.Equal(6, Shown(pins));

            // The console's find, nothing typed and nothing matched.
            Assert.Contains("Nothing to find", Said(() => Console.instance.TryRunCommand("tgm_find")));
            Assert.Contains("Nothing on the map matches \"zzz\"", Said(() => Console.instance.TryRunCommand("tgm_find zzz")));
            // A game started anew forgets what the last one's map was narrowed to.
            Boot.Game();
            Assert.False(Focus.On);
        }

        [Fact]
        public void HideAllAndShowAllAndTheMapButtonsRightClick()
        {
            List<SharedPin> pins = World();
            OpenList();
            // "hide all" works as a toggle: the first press hides all six, and the second brings
            // them back.
            Press(Head("hide all"));
            Assert.Equal(0, Shown(pins));
            Press(Head("hide all"));
            Assert.Equal(6, Shown(pins));

            // "show all" lifts a hidden kind; pressed again, the hiding comes back.
            Press(Row("Deposits"));
            Press(Head("show all"));
            Assert.Equal(6, Shown(pins));
            Press(Head("show all"));
            Assert.Equal(1, Shown(pins));
            // Deposits is shown again so that the right-click test starts from all six.
            Press(Row("Deposits"));

            GameObject button = Large.Find("TGM_MarkerButton").gameObject;
            // A right-click on the map's marker button sets Corner to HideAll, hiding every
            // marker. A second right-click shows all six.
            Press(button, 1);
            Assert.Equal(0, Shown(pins));
            Assert.Equal(Corner.Mode.HideAll, Corner.Now);
            Press(button, 1);
            Assert.Equal(6, Shown(pins));
        }

        [Fact]
        public void SettingsTicksAndOrdersThenAPinnedListKeepsItsPlaceAndEscapeClosesBoth()
        {
            World();
            OpenList();
            // Deposits is unfolded first, so its three kind rows appear in the list for Ores() to
            // read.
            Press(Row("Deposits").transform.Find("Twisty").gameObject);
            Press(List.Find("Gear").gameObject);
            Transform settings = Large.Find("TGM_SettingsMenu");
            // Takes the three labels right after the Deposits row, which are one row each for
            // copper, silver and tin.
            List<string> Ores() => Labels().SkipWhile(l => !l.StartsWith("Deposits")).Skip(1).Take(3).ToList();
            Assert.Equal(new[] { "Copper Ore (1)", "Silver Ore (1)", "Tin Ore (3)" }, Ores());

            // Turning Show counts off drops the count from the group row, leaving a plain
            // "Deposits". It is turned back on before the order checks, whose labels carry counts.
            Press(Row("Show counts", settings));
            Assert.False(TgmConfig.ShowCounts.Value);
            Assert.Contains("Deposits", Labels());
            Press(Row("Show counts", settings));
            // Most first puts tin, with three markers, ahead of the two single ores. A to Z then
            // restores alphabetical order.
            Press(Row("Most first", settings));
            Assert.Equal(TypeOrder.MostFirst, TgmConfig.TypeRowOrder.Value);
            Assert.StartsWith("Tin Ore", Ores()[0]);
            Press(Row("A to Z", settings));
            Assert.Equal(new[] { "Copper Ore (1)", "Silver Ore (1)", "Tin Ore (3)" }, Ores());
            Press(Row("Deposits").transform.Find("Twisty").gameObject);

            // Pinned and dragged, the list comes back where it was left when the map comes out again.
            Press(List.Find("Pin").gameObject);
            // The list is pinned, then dragged by its Mover by (100, -50), and its
            // anchoredPosition moves by exactly that delta. After the map is put away and taken
            // out again with M, the list comes back within 0.01 of that spot.
            Vector2 was = ((RectTransform)List).anchoredPosition;
            EngineHost.Drag(List.Find("Mover").gameObject, new Vector2(100f, -50f));
            Vector2 moved = ((RectTransform)List).anchoredPosition;
            Assert.Equal(was + new Vector2(100f, -50f), moved);
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames(2);
            Assert.False(KindMenu.IsOpen);
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames(2);
            Assert.True((moved - ((RectTransform)List).anchoredPosition).magnitude < 0.01f);

            // Escape, pressed while the settings are open, closes both the settings and the list.
            Press(List.Find("Gear").gameObject);
            Assert.True(SettingsMenu.IsOpen);
            EngineHost.PressKey(KeyCode.Escape);
            Boot.Frames(2);
            Assert.False(KindMenu.IsOpen);
            Assert.False(SettingsMenu.IsOpen);
        }

        [Fact]
        public void TheWheelScrollsALongListAndZoomsTheMapElsewhere()
        {
            Boot.Game();
            // Makes forty ore markers, Ore0 to Ore39, 10 apart along x, so that filtering by "ore"
            // gives a list long enough to scroll.
            for (int i = 0; i < 40; i++) Mark("item:Ore" + i, Category.Ore, 10f * i);
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames(2);
            OpenList();
            EngineHost.Type(List.GetComponentInChildren<TMP_InputField>(), "ore");
            EngineHost.Submit(List.GetComponentInChildren<TMP_InputField>());
            Boot.Frames(2);
            RectTransform body = (RectTransform)List.Find("Viewport/Content");
            // The map's uvRect is kept so the test can tell whether the wheel zoomed the map.
            Rect zoom = Minimap.instance.m_mapImageLarge.uvRect;

            // Over the list at (500, 700), one wheel notch scrolls the list content to 78 and
            // leaves the map's zoom alone. At (1800, 100), the same notch leaves the list at 78
            // and changes the zoom.
            EngineHost.SetMouse(new Vector3(500f, 700f, 0f));
            EngineHost.Scroll(-1f);
            Boot.Frames(2);
            Assert.Equal(78f, body.anchoredPosition.y);
            Assert.Equal(zoom, Minimap.instance.m_mapImageLarge.uvRect);

            EngineHost.SetMouse(new Vector3(1800f, 100f, 0f));
            EngineHost.Scroll(-1f);
            Boot.Frames(2);
            Assert.Equal(78f, body.anchoredPosition.y);
            Assert.NotEqual(zoom, Minimap.instance.m_mapImageLarge.uvRect);
        }

        private static void RightClick(SharedPin pin)
        {
            // With a null camera, RectTransformUtility returns the x and y of the world point, and
            // these serve as the screen point over the marker's map icon. The right-click then
            // lands on the map image.
            EngineHost.SetMouse(RectTransformUtility.WorldToScreenPoint(null, ClientPins.PinDataFor(pin.Key).m_uiElement.position));
            Press(MapImage, 1);
        }

        private static Transform Menu() => Large.Find("TGM_MarkerMenu");

        [Fact]
        public void RightClickOnAMarkerOpensItsMenuAndShiftErasesOnlyWhereAllowed()
        {
            List<SharedPin> pins = World();

            RightClick(pins[0]);
            // Rename in the marker's menu opens the name field, and the name typed and submitted
            // becomes the marker's Name.
            Press(Row("Rename", Menu()));
            EngineHost.Type(NameInput, "First copper");
            EngineHost.Submit(NameInput);
            Boot.Frames();
            Assert.True(ClientPins.TryGet(pins[0].Key, out SharedPin renamed));
            Assert.Equal("First copper", renamed.Name);

            // Shift stays held until it is released near the end. With erasing disallowed, the
            // menu offers no Erase row and a Shift right-click removes nothing.
            EngineHost.HoldKey(KeyCode.LeftShift, true);
            TgmConfig.AllowErasingMarkers.Value = false;
            RightClick(pins[1]);
            Assert.DoesNotContain(Rows(Menu()), r => Label(r).StartsWith("Erase"));
            Assert.Equal(6, ClientPins.Count);
            // A right-click on another marker gives that one's menu in place of the open one.
            RightClick(pins[0]);
            Assert.Equal("First copper", Menu().Find("Header").GetComponent<TextMeshProUGUI>().text);

            // Shown by the game rather than taken out, the map may not be written on.
            TgmConfig.AllowErasingMarkers.Value = true;
            TgmConfig.RequireMapOutToEdit.Value = true;
            // M puts the map away, and DiscoverLocation then brings it up as the game shows it,
            // without the menu. Under RequireMapOutToEdit, a right-click with Shift still held
            // opens the menu but erases nothing.
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames();
            Minimap.instance.DiscoverLocation(new Vector3(-300f, 0f, 100f), Minimap.PinType.Boss, "Eikthyr", true);
            Boot.Frames();
            Assert.Null(Menu());
            RightClick(pins[1]);
            Assert.NotNull(Menu());
            Assert.Equal(6, ClientPins.Count);

            // Put away and taken out, the map takes the menu with it, and Shift erases.
            EngineHost.PressKey(KeyCode.Escape);
            Boot.Frames();
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames();
            Assert.Null(Menu());
            // The erase happens within RightClick's frames, before Shift is released. It leaves
            // one marker fewer, and pins[1]'s key is no longer held.
            RightClick(pins[1]);
            EngineHost.HoldKey(KeyCode.LeftShift, false);
            Assert.Equal(5, ClientPins.Count);
            Assert.False(ClientPins.Holds(pins[1].Key));
        }

        // A rename given up with Escape leaves the marker as it was, and the next pin placed by
        // hand becomes a marker of its own with the name typed for it.
        [Fact]
        public void AnEscapedRenameLeavesTheMarkerAndTheNextPinPlacedIsItsOwn()
        {
            List<SharedPin> pins = World();
            // The rename is begun and then given up with Escape, so the typed "Not this" never
            // reaches the marker, whose name stays empty.
            RightClick(pins[0]);
            Press(Row("Rename", Menu()));
            EngineHost.Type(NameInput, "Not this");
            EngineHost.PressKey(KeyCode.Escape);
            Boot.Frames();

            OpenList();
            PlaceDeposit("Big tin");
            Assert.Equal("", ClientPins.All.Single(p => p.Key.Equals(pins[0].Key)).Name);
            // Exactly one hand-placed marker is named Big tin, so the dropped rename did not carry
            // over to it.
            Assert.Single(ClientPins.All, p => p.Name == "Big tin" && !p.Auto);
        }

        [Fact]
        public void PauseWhileMapOpenHoldsThePauseAndThePauseButtonTogglesIt()
        {
            World();
            // The pause button turns PauseWhileMapOpen on and pauses at once. Putting the map away
            // unpauses, and taking it out pauses again. A second press turns the setting off and
            // unpauses with the map still out.
            Press(Large.Find("TGM_PauseButton").gameObject);
            Assert.True(TgmConfig.PauseWhileMapOpen.Value);
            Assert.True(Game.IsPaused());
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames(2);
            Assert.False(Game.IsPaused());
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames(2);
            Assert.True(Game.IsPaused());
            Press(Large.Find("TGM_PauseButton").gameObject);
            Assert.False(TgmConfig.PauseWhileMapOpen.Value);
            Assert.False(Game.IsPaused());
        }

        [Fact]
        public void AnOnlyPressedAgainPutsEverythingBackAndOneOnlyReplacesAnother()
        {
            List<SharedPin> pins = World();
            // Focus on the tin icon shows its three markers. Naming the same ore without the item:
            // prefix turns focus off, as a second press of the same "only" does.
            Focus.SetIcon("item:TinOre");
            Assert.Equal(3, Shown(pins));
            Focus.SetIcon("TinOre");
            Assert.False(Focus.On);
            // A kind focus on ore shows five markers. Focusing Trader replaces it rather than
            // adding to it, leaving one, and What() gives the trader's label. Clear then shows all
            // six.
            Focus.SetKind(Category.Ore);
            Assert.Equal(5, Shown(pins));
            Focus.SetKind(Category.Trader);
            Assert.Equal(1, Shown(pins));
            Assert.Equal(Categories.Label(Category.Trader), Focus.What());
            Focus.Clear();
            Assert.Equal(6, Shown(pins));
        }
    }
}
