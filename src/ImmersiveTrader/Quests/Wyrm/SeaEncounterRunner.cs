using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Quests.Wyrm
{
    internal sealed class SeaEncounterRunner : MonoBehaviour
    {
        internal static SeaEncounterRunner Instance;
        internal static int Deaths;
        private readonly Dictionary<string, EncounterSite> sites = new Dictionary<string, EncounterSite>();
        private static readonly HashSet<string> died = new HashSet<string>();

        // Set on each monster the encounter makes.
        internal const string Mark = "it_sea";
        // How long a monster that is gone must stay gone before it is judged.
        private const float RemovedWait = 3.0f;
        // How many times monsters gone without a death may be made again.
        private const int MaxReplaced = 3;
        // The shoal is drawn once the player is this close; it is just a picture,
        // so it is not part of the encounter.
        private const float VisibleDistance = 140.0f;
        // No longer drawn once the player is this far away.
        private const float ShoalGone = 300.0f;
        // Saved while there are monsters, so a reload carries on with the same
        // monsters instead of making new ones.
        private const string SavedKey = "sea";
        private const string SavedList = "seam";

        // A death seen for the monster with this ZDO id.
        internal static void Died(string zdo)
        {
            died.Add(zdo);
        }

        private static string Text(ZDOID id)
        {
            return id.UserID + ";" + id.ID;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Nowhere yet: the quests' monsters are left where they are until the
            // player comes back.
            if (!player && !GUIManager.IsHeadless())
            {
                Leave();
                return;
            }
            // Dead, or a headless server: the sites are removed, their monsters too.
            if (!player || player.IsDead() || GUIManager.IsHeadless())
            {
                Clear();
                return;
            }

            HashSet<string> wanted = new HashSet<string>();
            foreach (QuestDef quest in QuestCatalog.All)
            {
                if (QuestProgress.GetState(quest) != QuestState.Active)
                    continue;
                // A site is kept up to the quest's sea encounter, and while any
                // encounter step is the current one.
                int encounter = quest.Objectives.FindIndex(o => QuestObjectives.IsEncounter(o.Kind));
                if (encounter < 0)
                    continue;
                int step = QuestProgress.Step(quest);
                if (step < 0 || step >= quest.Objectives.Count)
                    continue;
                bool triggering = QuestObjectives.IsEncounter(quest.Objectives[step].Kind);
                if (!triggering && step > encounter)
                    continue;
                Vector2? centre = QuestProgress.Vec(quest, "t");
                if (!centre.HasValue)
                    continue;

                Vector3 point = new Vector3(centre.Value.x, 0.0f, centre.Value.y);
                string key = quest.Id;
                wanted.Add(key);
                // A site is rebuilt when none exists, or when the quest is back before the
                // encounter while the site had already moved past waiting; in that case its old
                // state and monsters are dropped.
                if (!sites.TryGetValue(key, out EncounterSite site) || (!triggering && site.State != EncounterSite.Stage.Waiting))
                {
                    if (site != null)
                    {
                        Remove(site);
                        sites.Remove(key);
                    }
                    site = new EncounterSite { Center = point, Quest = quest };
                    sites[key] = site;
                    // A record saved before: carried on while at the encounter,
                    // otherwise its monsters are removed; new ones do not surface.
                    if (Restore(site))
                    {
                        if (!triggering)
                        {
                            Plugin.Instance.LoggerGarden("Quest " + quest.Id + ": the monsters of its sea encounter from before were removed (the quest is not at the encounter any more).");
                            DespawnMonsters(site);
                            site.State = EncounterSite.Stage.Waiting;
                            site.Restored = false;
                        }
                        else
                        {
                            Plugin.Instance.LoggerGarden("Quest " + quest.Id + ": the sea encounter goes on with the " + site.MonsterIds.Count + " monster(s) it made before; no new ones surface.");
                            // Carried on past the waiting step straight away, since the monsters
                            // of the record are already out and no boiling will come to advance
                            // it.
                            if (quest.Objectives[step].Kind == ObjectiveKind.EncounterWait)
                                QuestProgress.Advance(quest);
                        }
                    }
                }
                site.Preview = !triggering;
                site.Step = step;
                // Away from the encounter the radius does not matter: a preview site never leaves
                // waiting, because its tick returns early.
                site.TriggerRadius = triggering ? quest.Objectives[step].Radius : 35.0f;
                Tick(site, player);
            }

            // One no quest wants any more; a test one is the command's own.
            foreach (string key in sites.Keys.Where(k => !wanted.Contains(k) && !k.StartsWith("test")).ToList())
            {
                Remove(sites[key]);
                sites.Remove(key);
            }

            if (sites.TryGetValue("test", out EncounterSite testSite))
                Tick(testSite, player);
        }

        internal static bool Revealed(QuestDef q)
        {
            // Revealed once the water boils or later; this leans on the stage order Waiting,
            // Gathering, Boiling, Fight, Done.
            return Instance && Instance.sites.TryGetValue(q.Id, out EncounterSite s) && s.State >= EncounterSite.Stage.Boiling;
        }

        // Every site is removed: the shoal released, the bubbling and the
        // monsters gone.
        private void Clear()
        {
            foreach (EncounterSite site in sites.Values)
                Remove(site);
            sites.Clear();
        }

        // A world given up: a quest's monsters are left where they are, a test
        // is removed.
        private void Leave()
        {
            foreach (EncounterSite site in sites.Values)
            {
                // A test site has no quest and no saved record, so nothing could bring its
                // monsters back; they are removed now.
                if (site.Quest == null) { Remove(site); continue; }
                if (site.Fish) site.Fish.Release();
                site.Fish = null;
                if (site.Bubbles) Destroy(site.Bubbles.gameObject);
            }
            sites.Clear();
        }

        private static void Remove(EncounterSite site)
        {
            if (site.Fish) site.Fish.Release();
            site.Fish = null;
            if (site.Bubbles) Destroy(site.Bubbles.gameObject);
            if (!site.KeepSurvivors) DespawnMonsters(site);
        }

        private static void DespawnMonsters(EncounterSite site)
        {
            for (int i = 0; i < site.Monsters.Count; i++)
            {
                Character character = site.Monsters[i];
                if (character)
                {
                    // A dead monster is left for the game's own handling of the body and drops.
                    if (character.IsDead()) continue;
                    ZNetView view = character.GetComponent<ZNetView>();
                    // Ownership is claimed first so the destroy is carried out by this peer.
                    if (view && view.IsValid()) { view.ClaimOwnership(); view.Destroy(); }
                }
                else if (i < site.MonsterIds.Count && ZDOMan.instance != null)
                {
                    ZDO did = ZDOMan.instance.GetZDO(site.MonsterIds[i]);
                    if (did == null) continue;
                    ZNetView near = ZNetScene.instance ? ZNetScene.instance.FindInstance(did) : null;
                    ZNetView view = near ? near.GetComponent<ZNetView>() : null;
                    if (view && view.IsValid()) { view.ClaimOwnership(); view.Destroy(); }
                    else ZDOMan.instance.DestroyZDO(did);
                }
            }
            site.Monsters.Clear();
            site.MonsterIds.Clear();
            site.LastDistance.Clear();
            site.Judged.Clear();
            site.GoneAt.Clear();
            site.Prefabs.Clear();
            site.Offsets.Clear();
            site.Missed = false;
            // Gone: nothing of them left for a reload to carry on with.
            Forget(site);
        }

        private static void Forget(EncounterSite site)
        {
            if (site.Quest == null) return;
            QuestProgress.SetVar(site.Quest, SavedKey, null);
            QuestProgress.SetVar(site.Quest, SavedList, null);
        }

        // Saved as text with an invariant culture and round-tripped numbers, so
        // that a reload puts back every monster with its prefab name, its offset
        // and whether it was judged.
        private static void Save(EncounterSite site)
        {
            if (site.Quest == null) return;
            if (site.MonsterIds.Count == 0) { Forget(site); return; }
            CultureInfo culture = CultureInfo.InvariantCulture;
            List<string> list = new List<string>();
            for (int i = 0; i < site.MonsterIds.Count; i++)
            {
                GameObject prefab = i < site.Prefabs.Count ? site.Prefabs[i] : null;
                Vector3 offset = i < site.Offsets.Count ? site.Offsets[i] : Vector3.zero;
                // One entry per monster: user, id, prefab name, offset x, offset z, judged flag.
                // For example "12,345,Serpent,-7,0,0". A missing prefab is saved as an empty name
                // and comes back as null.
                list.Add(site.MonsterIds[i].UserID.ToString(culture) + "," + site.MonsterIds[i].ID.ToString(culture) + "," + (prefab ? prefab.name : "") + "," + offset.x.ToString("R", culture) + "," + offset.z.ToString("R", culture) + "," + (i < site.Judged.Count && site.Judged[i] ? "1" : "0"));
            }
            // The header holds key, expected, replaced and missed, in that order; Restore reads
            // four fields in the same order.
            QuestProgress.SetVar(site.Quest, SavedKey, site.Key.ToString(culture) + ";" + site.Expected.ToString(culture) + ";" + site.Replaced.ToString(culture) + ";" + (site.Missed ? "1" : "0"));
            QuestProgress.SetVar(site.Quest, SavedList, string.Join("|", list));
        }

        // Whether a record from before was carried on (monsters claimed and
        // counted against it).
        private static bool Restore(EncounterSite site)
        {
            string info = QuestProgress.Var(site.Quest, SavedKey);
            string list = QuestProgress.Var(site.Quest, SavedList);
            if (info == null && list == null) return false;
            CultureInfo culture = CultureInfo.InvariantCulture;
            NumberStyles integer = NumberStyles.Integer;
            NumberStyles real = NumberStyles.Float;
            string[] fields = info != null ? info.Split(';') : new string[0];
            // Any malformed header, or an empty list, drops the whole record rather than carrying
            // on with half of it.
            if (fields.Length != 4 || string.IsNullOrEmpty(list) || !int.TryParse(fields[0], integer, culture, out int key) || !int.TryParse(fields[1], integer, culture, out int expected) || !int.TryParse(fields[2], integer, culture, out int replaced))
            { Forget(site); return false; }
            List<ZDOID> ids = new List<ZDOID>();
            List<GameObject> prefabs = new List<GameObject>();
            List<Vector3> offsets = new List<Vector3>();
            List<bool> judged = new List<bool>();
            foreach (string part in list.Split('|'))
            {
                string[] s = part.Split(',');
                // One bad entry throws the record away. The prefab and judged fields are not
                // parsed, so an unknown name or any flag but "1" still loads.
                if (s.Length != 6 || !long.TryParse(s[0], integer, culture, out long user) || !uint.TryParse(s[1], integer, culture, out uint nr) || !float.TryParse(s[3], real, culture, out float x) || !float.TryParse(s[4], real, culture, out float z))
                { Forget(site); return false; }
                ids.Add(new ZDOID(user, nr));
                prefabs.Add(s[2].Length > 0 && ZNetScene.instance ? ZNetScene.instance.GetPrefab(s[2]) : null);
                offsets.Add(new Vector3(x, 0.0f, z));
                judged.Add(s[5] == "1");
            }
            site.Monsters.Clear();
            site.MonsterIds.Clear();
            site.LastDistance.Clear();
            site.Judged.Clear();
            site.GoneAt.Clear();
            site.Prefabs.Clear();
            site.Offsets.Clear();
            for (int i = 0; i < ids.Count; i++)
            {
                // Each reference starts null, because the monsters are found later by ZDO in Watch
                // once they load. Every parallel list gets one slot per id.
                site.Monsters.Add(null);
                site.MonsterIds.Add(ids[i]);
                site.LastDistance.Add(0.0f);
                site.Judged.Add(judged[i]);
                site.GoneAt.Add(-1.0f);
                site.Prefabs.Add(prefabs[i]);
                site.Offsets.Add(offsets[i]);
            }
            site.Key = key;
            site.Expected = expected;
            site.Replaced = replaced;
            site.Missed = fields[3] == "1";
            // A restored site goes straight to the fight; the gathering and boiling are not
            // replayed.
            site.State = EncounterSite.Stage.Fight;
            site.Timer = 0.0f;
            site.Restored = true;
            return true;
        }

        private static bool AllDead(EncounterSite site)
        {
            // With fewer monsters than were asked for, the encounter cannot be won, so one that
            // failed to be made blocks the win.
            if (site.Monsters.Count < site.Expected)
                return false;
            // With a key monster, only the first Key entries (the key ones) must be judged; a
            // later serpent may live. With Key at 0 all must be.
            int need = site.Key > 0 ? Mathf.Min(site.Key, site.Monsters.Count) : site.Monsters.Count;
            for (int i = 0; i < need; i++)
                if (i >= site.Judged.Count || !site.Judged[i])
                    return false;
            return true;
        }

        // How near the closest monster that still counts is to the player (the
        // flee distance); null if none does.
        private static float? Nearest(EncounterSite site, Player player)
        {
            float? closest = null;
            int need = site.Key > 0 ? Mathf.Min(site.Key, site.Monsters.Count) : site.Monsters.Count;
            for (int i = 0; i < need; i++)
            {
                Character character = site.Monsters[i];
                ZDO zdo = !character && i < site.MonsterIds.Count && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(site.MonsterIds[i]) : null;
                if (character ? character.IsDead() : zdo == null)
                    continue;
                float d = QuestObjectives.Flat(character ? character.transform.position : zdo.GetPosition(), player.transform.position);
                if (closest == null || d < closest.Value) closest = d;
            }
            return closest;
        }

        // A test encounter at the given sea point, tied to no quest.
        internal void StartTest(Vector3 center)
        {
            if (sites.TryGetValue("test", out EncounterSite old))
            {
                Remove(old);
                sites.Remove("test");
            }
            center.y = Floating.GetLiquidLevel(center);
            sites["test"] = new EncounterSite { Center = center };
        }

        private void Tick(EncounterSite site, Player player)
        {
            Vector3 diff = player.transform.position - site.Center;
            diff.y = 0.0f;
            float distance = diff.magnitude;

            // The shoal is drawn once near, and left again when far; it is a
            // picture only, so nothing hangs on it.
            if (distance <= VisibleDistance && !site.Fish)
                site.Fish = Shoal.Create(site.Center);
            if (distance > ShoalGone && site.Fish)
            {
                Destroy(site.Fish.gameObject);
                site.Fish = null;
            }

            if (site.Preview)
            {
                site.Timer = 0.0f;
                return;
            }
            site.Timer += Time.deltaTime;
            ObjectiveDef current = site.Quest != null ? site.Quest.Objectives[site.Step] : null;
            // In a fight the flee test uses the nearest monster, not the centre. With no monster
            // left, 0 never exceeds a flee distance.
            float reference = site.State == EncounterSite.Stage.Fight
                ? Nearest(site, player) ?? 0.0f
                : distance;
            // This reset applies in every stage, so leaving during waiting or boiling also sends
            // the quest back and clears any monsters.
            if (current != null && current.FleeResetsTo >= 0 && current.FleeDistance > 0.0f && reference > current.FleeDistance)
            {
                DespawnMonsters(site);
                QuestProgress.SetStep(site.Quest, current.FleeResetsTo);
                return;
            }

            switch (site.State)
            {
                case EncounterSite.Stage.Waiting:
                    if (distance <= site.TriggerRadius)
                    {
                        site.State = EncounterSite.Stage.Gathering;
                        site.Timer = 0.0f;
                    }
                    break;
                case EncounterSite.Stage.Gathering:
                    // The extra 4 m keeps a player at the edge from flipping between waiting and
                    // gathering every frame.
                    if (distance > site.TriggerRadius + 4.0f)
                    {
                        site.State = EncounterSite.Stage.Waiting;
                        break;
                    }
                    if (site.Timer >= 5.0f)
                    {
                        site.State = EncounterSite.Stage.Boiling;
                        site.Timer = 0.0f;
                        site.Bubbles = Boil.Create(site.Center, site.WaterLevel());
                    }
                    break;
                case EncounterSite.Stage.Boiling:
                    if (site.Timer >= 5.0f)
                    {
                        Spawn(site);
                        // Saved right after spawning, so a reload during the fight finds these
                        // monsters instead of making new ones.
                        Save(site);
                        site.State = EncounterSite.Stage.Fight;
                        site.Timer = 0.0f;
                        if (site.Bubbles) site.Bubbles.Stop();
                        if (site.Quest != null && site.Quest.Objectives[site.Step].Kind == ObjectiveKind.EncounterWait)
                            QuestProgress.Advance(site.Quest);
                    }
                    break;
                case EncounterSite.Stage.Fight:
                    // A 2 s grace after surfacing keeps monsters not yet placed from being judged
                    // at once.
                    if (site.Timer < 2.0f) break;
                    float flee = site.Quest != null ? site.Quest.Objectives[site.Step].FleeDistance : 0.0f;
                    if (flee > 0.0f && reference > flee && site.Quest.Objectives[site.Step].Kind == ObjectiveKind.Encounter)
                    {
                        site.State = EncounterSite.Stage.Done;
                        QuestProgress.SetVar(site.Quest, "outcome", "fled");
                        DespawnMonsters(site);
                        QuestProgress.Advance(site.Quest);
                        break;
                    }
                    if (site.Quest == null || site.Quest.Objectives[site.Step].Kind != ObjectiveKind.EncounterWait)
                    {
                        Watch(site, player);
                        // A death out of range spoils the win: the quest goes back to the reset
                        // step if there is one, otherwise it ends as fled.
                        if (AllDead(site) && site.Missed && site.Quest != null)
                        {
                            ObjectiveDef at = site.Quest.Objectives[site.Step];
                            player.Message(MessageHud.MessageType.Center, Tr.T("They died too far from you to count."));
                            Plugin.Instance.LoggerGarden("Quest " + site.Quest.Id + ": a monster of the sea encounter died more than 100 m from the player.");
                            DespawnMonsters(site);
                            if (at.FleeResetsTo >= 0)
                            {
                                QuestProgress.SetStep(site.Quest, at.FleeResetsTo);
                                break;
                            }
                            site.State = EncounterSite.Stage.Done;
                            QuestProgress.SetVar(site.Quest, "outcome", "fled");
                            QuestProgress.Advance(site.Quest);
                            break;
                        }
                        if (AllDead(site))
                        {
                            site.State = EncounterSite.Stage.Done;
                            // Won: any survivors are not removed with the site,
                            // and the saved record goes.
                            site.KeepSurvivors = true;
                            Forget(site);
                            // The quest trophy is dropped only when there is no key monster,
                            // matching NoTrophy removing the serpents' own trophies.
                            if (site.Quest != null && site.Key == 0)
                            {
                                Vector3 place = site.Center;
                                place.y = site.WaterLevel();
                                QuestItems.DropTrophy(place, site.Quest.Id);
                            }
                            if (site.Quest != null)
                            {
                                QuestProgress.SetVar(site.Quest, "outcome", "killed");
                                QuestProgress.Advance(site.Quest);
                            }
                        }
                    }
                    break;
            }
        }

        // Each monster the encounter has: its distance to the player is kept
        // while it lives; once dead or gone it is judged, a death more than 100 m
        // away counting as missed. One gone without a death near the player is,
        // after a short wait, made again at its place a limited number of times.
        private static void Watch(EncounterSite site, Player player)
        {
            for (int i = 0; i < site.Monsters.Count; i++)
            {
                // Older records may have shorter lists; they are padded so every index below is
                // valid.
                while (site.LastDistance.Count <= i) { site.LastDistance.Add(0.0f); site.Judged.Add(false); }
                while (site.GoneAt.Count <= i) site.GoneAt.Add(-1.0f);
                Character character = site.Monsters[i];
                ZDO zdo = i < site.MonsterIds.Count && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(site.MonsterIds[i]) : null;
                // After a world restart the reference holds nothing, but the
                // monster is looked for by its ZDO; back, it counts again.
                if (site.Restored && character == null && zdo != null && ZNetScene.instance)
                {
                    ZNetView near = ZNetScene.instance.FindInstance(zdo);
                    Character found = near ? near.GetComponent<Character>() : null;
                    if (found)
                    {
                        character = found;
                        site.Monsters[i] = found;
                        NoTrophy(site, i, found);
                    }
                }
                // Alive means a live loaded character, or, when not loaded, a ZDO that still
                // exists.
                if (!(character ? character.IsDead() : zdo == null))
                {
                    site.LastDistance[i] = QuestObjectives.Flat(character ? character.transform.position : zdo.GetPosition(), player.transform.position);
                    site.GoneAt[i] = -1.0f;
                    continue;
                }
                if (site.Judged[i]) continue;
                // After a restore, nothing is judged until the world is known, so monsters not yet
                // loaded are not taken as gone.
                if (!site.Restored || QuestObjectives.WorldKnown())
                {
                // Only a counted monster that was within 100 m and has no recorded death is a
                // candidate for being made again.
                if (site.Quest != null && (site.Key == 0 || i < site.Key) && site.LastDistance[i] <= 100.0f && i < site.MonsterIds.Count && !died.Contains(Text(site.MonsterIds[i])))
                {
                    // The first frame it is seen gone starts the RemovedWait clock; it is judged
                    // only after 3 s.
                    if (site.GoneAt[i] < 0.0f) { site.GoneAt[i] = Time.time; continue; }
                    if (Time.time - site.GoneAt[i] < RemovedWait) continue;
                    // Once MaxReplaced makes are used up, or a make fails, the monster is judged
                    // instead, as below.
                    if (site.Replaced < MaxReplaced && Make(site, i))
                    {
                        site.Replaced++;
                        site.LastDistance[i] = 0.0f;
                        site.GoneAt[i] = -1.0f;
                        Save(site);
                        Plugin.Instance.LoggerGarden("Quest " + site.Quest.Id + ": a monster of the sea encounter was gone without a death, made again (" + site.Replaced + "/" + MaxReplaced + ").");
                        continue;
                    }
                }
                site.Judged[i] = true;
                // Only key monsters, or all of them when there is no key, can mark the encounter
                // as missed.
                if (site.LastDistance[i] > 100.0f && (site.Key == 0 || i < site.Key))
                    site.Missed = true;
                Save(site);
                }
            }
        }

        // Made at its offset from the centre, a little lower so it appears in
        // the water.
        private static bool Make(EncounterSite site, int index)
        {
            GameObject prefab = index < site.Prefabs.Count ? site.Prefabs[index] : null;
            if (!prefab) return NotMade(site);
            Vector3 position = site.Center + site.Offsets[index];
            position.y = site.WaterLevel() - 0.5f;
            GameObject made = Instantiate(prefab, position, Quaternion.Euler(0.0f, Random.Range(0.0f, 360.0f), 0.0f));
            Character character = made.GetComponent<Character>();
            ZNetView view = made.GetComponent<ZNetView>();
            ZDO zdo = view ? view.GetZDO() : null;
            if (!character || zdo == null) return NotMade(site);
            zdo.Set(Mark, true);
            NoTrophy(site, index, character);
            // When it replaces an existing slot, the index and its saved prefab and offset stay in
            // line; a new one is appended.
            if (index < site.Monsters.Count)
            {
                site.Monsters[index] = character;
                site.MonsterIds[index] = zdo.m_uid;
            }
            else
            {
                site.Monsters.Add(character);
                site.MonsterIds.Add(zdo.m_uid);
            }
            return true;
        }

        // Serpents of an encounter without a key monster drop no trophy of their
        // own; the quest drops one when they are all dead.
        private static void NoTrophy(EncounterSite site, int index, Character character)
        {
            GameObject prefab = index < site.Prefabs.Count ? site.Prefabs[index] : null;
            if (site.Key != 0 || !prefab || prefab.name != "Serpent") return;
            CharacterDrop drops = character.GetComponent<CharacterDrop>();
            if (drops) drops.m_drops.RemoveAll(d => d.m_prefab && d.m_prefab.name == "TrophySerpent");
        }

        // Reported to the quest as trouble; nothing is made.
        private static bool NotMade(EncounterSite site)
        {
            if (site.Quest != null) QuestTrouble.NoItem(site.Quest, "a sea monster could not be created");
            return false;
        }

        private static void Spawn(EncounterSite site)
        {
            site.Monsters.Clear();
            site.MonsterIds.Clear();
            site.LastDistance.Clear();
            site.Judged.Clear();
            site.GoneAt.Clear();
            site.Prefabs.Clear();
            site.Offsets.Clear();
            site.Missed = false;
            site.Expected = 0;
            site.Key = 0;
            site.Replaced = 0;
            GameObject serpent = ZNetScene.instance.GetPrefab("Serpent");
            // The brine wyrm quest: the sea dragon first, as the key monster,
            // then one serpent behind it; without the dragon the usual serpents
            // surface.
            if (site.Quest != null && site.Quest.Id == "grimvald_q4_brinewyrm")
            {
                Spawn(ZNetScene.instance.GetPrefab("IT_SeaDragon"), new Vector3(0.0f, 0.0f, 6.0f), site);
                // Key is 1 when the dragon was made and 0 when its prefab is missing, so its count
                // doubles as the key.
                site.Key = site.Monsters.Count;
                if (site.Key > 0)
                {
                    Spawn(serpent, new Vector3(-8.0f, 0.0f, -5.0f), site);
                    return;
                }
                // The dragon's failed slot still raised Expected; it is reset so the fallback
                // three serpents count alone.
                site.Expected = 0;
            }
            // Three serpents around the centre.
            Spawn(serpent, new Vector3(-7.0f, 0.0f, 0.0f), site);
            Spawn(serpent, new Vector3(0.0f, 0.0f, 7.0f), site);
            Spawn(serpent, new Vector3(7.0f, 0.0f, 0.0f), site);
        }

        // An unknown prefab leaves nothing made and is reported, rather than a
        // monster the quest would then wait for.
        private static void Spawn(GameObject prefab, Vector3 offset, EncounterSite site)
        {
            if (!prefab)
            {
                NotMade(site);
                return;
            }
            site.Prefabs.Add(prefab);
            site.Offsets.Add(offset);
            if (!Make(site, site.Prefabs.Count - 1))
            { site.Prefabs.RemoveAt(site.Prefabs.Count - 1); site.Offsets.RemoveAt(site.Offsets.Count - 1); }
            // Counted even when making failed, so AllDead stays false and the quest does not pass
            // with a monster missing.
            site.Expected++;
        }
    }
}
