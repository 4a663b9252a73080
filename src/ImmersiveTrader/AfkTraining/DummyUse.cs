using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using ObriNia.Dummy;
using Random = UnityEngine.Random;

namespace ImmersiveTrader.AfkTraining
{
    // The trader's own training dummy. Using it opens the training window, as at the
    // tradeskill dummy.

    public sealed class DummyUse : TrainingDummyBase, Interactable, Hoverable
    {
        /// <summary>
        /// Prefab name of the trader's dummy piece.
        /// </summary>
        public const string PieceName = "TD_TraderDummy";
        /// <summary>
        /// Shared-state key holding the player ID of whoever is training on the dummy; zero means
        /// nobody.
        /// </summary>
        private const string KeyUser = "td_user";
        /// <summary>
        /// Shared-state key holding the network time of the last stamp, read as a heartbeat.
        /// </summary>
        private const string KeyBeat = "td_beat";

        // Every one of this trader's dummies that is enabled.

        private static readonly List<DummyUse> Active = new List<DummyUse>();
        /// <summary>
        /// Unity objects destroyed without OnDisable compare equal to null, so they are filtered
        /// out here.
        /// </summary>
        internal static IEnumerable<DummyUse> All => Active.Where(d => d != null);

        private ZNetView nview;
        private BaseAI[] brains;

        private void Awake()
        {
            // Looked up on the parents too, since the network view may sit above this component.
            nview = GetComponentInParent<ZNetView>();
            brains = GetComponents<BaseAI>();
        }

        private void OnEnable()
        {
            // Guarded so a second OnEnable does not register the same dummy twice.
            if (!Active.Contains(this)) Active.Add(this);
        }

        private void OnDisable() => Active.Remove(this);

        // The dummy talks, creaks and throws sparks while a run on it is going, for a local
        // player close enough to notice.

        private float nextWord;
        private float nextCreak;
        private float nextSpark;

        /// <summary>
        /// Effects are timed per dummy and only played for the local player within 28 m; chat lines
        /// need 16 m.
        /// </summary>
        private void Update()
        {
            bool swinging = Training.Swinging(this);
            Player me = Player.m_localPlayer;
            if (me == null) return;
            float dist = (me.transform.position - transform.position).magnitude;
            if (dist > 28f) return;                                // if nobody can hear it, it says nothing

            // The closer the end of the run, the more it does about it.
            float left = swinging ? Training.Remaining : 0f;
            // The last three seconds of a run, ignoring the final tenth where the run is as good
            // as over.
            bool last = swinging && left >= 0.1f && left < 3f;
            // Also true when not swinging, since left is then zero; every use of it is guarded by
            // last or swinging.
            bool near = left < 1f;
            if (last && Time.time >= nextSpark)
            {
                // In the final second sparks come every 0.8 to 1.6 s in bursts of four, before
                // that every 2.2 to 4 s singly.
                nextSpark = Time.time + (near ? Random.Range(0.8f, 1.6f) : Random.Range(2.2f, 4f));
                Sparks(near ? 4 : 1);
            }
            if (swinging && left > 0.02f && left < 3f && Time.time >= nextCreak)
            {
                // Creaks every 4 to 8 s in the final second, otherwise every 22 to 36 s.
                nextCreak = Time.time + (near ? Random.Range(4f, 8f) : Random.Range(22f, 36f));
                Effect("sfx_trainingdummy_idle", Center());
            }

            if (!swinging || Chat.instance == null) return;

            // Nothing is written while the player is out of earshot; that is looked at again
            // a few seconds later.
            if (Time.time < nextWord) return;
            // Rechecked every 3 s so a player walking in hears a line soon after.
            if (dist > 16f) { nextWord = Time.time + 3f; return; }   // in range soon enough; nobody listening, no writing
            nextWord = Time.time + Random.Range(8f, 13f);

            try
            {
                Chat.instance.SetNpcText(gameObject, new Vector3(0f, 2.4f, 0f), 24f, 6.5f, "", Banter.Next(swinging), false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The dummy could not speak: " + e.Message);
                // A failing chat call is not retried for a minute, so the log is not flooded every
                // few seconds.
                nextWord = Time.time + 60f;
            }
        }

        /// <summary>
        /// Shouted chat text for a scolding, with a longer range than the banter; failures are only
        /// logged.
        /// </summary>
        internal override void Scold()
        {
            try
            {
                if (Chat.instance != null)
                    Chat.instance.SetNpcText(gameObject, new Vector3(0f, 2.4f, 0f), 30f, 6f, "", Banter.Scolding(), true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("The dummy could not shout: " + e.Message); }
        }

        // Parts of an effect that read as smoke are removed; the parts of each prefab are
        // described in the log the first time it is used.

        private static readonly HashSet<string> described = new HashSet<string>();
        private static readonly string[] SmokyWords =
            { "smoke", "steam", "dust", "fume", "haze", "cloud", "puff", "ash", "vapor", "mist", "fog" };

        private static bool Smoky(string text)
        {
            foreach (var word in SmokyWords)
                if (text.Contains(word)) return true;
            return false;
        }

        /// <summary>
        /// Spawns a networked effect prefab at a point; with noSmoke, particle systems judged smoky
        /// are destroyed right after spawning.
        /// </summary>
        private static void Effect(string prefabName, Vector3 at, bool noSmoke = false)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) return;
            GameObject e = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            if (!noSmoke) return;

            // Add returns true only the first time a prefab name is seen, so each prefab is
            // described once per session.
            bool first = described.Add(prefabName);
            StringBuilder desc = first ? new StringBuilder() : null;
            foreach (var ps in e.GetComponentsInChildren<ParticleSystem>(true))
            {
                var rend = ps.GetComponent<ParticleSystemRenderer>();
                Material mat = rend != null ? rend.sharedMaterial : null;
                string goName = ps.gameObject.name.ToLowerInvariant();
                string matName = mat != null ? mat.name.ToLowerInvariant() : "";
                string texName = (mat != null && mat.mainTexture != null) ? mat.mainTexture.name.ToLowerInvariant() : "";

                // Besides the names, anything both large and long-lived counts as smoke.
                var mm = ps.main;
                float sz = mm.startSize.constantMax;
                float life = mm.startLifetime.constantMax;
                // For example a puff of size 0.6 living 2 s is removed even if no name mentions
                // smoke.
                bool removed = Smoky(goName) || Smoky(matName) || Smoky(texName) || (sz >= 0.5f && life >= 1.5f);
                if (first)
                    desc.Append(ps.gameObject.name).Append(" [").Append(matName).Append(" / ").Append(texName)
                        .Append(Tr.T(" / size ")).Append(sz.ToString("0.##")).Append(Tr.T(" / life ")).Append(life.ToString("0.##"))
                        .Append(removed ? Tr.T(" / OUT") : Tr.T(" / kept")).Append("]  ");
                if (removed) UnityEngine.Object.Destroy(ps.gameObject);
            }
            if (first)
                Plugin.Log.LogDebug("Trader dummy: the parts of " + prefabName + ": " + desc.ToString().Trim());
        }

