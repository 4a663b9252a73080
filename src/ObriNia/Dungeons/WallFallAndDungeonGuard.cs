using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// A wall open at the top: water stands inside that crest and runs over. Two streams, the way
    /// real water goes over a lip: a heavy sheet that keeps its thickness, and a spray the sheet
    /// throws off as it breaks away, plus a splash where it lands. None of them is geometry, so
    /// nothing collides.
    /// </summary>
    public sealed class WallFall : MonoBehaviour
    {
        internal FloodVolume Flood;
        internal bool Drain;

        private ParticleSystem core;
        private ParticleSystem spray;
        private ParticleSystem splash;
        private bool active;
        private float outside;

        internal const float Full = 0.85f;

        // Height of the emitters above the host.
        private const float Top = 3.7f;

        private const float CoreSpeed = 0.8f;
        private const float SpraySpeed = 1f;

        private string tintStyle = "";

        internal static WallFall Make(Transform room, float x, FloodVolume flood, bool drain)
        {
            var host = new GameObject("WallFall");
            host.transform.SetParent(room, false);
            host.transform.localPosition = new Vector3(x, 0f, 3.75f);
            var fall = host.AddComponent<WallFall>();
            fall.Flood = flood;
            fall.Drain = drain;
            fall.Build(true);
            return fall;
        }

        /// <summary>
        /// The same fall sitting on a placed wall's crest. The host takes the piece's facing
        /// turned around, and is placed so the sheet's emitter sits on the given lip.
        /// </summary>
        internal static WallFall MakeAt(Transform parent, Vector3 lip, Quaternion rotation, FloodVolume flood, bool drain)
        {
            var host = new GameObject("WallFall");
            host.transform.SetParent(parent, false);
            // The extra half turn faces the fall away from the piece's front, so the sheet pours
            // out over the side the wall faces away from.
            host.transform.localRotation = rotation * Quaternion.Euler(0f, 180f, 0f);
            // Places the host so that its own emitter offset (0, Top, -0.15) in the turned frame
            // lands exactly on the lip: subtracting the rotated offset from the lip undoes what
            // the child's local position adds back.
            host.transform.localPosition = lip - host.transform.localRotation * new Vector3(0f, Top, -0.15f);
            var fall = host.AddComponent<WallFall>();
            fall.Flood = flood;
            fall.Drain = drain;
            fall.Build(false);
            return fall;
        }

        private void Build(bool lip)
        {
            if (lip)
            {
                Scenery.Box("Lip", transform, new Vector3(0f, 3.8f, 0f), new Vector3(2f, 0.2f, 0.5f), "piece", true);
            }

            // A water particle material taken from the game's own effects; without one the
            // drops use the default particle material.
            Material dropletMaterial = DropMaterial();

            core = Emitter("Core", new Vector3(0f, Top, -0.15f), 90f, dropletMaterial);
            var main = core.main;
            main.startSpeed = CoreSpeed;
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.55f);
            main.gravityModifier = 1f;
            main.maxParticles = 2500;
            main.startColor = new Color(0.75f, 0.88f, 1f, 0.75f);
            var emission = core.emission;
            // A dense sheet, not a streamer.
            emission.rateOverTime = 500f;
            var shape = core.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(1.4f, 0.08f, 0.02f);
            // A thin sheet, stretched along its own travel: a round sprite read as splashes.
            Stretch(core, 0.12f, 1.5f);

            // What the sheet throws off, slightly behind it.
            spray = Emitter("Spray", new Vector3(0f, Top, -0.2f), 90f, dropletMaterial);
            main = spray.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
            main.gravityModifier = 1f;
            main.maxParticles = 1500;
            main.startColor = new Color(CoreSpeed, 0.9f, 1f, 0.45f);
            emission = spray.emission;
            emission.rateOverTime = 300f;
            shape = spray.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(1.7f, 0.1f, 0.02f);
            shape.randomDirectionAmount = 0.08f;
            Stretch(spray, 0.08f, 1f);

            // In the pool, where the fall lands: drops thrown up and pulled down by gravity.
            // Moved onto the water surface in Update.
            splash = Emitter("Splash", new Vector3(0f, 0.02f, -0.15f), -90f, dropletMaterial);
            main = splash.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.gravityModifier = 1f;
            main.maxParticles = 600;
            main.startColor = new Color(Full, 0.92f, 1f, 0.6f);
            emission = splash.emission;
            emission.rateOverTime = 160f;
            shape = splash.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(1.4f, 0.3f, 0.02f);
            shape.randomDirectionAmount = 0.5f;
        }

        private ParticleSystem Emitter(string name, Vector3 localPosition, float pitch, Material material)
        {
            var host = new GameObject(name);
            host.transform.SetParent(transform, false);
            host.transform.localPosition = localPosition;
            host.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            var system = host.AddComponent<ParticleSystem>();
            // Added particle systems start playing by default; stopping and clearing here, with
            // playOnAwake off, means nothing shows until Update turns the fall on.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            var rendering = host.GetComponent<ParticleSystemRenderer>();
            if (material != null)
            {
                rendering.sharedMaterial = material;
            }
            return system;
        }

        // Along its own travel, so a sphere billboard becomes an elongated drop.
        private static void Stretch(ParticleSystem system, float velocityScale, float lengthScale)
        {
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = velocityScale;
            renderer.lengthScale = lengthScale;
        }

        /// <summary>Gives the fall the tint of the flood's water style.</summary>
        private void Tint(Color c)
        {
            // Build has not run yet, so there are no systems to tint.
            if (core == null)
            {
                return;
            }
            var main = core.main;
            main.startColor = new Color(c.r, c.g, c.b, 0.75f);
            main = spray.main;
            main.startColor = new Color(c.r, c.g, c.b, 0.45f);
            main = splash.main;
            main.startColor = new Color(c.r, c.g, c.b, 0.6f);
        }

        /// <summary>Fall time for a drop an initial v moves over d metres, so it lands exactly on the surface.</summary>
        private static float FallTime(float v, float d)
        {
            // Solves d = v·t + g·t²/2 for t with g = 9.81; for example v = 0.8 and d = 3.6 gives
            // (−0.8 + √(0.64 + 70.63)) / 9.81 ≈ 0.78 s. A drop above or at the surface is clamped
            // to 0 metres, and the result never falls below 0.05 s, so the lifetime stays
            // positive.
            return Mathf.Max(0.05f, (-v + Mathf.Sqrt(v * v + 2f * 9.81f * Mathf.Max(0f, d))) / 9.81f);
        }

        private static void Run(ParticleSystem system, bool on)
        {
            if (system == null)
            {
                return;
            }
            // Play is only called when the system is not already playing, since calling it every
            // frame would restart nothing useful and only cost work.
            if (on && !system.isPlaying)
            {
                system.Play();
                return;
            }
            if (!on && system.isPlaying)
            {
                // StopEmitting lets drops already in the air finish their fall instead of
                // vanishing at once.
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        private void Update()
        {
            // Without a valid flood there is no level to fall to, so the fall neither runs nor
            // counts time outside.
            if (Flood == null || !Flood.Valid)
            {
                return;
            }

            var style = Flood.StyleName();
            // The tint is set only when the style name changes; tintStyle starts empty, so the
            // first valid frame always applies a tint.
            if (style != tintStyle)
            {
                tintStyle = style;
                Tint(WaterStyle.Get(style).Tint);
            }

            float baseY = Flood.transform.TransformPoint(Flood.Origin).y;
            float levelY = baseY + Flood.LevelMetres();
            // How far the sheet falls before the surface.
            float drop = core.transform.position.y - levelY;

            // Runs while the flood is rising towards a high target and the lip is above the water.
            bool running = Flood.Target > 0.5f && Flood.Fraction() < Flood.Target - 0.002f && drop > 0.1f;
            if (running)
            {
                var cm = core.main;
                // The lifetimes follow the current drop each frame, so particles die where they
                // meet the rising surface instead of falling through it.
                cm.startLifetime = FallTime(CoreSpeed, drop);

                var sm = spray.main;
                sm.startLifetime = FallTime(SpraySpeed, drop);

                Vector3 dp = transform.TransformPoint(new Vector3(0f, 0f, -0.15f));
                // The splash sits on the water surface, but never below 2 cm above the room's
                // base, so with an empty room it does not sink into the floor.
                dp.y = Mathf.Max(levelY, baseY + 0.02f);
                splash.transform.position = dp;
            }

            Run(core, running);
            Run(spray, running);
            Run(splash, running);

            // Once every player has been out of the flooded room for two seconds, the owner
            // drains it again if this fall is set to drain.
            if (Inside())
            {
                outside = 0f;
                active = true;
                return;
            }

            outside += Time.deltaTime;
            // The drain request goes out once per visit: active is set only while someone is
            // inside and cleared here, and only the flood's owner sends it.
            if (active && outside > 2f)
            {
                active = false;
                if (Drain && Flood.IsOwner && Flood.Target > 0f)
                {
                    Flood.Request(0f, 0f);
                }
            }
        }

        private bool Inside()
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }
                var local = Flood.transform.InverseTransformPoint(player.transform.position) - Flood.Origin;
                // The 0.1 metre margin on each side and the half metre above and below the volume
                // decide when a player counts as inside; dead players never count.
                if (Mathf.Abs(local.x) < Flood.Width / 2f + 0.1f
                    && Mathf.Abs(local.z) < Flood.Length / 2f + 0.1f
                    && local.y > -0.5f
                    && local.y < Flood.Height + 0.5f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The drop material, searched once: first in the game's water effect prefabs
        /// (vfx_watersplash_bathtub, vfx_water_surface, vfx_watersplash_karve), then among the
        /// registered prefabs for any particle material named for water or splashes.
        /// </summary>
        private static Material dropMaterial;
        private static bool dropSearched;

        private static Material DropMaterial()
        {
            // The search runs only once per session, even when it finds nothing, so a failed
            // lookup is not repeated for every fall.
            if (dropSearched)
            {
                return dropMaterial;
            }
            dropSearched = true;

            // The game's own water effects first, loaded straight from their bundles.
            string from = null;
            foreach (string path in new[] { "/vfx_watersplash_bathtub.prefab", "/vfx_water_surface.prefab", "/vfx_watersplash_karve.prefab" })
            {
                GameObject prefab = null;
                // A failed load is logged and that path is skipped; the next path is still tried.
                try
                {
                    prefab = WaterSource.LoadByPath(path);
                }
                catch (Exception e)
                {
                    Host.Log.LogWarning("IT dung falls: " + path + ": " + e.Message);
                }
                dropMaterial = FirstParticleMaterial(prefab, false);
                if (dropMaterial != null)
                {
                    from = path.Substring(1);
                    break;
                }
            }

            var scene = ZNetScene.instance;
            // Any registered prefab's particle material is accepted here only if its name mentions
            // water or splash, because unrelated effects would give the drops a wrong look.
            if (dropMaterial == null && scene != null)
            {
                foreach (var prefab in scene.m_prefabs)
                {
                    dropMaterial = FirstParticleMaterial(prefab, true);
                    if (dropMaterial != null)
                    {
                        from = prefab.name;
                        break;
                    }
                }
            }

            if (dropMaterial != null)
            {
                Host.Log.LogInfo("IT dung falls: drops use " + dropMaterial.name + " from " + from + ".");
            }
            else
            {
                Host.Log.LogWarning("IT dung falls: no splash material found, the drops use the default one.");
            }

            return dropMaterial;
        }

        // The first particle renderer's own material; with waterOnly, only one whose name
        // contains "water" or "splash".
        private static Material FirstParticleMaterial(GameObject source, bool waterOnly)
        {
            if (source == null)
            {
                return null;
            }
            foreach (var renderer in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var material = renderer.sharedMaterial;
                if (material == null)
                {
                    continue;
                }
                string name = material.name.ToLowerInvariant();
                if (!waterOnly || name.Contains("water") || name.Contains("splash"))
                {
                    return material;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Watches the local player's dungeon run: counts down the time limit with warnings,
    /// puts the player out when time runs out or the dungeon is gone, stops deaths inside
    /// a dungeon and takes the crypt's own items back.
    /// </summary>
    public sealed class DungeonGuard : MonoBehaviour
    {
        private static bool rescue;
        private float nextCheck;

        // Grace before a player on the run plot with no dungeon around is put out.
        private const float OrphanGrace = 25f;

        // A warning at each of these times left, most urgent last.
        private static readonly int[] WarnMinutes = { 10, 5, 1 };
        internal const float TimeLimit = 1200f;

        // The swamp, chasm and ice dungeons are bigger and get a longer limit.
        internal const float LongestLimit = 1800f;

        private const string EnteredKey = "itdung_entered";
        /// <summary>
        /// int.MaxValue means no warning has been given yet, so every minute in WarnMinutes is
        /// still smaller and may fire.
        /// </summary>
        private int warned = int.MaxValue;
        private float orphanSince = -1f;

        internal static float LimitOf(string template)
        {
            // The comparison ignores case; every other template, including an empty name, gets the
            // normal limit.
            if (!string.Equals(template, "d_swamp", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(template, "d_chasm", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(template, "d_ice", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(template, "d_ice_boss", StringComparison.OrdinalIgnoreCase))
            {
                return TimeLimit;
            }
            return LongestLimit;
        }

        /// <summary>
        /// Seconds left in the crypt for the player, or -1 off the clock: below our layer or
        /// with no entry time stored in the player's custom data.
        /// </summary>
        internal static double SecondsLeft(Player player)
        {
            // Both the y threshold of 2500 and the stored tick stamp must be present; a stamp that
            // cannot be parsed counts as no stamp at all.
            string text;
            long entered;
            if (player == null || player.transform.position.y < 2500f
                || !player.m_customData.TryGetValue(EnteredKey, out text)
                || !long.TryParse(text, out entered))
            {
                return -1;
            }
            TemplateRoom room = DungeonOf(player);
            // With no dungeon nearby the empty template name gets the normal limit; the result is
            // clamped to zero, so only -1 means off the clock.
            return System.Math.Max(0, LimitOf(room != null ? room.TemplateName : "")
                - System.TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - entered).TotalSeconds);
        }

        internal static TemplateRoom DungeonOf(Player player)
        {
            if (player == null)
            {
                return null;
            }
            TemplateRoom room = TemplateRoom.Nearest(player.transform.position, 260f);
            // Only templates whose names start with "d_" count as dungeons; other rooms within 260
            // metres are ignored.
            return room != null && room.TemplateName.StartsWith("d_", StringComparison.OrdinalIgnoreCase) ? room : null;
        }

        /// <summary>In our area, in a dungeon of ours or on our run plot.</summary>
        internal static bool InOurDungeon(Player player)
        {
            if (player == null || player.transform.position.y < 2500f)
            {
                return false;
            }
            return DungeonOf(player) != null || DungeonRun.OnRunPlot(player);
        }

        private static void PutOut(Player player, TemplateRoom room, string message)
        {
            var status = player.GetSEMan();
            // Burning, poison and spirit are cleared before travelling, so they cannot go on
            // ticking after the player has been sent home.
            foreach (int effect in new[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectSpirit })
            {
                if (status.HaveStatusEffect(effect))
                {
                    status.RemoveStatusEffect(effect, true);
                }
            }
            player.SetHealth(player.GetMaxHealth());
            Travel.GoBack(player, room != null ? room.transform : player.transform);
            // The run is ended before the items are taken and the stamp is removed, so that
            // nothing remains of this run afterwards.
            DungeonRun.End(player);
            // What the crypt yields is taken back out.
            TakeCryptItems(player);
            player.m_customData.Remove(EnteredKey);
            player.Message(MessageHud.MessageType.Center, message);
        }

        private void Update()
        {
            // The run is ticked every frame, before the checks on the local player, so it keeps
            // running even while there is no player.
            DungeonRun.Tick();
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                return;
            }

            // A death is stopped in the patches below; the player is put out here.
            if (rescue)
            {
                rescue = false;
                PutOut(player, DungeonOf(player), Host.T("The crypt casts you out. You lost nothing."));
                return;
            }

            // All checks after the rescue run at most once a second.
            if (Time.time < nextCheck)
            {
                return;
            }
            nextCheck = Time.time + 1f;

            if (player.IsDead() || player.IsTeleporting())
            {
                return;
            }

            if (player.transform.position.y < 2500f)
            {
                // Home: a stamp left behind must not start counting down anywhere else.
                if (player.m_customData.ContainsKey(EnteredKey))
                {
                    TakeCryptItems(player);
                    player.m_customData.Remove(EnteredKey);
                    DungeonRun.End(player);
                }
                warned = int.MaxValue;
                return;
            }

            var room = DungeonOf(player);
            if (room == null)
            {
                // Not on our run plot, still arriving, or near a room: nothing to do.
                if (!DungeonRun.OnRunPlot(player))
                {
                    orphanSince = -1f;
                    return;
                }
                // While arriving, or with any template room within 260 metres, the grace timer is
                // reset, so a slow load never counts as an orphaned run.
                if (DungeonRun.Arriving || TemplateRoom.Nearest(player.transform.position, 260f) != null)
                {
                    orphanSince = -1f;
                    return;
                }
                // The dungeon is gone but the player is still on the run plot: after a grace
                // period he is taken back.
                if (orphanSince < 0f)
                {
                    orphanSince = Time.time;
                    return;
                }
                if (Time.time - orphanSince > OrphanGrace)
                {
                    orphanSince = -1f;
                    Host.Log.LogWarning("IT dung guard: no dungeon round the player at " + player.transform.position.ToString("0") + "; he is taken back.");
                    PutOut(player, null, Host.T("The dungeon is gone. You are back where you started."));
                }
                return;
            }

            orphanSince = -1f;

            long now = ZNet.instance.GetTime().Ticks;
            string text;
            long entered;
            // Missing or unreadable stamps are replaced with the current server time, so the clock
            // for this run starts now and no warning is counted.
            if (!player.m_customData.TryGetValue(EnteredKey, out text) || !long.TryParse(text, out entered))
            {
                player.m_customData[EnteredKey] = now.ToString();
                warned = int.MaxValue;
                return;
            }

            double left = LimitOf(room.TemplateName)
                - System.TimeSpan.FromTicks(now - entered).TotalSeconds;
            if (left <= 0)
            {
                PutOut(player, room, Host.T("Your time in the crypt is over."));
                return;
            }
            // Each warning fires once, and only for minutes below the last one given; entering
            // with 3 minutes left shows the 5 minute warning, then the 1 minute one.
            foreach (int minute in WarnMinutes)
            {
                if (left <= minute * 60 && minute < warned)
                {
                    warned = minute;
                    player.Message(MessageHud.MessageType.Center,
                        minute == 1 ? Host.T("One minute left in the crypt.") : Host.F("{0} minutes left in the crypt.", minute));
                }
            }
        }

        /// <summary>
        /// Removes the items that only the crypt hands out from the player's inventory.
        /// </summary>
        private static void TakeCryptItems(Player player)
        {
            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }
            // Matches are collected first and removed afterwards, because removing items while
            // walking the inventory list would change it mid-loop.
            var found = new List<ItemDrop.ItemData>();
            foreach (var item in inventory.GetAllItems())
            {
                if (item != null && item.m_dropPrefab != null
                    && Array.IndexOf(Items.CryptOnly, item.m_dropPrefab.name) >= 0)
                {
                    found.Add(item);
                }
            }
            foreach (var item in found)
            {
                inventory.RemoveItem(item);
            }
            if (found.Count > 0)
            {
                Host.Log.LogInfo("IT dung: " + found.Count + " crypt item(s) stayed in the crypt.");
            }
        }

        /// <summary>
        /// A death of the local player in one of our dungeons is stopped: full health, and the
        /// guard puts the player out afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        internal static class DeathPatch
        {
            private static bool Prefix(Player __instance)
            {
                try
                {
                    // Only the local player inside our area is spared; every other death runs
                    // normally.
                    if (__instance == null || __instance != Player.m_localPlayer || !InOurDungeon(__instance))
                    {
                        return true;
                    }
                    __instance.SetHealth(__instance.GetMaxHealth());
                    rescue = true;
                    Host.Log.LogWarning("IT dung guard: a death in a dungeon was stopped (full health, the player is put out).");
                    // Returning false skips the game's own OnDeath, so nothing is dropped and no
                    // tombstone is left.
                    return false;
                }
                catch (Exception e)
                {
                    Host.Log.LogWarning("IT dung guard (death): " + e.Message);
                    return true;
                }
            }
        }

        /// <summary>
        /// Scales the damage the local player takes, and in one of our dungeons cuts a hit that
        /// would kill down to leave the player alive, who is then put out.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        internal static class DamagePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    var player = __instance as Player;
                    if (player == null || player != Player.m_localPlayer || hit == null || player.IsDead() || player.IsTeleporting())
                    {
                        return;
                    }
                    // Every hit on the local player is scaled, even outside our dungeons; the
                    // lethal check below applies only inside them.
                    Difficulty.Scale(hit);
                    if (!InOurDungeon(player))
                    {
                        return;
                    }
                    float health = player.GetHealth();
                    // The game's own taken-damage rate is applied here so the check matches what
                    // the hit will really do.
                    float damage = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
                    // A hit that leaves at least 1 point of health passes untouched.
                    if (damage < health - 1f)
                    {
                        return;
                    }
                    if (damage > 0f)
                    {
                        // The multiplier brings the hit just under health minus one; with 50
                        // health and 200 damage it is 49/200 × 0.99 ≈ 0.243, so about 48.5 damage
                        // lands.
                        hit.ApplyModifier(Mathf.Max(0f, (health - 1f) / damage) * 0.99f);
                    }
                    // Even a hit of zero damage that falls at 1 health or less sets rescue, so the
                    // player is put out anyway.
                    rescue = true;
                }
                catch (Exception e)
                {
                    Host.Log.LogWarning("IT dung guard: " + e.Message);
                }
            }
        }
    }
}
