using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// The catapult stone as a thing you carry. It slows you, you cannot run
    /// with it, and running, dying or leaving drops it in front of you where it
    /// can be picked up again.
    /// </summary>
    internal static class StoneCarry
    {
        internal const float Slow = 0.35f;

        /// <summary>
        /// Only the local player's carry state is kept, so at most one stone is held at a time.
        /// </summary>
        internal static bool Active;

        /// <summary>The model currently being carried.</summary>
        private static string heldPrefab = "Catapult_ammo";

        private static GameObject held;

        private static readonly MethodInfo showHands =
            AccessTools.Method(typeof(Humanoid), "ShowHandItems", null, null);

        // Watches the carrying player every frame.
        private sealed class Ticker : MonoBehaviour
        {
            private static Ticker instance;

            internal static void Ensure()
            {
                if (instance != null)
                {
                    return;
                }

                GameObject go = new GameObject("IT dung stone carry");
                // The ticker lives across scene loads and is made only once.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Ticker>();
            }

            // Every frame, while a stone is carried: dying, teleporting or
            // leaving the dungeon's height drops it.
            private void Update()
            {
                if (!Active)
                {
                    return;
                }

                Player p = Player.m_localPlayer;
                if (p == null)
                {
                    Active = false;
                    return;
                }

                // The dungeon lies above a height of 2500; falling below it counts as leaving.
                if (p.IsDead() || p.IsTeleporting() || p.transform.position.y < 2500f)
                {
                    Drop(p, false);
                    return;
                }

                // This is repeated every frame, so hand items stay hidden while the stone is
                // carried.
                p.HideHandItems(false, false);
            }
        }

        /// <summary>Picks up a stone to carry in front of the local player.</summary>
        /// <returns>Whether the pick was handled for the local player.</returns>
        internal static bool Pick(Humanoid user, string prefab = "Catapult_ammo", string label = "stone ball")
        {
            Player player = user as Player;
            // Only the local player can carry; for others, false lets the caller handle the use.
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            if (Active)
            {
                player.Message(MessageHud.MessageType.Center, Host.T("You already carry one."));
                // Returns true, so the use counts as handled and a loose stone is not consumed.
                return true;
            }

            Active = true;
            heldPrefab = prefab;

            player.HideHandItems(false, true);
            held = Scenery.Decor(prefab, player.transform,
                new Vector3(0f, 1.15f, 0.62f), Quaternion.identity, Vector3.one * 1.3f);
            if (held != null)
            {
                Scenery.NoFx(held);
            }

            Ticker.Ensure();

            player.Message(MessageHud.MessageType.Center, Host.F("You take a {0}. It is heavy: you cannot run with it.", Host.T(label)));
            return true;
        }

        /// <summary>Uses up the carried stone, if there is one.</summary>
        internal static bool Consume()
        {
            if (!Active)
            {
                return false;
            }

            Clear(Player.m_localPlayer);
            return true;
        }

        /// <summary>Drops the stone where the player was, or releases it silently.</summary>
        internal static void Drop(Player player, bool message)
        {
            if (!Active)
            {
                return;
            }

            Vector3 at = player != null ? player.transform.position + player.transform.forward * 0.6f : Vector3.zero;
            // The model is read before Clear, so the dropped stone keeps the model that was
            // carried.
            string model = heldPrefab;
            Clear(player);

            if (player != null)
            {
                // With no player there is no place to drop, so the stone is lost and only the
                // carry state is cleared.
                Loose.Make(at + Vector3.up * 0.3f, model);
                if (message)
                {
                    player.Message(MessageHud.MessageType.Center, Host.T("The stone slips out of your hands."));
                }
            }
        }

        private static void Clear(Player player)
        {
            Active = false;
            if (held != null)
            {
                UnityEngine.Object.Destroy(held);
            }

            held = null;

            // The player's hand items are shown again.
            if (player != null && showHands != null)
            {
                try
                {
                    // ShowHandItems is called through reflection; any failure is ignored, so a
                    // drop never throws.
                    showHands.Invoke(player, new object[] { false, true });
                }
                catch (System.Exception)
                {
                }
            }
        }

        // The carried stone slows the player.
        [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
        internal static class SlowDown
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Active && __instance == Player.m_localPlayer)
                {
                    // The movement modifier is lowered by 0.35 while the stone is carried.
                    __result -= StoneCarry.Slow;
                }
            }
        }

        // Running is refused and drops the stone.
        [HarmonyPatch(typeof(Player), "SetControls")]
        internal static class NoRun
        {
            private static void Prefix(Player __instance, ref bool run)
            {
                if (!Active || __instance != Player.m_localPlayer || !run)
                {
                    return;
                }

                // The run input is cancelled in the same frame it happens, and the stone is
                // dropped.
                run = false;
                Drop(__instance, true);
            }
        }

        // A dropped stone: using it picks it up again.
        private sealed class Loose : MonoBehaviour
        {
            private bool falling = true;
            private float born;
            private float fall;

            internal static void Make(Vector3 world, string prefab)
            {
                GameObject go = new GameObject("DroppedStone");
                // Made 0.8 above the spot, then lowered to the ground by Update.
                go.transform.position = world + Vector3.up * 0.8f;

                GameObject model = Scenery.Decor(prefab, go.transform,
                    new Vector3(0f, 0.25f, 0f), Quaternion.identity, Vector3.one * 1.3f);
                if (model != null)
                {
                    Scenery.NoFx(model);
                }

                // A use trigger big enough to find, on the piece layer.
                GameObject trigger = Scenery.Body("DroppedStoneUse", go.transform,
                    new Vector3(0f, 0.4f, 0f), new Vector3(1.3f, 0.9f, 1.3f), "piece");
                Use.On(trigger, Host.T("Stone"), () => Host.T("Pick up the stone"), user =>
                {
                    if (StoneCarry.Active)
                    {
                        return StoneCarry.Pick(user, prefab);
                    }

                    if (!StoneCarry.Pick(user, prefab))
                    {
                        return false;
                    }

                    // The loose stone is destroyed only after Pick takes it, so a refused pick
                    // leaves it on the ground.
                    UnityEngine.Object.Destroy(go);
                    return true;
                });

                Loose marker = go.AddComponent<Loose>();
                marker.born = Time.time;
            }

            // Falls to the ground, and disappears after ten minutes.
            private void Update()
            {
                if (Time.time - born > 600f)
                {
                    Destroy(gameObject);
                    return;
                }

                if (!falling)
                {
                    return;
                }

                // Accelerates downward until a ray finds the ground.
                fall += 9.81f * Time.deltaTime;
                float step = fall * Time.deltaTime;
                RaycastHit hit;
                if (Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out hit,
                    step + 0.3f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "Default_small"),
                    QueryTriggerInteraction.Ignore))
                {
                    transform.position = hit.point;
                    falling = false;
                    Fx.Play("sfx_rock_destroyed", hit.point, Quaternion.identity, 3f, 0.6f);
                }
                else
                {
                    transform.position += Vector3.down * step;
                }

                // After 20 seconds the fall stops, so a stone with no ground below it does not
                // sink for ever.
                if (Time.time - born > 20f)
                {
                    falling = false;
                }
            }
        }
    }
}
