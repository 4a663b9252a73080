using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea;

// Marks a character that was knocked while on a ship or at a deck post, for
// a short while.
internal static class SeaKnock
{
    internal const float Seconds = 0.5f;
    internal const float MaxUp = 3f;

    private static readonly Dictionary<Character, float> Until = new Dictionary<Character, float>();

    internal static void Mark(Character c)
    {
        // Nothing is marked while no pirate ship exists.
        if (c == null || PirateShip.All.Count == 0) return;
        DeckPost post = DeckPost.Of(c);
        if (post == null && c.GetStandingOnShip() == null) return;
        // Past 64 entries the whole table is dropped, so characters that have gone cannot pile up
        // in it.
        if (Until.Count > 64) Until.Clear();
        Until[c] = Time.time + Seconds;
        if (post != null) post.Knock();
    }

    internal static bool Is(Character c)
    {
        float until;
        // A mark counts only until its time runs out; old entries stay in the table until it is
        // cleared.
        return Until.Count > 0 && c != null && Until.TryGetValue(c, out until) && Time.time < until;
    }
}

internal static class SeaPush
{
    // How far a blow moves what it hits at most, and for how long the push runs.
    internal const float Far = 0.5f, Seconds = 0.2f;

    private static readonly Dictionary<Character, Push> Active = new Dictionary<Character, Push>();

    // The character that struck, set round the call that can start a push.
    internal static Character Attacker;

    // A push only comes from a pirate's blow on a player.
    internal static bool FromPirate(Character struck)
    {
        // Attacker has to be set before this is asked; the push applies only to players struck by
        // a SeaCorsair.
        return struck is Player && Attacker != null && Attacker.GetComponent<SeaCorsair>() != null;
    }

    // The push is added to the character's own velocity for Seconds in the
    // direction of the blow, rather than one frame's shove.
    internal static void Start(Character struck, Vector3 dir, float pushForce)
    {
        // Only the horizontal part of the blow pushes; a blow straight up or down gives no push.
        dir.y = 0f;
        Rigidbody body = Body(struck);
        if (dir.sqrMagnitude < 0.0001f || body == null) return;
        // Example: force 50 on mass 10 gives 50/10 × 2.5 × 0.2 = 2.5 m, capped at 0.5 m, so Speed
        // is 0.5 / 0.2 = 2.5 m/s.
        float pushed = pushForce / body.mass * 2.5f * Seconds;
        float far = Mathf.Min(Far, pushed);
        Active[struck] = new Push {
            Dir = dir.normalized, Speed = far / Seconds,
            Until = Time.time + Seconds,
            // The deck the character was on when the blow fell.
            Deck = struck.GetStandingOnShip(),
        };
        SeaLog.Limited("sea.push", "pirates: a blow pushes " + struck.name + " " + far.ToString("0.00") + " m (the game's own push: " + pushed.ToString("0.0") + " m).");
    }

    internal static void Move(Character c, ref Vector3 velocity)
    {
        Push push;
        if (Active.Count == 0 || !Active.TryGetValue(c, out push)) return;
        if (Time.time < push.Until)
        {
            // The push speed is added to the velocity each time Move is called until the push runs
            // out.
            velocity = velocity + push.Dir * push.Speed;
            return;
        }
        Active.Remove(c);
        // When the push ends in the air, whatever it added beyond the deck's
        // own motion and the character's own walking is taken out of the body.
        if (c.IsOnGround()) return;
        Rigidbody body = Body(c);
        Rigidbody deck = push.Deck != null ? push.Deck.GetComponent<Rigidbody>() : null;
        Vector3 board = deck != null ? deck.GetPointVelocity(c.transform.position) : Vector3.zero;
        board.y = 0f;
        Vector3 now = body.linearVelocity;
        // Example: 4 m/s along the push over the deck, while walking adds 1 m/s that way, takes 3
        // m/s out.
        float gained = Vector3.Dot(now - board, push.Dir)
            - Mathf.Max(0f, Vector3.Dot(OwnVelocity(c), push.Dir));
        // Only a gain along the push direction is removed; sideways and vertical motion stay.
        if (gained > 0f) body.linearVelocity = now - push.Dir * gained;
    }

    private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Character, Vector3> OwnVelocity =
        AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");

    private sealed class Push
    {
        public Vector3 Dir;
        public float Speed, Until;
        public Ship Deck;
    }
}
