/*
 * Keeps one local editing draft of a trader camp's buildings and turns it into per-slot snapshots
 * for saving. Command handles the "it camp" subcommands: edit binds the draft to the nearest camp
 * and the current ZNet session, remove and undo hide and re-show pieces through a stack, add
 * spawns a prefab into the nearest slot, and save encodes each slot's pieces relative to that
 * slot. With server authority the layout is written at once; otherwise a token is stored in
 * _pending, and Saved clears it when the matching reply arrives. All state is static, so only one
 * draft exists at a time, and End resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ImmersiveTrader.Components;
using UnityEngine;
using Jotunn.Configs;

namespace ImmersiveTrader;

/// <summary>
/// Hammer placement/removal draft of a camp's buildings, shown only locally
/// until it is saved as a layout. Added pieces use the noticeboard's spawn
/// path, then get their exact pose.
/// </summary>
internal static class CampEditor
{
  /// <summary>
  /// The camp bound to the draft; null means no draft.
  /// </summary>
  private static TraderCampBlueprint? _camp;
  /// <summary>
  /// The session the draft began in; if ZNet.instance changes, Active turns false without any
  /// explicit cleanup.
  /// </summary>
  private static ZNet?                _net;
  /// <summary>
  /// Real time when a save was sent, checked against the 30 s timeout.
  /// </summary>
  private static float                _sentAt;

  /// <summary>
  /// Layout revision taken when editing starts and sent with the save.
  /// </summary>
  private static string  _revision = "";
  /// <summary>
  /// Token of a save in flight, empty when none; while set, CanEditAt is false and every action
  /// except cancel is refused.
  /// </summary>
  private static string  _pending  = "";

  /// <summary>
  /// Pieces hidden by remove, newest on top; a popped entry that compares equal to null is skipped
  /// by undo.
  /// </summary>
  private static readonly Stack<CampEditablePiece> Removed    = new();

  /// <summary>
  /// A draft is active while its camp exists, the network session it began
  /// in still runs and a local player is present.
  /// </summary>
  internal static bool Active =>
      _camp != null && _net == ZNet.instance &&
      Player.m_localPlayer != null;

  internal static bool IsEditing(TraderCampBlueprint camp)
      => Active && _camp == camp;

  /// <summary>
  /// Whether the draft can be changed here: rights, no pending save, and the
  /// point within 120 m of the camp.
  /// </summary>
  internal static bool CanEditAt(Vector3 point)
      => Active && _pending.Length == 0 &&
         ObriNia.Admin.IsLocal(MultiplayerNetwork.ServerGrantsAdmin) &&
         Vector3.Distance(point, _camp!.transform.position) <= 120f;

  /// <summary>
  /// Returns false only for actions this editor does not take; any other failure is thrown, caught
  /// below and printed, and the call still returns true.
  /// </summary>
  internal static bool Command(string[] args, Terminal output)
  {
    // Undo is only handled while a draft is active.
    string action = args.Length > 1 ? args[1].ToLowerInvariant() : "";
    if (action is not ("edit" or "save" or "cancel" or "remove" or "add") &&
        !(action == "undo" && Active))
    {
      // Returning false leaves the command unclaimed by the editor.
      return false;
    }

    try
    {
      if (action == "edit")
      {
        if (Active)
        {
          output.AddString(
              "Already editing. Use it camp save or it camp cancel first.");
          return true;
        }

        Player?       player = Player.m_localPlayer;
        TraderCampBlueprint? nearest = player == null
            ? null
            : TraderCampBlueprint.Nearest(
                player.transform.position, 120);

        if (nearest?.Buildings == null)
        {
          throw new InvalidOperationException(
              "No loaded camp building within 120 m.");
        }

        // Read before the draft is bound, so the save carries the revision the draft started from.
        _revision = CampEdits.Revision();

        _camp     = nearest;
        _net      = ZNet.instance;
        _pending  = "";
        Removed.Clear();

        output.AddString(
            $"Editing {nearest.TraderId}. Hammer: place / remove. Console: " +
            "it camp add IT_BlacksmithTailorTable, it camp remove, it camp " +
            "undo. Save: it camp save; discard: it camp cancel. Draft is " +
            "visible only to you.");

        return true;
      }

      if (!Active)
      {
        throw new InvalidOperationException(
            "Start with it camp edit near the trader's building.");
      }

      // Drops a save with no answer after 30 s, e.g. sent at 100 s and checked at 131 s; this runs
      // before the cancel check, so cancel works again once timed out.
      if (_pending.Length > 0 && Time.realtimeSinceStartup - _sentAt > 30)
      {
        _pending = "";

        output.AddString(
            "Server response timed out; draft retained. Retry save, or " +
            "cancel and reconnect to obtain the host's current layout.");
      }

      if (action == "cancel")
      {
        if (_pending.Length > 0)
        {
          throw new InvalidOperationException(
              "A save is in flight; wait for the server's answer before " +
              "cancelling.");
        }

        End();
        // Rebuilding restores the saved layout, undoing hidden and added pieces, since End only
        // clears state.
        TraderCampBlueprint.RebuildAll();
        output.AddString("Draft discarded; saved layout restored.");

        return true;
      }

      if (_pending.Length > 0)
      {
        throw new InvalidOperationException(
            "Waiting for the server to save this draft.");
      }

      if (action == "undo")
      {
        // Keeps popping until a live piece turns up, so one undo restores at most one piece.
        while (Removed.Count > 0)
        {
          CampEditablePiece piece = Removed.Pop();
          if (piece != null)
          {
            piece.gameObject.SetActive(true);
            output.AddString("Last removed piece restored.");

            return true;
          }
        }

        output.AddString("No removed piece to restore.");

        return true;
      }

      if (action == "remove")
      {
        output.AddString(RemoveAimed()
            ? "Piece removed from the draft."
            : "Look at a building piece within 10 m of your character."
        );
        return true;
      }

      if (action == "add")
      {
        Player?       player = Player.m_localPlayer;
        // Targets 2.5 m ahead of the player, with the height dropped to the surface below a point
        // 1.5 m above; the yaw + 180 makes the piece face the player.
        var at = player!.transform.position + player.transform.forward * 2.5f;
        at.y = TraderNoticeBoard.SurfaceBelow(
            at, at.y + 1.5f, player.transform);
        string prefab = args.Length > 2 ? args[2] : "IT_BlacksmithTailorTable";
        if (!Add(prefab, at,
                 Quaternion.Euler(
                     0, player.transform.eulerAngles.y + 180f, 0)))
        {
          throw new InvalidOperationException(
              "Cannot add this prefab here; use an existing, static building " +
              "piece.");
        }

        output.AddString(
            prefab + " added to the draft. it camp save publishes it.");

        return true;
      }

      // Only save reaches this point; each snapshot holds one slot's index, source and pieces.
      var snapshots = new List<string>();
      foreach (var slot in _camp!.Buildings!.GetComponentsInChildren<CampEditSlot>())
      {
        var snapshot = new CampEdits.Snapshot {
            Slot = slot.Index, Source = slot.Source
        };

        foreach (
            CampEditablePiece piece in slot.GetComponentsInChildren<
            CampEditablePiece>())
        {
          // Position is the piece's offset in the slot's frame plus the slot's Origin; rotation is
          // likewise relative to the slot.
          Vector3    position  = slot.Origin +
              slot.transform.InverseTransformPoint(piece.transform.position);
          Quaternion rotation = Quaternion.Normalize(
              Quaternion.Inverse(slot.transform.rotation) *
              piece.transform.rotation);
          // Stored scale divides out the slot's scale and the piece's BaseScale: world 3, slot 1.5
          // and base 2 give 1.
          Vector3    world  = piece.transform.lossyScale;
          Vector3    parent = slot.transform.lossyScale;
          Vector3    intended = piece.BaseScale;

          // Seat is the prefab of the piece's first TraderSeatMarker, or empty when it has none.
          snapshot.Pieces.Add(
              new CampEdits.SavedPiece {
                  Prefab = piece.Prefab,
                  Seat = piece.GetComponentsInChildren<TraderSeatMarker>()
                             .FirstOrDefault()?.Prefab ??
                         "",
                  Position = [position.x, position.y, position.z],
                  Rotation = [rotation.x, rotation.y, rotation.z, rotation.w],
                  Scale = [world.x / parent.x / intended.x,
                           world.y / parent.y / intended.y,
                           world.z / parent.z / intended.z]
          });
        }

        snapshots.Add(CampEdits.Encode(snapshot));
      }

      string traderId = _camp.TraderId;

      // With server authority the layout is saved here at once; otherwise the
      // draft is sent to the server and its answer awaited.
      if (MultiplayerNetwork.IsServerAuthority)
      {
        string backup = CampEdits.Save(traderId, _revision, snapshots);
        End();
        TraderCampBlueprint.RebuildAll();
        MultiplayerNetwork.BroadcastCampEdit("", traderId, Tr.T("Camp layout saved."));
        output.AddString(traderId + ": layout saved. Backup: " + backup);

        return true;
      }

      // A fresh 32-hex-digit token that Saved matches against the server's reply; it is cleared
      // again if the request cannot be sent.
      _pending = Guid.NewGuid().ToString("N");
      _sentAt  = Time.realtimeSinceStartup;
      if (!MultiplayerNetwork.SaveCampEdit(
              _pending, traderId, _revision, snapshots))
      {
        _pending = "";
        throw new InvalidOperationException(
            "Could not contact the server; draft retained.");
      }

      output.AddString("Draft sent to the server. Wait for its confirmation.");
    }
    catch (Exception exception)
    {
      output.AddString("Camp editor: " + exception.Message);
    }

    return true;
  }

  /// <summary>
  /// Replies with a stale token, e.g. after a timeout cleared _pending, are ignored; success ends
  /// the draft but does not rebuild the camp here.
  /// </summary>
  internal static void Saved(string token, bool success)
  {
    if (_pending.Length == 0 || _pending != token)
    {
      return;
    }

    _pending = "";

    // A failed save keeps the draft for another try.
    if (success)
    {
      End();
    }
  }

  /// <summary>
  /// Only resets the draft state; callers that must restore the scene call RebuildAll.
  /// </summary>
  private static void End()
  {
    _camp = null; _net = null; _pending = "";
    Removed.Clear();
  }

  /// <summary>
  /// Casts from the camera up to 50 m; the hit must be within 10 m of the player's eyes and belong
  /// to an editable piece under the camp's Buildings. The piece is only deactivated, so undo or
  /// cancel can bring it back.
  /// </summary>
  internal static bool RemoveAimed()
  {
    if (!Active || GameCamera.instance == null ||
        !CanEditAt(Player.m_localPlayer!.transform.position))
    {
      return false;
    }
    Transform camera = GameCamera.instance.transform;
    int   mask   = LayerMask.GetMask(
        ["piece", "Default", "static_solid", "Default_small", "terrain"]
    );

    if (!Physics.Raycast(
            camera.position, camera.forward, out RaycastHit hit, 50,
            mask, QueryTriggerInteraction.Ignore) ||
        Vector3.Distance(hit.point, Player.m_localPlayer!.GetEyePoint()) > 10)
    {
      return false;
    }

    CampEditablePiece? piece =
        hit.collider.GetComponentInParent<
            CampEditablePiece>();

    if (piece == null || !piece.transform.IsChildOf(_camp!.Buildings!.transform))
    {
      return false;
    }

    piece.gameObject.SetActive(false);
    Removed.Push(piece);

    return true;
  }

  internal static bool Add(string prefab, Vector3 at, Quaternion rotation)
  {
    // The target point must be within 120 m of the camp and the prefab not skipped by the
    // blueprint library.
    if (!CanEditAt(at) || BlueprintLibrary.SkippedByDefault(prefab))
    {
      return false;
    }

    // Only Piece prefabs that are neither characters nor terrain modifiers or operations are
    // accepted.
    GameObject? candidate = ZNetScene.instance?.GetPrefab(prefab);
    if (candidate == null || candidate.GetComponent<Piece>() == null ||
        candidate.GetComponent<Character>() != null ||
        candidate.GetComponent<TerrainModifier>() != null ||
        candidate.GetComponent<TerrainOp>() != null)
    {
      return false;
    }

    // The new piece joins the slot whose transform is nearest to the target point, by squared
    // distance.
    CampEditSlot? slot = _camp!.Buildings!.GetComponentsInChildren<
            CampEditSlot>()
        .OrderBy(s => (s.transform.position - at).sqrMagnitude)
        .FirstOrDefault();

    if (slot == null)
    {
      return false;
    }

    // Spawned under the slot through the noticeboard's path, then moved to the exact pose;
    // BaseScale is recorded before that, as save divides by it.
    GameObject? spawned = TraderNoticeBoard.SpawnVisual(prefab, slot.transform, 0);

    if (spawned == null)
    {
      return false;
    }

    var editable = spawned.AddComponent<CampEditablePiece>();
    editable.Prefab = prefab;
    editable.BaseScale = spawned.transform.localScale;
    spawned.transform.SetPositionAndRotation(at, rotation);

    return true;
  }
}
