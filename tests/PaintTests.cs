using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // Player developments painted on the map: the cells, the per-pixel count, the spread and the
    // outlines, and the whole path from a placed piece to the map's pixels.
    public class PaintTests
    {
        private static readonly Color32 Red = new Color32(255, 0, 0, 255), Green = new Color32(0, 255, 0, 255);

        private const string Cfg = "[Paint]\nPaint Sharp Minimap = false\nPaint Spread = 1\n"
            + "Stone Color = #FF0000FF\nWood Color = #00FF00FF\n";

        // Frames of a quarter second, enough for a sweep of the world and the map's settling delay.
        private static void Wait(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.25f) EngineHost.Frame(0.25f);
        }

        // As a player builds: the piece spawned from its prefab, and its creator set.
        private static void Build(Player by, string prefab, Piece.MaterialType material, Vector3 at)
        {
            GameHost.Prefab(prefab).GetComponent<Piece>().m_materialType = material;
            GameHost.Spawn(prefab, at).GetComponent<Piece>().SetCreator(by.GetPlayerID());
        }

        private static Color32 Pixel(int x, int z) => Minimap.instance.m_mapTexture.GetPixel(x, z);

        private static bool Same(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b;

        [Fact]
        public void TallyPrefersBuildingsThenTheMostThenTheHigherRank()
        {
            Tally pixel = new Tally();
            pixel.Add(BuiltKind.Paved);
            pixel.Add(BuiltKind.Paved);
            pixel.Add(BuiltKind.Wood);
            Assert.Equal(BuiltKind.Wood, pixel.Winner());   // one wood cell outranks any paving
            pixel.Add(BuiltKind.Stone);
            Assert.Equal(BuiltKind.Stone, pixel.Winner());  // a tie goes to the wall
            pixel.Add(BuiltKind.Wood);
            Assert.Equal(BuiltKind.Wood, pixel.Winner());   // more wood wins

            Tally ground = new Tally();
            ground.Add(BuiltKind.Dirt);
            ground.Add(BuiltKind.Farm);
            ground.Add(BuiltKind.Farm);
            Assert.Equal(BuiltKind.Farm, ground.Winner());
            Assert.Equal(BuiltKind.None, new Tally().Winner());

            BuiltKind[] byRank = { BuiltKind.Marble, BuiltKind.Stone, BuiltKind.Iron, BuiltKind.Wood, BuiltKind.Paved, BuiltKind.None };
            for (int i = 1; i < byRank.Length; i++) Assert.True(MapPaint.Rank(byRank[i - 1]) > MapPaint.Rank(byRank[i]));
            Assert.Equal(MapPaint.Rank(BuiltKind.Paved), MapPaint.Rank(BuiltKind.Farm));
        }

        [Fact]
        public void OutlinesTraceEachLumpAsStraightWallsAndDropCrumbs()
        {
            MapPaint.UseCellSize(1f);
            // An L of twelve stone cells: a 4 by 4 square less its 2 by 2 corner.
            List<int> stone = new List<int>();
            for (int x = 0; x < 4; x++)
                for (int z = 0; z < 4; z++)
                    if (x < 2 || z < 2) stone.Add(MapPaint.KeyOf(x, z));
            // Nine wood cells, under the twelve square metres an outline is worth.
            List<int> wood = new List<int>();
            for (int x = 10; x < 13; x++)
                for (int z = 10; z < 13; z++) wood.Add(MapPaint.KeyOf(x, z));

            MapOutline.Forget();
            MapOutline.Trace(new Dictionary<BuiltKind, List<int>> { { BuiltKind.Stone, stone }, { BuiltKind.Wood, wood } }, 12345);

            List<MapOutline.Stroke> walls = MapOutline.Of(BuiltKind.Stone);
            Assert.Equal(6, walls.Count);
            HashSet<(float, float)> corners = new HashSet<(float, float)>(walls.Select(s => (s.X0, s.Z0)));
            Assert.Equal(new HashSet<(float, float)> { (0, 0), (4, 0), (4, 2), (2, 2), (2, 4), (0, 4) }, corners);
            // Each wall ends where the next begins: one closed loop.
            foreach (MapOutline.Stroke s in walls) Assert.Contains(walls, n => n.X0 == s.X1 && n.Z0 == s.Z1);
            Assert.Null(MapOutline.Of(BuiltKind.Wood));
        }

        [Fact]
        public void BuiltPiecesPaintTheirColoursWithTheSpreadAndGoWhenHidden()
        {
            Player player = Boot.Game(cfgText: Cfg);
            // World (0, 0) is pixel (512, 512) of the 1024-pixel map at 12 m a pixel; 24 m east is two pixels on.
            Color32[] before = { Pixel(511, 512), Pixel(512, 512), Pixel(513, 512), Pixel(514, 512), Pixel(515, 512), Pixel(516, 512) };
            Build(player, "wood_floor", Piece.MaterialType.Wood, new Vector3(0.2f, 0f, 0.2f));
            Build(player, "stone_wall", Piece.MaterialType.Stone, new Vector3(24.2f, 0f, 0.2f));
            // A dock out at sea, 5500 m east: its ground is lifted above the water while Paint Over Water is on.
            Build(player, "wood_dock", Piece.MaterialType.Wood, new Vector3(5500.2f, 0f, 0.2f));
            Texture2D heights = (Texture2D)HarmonyLib.AccessTools.Field(typeof(Minimap), "m_heightTexture").GetValue(Minimap.instance);
            // A paved road paints the ground within its radius, 120 m west.
            GameHost.Prefab("paved_road").AddComponent<TerrainModifier>().m_paintType = TerrainModifier.PaintType.Paved;
            GameHost.Prefab("paved_road").AddComponent<Piece>();
            GameHost.Spawn("paved_road", new Vector3(-119.8f, 0f, 0.2f)).GetComponent<Piece>().SetCreator(player.GetPlayerID());
            Wait(8f);

            Assert.True(Same(Green, Pixel(512, 512)));
            Assert.True(Same(Green, Pixel(511, 512)));   // the spread around the wood, across zero in x
            Assert.True(Same(Green, Pixel(512, 511)));   // and in z
            Assert.True(Same(Red, Pixel(514, 512)));
            Assert.True(Same(Red, Pixel(515, 512)));
            Assert.True(Same(Red, Pixel(513, 512)));     // where the two spreads meet, the stone wall wins
            Assert.True(Same(before[5], Pixel(516, 512)));  // two pixels out is past the spread
            Assert.True(Same(MapPaint.ColorFor(BuiltKind.Paved), Pixel(502, 512)));
            Assert.Equal(31f, heights.GetPixel(970, 512).r);
            TgmConfig.PaintOverWater.Value = false;
            Wait(2f);
            Assert.Equal(10f, heights.GetPixel(970, 512).r);
            TgmConfig.PaintOverWater.Value = true;
            Wait(2f);
            Assert.Equal(31f, heights.GetPixel(970, 512).r);

            // A colour changed in the settings repaints.
            TgmConfig.StoneColor.Value = new Color(0f, 0f, 1f, 1f);
            Wait(2f);
            Assert.True(Same(new Color32(0, 0, 255, 255), Pixel(514, 512)));

            // Another cell size paints afresh and still knows the game's own pixels.
            TgmConfig.PaintDetailMeters.Value = 4f;
            Wait(8f);
            Assert.Equal(4f, MapPaint.CellSize);
            Assert.True(Same(Green, Pixel(512, 512)));

            // Show Player Developments off puts the game's own pixels back.
            TgmConfig.ShowMapPaint.Value = false;
            Wait(2f);
            for (int i = 0; i < before.Length; i++) Assert.True(Same(before[i], Pixel(511 + i, 512)));
            GameHost.Shutdown();
        }

        [Fact]
        public void PaintDetailMetersOutsideItsRangeIsClampedWithAWarning()
        {
            Boot.Game(cfgText: "[Paint]\nPaint Detail Meters = 40\n");
            Wait(5f);
            Assert.Equal(MapPaint.CellCeiling, MapPaint.CellSize);
            Assert.Contains("Paint Detail Meters is 40", Boot.Output.ToString());
            GameHost.Shutdown();
        }
    }
}
