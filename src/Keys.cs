/*
 * Reads configured shortcuts with exact modifier matching, and reports whether game UI currently
 * owns the keyboard.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    internal static class Keys
    {
        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftAlt, KeyCode.RightAlt,
        };

        /// <summary>
        /// True only on the frame the main key goes down, while each of the six listed modifiers is
        /// held exactly when the shortcut lists it. Extra held modifiers reject the shortcut.
        /// </summary>
        internal static bool IsDown(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
            {
                return false;
            }
            if (!ZInput.GetKeyDown(shortcut.MainKey, true))
            {
                return false;
            }
            foreach (KeyCode modifier in Modifiers)
            {
                // A shortcut whose main key is itself a modifier is not rejected for holding that
                // key.
                if (modifier == shortcut.MainKey)
                {
                    continue;
                }
                bool wanted = false;
                foreach (KeyCode held in shortcut.Modifiers)
                {
                    if (held == modifier)
                    {
                        wanted = true;
                        break;
                    }
                }
                if (wanted != ZInput.GetKey(modifier, true))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// False while the console, a text box, the menu, inventory, store, chat, minimap text
        /// entry or KindMenu typing has focus.
        /// </summary>
        internal static bool CanTakeInput()
        {
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsActive() || InventoryGui.IsVisible() || StoreGui.IsVisible())
            {
                return false;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Minimap.instance != null && Minimap.InTextInput())
            {
                return false;
            }
            if (KindMenu.Typing)
            {
                return false;
            }
            return true;
        }
    }
}
