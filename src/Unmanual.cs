using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap;

/// <summary>
/// The hand-placed pins this client holds, judged against a server's record of them where there is one: which ones can
/// be rewritten as the server would write them, which ones are duplicates of a copy already held, and which ones the
/// record disputes. Nothing here acts on its own: the plan is computed and offered, and applying it changes only this
/// client's own copies.
/// </summary>
internal static class Unmanual
{
    internal sealed class Plan
    {
        internal readonly List<SharedPin> Recorded = new();
        internal readonly List<SharedPin> Duplicate = new();
        internal readonly List<SharedPin> Disputed = new();
        internal int Placed;
        internal int Guarded;
        internal int Agreed;
        internal string Voucher;

        /// <summary>What an offer would count as (Apply's own total).</summary>
        internal int Count => Recorded.Count + Duplicate.Count;

        internal bool Nothing => Count == 0;
    }

    internal static Plan Study(MapStore vouch, string voucherName)
    {
        Plan plan = new();
        Dictionary<string, string> vouched = null;
        // The record is used only when its ReadVersion is 6 or below; otherwise there is no
        // record, and nothing is agreed or disputed.
        if (vouch != null && vouch.ReadVersion <= 6)
        {
            plan.Voucher = voucherName;
            vouched = new Dictionary<string, string>();
            foreach (SharedPin pin in vouch.Pins.Values)
            {
                if (pin != null)
                {
                    vouched[Spot(pin)] = pin.Source ?? ""; // The last copy per place wins.
                }
            }
        }

        // By value: a copy of the list, so what is judged does not change under the loop.
        foreach (SharedPin known in new List<SharedPin>(ClientPins.All))
        {
            if (known == null || !known.HandPlaced)
            {
                continue;
            }

            // This y == 0 test decides three things: whether game-placed icons are guarded, what
            // the record must agree with, and whether the pin is only counted.
            bool noHeight = known.Pos.y == 0f;
            if (!noHeight && PlacedByTheGameNotAPlayer(known.Icon))
            {
                plan.Guarded++; // A death or bed pin: placed by the game, not a player.
                continue;
            }

            if (vouched != null && vouched.TryGetValue(Spot(known), out string atHand))
            {
                // The record agrees when a non-empty source goes with y == 0, or an empty source
                // with any other y.
                if ((atHand != "") != noHeight)
                {
                    plan.Disputed.Add(known); // The record's word against this client's.
                    continue;
                }

                plan.Agreed++;
            }

            // Pins at y == 0 are counted only, after the record check, and never go into the
            // offer.
            if (noHeight)
            {
                plan.Placed++;
                continue;
            }

            // Key depends on the fields that change here, so emptying Source can produce a key
            // that collides with a copy already held.
            SharedPin asSent = known.Clone();
            asSent.Source = ""; // What the server marks for its own.
            if (!asSent.Key.IsNone && ClientPins.Holds(asSent.Key))
            {
                plan.Duplicate.Add(known); // Its source-less twin is held already.
                continue;
            }

            // A pin whose rewritten key is None lands here too. Apply skips it, so Apply's result
            // can be below Count.
            plan.Recorded.Add(known);
        }

        return plan;
    }

    /// <summary>
    /// Changes this client's own copies and nothing else. Returns how many pins were changed.
    ///
    /// With a <paramref name="record"/>, the same facts are written into it, so the change can be undone.
    /// </summary>
    internal static int Apply(Plan plan, AdminUndo.Entry record)
    {
        int done = 0;
        // Duplicates are removed first; one already gone since Study ran is skipped.
        foreach (SharedPin known in plan.Duplicate)
        {
            if (!ClientPins.Holds(known.Key))
            {
                continue;
            }

            // Before the erase, so the record is true at every instant: what this took, is what an undo puts back.
            record?.Erased.Add(known.Clone());
            ClientPins.RemoveStale(known.Key); // Clientside only.
            done++;
        }

        foreach (SharedPin known in plan.Recorded)
        {
            PinKey was = known.Key;
            SharedPin asSent = known.Clone();
            asSent.Source = ""; // Exactly as the server writes it.

            if (!asSent.Key.IsNone)
            {
                // Before the rewrite, so the record is true at every instant.
                record?.Erased.Add(known.Clone());
                if (ClientPins.Rewrite(was, asSent))
                {
                    record?.Wrote.Add(asSent.Key);
                    done++;
                }
            }
        }

        // Restyled once, after all changes, and only if something changed.
        if (done > 0)
        {
            ClientPins.Restyle();
        }

        return done;
    }

    /// <summary>A name for a place: owner and position.</summary>
    private static string Spot(SharedPin pin)
    {
        return $"{pin.OwnerId}@{pin.Pos.x:0.0},{pin.Pos.z:0.0}";
    }

    /// <summary>Death and bed pins, which the game places rather than a player.</summary>
    private static bool PlacedByTheGameNotAPlayer(string icon)
    {
        return IconRegistry.SameKey(icon, IconRegistry.KeyForVanilla((int)Minimap.PinType.Death))
            || IconRegistry.SameKey(icon, IconRegistry.KeyForVanilla((int)Minimap.PinType.Bed));
    }
}
