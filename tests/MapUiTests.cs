using System.Collections.Generic;
using System.Linq;
using TheGreatestMap;
using TMPro;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The find box and "only" over the map, the order types are listed in, and the marker list
    // standing in for the legend.
    public class MapUiTests
    {
        private static SharedPin Mark(string icon, Category kind, float x) =>
            ClientPins.CreateShared("", new Vector3(x, 0f, 40f), icon, kind.ToString(), true, false, "test");

        // Three copper, two tin, one silver deposit and one trader.
        private static List<SharedPin> World()
        {
            Boot.Game();
            Focus.Clear();
            var pins = new List<SharedPin>();
            for (int i = 0; i < 3; i++) pins.Add(Mark("item:CopperOre", Category.Ore, 10f * i));
            for (int i = 0; i < 2; i++) pins.Add(Mark("item:TinOre", Category.Ore, 100f + 10f * i));
            pins.Add(Mark("item:SilverOre", Category.Ore, 200f));
            pins.Add(Mark("item:Coins", Category.Trader, 300f));
            return pins;
        }

        private static int Shown(IEnumerable<SharedPin> pins) => pins.Count(ClientPins.IsShown);

        [Fact]
        public void OnlyNarrowsTheMapAndPressingItAgainPutsItBack()
        {
            List<SharedPin> pins = World();
            Assert.Equal(7, Shown(pins));

            Focus.SetIcon("item:CopperOre");
            Assert.Equal(3, Shown(pins));
            Assert.True(Focus.On);
            Focus.SetIcon("CopperOre");
            Assert.False(Focus.On);
            Assert.Equal(7, Shown(pins));

            // One "only" replaces another rather than adding to it.
            Focus.SetKind(Category.Ore);
            Assert.Equal(6, Shown(pins));
            Focus.SetKind(Category.Trader);
            Assert.Equal(1, Shown(pins));
            Assert.Equal(Categories.Label(Category.Trader), Focus.What());
            Focus.Clear();
            Assert.Equal(7, Shown(pins));
        }

        [Fact]
        public void SearchNarrowsToWhatMatchesAndSaysSoWhenNothingOrNothingTyped()
        {
            List<SharedPin> pins = World();

            string said = Focus.Search("copper");
            Assert.Equal(3, Shown(pins));
            Assert.Contains("3 marker", said);
            Assert.Single(Focus.Types("copper"));

            said = Focus.Search("zzz");
            Assert.Contains("Nothing on the map matches", said);
            Assert.True(Focus.On);
            Assert.Equal(0, Shown(pins));
            Assert.Empty(Focus.Types("zzz"));

            said = Focus.Search("  ");
            Assert.Contains("Nothing to find", said);
            Assert.False(Focus.On);
            Assert.Equal(7, Shown(pins));
        }

        [Fact]
        public void TypesAreListedInTheChosenOrder()
        {
            World();
            TgmConfig.TypeRowOrder.Value = TypeOrder.MostFirst;
            List<Focus.TypeCount> ore = Focus.Types("").Where(t => t.Kind == Category.Ore).ToList();
            Assert.Equal(new[] { 3, 2, 1 }, ore.Select(t => t.Count));

            TgmConfig.TypeRowOrder.Value = TypeOrder.AToZ;
            List<string> labels = Focus.Types("").Select(t => t.Label).ToList();
            Assert.Equal(labels.OrderBy(l => l, System.StringComparer.CurrentCultureIgnoreCase), labels);

            // The catalog's own order: copper's row comes before silver's.
            TgmConfig.TypeRowOrder.Value = TypeOrder.Progression;
            List<string> icons = Focus.Types("").Select(t => t.Icon).ToList();
            Assert.True(icons.IndexOf("item:CopperOre") < icons.IndexOf("item:SilverOre"));
        }

        // The legend the keys and the pause ask about is the marker list.
        [Fact]
        public void TypingInTheMarkerListKeepsTheHotkeysQuiet()
        {
            World();
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Boot.Frames(2);
            Transform button = Minimap.instance.m_largeRoot.transform.Find("TGM_MarkerButton");
            Assert.NotNull(button);
            EngineHost.Click(button.gameObject);
            Assert.True(KindMenu.IsOpen);

            TMP_InputField find = Minimap.instance.m_largeRoot.GetComponentInChildren<TMP_InputField>();
            Assert.True(Keys.CanTakeInput());
            EngineHost.Type(find, "tin");
            Assert.False(Keys.CanTakeInput());
            EngineHost.Submit(find);
            Assert.True(Keys.CanTakeInput());
        }
    }
}
