using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// Borrows the game's own naming panel for a shared marker, and holds that marker's key from
    /// Begin until Took or Forget.
    /// </summary>
    internal static class LabelEditor
    {
        // The marker being named is remembered until the name comes back.
        private static PinKey _editing;

        internal static bool Begin(SharedPin shared)
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null || shared == null)
            {
                return false;
            }

            Minimap.PinData pin = ClientPins.PinDataFor(shared.Key);
            if (pin == null)
            {
                return false;
            }

            // The panel opens before anything is remembered, so a panel that fails to open leaves
            // no edit waiting.
            if (!Access.ShowNameInput(minimap, shared.Name ?? "", Spot(pin)))
            {
                return false;
            }

            // The local pin is handed to the minimap as the one being named, so the panel gives it
            // back to Took when it closes.
            Access.NamePin(minimap) = pin;
            _editing = shared.Key;

            return true;
        }

        // The panel the base game has just closed handed us a name: put it on the marker instead of the local one.
        internal static bool Took(Minimap.PinData pin)
        {
            // False means no shared marker is being named, so the name is not ours to handle.
            if (_editing.IsNone)
            {
                return false;
            }

            PinKey key = _editing;
            // Cleared before any check, so every way out ends the edit and a second call returns
            // false.
            _editing = default;
            if (pin == null)
            {
                return true; // Escape: the marker keeps what it had.
            }

            if (!ClientPins.TryGet(key, out SharedPin shared))
            {
                return true;
            }

            string label = pin.m_name ?? "";
            // Null counts as empty on both sides; an unchanged name skips the rename, the restyle
            // and the message.
            if (string.Equals(shared.Name ?? "", label, StringComparison.Ordinal))
            {
                return true;
            }

            ClientPins.RenameMarker(key, label);
            ClientPins.Restyle();
            TheGreatestMapMod.Message($"Marker labelled \"{label}\".", true);

            return true;
        }

        private static Vector2 Spot(Minimap.PinData pin)
        {
            // A pin without a UI element has no spot of its own, so the panel opens at the
            // pointer.
            return pin.m_uiElement != null ? Access.ScreenSpotOf(pin.m_uiElement) : (Vector2)ZInput.pointerPosition;
        }

        internal static void Forget()
        {
            _editing = default;
        }
    }

    // What is in front of you right now.

    internal static class Landmarks
    {
        private const float HalfAngle = 30f;
        private const int Candidates = 12;
        private const float OffTheFloor = 1.5f;

        /// <summary>
        /// -1 means the mask has not been looked up yet; it is built once, on first use.
        /// </summary>
        private static int _blockers = -1;

        private static int Blockers()
        {
            if (_blockers < 0)
            {
                _blockers = LayerMask.GetMask("terrain", "static_solid");
            }

            return _blockers;
        }

        internal static Found Sighted(Player player, GameCamera cam)
        {
            if (player == null || cam == null)
            {
                return null;
            }

            try
            {
                Vector3 eye = cam.transform.position, here = player.transform.position;

                // Places arrive closest to the centre of the view first, so the first one that
                // passes every check is the answer.
                foreach (LocationIndex.Entry e in InView(here, eye, cam.transform.forward))
                {
                    // Distance is measured flat from the player, not the camera.
                    if (!Catalog.TryClassifyLocation(e, out Found found) || !Eligible(found) || Geo.FlatDistance(here, e.Pos) > Reach(found))
                    {
                        continue;
                    }

                    if (Clear(eye, e))
                    {
                        return found;
                    }
                }
            }
            catch (Exception) { }

            return null;
        }

        // Structures stay out here: they are marked building by building instead.
        private static bool Eligible(Found found)
        {
            return found != null && found.Cat != Category.Structure;
        }

        // How far still counts for this place: the settings say how close is close, and the place says how big it is.
        private static float Reach(Found found)
        {
            // For example, a look distance of 50 and a radius of 20 give 70 m.
            return TgmConfig.LookDistanceFor(found.Cat) + found.Radius;
        }

        // Nothing of the landscape stands in the way, or what is hit lies within the place itself.
        private static bool Clear(Vector3 eye, LocationIndex.Entry entry)
        {
            // Aimed above the place's position so the ray does not end in the ground it stands on.
            Vector3 seen = entry.Pos + Vector3.up * OffTheFloor;
            Vector3 line = seen - eye;
            float distance = line.magnitude;
            // Too short to give a direction; counted as seen.
            if (distance < 0.01f)
            {
                return true;
            }

            if (!Physics.Raycast(eye, line / distance, out RaycastHit hit, distance, Blockers()))
            {
                return true;
            }

            // A hit within the place's radius, measured flat, is the place itself.
            return Geo.FlatDistance(hit.point, entry.Pos) <= Radius(entry);
        }

        private static float Radius(LocationIndex.Entry entry)
        {
            // At least 4, so a place with no radius still forgives hits close to its centre.
            return Mathf.Max(entry.Radius, 4f);
        }

        // The nearby places within the view, those closest to its centre first.
        private static List<LocationIndex.Entry> InView(Vector3 here, Vector3 eye, Vector3 forward)
        {
            List<KeyValuePair<float, LocationIndex.Entry>> seen = new List<KeyValuePair<float, LocationIndex.Entry>>();
            foreach (LocationIndex.Entry e in LocationIndex.Nearest(here, Candidates))
            {
                float off = OffCenter(eye, forward, e);
                if (!(off > HalfAngle))
                {
                    seen.Add(new KeyValuePair<float, LocationIndex.Entry>(off, e));
                }
            }

            // Ties in angle keep no set order.
            seen.Sort((a, b) => a.Key.CompareTo(b.Key));

            List<LocationIndex.Entry> result = new List<LocationIndex.Entry>(seen.Count);
            foreach (KeyValuePair<float, LocationIndex.Entry> e in seen)
            {
                result.Add(e.Value);
            }

            return result;
        }

        // How many degrees off the centre of the view a place is, allowing for its size: a place that fills the whole view counts as dead ahead.
        private static float OffCenter(Vector3 eye, Vector3 forward, LocationIndex.Entry entry)
        {
            Vector3 line = entry.Pos - eye;
            float distance = line.magnitude;
            if (distance < 0.01f)
            {
                return 0f;
            }

            // Half the angle the place spans: radius 20 at 20 m gives 45 degrees.
            float size = Mathf.Atan2(Radius(entry), distance) * Mathf.Rad2Deg;

            // Zero when the centre of the view falls within that span.
            return Mathf.Max(0f, Vector3.Angle(forward, line) - size);
        }

        // The same read the sight makes, says for each place what ruled it out, with the numbers: tells "nothing is near"
        // from "something is near and it is not a place this knows".
        internal static List<string> Describe(Player player, GameCamera cam)
        {
            List<string> lines = new List<string>();
            if (player == null || cam == null)
            {
                return lines;
            }

            Vector3 eye = cam.transform.position, forward = cam.transform.forward, here = player.transform.position;
            List<LocationIndex.Entry> near = LocationIndex.Nearest(here, Candidates);
            lines.Add($"places in view (seen without the crosshair on them): {near.Count} location(s) indexed nearby");
            if (near.Count == 0)
            {
                lines.Add("  none spawned around you, so there is nothing for this to see");
                return lines;
            }

            foreach (LocationIndex.Entry e in near)
            {
                float distance = Geo.FlatDistance(here, e.Pos), off = OffCenter(eye, forward, e);
                string head = $"  '{e.Prefab}' {distance:0} m away, radius {e.Radius:0}, {off:0} deg off center";
                if (!Catalog.TryClassifyLocation(e, out Found found))
                {
                    lines.Add($"{head} -- the catalog makes nothing of it");
                    continue;
                }

                if (!Eligible(found))
                {
                    lines.Add($"{head} -- {found.Cat}, marked building by building instead");
                    continue;
                }

                float reach = Reach(found);
                head += $" -- {found.Cat} '{found.Name}', reach {reach:0} m";
                if (off > HalfAngle)
                {
                    lines.Add($"{head}: NOT IN VIEW (over {HalfAngle} deg off center)");
                }
                else if (distance > reach)
                {
                    lines.Add($"{head}: TOO FAR");
                }
                else if (!Clear(eye, e))
                {
                    lines.Add($"{head}: BLOCKED by the landscape");
                }
                else
                {
                    // A seen place also says whether it is already recorded or still waiting to be
                    // written.
                    lines.Add($"{head}: SEEN{(DiscoveryLedger.IsRecorded(found.Key) ? " (already recorded this session)" : DiscoveryLedger.IsPending(found.Key) ? " (found, waiting to be written)" : "")}");
                }
            }

            return lines;
        }
    }
}
