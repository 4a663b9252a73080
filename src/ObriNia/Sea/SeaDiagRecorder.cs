using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Sea;

/// <summary>
/// Passive observer of the pirate ships and their crews.
/// </summary>
public sealed class SeaDiagRecorder : MonoBehaviour {
  // What each crew member was standing on, newest last.
  private readonly Dictionary<int, Queue<string>> history = new Dictionary<int, Queue<string>>();

  // Who was in the water at the last sample.
  private readonly Dictionary<int, bool> swam = new Dictionary<int, bool>();

  // Whether each crew member was standing outside his own ship's deck footprint.
  private readonly Dictionary<int, bool> outside = new Dictionary<int, bool>();

  // Each ship's forward speed at the last sample.
  private readonly Dictionary<int, float> speeds = new Dictionary<int, float>();

  // When each pirate ship was first seen.
  private readonly Dictionary<int, float> firstSeen = new Dictionary<int, float>();

  // Snapshot once per ship, a few seconds after it is first seen.
  private readonly HashSet<int> snapshotted = new HashSet<int>();
  private float nextSample;
  private float nextSummary;
  private float nextAutoSnapshot;

  // The local player's motion last step, to find jolts and teleports.
  private Vector3 lastVelocity;
  private Vector3 lastPosition;
  private bool haveLast;
  private float nextJoltLog;
  private float nextHighLog;
  private int joltLines;
  private int highLines;
  /// <summary>
  /// Jolt detection runs on the physics step so each velocity and position pair comes from
  /// consecutive fixed steps, which keeps the teleport estimate in step with Time.fixedDeltaTime.
  /// </summary>
  private void FixedUpdate() {
    Player p = Player.m_localPlayer;
    if (SeaDiag.Paused || p == null || PirateShip.All.Count == 0) {
      // Dropping the baseline means the first step after a pause or an empty sea only records
      // motion and never reports a jump spanning the gap.
      haveLast = false;
      return;
    }

    Rigidbody rbParam = p.GetComponent<Rigidbody>();
    if (rbParam == null) {
      return;
    }

    Vector3 velocity = rbParam.linearVelocity;
    Vector3 position = rbParam.position;
    if (haveLast) {
      Vector3 velocityParam = velocity - lastVelocity;

      // How far he moved beyond his own velocity: anything real is a teleport.
      float teleport = (position - lastPosition - 0.5f * (velocity + lastVelocity) * Time.fixedDeltaTime).magnitude;
      // Either a velocity change above 9 per step or an unexplained shift above 1.5 counts;
      // logging is held to one line a second and 60 lines in all, so a sustained shake cannot
      // flood the log.
      if ((velocityParam.magnitude > 9f || teleport > 1.5f) && Time.time >= nextJoltLog && joltLines < 60) {
        nextJoltLog = Time.time + 1f;
        joltLines++;
        // A teleport takes the label even when the velocity also changed, because a displacement
        // is the stronger sign.
        SeaDiag.PlayerJolt(p, teleport > 1.5f ? "PLAYER MOVED" : "PLAYER THROWN", velocityParam, teleport);
      }
    }

    lastVelocity = velocity;
    lastPosition = position;
    haveLast = true;
  }

