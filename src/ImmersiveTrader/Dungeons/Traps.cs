/*
 * Builds three crypt fixtures. The first is a lift that starts after the carried cogwheel is put
 * into its winch; it then rides up and down on a timed loop. The second is a wall jet that flames
 * on a fixed cycle and sets the local player burning. The third is an exit portal that sends the
 * player back after a short delay. The lift keeps the moment the cog went in under its RoomState
 * key, and its height is worked out from that moment each physics step. The static leaving flag is
 * shared by every exit door and refuses new exits while one is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Dungeons {
  // ===== presentation: lift, flame jet ===================================
  public sealed class Lift : MonoBehaviour {
    internal string Id = "lift";
    internal string Part = "ITD_CryptCog";
    internal string GateId = "";
    internal float Rise = 3f, Travel = 4f, Wait = 5f, Width = 3.6f, Depth = 3.6f, ChainLength = 10f;
    internal Vector3 Winch = new Vector3(1.2f, 0f, 1.2f);
    internal RoomState State;
    internal Dictionary<string, Mover> Movers;
    internal Vector3 Bottom;
    Rigidbody body;
    Transform slab;
    /// <summary>
    /// The stored value is the RoomState.Now() timestamp from when the cog went in, so any non-zero
    /// value means the lift is geared.
    /// </summary>
    bool Geared => State != null && State.GetLong(State.K(Id, "g"), 0) != 0;

    void Start() {
      var floor = new GameObject("LiftFloor");
      floor.transform.SetParent(transform, false);
      floor.transform.localPosition = Bottom;
      int surface = LayerMask.NameToLayer("piece");
      if (surface >= 0) floor.layer = surface;
      var collider = floor.AddComponent<BoxCollider>();
      collider.size = new Vector3(Width, 0.4f, Depth);
      collider.center = new Vector3(0f, -0.2f, 0f);
      // The slab is kinematic and has no gravity, so it moves only through MovePosition in
      // FixedUpdate.
      body = floor.AddComponent<Rigidbody>();
      body.isKinematic = true;
      body.useGravity = false;
      body.interpolation = RigidbodyInterpolation.Interpolate;
      slab = floor.transform;
      // four floor tiles, with the chain rising from the slab's centre
      foreach (float x in new[] { -Width / 4f, Width / 4f })
        foreach (float z in new[] { -Depth / 4f, Depth / 4f})
          Scenery.Decor("StoneKit_int_floor_2x2", slab, new Vector3(x, -0.2f, z),
            Quaternion.Euler(0f, -90f, 0f), new Vector3(Depth / 4f, 0.4f, Width / 4f));
      // With the default ChainLength of 10 there are 10 links, since 10 / 1.05 = 9.52 rounds up.
      // They are centred 1.05 apart from 0.525 to 9.975 above the slab.
      int links = Mathf.CeilToInt(ChainLength / 1.05f);
      for (int i = 0; i < links; i++)
        Scenery.Decor("Morkhalla_ChainLink", slab, new Vector3(0f, (i + 0.5f) * 1.05f, 0f),
          Quaternion.Euler(0f, 0f, 90f), Vector3.one * 0.35f);
      // the winch rides on the lift; putting the cog into it starts the lift
      var winch = new GameObject("Mechanism").transform;
      winch.SetParent(slab, false);
      winch.localPosition = Winch;
      var model = Scenery.Decor("COAH_Mechanism", winch, Vector3.zero,
        Quaternion.identity, Vector3.one);
      if (model != null) FitTo(model, 1.2f);
      else Scenery.Box("MechanismBox", winch, new Vector3(0f, 0.45f, 0f),
        new Vector3(0.8f, 0.9f, 0.8f), "piece_nonsolid", false);

      // The prompt is empty once the lift is geared, and once geared the interaction returns
      // false.
      Use.Make(winch, Host.T("Lift mechanism"), new Vector3(0f, 0.6f, 0f),
        new Vector3(1f, 1.2f, 1f), () => Geared ? "" :
          Use.Carried(Player.m_localPlayer, Part) != null ? Host.T("Put the crypt cogwheel into the mechanism") :
          Host.T("The mechanism is missing its cogwheel"),
        (Humanoid user) => {
          if (Geared) return false;
          var cog = Use.Carried(user, Part);
          if (cog == null) {
            user.Message(MessageHud.MessageType.Center, Host.T("The crypt cogwheel is missing from the mechanism. The lift will not move without it."));
            return true;
          }
          // The cog is taken before the timestamp is written, and that timestamp starts the cycle
          // in Height.
          user.GetInventory().RemoveOneItem(cog);
          State.Set(State.K(Id, "g"), RoomState.Now());
          Mover gate;
          // The gate opens only when GateId is set and Movers holds a Mover under that id.
          if (GateId.Length > 0 && Movers != null && Movers.TryGetValue(GateId, out gate)) gate.SetOpen(true);
          Fx.Play("sfx_build_hammer_metal", winch.position, Quaternion.identity, 3f, 1f);
          user.Message(MessageHud.MessageType.Center, Host.T("The mechanism creaks into motion."));
          return true;
        });
    }

    // scales a model to at most maxSize metres across and stands it on the floor by its feet,
    // measuring the renderers rather than trusting the model's own origin
    internal static void FitTo(GameObject model, float maxSize) {
      // Inactive renderers are included in the measurement.
      var renderers = model.GetComponentsInChildren<Renderer>(true);
      if (renderers.Length == 0) return;
      Bounds bounds = renderers[0].bounds;
      foreach (var r in renderers) bounds.Encapsulate(r.bounds);
      float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
      if (longest < 0.01f) return; // renderers but nothing to show
      // A model 2.4 m across at its widest, fitted to 1.2, is scaled by 0.5.
      model.transform.localScale *= maxSize / longest;
      // World bounds change with the scale, so they are measured again before the model is placed.
      bounds = renderers[0].bounds;
      foreach (var r in renderers) bounds.Encapsulate(r.bounds);
      var feet = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
      // Moves the lowest centre point of the bounds onto the parent's origin, so the model must
      // have a parent.
      model.transform.position += model.transform.parent.position - feet;
    }

    // timed from when the cog went in: the lift waits at the bottom, rises over Travel seconds,
    // waits at the top and runs down again, over and over
    float Height() {
      if (!Geared) return 0f;
      // One loop lasts 2 × (Wait + Travel). With the defaults that is 18 s: bottom for 0–5, rising
      // for 5–9, top for 9–14 and descending for 14–18. At 7 s, 2/4 = 0.5 smoothsteps to 0.5,
      // which puts the floor 1.5 m up for a Rise of 3.
      double seconds = RoomState.Since(State.GetLong(State.K(Id, "g"), 0)) % (2d * (Wait + Travel));
      if (seconds < Wait) return 0f;
      seconds -= Wait;
      if (seconds < Travel) return Mathf.SmoothStep(0f, 1f, (float)(seconds / Travel));
      seconds -= Travel;
      if (seconds < Wait) return 1f;
      seconds -= Wait;
      return 1f - Mathf.SmoothStep(0f, 1f, (float)(seconds / Travel));
    }

    void FixedUpdate() {
      if (body == null) return;
      // Bottom and the rise are in the lift's local frame and are turned into a world point for
      // the kinematic move.
      Vector3 target = transform.TransformPoint(Bottom + Vector3.up * (Rise * Height()));
      body.MovePosition(target);
    }
  }

  public sealed class FireJet : MonoBehaviour {
    /// <summary>
    /// Phase shifts the cycle by a fraction of a period, so jets sharing a Period can fire out of
    /// step.
    /// </summary>
    internal float Phase;
    internal float Period = 4f, On = 2f, Reach = 3f, TickDamage = 3f, HalfWidth = 1f, HalfHeight = 1f;
    internal int Ticks = 5;
    const float Warn = 0.8f;
    bool burning;
    bool warned;
    float nextHit;
    static readonly Vector3 FlameStart = new Vector3(0f, 0.54f, 1.4f); // offset of the flame effect from the mouth
    static readonly Vector3 Mouth = new Vector3(0f, -0.15f, 0.32f); // in the jet's local frame

    void Start() {
      // a skull, low against the wall
      Scenery.Decor("Skull1", transform, new Vector3(0f, -0.3f, 0.05f),
        Quaternion.Euler(0f, -90f, 0f), Vector3.one * 2.2f);
    }

    float Cycle() {
      // Network time is used when ZNet exists, so every client computes the same point in the
      // cycle.
      double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
      double cycle = (time / Period + Phase) % 1d;
      // The % operator keeps the sign of a negative phase, so the cycle is wrapped back into 0..1.
      if (cycle < 0d) cycle += 1d;
      return (float)(cycle * Period);
    }

    void Update() {
      float cycle = Cycle();
      // The jet burns for the first On seconds of each period and warns in the last 0.8 s. With
      // Period 4, Phase 0.25 and a time of 10.5 s, the cycle is 0.875 × 4 = 3.5, which is unlit
      // but warning.
      bool lit = cycle < On;
      bool warning = cycle >= Period - Warn;
      Player p = Player.m_localPlayer;
      bool near = p != null && Vector3.Distance(p.transform.position, transform.position) < 35f;
      Vector3 homePos = transform.TransformPoint(Mouth);
      Vector3 flame = homePos - (transform.rotation * FlameStart);
      // warned and burning hold the previous frame's state, so each effect plays only when its
      // phase begins. It plays only while the player is within 35 m.
      if (warning && !warned && near) Fx.Play("fx_fenring_burning_hand_long", homePos, transform.rotation, 2f, 0.7f);
      warned = warning;
      if (lit && !burning && near) Fx.Play("fx_fenring_flames", flame, transform.rotation, 4f, 1f);
      burning = lit;
      // nextHit allows at most one ignition every 1.5 s.
      if (!lit || p == null || p.IsDead() || Time.time < nextHit) return;
      Vector3 pos = p.transform.position;
      bool hit = false;
      // Three points up the player's body are tested against a box in the jet's frame. The box
      // runs from just in front of the mouth out to Reach along z, within HalfWidth sideways and
      // within HalfHeight of the mouth's height.
      foreach (float height in new[] { 0.5f, 0.9f, 1.3f }) {
        Vector3 local = transform.InverseTransformPoint(pos + Vector3.up * height);
        if (local.z > Mouth.z - 0.1f && local.z < Reach && Mathf.Abs(local.x) < HalfWidth &&
            Mathf.Abs(local.y - Mouth.y) < HalfHeight) { hit = true; break; }
      }
      if (!hit) return;
      nextHit = Time.time + 1.5f;
      SetOnFire(p);
    }

    void SetOnFire(Player player) {
      SEMan seman = player.GetSEMan();
      // An existing burn is removed first, so the new one starts with its own timer and damage.
      if (seman.HaveStatusEffect(SEMan.s_statusEffectBurning))
        seman.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
      var burning = seman.AddStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
      if (burning == null) return;
      burning.m_damageInterval = 1f; // one tick a second
      // With 5 ticks and 3 damage a tick, the burn lasts 5 s and deals 15 fire damage in all.
      burning.m_ttl = Ticks * burning.m_damageInterval;
      // When AddFireDamage returns false, the just-added effect is removed.
      if (!burning.AddFireDamage(TickDamage * Ticks)) seman.RemoveStatusEffect(burning, false);
    }
  }

  // ===== exit ===========================================================
  internal static class ExitDoor {
    internal const float Delay = 3f;
    /// <summary>
    /// Static across all exit doors; it stays set for the whole run, so a second use during it is
    /// refused.
    /// </summary>
    static bool leaving;
    static readonly MethodInfo stopEmote = AccessTools.Method(typeof(Player), "StopEmote");
    internal static void Make(Transform root, Vector3 position, Quaternion rotation, float scale = 1f) {
      // the gate itself: COAH's thorn ring, or else the portal swirl
      var gate = new GameObject("ExitPortal");
      gate.transform.SetParent(root, false);
      gate.transform.localPosition = position;
      gate.transform.localRotation = rotation;
      if (!ThornGate(gate.transform, 3.2f * scale)) Swirl(gate.transform, 1.25f * scale);
      var use = Scenery.Body("ExitUse", root, position + rotation * new Vector3(0f, 1.5f * scale, 0.1f), new Vector3(2.2f * scale, 3f * scale, 0.3f),
        "piece_nonsolid");
      use.transform.localRotation = rotation;
      Use.On(use, Host.T("Portal"), () => leaving ? "" : Host.T("Leave the crypt"), (user) => {
        Player player = user as Player;
        // Only the local player can start the exit.
        if (player == null || leaving || player != Player.m_localPlayer) return false;
        bool dance = false;
        // The dancing exit happens when any TorchPuzzle under the same root is solved.
        foreach (var trap in root.GetComponentsInChildren<TorchPuzzle>(true))
          if (trap.Solved) dance = true;
        // The run lives on the gate object, so destroying the gate ends it and OnDestroy clears
        // leaving.
        gate.AddComponent<ExitRun>().Begin(player, root, dance);
        return true;
      });
    }

    // COAH's thorn ring, if that mod is loaded. It is optional, so its type is looked up by name
    // at run time and any failure returns false; the caller then falls back to the swirl.
    internal static bool ThornGate(Transform parent, float opening) {
      try {
        Type gate = null;
        foreach (var assemblyInfo in AppDomain.CurrentDomain.GetAssemblies()) {
          gate = assemblyInfo.GetType("ChildrenOfTheAncientHeart.CoahThornGate", false);
          if (gate != null) break;
        }
        MethodInfo make = gate == null ? null :
          gate.GetMethod("Make", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (make == null) return false;
        var thorns = make.Invoke(null, new object[] { parent, Vector3.zero, opening }) as Component;
        if (thorns == null) return false;
        // Lit is set to true when the returned component has such a field.
        FieldInfo lit = thorns.GetType().GetField("Lit", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (lit != null) lit.SetValue(thorns, true);
        return true;
      } catch (Exception e) {
        Host.Log.LogWarning("IT dung exit: COAH's thorn gate failed (" + e.Message + "), the swirl instead.");
        return false;
      }
    }

    // A copy of the swirl of Valheim's own portal, its fade switched off and on again; the prefab stays untouched
    internal static void Swirl(Transform parent, float scale) {
      var portal = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("portal_wood") : null;
      Transform core = portal != null ? portal.transform.Find("_target_found_red") : null;
      if (core == null) {
        Host.Log.LogWarning("IT dung exit: portal_wood/_target_found_red not found.");
        return;
      }
      GameObject swirl = UnityEngine.Object.Instantiate(core.gameObject, parent, false);
      swirl.name = "swirl";
      swirl.transform.localScale = Vector3.one * scale;
      swirl.SetActive(true);
      var fade = swirl.GetComponent<EffectFade>();
      if (fade != null) { fade.SetActive(false); fade.SetActive(true); }
      // Particle systems are reactivated, have emission turned on and are played one by one,
      // including ones that started inactive.
      foreach (var particles in swirl.GetComponentsInChildren<ParticleSystem>(true)) {
        particles.gameObject.SetActive(true);
        var emission = particles.emission;
        emission.enabled = true;
        particles.Play(false);
      }
      foreach (var audio in swirl.GetComponentsInChildren<AudioSource>(true)) {
        // Audio is set to loop and started only if it is not already playing.
        audio.loop = true;
        if (!audio.isPlaying) audio.Play();
      }
    }

    // Waits out the delay before sending the player back, keeping a dancing player turned to the
    // camera, and clears the leaving flag if the object goes before the run ends.
    sealed class ExitRun : MonoBehaviour {
      internal void Begin(Player player, Transform root, bool dance) {
        StartCoroutine(Run(player, root, dance));
      }

      IEnumerator Run(Player player, Transform root, bool dance) {
        leaving = true;
        player.Message(MessageHud.MessageType.Center, dance ?
          Host.T("The crypt lets you go.") : Host.T("You leave the crypt."));
        if (dance) player.StartEmote("dance", false);
        // the body's rotation is set along with the transform's
        Rigidbody body = player.GetComponent<Rigidbody>();
        float until = Time.time + Delay;
        // The wait ends early when the player is destroyed or dies.
        while (Time.time < until && player != null && !player.IsDead()) {
          if (dance && GameCamera.instance != null) {
            Vector3 toCamera = GameCamera.instance.transform.position - player.transform.position;
            toCamera.y = 0f;
            // The turn is skipped when the camera is within about 0.1 m horizontally, since that
            // direction would be near zero. The y component is zeroed, so the player turns only
            // about the vertical.
            if (toCamera.sqrMagnitude > 0.01f) {
              Quaternion face = Quaternion.LookRotation(toCamera.normalized);
              player.transform.rotation = face;
              if (body != null) body.rotation = face;
            }
          }
          yield return null;
        }
        leaving = false;
        // A dead or vanished player is not sent back, but leaving has already been cleared.
        if (player == null || player.IsDead()) yield break;
        if (dance && stopEmote != null)
          try { stopEmote.Invoke(player, null); } catch { }
        // The player is sent back before the run is ended, and the component removes itself last.
        Travel.GoBack(player, root);
        DungeonRun.End(player);
        Destroy(this);
      }
      void OnDestroy() {
        leaving = false;
      }
    }
  }
}
