using System;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>A spatial objective piece in the world, examined with [E]: the player kneels while it is being examined, and when the time is up Done fulfils the objective.</summary>
    internal sealed class QuestInvestigate : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>The time it takes to kneel and to look.</summary>
        internal float Duration = 2f;

        /// <summary>The default duration of a look.</summary>
        internal const float Seconds = 2f;

        /// <summary>How near one has to be to the piece.</summary>
        internal float Near = 2f;

        internal const float Reach = 2f;

        private const float Moved = 0.25f;
        private const float Speed = 0.6f;

        /// <summary>How far a held player may drift from the place where the look began.</summary>
        private const float Carried = 1.5f;

        /// <summary>The widest angle between the camera's view and the piece for a press to count.</summary>
        private const float Facing = 30f;

        internal System.Action Done;
        internal QuestDef Quest;

        /// <summary>Holds the player while looking: no moving, attacking, jumping or turning.</summary>
        internal bool Locks;

        internal string Label;

        /// <summary>Plays the interact animation once a second while looking.</summary>
        internal bool Hands;

        /// <summary>Checked before a look begins; false keeps it from starting.</summary>
        internal Func<bool> Ready;

        internal Vector3 Centre;
        /// <summary>The look that is running.</summary>
        private static QuestInvestigate running;
        private static float since;

        /// <summary>The player's place when the look began.</summary>
        private static Vector3 kneltAt;

        /// <summary>The player was hit while looking.</summary>
        private static bool struck;

        private const float HandsEvery = 1f;
        private static float nextHands;

        /// <summary>True while a look runs; progress is its share of the duration.</summary>
        internal static bool Running(out float progress)
        {
            // Runs on Time.time, the same clock as since, so pausing or a time scale slows the
            // look as well.
            progress = running != null
                ? Mathf.Clamp01((Time.time - since) / running.Duration)
                : 0f;

            return running != null;
        }

        /// <summary>The duration of the running look, for the progress bar.</summary>
        internal static float RunningDuration => running != null ? running.Duration : Seconds;

        /// <summary>True while it is running and this one held the player.</summary>
        internal static bool Held(Player player)
        {
            return running != null && running.Locks && player == Player.m_localPlayer;
        }

        /// <summary>True while it is running and this character is the player — the facing prefix.</summary>
        internal static bool Holds(Character character)
        {
            // Unlike Held, this does not look at Locks, so turning is held for every look.
            return running != null && character == Player.m_localPlayer;
        }

        /// <summary>A hit breaks the running look.</summary>
        internal static void Struck()
        {
            if (running != null)
            {
                struck = true;
            }
        }

        private static readonly System.Reflection.MethodInfo StopEmote =
            AccessTools.Method(typeof(Player), "StopEmote");

        private static readonly System.Reflection.MethodInfo TakeInput =
            AccessTools.Method(typeof(Player), "TakeInput");


        /// <summary>The distance to the nearest "paw" of the piece and its place, or to the centre when it has none.</summary>
        private float Nearest(Vector3 from, out Vector3 at)
        {
            float best = float.MaxValue;
            at = transform.TransformPoint(Centre);
            foreach (Transform kid in transform)
            {
                if (kid.name != "paw")
                {
                    continue;
                }

                float d = Utils.DistanceXZ(from, kid.position);
                if (d < best)
                {
                    best = d;
                    at = kid.position;
                }
            }

            // With no "paw" children, the distance is to the centre point.
            return best < float.MaxValue ? best : Utils.DistanceXZ(from, at);
        }

        private bool InReach(Player player)
        {
            // The second check catches a Unity object that has been destroyed but is not yet null.
            return player != null && player && Nearest(player.transform.position, out _) <= Near;
        }

        public string GetHoverText()
        {
            return running != this && InReach(Player.m_localPlayer)
                ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + (Label ?? Tr.T("Investigate")))
                : "";
        }

        public string GetHoverName()
        {
            return Label ?? Tr.T("Investigate");
        }

        public float GetHoverOffset()
        {
            return 0.8f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Returning false here and at the end leaves the interaction unconsumed. Update relies
            // on began, not on this return value, to know whether a look started.
            if (hold || Done == null || running != null)
            {
                return false;
            }

            if (!(user is Player player) || player != Player.m_localPlayer ||
                !InReach(player))
            {
                return false;
            }

            if (Ready != null && !Ready())
            {
                return false;
            }

            // Turn the player toward the piece.
            Vector3 at = transform.TransformPoint(Centre) - player.transform.position;
            at.y = 0f;

            // Below about 10 cm the direction is too short to normalize, so the facing stays as it
            // is.
            if (at.sqrMagnitude > 0.01f)
            {
                Quaternion turn = Quaternion.LookRotation(at.normalized);
                player.transform.rotation = turn;

                // The body too, so the turn is not undone by physics.
                Rigidbody body = player.GetComponent<Rigidbody>();
                if (body)
                {
                    body.rotation = turn;
                }
            }


            // If the kneeling cannot be started, the look goes on without it.
            try
            {
                player.StartEmote("kneel", true);
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden($"Investigate: the kneeling could not be started ({e.Message}); going on without it.");
            }

            running = this;
            // began records that the press did start a look; Update's fallback compares it with
            // pressed.
            since = began = Time.time;
            nextHands = since + HandsEvery;
            kneltAt = player.transform.position;
            struck = false;

            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private float began = -1f;

        /// <summary>The time [E] was pressed at this piece, or -1.</summary>
        private float pressed = -1f;

        private void Update()
        {
            Player player = Player.m_localPlayer;

            if (running == this)
            {
                if (player == null || player.IsDead() || struck ||
                    (Locks
                        ? (player.transform.position - kneltAt).sqrMagnitude > Carried * Carried
                        : (player.transform.position - kneltAt).sqrMagnitude > Moved * Moved ||
                          player.GetVelocity().magnitude > Speed))
                {
                    Break(player);

                    return;
                }

                if (Time.time - since >= Duration)
                {
                    Finish();
                }
                else if (Hands && Time.time >= nextHands)
                {
                    nextHands = Time.time + HandsEvery;
                    // A failed animation trigger is ignored so the look itself goes on.
                    try
                    {
                        ZSyncAnimation anim = player.GetComponent<ZSyncAnimation>();
                        if (anim)
                        {
                            anim.SetTrigger("interact");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (player != null && !player.IsDead() && Done != null && running == null)
            {
                float near = Nearest(player.transform.position, out Vector3 at);

                // A press at this piece that began no look starts one a moment later.
                if (pressed < 0f)
                {
                    if (Meant(player, at, near))
                    {
                        pressed = Time.time;
                    }
                }
                else if (Time.time - pressed >= 0.3f)
                {
                    bool missed = began < pressed - 0.05f;
                    pressed = -1f;

                    if (missed)
                    {
                        Plugin.Instance.LoggerGarden(
                            $"Investigate: [E] was pressed {near:F1} m from a trace" +
                            (Quest != null ? $" of {Quest.Id}" : "") +
                            " and nothing began; the looking begins by itself.");
                        QuestTrouble.KeyTaken("a trace" +
                                              (Quest != null ? $" of {Quest.Id}" : ""));
                        // Runs the same checks as a real press, so a missed press cannot skip
                        // Ready or the reach test.
                        Interact(player, false, false);
                    }
                }
            }
        }

        /// <summary>Whether the player pressed [E] meaning this piece: in reach, input free, and the piece hovered or in view.</summary>
        private bool Meant(Player player, Vector3 at, float d)
        {
            // The || inside the brackets means a press of either Use or JoyUse counts.
            if (d > Near || (!ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse") ||
                             Hud.InRadial() || !QuestKey.Clear))
            {
                return false;
            }

            try
            {
                if (TakeInput != null && !(bool)TakeInput.Invoke(player, null))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Without the check the press still counts.
            }
            GameObject hover = player.GetHoverObject();
            if (hover)
            {
                return hover == gameObject || hover.transform.IsChildOf(transform);
            }

            // Nothing hovered: the piece must be in the camera's view.
            Camera main = Utils.GetMainCamera();
            // With no camera to judge the view by, the press counts.
            if (!main)
            {
                return true;
            }

            Vector3 toward = at - main.transform.position;
            // The camera sitting on the piece counts as facing it.
            return toward.sqrMagnitude < 0.01f ||
                   Vector3.Angle(main.transform.forward, toward) <= Facing;
        }

        private void Finish()
        {
            // The look is cleared before Done runs.
            if (running == this)
            {
                // Cleared first so that Done can start a new look, or break out, without tripping
                // on this one.
                running = null;
            }

            Player player = Player.m_localPlayer;
            if (player != null && player && !player.IsDead())
            {
                StopEmote?.Invoke(player, null);
            }

            Action done = Done;
            // Done is cleared before it is called, so it fires once; Update and Interact then
            // ignore this piece.
            Done = null;
            done?.Invoke();
        }

        private void OnDisable()
        {
            if (running == this)
            {
                // A piece disabled mid-look would never run Update again, so the player is let go
                // here.
                Break(Player.m_localPlayer);
            }
        }

        private static void Break(Player player)
        {
            running = null;
            struck = false;
            if (player != null && player && !player.IsDead())
            {
                StopEmote?.Invoke(player, null);
            }
        }
    }

    /// <summary>The look's own time on the player's action progress bar.</summary>
    [HarmonyPatch(typeof(Player), "GetActionProgress", new[] { typeof(string), typeof(float),
        typeof(Player.MinorActionData) }, new[] { ArgumentType.Out, ArgumentType.Out, ArgumentType.Out })]
    internal static class QuestInvestigateBar
    {
        // A single shared instance whose duration is reset on each call.
        private static readonly Player.MinorActionData Bar = new Player.MinorActionData { m_duration = QuestInvestigate.Seconds };

        private static void Postfix(Player __instance, ref string name, ref float progress,
            ref Player.MinorActionData data)
        {
            // Only fills the bar when the game shows no action of its own, and never overrides
            // one.
            if (__instance != Player.m_localPlayer || !string.IsNullOrEmpty(name) ||
                !QuestInvestigate.Running(out float running))
            {
                return;
            }

            name = Tr.T("Investigating");
            progress = running;
            Bar.m_duration = QuestInvestigate.RunningDuration;
            data = Bar;
        }
    }

    /// <summary>Holds the player's controls while a look that locks runs.</summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class QuestInvestigateLock
    {
        private static void Prefix(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool jump, ref bool crouch, ref bool run,
            ref bool autoRun, ref bool dodge, ref bool ___m_autoRun)
        {
            if (!QuestInvestigate.Held(__instance))
            {
                return;
            }

            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold =
                jump = crouch = run = autoRun = dodge = false;
            ___m_autoRun = false;
        }
    }

    /// <summary>Keeps the player from turning while a look runs.</summary>
    [HarmonyPatch(typeof(Character), "UpdateRotation")]
    internal static class QuestInvestigateFacing
    {
        private static bool Prefix(Character __instance, ref float __result)
        {
            if (!QuestInvestigate.Holds(__instance))
            {
                return true;
            }

            // Skipping the original freezes the turn; 0 is returned as its result.
            __result = 0f;
            return false;
        }
    }


    /// <summary>A hit breaks a running look.</summary>
    [HarmonyPatch(typeof(Player), "OnDamaged")]
    internal static class QuestInvestigateHit
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                QuestInvestigate.Struck();
            }
        }
    }
}