  private void Update() {
    if (SeaDiag.Paused || Time.time < nextSample) {
      return;
    }

    // Sampling every 0.1 seconds keeps the 30-entry history at about three seconds per man.
    nextSample = Time.time + 0.1f;

    Player localplayer = Player.m_localPlayer;
    if (localplayer != null && PirateShip.All.Count > 0 && Time.time >= nextHighLog && highLines < 30) {
      Ship hull = SeaDiag.NearestHull(localplayer.transform.position);
      if (hull != null && PirateShip.Is(hull)) {
        // Height is measured in the hull's local frame, so a heeling or pitching ship does not
        // read as the player rising.
        float up = hull.transform.InverseTransformPoint(localplayer.transform.position).y;
        if (up > 3f) {
          nextHighLog = Time.time + 3f;
          // At most one line every three seconds and 30 lines in all.
          highLines++;
          SeaDiag.PlayerHigh(localplayer, hull, up);
        }
      }
    }

    bool summary = Time.time >= nextSummary;
    if (summary) {
      nextSummary = Time.time + 1f;
    }

    // The player's own mode, logged with each summary.
    Player diagPlayerParam = Player.m_localPlayer;
    if (summary && diagPlayerParam != null && PirateShip.All.Count > 0) {
      Ship standing = diagPlayerParam.GetStandingOnShip();
      SeaLog.Info("diag player: ghost " + diagPlayerParam.InGhostMode() + ", flying " + diagPlayerParam.InDebugFlyMode() + " | " + SeaDiag.Man(diagPlayerParam, standing != null ? standing : SeaDiag.NearestHull(diagPlayerParam.transform.position)));
    }

    foreach (PirateShip s in PirateShip.All) {
      if (s == null) {
        continue;
      }

      Ship ship = s.GetComponent<Ship>();
      ZNetView netview = s.GetComponent<ZNetView>();
      ZDO zdo = netview != null && netview.IsValid() ? netview.GetZDO() : null;
      if (ship == null || zdo == null) {
        continue;
      }

      Rigidbody rb = ship.GetComponent<Rigidbody>();
      int id = s.GetInstanceID();
      if (!firstSeen.ContainsKey(id)) {
        firstSeen[id] = Time.time;
      }

      // Waiting three seconds gives the crew time to board before the one snapshot for this ship.
      if (!snapshotted.Contains(id) && Time.time - firstSeen[id] > 3f) {
        snapshotted.Add(id);
        SeaDiag.Snapshot();
      }

      float forward = rb != null ? Vector3.Dot(rb.linearVelocity, SeaWater.Flat(ship.transform.forward)) : 0f;
      // A ship seen for the first time reads a previous speed of zero.
      speeds.TryGetValue(id, out float previous);

      if (summary) {
        SeaLog.Info("diag " + SeaDiag.HullText(s, ship, previous));
      }

      // Stored after the summary so the summary prints the last sample's speed.
      speeds[id] = forward;
      for (int seat = 0; seat < 5; seat++) {
        ZDOID other = zdo.GetZDOID(SeaNames.Key("crew" + seat));
        if (other.IsNone()) {
          continue;
        }

        GameObject crew = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(other) : null;
        Character character = crew != null ? crew.GetComponent<Character>() : null;
        if (character == null) {
          continue;
        }

        int characterId = character.GetInstanceID();
        if (!history.TryGetValue(characterId, out Queue<string> past)) {
          past = new Queue<string>();
          history[characterId] = past;
        }

        past.Enqueue(Utils.GetPrefabName(crew) + " " + SeaDiag.Brief(character, ship, Time.time));
        // Capped at 30 entries, the oldest dropped first.
        while (past.Count > 30) {
          past.Dequeue();
        }

        // The moment a man goes in the water, say how: the event is rare enough
        // to log rather than burst.
        bool swimming = character.IsSwimming();
        swam.TryGetValue(characterId, out bool wasSwimming);
        // Only the transition into water logs, so a man who keeps swimming prints his history
        // once.
        if (swimming && !wasSwimming) {
          SeaLog.Info("diag FELL: " + Utils.GetPrefabName(crew) + " (seat " + seat + ") is in the water. His last seconds:");
          foreach (string line in past) {
            SeaLog.Info("diag   " + line);
          }

          SeaLog.Info("diag   now: " + SeaDiag.Man(character, ship));
          // Snapshots from falls are spaced at least five seconds apart, however many men go over
          // together.
          if (Time.time >= nextAutoSnapshot) {
            // Capture the scene while it still exists.
            nextAutoSnapshot = Time.time + 5f;
            SeaDiag.Snapshot();
          }
        }

        swam[characterId] = swimming;

        // Whether the man stands outside the float collider's footprint.
        BoxCollider floatbox = ship.m_floatCollider;
        bool off = false;
        // A swimming man is never counted outside, so a fall is reported only as FELL.
        if (floatbox != null && !swimming) {
          Vector3 beneath = floatbox.transform.InverseTransformPoint(character.transform.position) - floatbox.center;
          Vector3 scale = floatbox.transform.lossyScale;
          // Each half-extent is compared in world units; a negative margin on either axis means
          // the man stands past that edge.
          off = (floatbox.size.x * 0.5f - Mathf.Abs(beneath.x)) * Mathf.Abs(scale.x) < 0f || (floatbox.size.z * 0.5f - Mathf.Abs(beneath.z)) * Mathf.Abs(scale.z) < 0f;
        }

        outside.TryGetValue(characterId, out bool wasOutside);
        // Like falls, this logs only on the change, not every sample.
        if (off && !wasOutside) {
          SeaLog.Info("diag OUTSIDE the footprint: " + SeaDiag.Man(character, ship));
        }

        outside[characterId] = off;
        if (summary) {
          SeaLog.Info("diag man " + seat + ": " + SeaDiag.Man(character, ship));
        }
      }
    }
  }
}
