/*
 * Runs a swap puzzle over shared room state. The owner of the room's view draws a picture order
 * (seq) and a pedestal shuffle (perm) once and stores both as text. Every client parses them and
 * builds reference tablets at Views and one usable tablet per pedestal in Slots, then re-reads
 * perm each frame to slide tablets to their pedestals. Using tablets writes the held pedestal,
 * swaps and a solve time back into the state. Once solved, each fire launches a fireball at the
 * gate mark on a timer from the solve time, and then the gate named under GateId is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // Five tablets stand on pedestals in a shuffled order; the way shows the order they belong in. Picking one up and swapping it with another
    // moves them, and once every tablet is on its own pedestal the red fires above them shoot one by one at the ice gate until it breaks.
    public sealed class TabletPuzzle : MonoBehaviour
    {
        internal RoomState State;
        internal Vector3 GateAt;
        internal string Id = "tab";
        internal string GateId = "";
        /// <summary>
        /// Keyed 1 to N; where the reference tablets stand, in the order the way shows, as local
        /// position and rotation under the root.
        /// </summary>
        internal readonly Dictionary<int, KeyValuePair<Vector3, Quaternion>> Views = new Dictionary<int, KeyValuePair<Vector3, Quaternion>>();
        /// <summary>
        /// Keyed 1 to N; pedestal positions under the root, with perm[k] naming the station on
        /// pedestal k+1.
        /// </summary>
        internal readonly Dictionary<int, KeyValuePair<Vector3, Quaternion>> Slots = new Dictionary<int, KeyValuePair<Vector3, Quaternion>>();
        private const int N = 5;
        private const float Lead = 1.6f;
        private const float Step = 1.1f;
        private const float Fly = 0.8f;
        private static readonly string[] Kinds = { "RuneStone_Cavepainting1", "RuneStone_Cavepainting2", "RuneStone_Cavepainting3", "RuneStone_Cavepainting4", "Vegvisir_Eikthyr" };
        private static readonly string[] KindNames = { "the hunt", "the wolf", "the suns", "the hunters", "the compass" };
        /// <summary>
        /// seq[s] is the picture, an index into Kinds, of station s; perm[slot] is the station on
        /// that pedestal, so the puzzle is solved when perm[i] == i for every i.
        /// </summary>
        private readonly int[] seq = new int[N];
        private readonly int[] perm = new int[N];
        private readonly Transform[] tablets = new Transform[N];
        private readonly Light[] glows = new Light[N];
        private readonly Transform[] flames = new Transform[N];
        /// <summary>
        /// flying and flyFrom are parallel lists, one entry per fireball in the air, and are always
        /// added to and removed from at the same index.
        /// </summary>
        private readonly List<KeyValuePair<GameObject, float>> flying = new List<KeyValuePair<GameObject, float>>();
        private readonly List<Vector3> flyFrom = new List<Vector3>();
        private bool built;
        /// <summary>
        /// Counts launches on this client from the solve time, so a client arriving late still
        /// steps through all N.
        /// </summary>
        private int shots;
        private Transform gateMark;
        private float nextTry;

        private string K(string what)
        {
            return State.K(Id, what);
        }

        internal bool Solved
        {
            get { return State != null && State.Valid && State.GetLong(K("done"), 0L) != 0L; }
        }

        private void Update()
        {
            if(State == null || !State.Valid) return;
            if(!built)
            {
                // Both texts must parse into distinct in-range values; until they do, only the
                // view's owner writes new ones and every client retries on a later frame.
                if(!ParseInto(State.GetString(K("seq"), ""), seq, Kinds.Length, true) || !ParseInto(State.GetString(K("perm"), ""), perm, N, true))
                {
                    if(State.View.IsOwner()) Generate();
                    return;
                }

                // Set before Build, so a Build that throws is logged once and not repeated every
                // frame.
                built = true;
                try
                {
                    Build();
                }
                catch(System.Exception e)
                {
                    Host.Log.LogWarning("IT dung tablets " + Id + ": " + e);
                }
            }

            // Re-read every frame so swaps written to the state show here; an unparsable text
            // leaves the last good perm in place.
            ParseInto(State.GetString(K("perm"), ""), perm, N, true);
            Move();
            if(Solved) Shoot();
        }

        private static bool ParseInto(string text, int[] into, int max, bool distinct)
        {
            // Needs exactly into.Length comma-separated values, each in [0, max) and, when
            // distinct, not seen earlier: "2,0,4,1,3" with max 5 passes, while "1,1,2,3,4" and an
            // empty string fail. into changes only when every value passes.
            string[] parts = text.Split(',');
            if(parts.Length != into.Length) return false;
            int[] values = new int[into.Length];
            for(int i = 0; i < values.Length; i++)
            {
                if(!int.TryParse(parts[i], out values[i]) || values[i] < 0 || values[i] >= max) return false;
                if(distinct && System.Array.IndexOf(values, values[i], 0, i) >= 0) return false;
            }

            System.Array.Copy(values, into, values.Length);
            return true;
        }

        private static string Join(int[] values)
        {
            return string.Join(",", System.Array.ConvertAll(values, x => x.ToString()));
        }

        private void Generate()
        {
            List<int> pool = new List<int>();
            for(int i = 0; i < Kinds.Length; i++) pool.Add(i);
            // Draws N kinds without repeats; with five Kinds and N of 5 this is a shuffled order
            // of all of them.
            int[] order = new int[N];
            for(int i = 0; i < N; i++)
            {
                int pick = Random.Range(0, pool.Count);
                order[i] = pool[pick];
                pool.RemoveAt(pick);
            }

            int[] shuffle = new int[N];
            // Fisher–Yates shuffles until at most one tablet already stands on its own pedestal;
            // after 200 failures the last shuffle is kept anyway.
            for(int tries = 0; tries < 200; tries++)
            {
                for(int i = 0; i < N; i++) shuffle[i] = i;
                for(int i = N - 1; i > 0; i--)
                {
                    int j = Random.Range(0, i + 1);
                    int t = shuffle[i];
                    shuffle[i] = shuffle[j];
                    shuffle[j] = t;
                }

                int inPlace = 0;
                for(int i = 0; i < N; i++) if(shuffle[i] == i) inPlace++;
                if(inPlace <= 1) break;
            }

            State.Set(K("perm"), Join(shuffle));
            State.Set(K("seq"), Join(order));
            Host.Log.LogInfo("IT dung tablets " + Id + ": the way shows " + Join(order) + "; the pedestals hold stations " + Join(shuffle) + ".");
        }

        private static string Name(int kind)
        {
            return KindNames[kind];
        }

        private GameObject Tablet(Transform parent, int kind, Vector3 at, Quaternion rot, string title, System.Func<string> text, System.Func<Humanoid, bool> onUse)
        {
            GameObject holder = new GameObject("Tablet_" + Name(kind));
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = at;
            holder.transform.localRotation = rot;
            // The prop is turned 180 degrees and lifted 0.4 m inside the holder; a missing prop
            // falls back to a plain slab box.
            GameObject prop = Scenery.Prop(Kinds[kind], holder.transform, new Vector3(0f, 0.4f, 0f), Quaternion.Euler(0f, 180f, 0f), Vector3.one);
            GameObject body = prop;
            if(prop == null)
            {
                Host.Log.LogWarning("IT dung tablets: the game has no " + Kinds[kind] + ".");
                body = Scenery.Box("Slab", holder.transform, new Vector3(0f, 1.15f, 0f), new Vector3(1.9f, 2.3f, 0.32f), "piece", true);
            }
            else
            {
                foreach(Transform t in prop.GetComponentsInChildren<Transform>(true))
                    t.gameObject.SetActive(t.parent != prop.transform || t.name != "default");
            }

            if(onUse != null)
            {
                Collider c = body.GetComponentInChildren<Collider>();
                // The interaction goes on the object of the first collider found, or on the body
                // when there is none.
                Use.On(c != null ? c.gameObject : body, title, text, onUse, null);
            }

            return holder;
        }

        private void Build()
        {
            // Everything is placed in this local space, the same space Views, Slots and GateAt are
            // given in.
            Transform root = transform.parent != null ? transform.parent : transform;
            foreach(KeyValuePair<int, KeyValuePair<Vector3, Quaternion>> view in Views)
            {
                int index = view.Key - 1;
                if(index < 0 || index >= N) continue;
                Tablet(root, seq[index], view.Value.Key, view.Value.Value, Host.F("Tablet of {0}", new object[] { Name(seq[index]) }), null, null);
            }

            for(int station = 0; station < N; station++)
            {
                // Copied per iteration so each tablet's text and use lambdas keep their own
                // station instead of sharing the loop variable.
                int s = station;
                int slot = System.Array.IndexOf(perm, s);
                if(slot < 0 || !Slots.ContainsKey(slot + 1)) continue;
                KeyValuePair<Vector3, Quaternion> place = Slots[slot + 1];
                GameObject tablet = Tablet(root, seq[s], place.Key, place.Value, Host.F("Tablet of {0}", new object[] { Name(seq[s]) }),
                    () => Solved ? "" : PickText(s),
                    user => { Press(s); return true; });
                tablets[s] = tablet.transform;
                Light glow = new GameObject("Glow").AddComponent<Light>();
                glow.transform.SetParent(tablet.transform, false);
                glow.transform.localPosition = new Vector3(0f, Lead, 1.4f);
                glow.type = LightType.Point;
                glow.range = 7f;
                // Starts dark; Move fades it up while the tablet is held.
                glow.intensity = 0f;
                glow.color = new Color(0.6f, 0.9f, 1f);
                glow.shadows = LightShadows.None;
                glows[s] = glow;
            }

            foreach(KeyValuePair<int, KeyValuePair<Vector3, Quaternion>> slot in Slots)
            {
                int index = slot.Key - 1;
                if(index < 0 || index >= N) continue;
                // One torch 6.2 m above each pedestal; flames[k] belongs to pedestal k+1 and fires
                // k-th in Shoot.
                GameObject fire = Scenery.Decor("fx_Torch_Basic", root, slot.Value.Key + new Vector3(0f, 6.2f, 0f), Quaternion.identity, Vector3.one * 2.4f);
                if(fire == null)
                {
                    Host.Log.LogWarning("IT dung tablets: no fx_Torch_Basic for the red fire.");
                    continue;
                }

                Vfx.Tint(fire, 0f);
                Light red = new GameObject("RedLight").AddComponent<Light>();
                red.transform.SetParent(fire.transform, false);
                red.type = LightType.Point;
                red.range = 9f;
                red.intensity = 2.2f;
                red.color = new Color(1f, 0.15f, 0.08f);
                red.shadows = LightShadows.None;
                flames[index] = fire.transform;
            }

            gateMark = new GameObject("GateMark").transform;
            gateMark.SetParent(root, false);
            gateMark.localPosition = GateAt;
        }

        private string PickText(int station)
        {
            // sel holds the held pedestal plus one, and 0 when nothing is held.
            int held = State.GetInt(K("sel"), 0) - 1;
            int slot = System.Array.IndexOf(perm, station);
            if(held < 0) return Host.T("Pick up the tablet");
            return held == slot ? Host.T("Put the tablet down") : Host.T("Swap with the tablet you hold");
        }

        private void Press(int station)
        {
            if(Solved) return;
            int slot = System.Array.IndexOf(perm, station);
            int held = State.GetInt(K("sel"), 0) - 1;
            // The first press holds a pedestal, pressing it again lets go, and pressing another
            // swaps the two. Example: with perm 1,0,2,3,4, pressing station 1 holds pedestal 1
            // (sel 1); pressing station 0 then swaps to 0,1,2,3,4, which is solved and stamps
            // done.
            if(held < 0)
            {
                State.Set(K("sel"), slot + 1);
                Fx.Play("sfx_rock_hit", tablets[station] != null ? tablets[station].position : transform.position, Quaternion.identity, 2f, 1f);
            }
            else if(held == slot)
            {
                State.Set(K("sel"), 0);
            }
            else
            {
                int[] next = (int[])perm.Clone();
                int t = next[held];
                next[held] = next[slot];
                next[slot] = t;
                State.Set(K("perm"), Join(next));
                State.Set(K("sel"), 0);
                State.Set(K("swt"), RoomState.Now());
                bool solved = true;
                for(int i = 0; i < N; i++) if(next[i] != i) solved = false;
                if(solved) State.Set(K("done"), RoomState.Now());
            }
        }

        private void Move()
        {
            int held = State.GetInt(K("sel"), 0) - 1;
            for(int station = 0; station < N; station++)
            {
                Transform tablet = tablets[station];
                if(tablet == null) continue;
                int slot = System.Array.IndexOf(perm, station);
                if(slot < 0 || !Slots.ContainsKey(slot + 1)) continue;
                // A held tablet is lifted 0.5 m; tablets move at 6 units a second, so after a swap
                // they visibly slide across.
                Vector3 target = Slots[slot + 1].Key + new Vector3(0f, slot == held ? 0.5f : 0f, 0f);
                tablet.localPosition = Vector3.MoveTowards(tablet.localPosition, target, 6f * Time.deltaTime);
                if(glows[station] != null) glows[station].intensity = Mathf.MoveTowards(glows[station].intensity, slot == held ? 2.4f : 0f, 6f * Time.deltaTime);
            }

            for(int i = 0; i < N; i++)
                if(flames[i] != null) flames[i].localScale = Vector3.one * (1f + 0.06f * Mathf.Sin(Time.time * 7f + i * 1.7f));
        }

        private void Shoot()
        {
            // Seconds since the solve; with Lead 1.6 and Step 1.1, fireballs launch at 1.6, 2.7,
            // 3.8, 4.9 and 6.0 s.
            double since = RoomState.Since(State.GetLong(K("done"), 0L));
            while(shots < N && since >= Lead + shots * Step)
            {
                int shot = shots++;
                // A shot more than 3 s overdue is counted but not launched, so a client that loads
                // in late doesn't fire a burst of old shots.
                if(since > Lead + shot * Step + 3d || flames[shot] == null) continue;
                GameObject ball = Vfx.Visual("DvergerStaffFire_fireball_projectile", flames[shot].position, Lead);
                // Falls back to a second fireball prefab; when neither gives an object, the shot
                // is skipped.
                if(ball == null) ball = Vfx.Visual("Imp_fireball_projectile", flames[shot].position, Lead);
                if(ball == null) continue;
                flying.Add(new KeyValuePair<GameObject, float>(ball, Time.time));
                flyFrom.Add(flames[shot].position);
                Fx.Play("sfx_imp_fireball_launch", flames[shot].position, Quaternion.identity, 3f, 1f);
            }

            Vector3 target = gateMark != null ? gateMark.position : transform.position;
            for(int i = flying.Count - 1; i >= 0; i--)
            {
                GameObject ball = flying[i].Key;
                // Each ball moves in a straight line from its fire to the gate mark over Fly
                // seconds, then bursts at the mark and is destroyed.
                float t = (Time.time - flying[i].Value) / Fly;
                if(ball == null)
                {
                    flying.RemoveAt(i);
                    flyFrom.RemoveAt(i);
                }
                else if(t < 1f)
                {
                    ball.transform.position = Vector3.Lerp(flyFrom[i], target, t);
                }
                else
                {
                    Fx.Play("vfx_FireballHit", target, Quaternion.identity, 3f, 1.5f);
                    Fx.Play("sfx_imp_fireball_explode", target, Quaternion.identity, 3f, 1f);
                    Fx.Shake(target, 25f, 0.15f);
                    Destroy(ball);
                    flying.RemoveAt(i);
                    flyFrom.RemoveAt(i);
                }
            }

            // 1.6 + 4 × 1.1 + 0.8 + 0.2 = 7.0 s, just after the last ball, launched at 6.0 s,
            // lands at 6.8 s.
            double breakAt = Lead + (N - 1) * Step + Fly + 0.2;
            // The owner breaks the gate once 7.0 s have passed; other clients step in only after
            // 13.0 s if broke is still 0, and no client tries more than once a second.
            if(since >= breakAt && State.GetInt(K("broke"), 0) == 0 && (State.View.IsOwner() || since > breakAt + 6d) && Time.time >= nextTry) Break();
        }

        private void Break()
        {
            // Set first so any early return below still waits a second before the next try.
            nextTry = Time.time + 1f;
            // The gate is stored under GateId's key as "user:id", the two parts of a ZDOID.
            string[] parts = State.GetString(State.K(GateId, "gate"), "").Split(':');
            if(parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint id) || ZDOMan.instance == null || ZNetScene.instance == null) return;
            ZDOID zdoid = new ZDOID(user, id);
            if(ZDOMan.instance.GetZDO(zdoid) == null)
            {
                // No ZDO exists for that id, so the gate counts as already gone and is marked
                // broken without a hit.
                State.Set(K("broke"), 1);
                return;
            }

            GameObject go = ZNetScene.instance.FindInstance(zdoid);
            Destructible gate = go != null ? go.GetComponent<Destructible>() : null;
            // Not loaded on this client: left unmarked so a later try, here or on another client,
            // can still break it.
            if(gate == null) return;
            State.Set(K("broke"), 1);
            HitData hit = new HitData();
            // 5000 blunt and 5000 pickaxe damage, aimed 3 m above the gate's position along its
            // forward direction.
            hit.m_damage.m_blunt = 5000f;
            hit.m_damage.m_pickaxe = 5000f;
            hit.m_point = gate.transform.position + Vector3.up * 3f;
            hit.m_dir = gate.transform.forward;
            gate.Damage(hit);
            Host.Log.LogInfo("IT dung tablets " + Id + ": the ice gate is broken.");
        }
    }
}