        // A few bursts of flame and sparks around the dummy's centre.
        internal void Sparks(int bursts)
        {
            Vector3 center = Center();
            for (int i = 0; i < bursts; i++)
            {
                Vector3 at = center + new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(-0.3f, 0.6f), Random.Range(-0.4f, 0.4f));
                Effect("vfx_ForgeAddFuel", at, noSmoke: true);
                Effect("vfx_HitSparks", at, noSmoke: true);
            }
        }

        // --- The dummy's shared state --------

        internal ZDO Zdo
        {
            // Null whenever the network view is missing or no longer valid; every user of Zdo
            // checks for that.
            get { return nview != null && nview.IsValid() ? nview.GetZDO() : null; }
        }

        internal string TraderId
        {
            get
            {
                var zdo = Zdo;
                // Empty when there is no shared state or the key was never set.
                return zdo == null ? "" : zdo.GetString("it_dummy_trader", "");
            }
        }

        internal override float Stored => DummyStore.Get();
        internal override void SetStored(float minutes) => DummyStore.Set(minutes);

        internal override bool BusyWithOther
        {
            get
            {
                var zdo = Zdo;
                if (zdo == null) return false;
                long by = zdo.GetLong(KeyUser, 0L);
                if (by == 0L || (Player.m_localPlayer != null && by == Player.m_localPlayer.GetPlayerID())) return false;
                // Another player's claim counts only while its heartbeat is under 8 s old, so a
                // claim left by a vanished player lapses.
                return ZNet.instance != null && ZNet.instance.GetTimeSeconds() - zdo.GetFloat(KeyBeat, 0f) < 8.0;
            }
        }

        /// <summary>
        /// Takes network ownership before writing, so the user and heartbeat keys are written by
        /// the local player.
        /// </summary>
        internal override void Stamp(bool on)
        {
            var zdo = Zdo;
            if (zdo == null || Player.m_localPlayer == null) return;
            nview.ClaimOwnership();
            zdo.Set(KeyUser, on ? Player.m_localPlayer.GetPlayerID() : 0L);
            // Stored as a float, so the heartbeat loses precision as the world's time grows large.
            zdo.Set(KeyBeat, ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0f);
        }

