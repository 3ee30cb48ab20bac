using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    /// <summary>
    /// The reach into the game's private members, each looked up once by its name. The fields are
    /// references: read them as Access.Pins(map), or assign through them.
    /// </summary>
    internal static class Access
    {
        internal static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        internal static readonly AccessTools.FieldRef<Minimap, Minimap.PinType> SelectedType =
            AccessTools.FieldRefAccess<Minimap, Minimap.PinType>("m_selectedType");

        // The pin the naming prompt will name.
        internal static readonly AccessTools.FieldRef<Minimap, Minimap.PinData> NamePin =
            AccessTools.FieldRefAccess<Minimap, Minimap.PinData>("m_namePin");

        // Set, the game rebuilds every pin's marker on its next update.
        internal static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        // Whether each pin type is drawn, indexed by the type's value.
        internal static readonly AccessTools.FieldRef<Minimap, bool[]> VisibleIconTypes =
            AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");

        // The selection image of each icon button under the large map.
        internal static readonly AccessTools.FieldRef<Minimap, Dictionary<Minimap.PinType, Image>> SelectedIcons =
            AccessTools.FieldRefAccess<Minimap, Dictionary<Minimap.PinType, Image>>("m_selectedIcons");

        private static readonly AccessTools.FieldRef<Minimap, TMP_InputField> _nameInput =
            AccessTools.FieldRefAccess<Minimap, TMP_InputField>("m_nameInput");

        private static readonly AccessTools.FieldRef<Minimap, BitArray> _explored =
            AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");

        private static readonly AccessTools.FieldRef<Minimap, BitArray> _exploredOthers =
            AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");

        private static readonly Action<Minimap, Minimap.PinType> _selectIcon =
            MethodDelegate<Action<Minimap, Minimap.PinType>>(typeof(Minimap), "SelectIcon");

        private static readonly Action<Minimap, string, Vector2> _showPinNameInput =
            MethodDelegate<Action<Minimap, string, Vector2>>(typeof(Minimap), "ShowPinNameInput");

        private static readonly Action<Minimap> _hidePinTextInput =
            MethodDelegate<Action<Minimap>>(typeof(Minimap), "HidePinTextInput");

        private static readonly Func<Minimap, Vector3, Vector3> _screenToWorldPoint =
            MethodDelegate<Func<Minimap, Vector3, Vector3>>(typeof(Minimap), "ScreenToWorldPoint");

        private static readonly Func<Minimap, float> _pinClickRadius =
            MethodDelegate<Func<Minimap, float>>(typeof(Minimap), "PinClickRadius");

        private static readonly Func<MineRock5, bool> _rockAllDestroyed =
            MethodDelegate<Func<MineRock5, bool>>(typeof(MineRock5), "AllDestroyed");

        private static readonly Func<MineRock, bool> _mineRockAllDestroyed =
            MethodDelegate<Func<MineRock, bool>>(typeof(MineRock), "AllDestroyed");

        // An instance method as a delegate taking the instance first.
        private static T MethodDelegate<T>(Type type, string name) where T : Delegate
        {
            return AccessTools.MethodDelegate<T>(AccessTools.Method(type, name));
        }

        internal static void SelectIcon(Minimap map, Minimap.PinType type) => _selectIcon(map, type);

        // Opens the game's naming prompt with the text in it, at a spot on the screen. False when
        // the prompt did not open.
        internal static bool ShowNameInput(Minimap map, string text, Vector2 spot)
        {
            _showPinNameInput(map, text, spot);
            TMP_InputField input = _nameInput(map);
            return input != null && input.gameObject.activeSelf;
        }

        internal static void HidePinTextInput(Minimap map) => _hidePinTextInput(map);

        internal static Vector3 ScreenToWorldPoint(Minimap map, Vector2 screen) => _screenToWorldPoint(map, screen);

        // How near a click must land to a pin to take it, in metres.
        internal static float PinInteractRadius(Minimap map) => _pinClickRadius(map);

        // The naming prompt's object.
        internal static Transform NameInput(Minimap map)
        {
            TMP_InputField input = _nameInput(map);
            return input != null ? input.transform : null;
        }

        // Where a map element stands on the screen.
        internal static Vector2 ScreenSpotOf(RectTransform rect) => RectTransformUtility.WorldToScreenPoint(null, rect.position);

        // What the player has explored, one bit per map pixel, row by row.
        internal static BitArray Explored(Minimap map) => _explored(map);

        // What others have explored, as shared onto this player's map.
        internal static BitArray ExploredOthers(Minimap map) => _exploredOthers(map);

        internal static bool RockAllDestroyed(MineRock5 rock) => _rockAllDestroyed(rock);

        internal static bool MineRockAllDestroyed(MineRock rock) => _mineRockAllDestroyed(rock);
    }
}
