using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap;

/// <summary>
/// Whether a player is under way -- at the wheel or on the deck of a moving ship -- and the traffic that waits for that
/// to stop: a map another player offered while we were under way, and a map of ours owed to another player. The
/// vessel's own body is read, since the state that matters is the vessel moving, not who holds a wheel or stands on a deck.
/// </summary>
internal static class Underway
{
    /// <summary>
    /// The latest exploration data each peer offered while we were under way, one entry per peer.
    /// </summary>
    private static readonly Dictionary<long, byte[]> _theirs = new();

    /// <summary>
    /// Peers we owe our map to, with the name to send it under.
    /// </summary>
    private static readonly Dictionary<long, string> _owed = new();

    internal static bool Waiting => _theirs.Count > 0 || _owed.Count > 0;

    internal static void Reset()
    {
        _theirs.Clear();
        _owed.Clear();
        _ship = null;
        _body = null;
    }

    /// <summary>How still counts as at anchor, in the body's own speed.</summary>
    private const float StillEnough = 0.5f;

    /// <summary>The vessel read last, remembered with its body, so the body is looked up only when the vessel changes.</summary>
    private static Ship _ship;

    private static Rigidbody _body;

    /// <summary>Whether the vessel the local player is piloting or standing on is moving. A vessel with no body to
    /// measure counts as moving.</summary>
    internal static bool Moving()
    {
        try
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            Ship vessel = player.GetControlledShip();
            if (vessel == null)
            {
                vessel = player.GetStandingOnShip();
            }

            if (vessel == null)
            {
                _ship = null;
                _body = null;
                return false;
            }

            // The body is looked up again only when the vessel changes.
            if (vessel != _ship)
            {
                _ship = vessel;
                _body = vessel.GetComponent<Rigidbody>();
            }

            // No body counts as moving, so traffic is held. Below 0.5 counts as still.
            return _body == null || _body.linearVelocity.magnitude >= StillEnough;
        }
        catch (Exception)
        {
            // A failure counts as not moving, which lets held traffic through.
            return false;
        }
    }

    /// <summary>The console's word for it -- where the gate decides, and what is waiting.</summary>
    internal static string Describe()
    {
        try
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player yet.";
            }

            // The same checks as Moving, but without the cache, so this reads the body afresh each
            // time.
            Ship vessel = player.GetControlledShip();
            string way = "steering it";
            if (vessel == null)
            {
                vessel = player.GetStandingOnShip();
                way = "standing on it";
            }

            if (vessel == null)
            {
                return "not on a ship, so nothing would be held back" + Queue() + ".";
            }

            Rigidbody body = vessel.GetComponent<Rigidbody>();
            if (body == null)
            {
                return $"on {vessel.name} ({way}) but it has no rigidbody to measure, so explored ground "
                    + "would be held back to be safe" + Queue() + ".";
            }

            float speed = body.linearVelocity.magnitude;
            return $"on {vessel.name} ({way}) at {speed:0.00} m/s; the gate holds at {StillEnough:0.00}, "
                + $"so explored ground would {(speed >= StillEnough ? "be held back" : "go through now")}"
                + Queue() + ".";
        }
        catch (Exception error)
        {
            return "could not tell: " + error.Message;
        }
    }

    /// <summary>The console's tail: what the gate is holding back.</summary>
    private static string Queue()
    {
        if (!Waiting)
        {
            return ", and nothing is waiting";
        }

        return $", and {_theirs.Count} map(s) of explored ground and {_owed.Count} owed are waiting";
    }

    /// <summary>A freshly offered map, or a map of ours due to the player in question later: per player, only the latest
    /// of each is kept.</summary>
    internal static void Hold(long peer, string name, byte[] exploration, bool owesOurs)
    {
        // Empty or null data does not replace a map already held from that peer.
        if (exploration != null && exploration.Length > 0)
        {
            _theirs[peer] = exploration;
        }

        // With owesOurs false, an existing debt to the peer is kept, not cleared.
        if (owesOurs)
        {
            _owed[peer] = name ?? "them";
        }
    }

    /// <summary>To be called every frame: once the player has stopped, hand over what was held back, one at a time.</summary>
    internal static void Pump()
    {
        // Nothing is handed over until the personal map has loaded.
        if (!Waiting || Moving() || !PersonalMap.Loaded)
        {
            return; // Nothing held, or not yet safe.
        }

        if (_theirs.Count > 0)
        {
            long sender = 0;
            byte[] exploration = null;
            // Takes whichever entry the dictionary yields first, and stops there to avoid changing
            // the dictionary mid-loop.
            foreach (KeyValuePair<long, byte[]> held in _theirs)
            {
                sender = held.Key;
                exploration = held.Value;
                break;
            }

            // Removed before it is taken in, so a failure in SyncEngine does not bring the same
            // map back every frame.
            _theirs.Remove(sender);
            bool changed = SyncEngine.TakeExploration(exploration);
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Took in the explored ground held back while we were under way"
                + (changed ? ", and it was new ground." : "; nothing in it we did not have."));
            if (changed)
            {
                TheGreatestMapMod.Message("New map areas from the map you compared under way.", true);
            }

            // One item per call: incoming maps are all taken in before any owed map is sent.
            return;
        }

        long owedTo = 0;
        string name = null;
        foreach (KeyValuePair<long, string> held in _owed)
        {
            owedTo = held.Key;
            name = held.Value;
            break;
        }

        _owed.Remove(owedTo);
        SyncEngine.SendExplorationTo(owedTo, name);
    }
}