        internal ZDOID Id { get { var zdo = Zdo; return zdo == null ? ZDOID.None : zdo.m_uid; } }

        /// <summary>
        /// No trainers are attached to the trader's dummy.
        /// </summary>
        internal override int Trainers => 0;

        // The centre of the solid colliders, or a metre above the position when there are none.
        internal override Vector3 Center()
        {
            bool any = false;
            // With no solid collider this zero-size box a metre above the position is returned as
            // it is.
            Bounds first = new Bounds(transform.position + Vector3.up, Vector3.zero);
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger) continue;
                // The first solid collider's bounds replace the fallback rather than being merged
                // with it.
                if (!any) { first = c.bounds; any = true; } else first.Encapsulate(c.bounds);
            }
            return first.center;
        }

        internal override string ColliderKinds()
        {
            var s = new StringBuilder();
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c != null) s.Append(c.GetType().Name).Append(c.isTrigger ? "(trigger) " : " ");
            return s.ToString().Trim();
        }

        // Where the swing touches the dummy: the nearest point on a solid collider; only when
        // there is no solid collider at all does this fall back to the position.
        internal override Vector3 Closest(Vector3 from)
        {
            Vector3 best = transform.position;
            float bestSq = float.MaxValue;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger) continue;
                // A non-convex mesh collider cannot answer ClosestPoint, so its bounding box is
                // used instead.
                Vector3 p = (c is MeshCollider mc && !mc.convex) ? c.bounds.ClosestPoint(from) : c.ClosestPoint(from);
                float d = (p - from).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = p; }
            }
            return best;
        }

        // --- Hover text ------------------------------------------------------

        public string GetHoverName() => Tr.T("Training Dummy");
        public float GetHoverOffset() => 0f;

        // The text is made at most twice a second and reused while looked at.
        private string hoverText;
        private float hoverUntil;

        /// <summary>
        /// Hover text is cached for 0.5 s of unscaled time, so it keeps refreshing while the game
        /// is paused.
        /// </summary>
        public override string GetHoverText()
        {
            if (hoverText != null && Time.unscaledTime < hoverUntil) return hoverText;
            hoverUntil = Time.unscaledTime + 0.5f;
            return hoverText = MakeHoverText();
        }

        private string MakeHoverText()
        {
            string head = Tr.F("Training Dummy{0}", Training.Active && Training.Dummy == this && Training.Paused ? " (paused)" : "");
            // A player who may not use the dummy sees only the reason, in orange.
            if (!DummyGate.Allowed(Player.m_localPlayer, this, out string why)) return head + "\n<color=#ff9f3c>" + why + "</color>";

            float stored = Stored;
            // Minutes are rounded up, so 0.3 min shows as 1; anything at or below 0.05 counts as
            // nothing stored.
            if (stored > 0.05f) head += Tr.F("\n{0} min of yours stored", Mathf.CeilToInt(stored));
            else head += Tr.T("\nbring your own materials");

            // Which line shows varies with the time, so the same dummy does not always hang
            // the same joke on the hook.
            int i = Mathf.Abs((int)(Time.time / 12f) + GetInstanceID()) % HoverWords.Length;
            string key = Localization.instance != null ? Localization.instance.Localize("$KEY_Use") : "E";
            return head + "\n[<color=yellow><b>" + key + "</b></color>] " + Tr.T(HoverWords[i]);
        }

        private static readonly string[] HoverWords =
        {
            Tr.N("Crossfit WOD"),
            Tr.N("Burpees, no excuses"),
            Tr.N("Leg day"),
            Tr.N("Warm up, then swing"),
            Tr.N("Pump some iron"),
            Tr.N("Cardio with a spear"),
            Tr.N("Hit the gym"),
            Tr.N("Reps, reps, reps"),
            Tr.N("Sweat it out"),
            Tr.N("Beast mode"),
            Tr.N("Murph, but with swords"),
            Tr.N("Drop and give me twenty"),
            Tr.N("Tabata, viking style"),
            Tr.N("No pain, no gain"),
            Tr.N("Deadlift your enemies"),
            Tr.N("Hell week, light edition"),
        };

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key and any user other than the local player are ignored.
            if (hold || user != Player.m_localPlayer) return false;
            // A refusal is shown to the player and still counts as handled, so nothing else reacts
            // to the press.
            if (!DummyGate.Allowed(Player.m_localPlayer, this, out string why)) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, why); return true; }
            TrainingWindow.Open(this);
            return true;
        }

        // No item can be used on this dummy.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
