using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ImmersiveTrader.Quests;

// Where quest objects and the quest dwarves are set out in the world.
internal static partial class QuestSites
{
	// The top of the nearest piece of this name around the middle.
	private static bool TableTop(Vector3 home, float reach, string piece, out Vector3 top)
	{
		top = default;
		float best = float.MaxValue;
		Collider pick = null;
		foreach (Collider c in Physics.OverlapSphere(home, reach))
		{
			if (c.isTrigger) continue;
			bool named = false;
			// Walks up from the hit collider through its parents until one name holds the piece
			// name, ignoring case; a hit on a nameless child of the piece still counts.
			for (Transform t = c.transform; t && !named; t = t.parent)
			{
				named = t.name.IndexOf(piece, StringComparison.OrdinalIgnoreCase) >= 0;
			}
			if (!named) continue;
			// Distance from the collider's bounds centre, squared: only the order matters, so the
			// root is skipped.
			float d = (c.bounds.center - home).sqrMagnitude;
			if (d < best)
			{
				best = d;
				pick = c;
			}
		}
		if (!pick) return false;
		// The piece itself, however deep a child was hit.
		Transform root = pick.transform;
		while (root.parent && root.name.IndexOf(piece, StringComparison.OrdinalIgnoreCase) < 0) root = root.parent;
		// Trigger colliders are left out here as in the search, so a trigger volume cannot raise
		// the top above the solid surface.
		Collider[] cols = root.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
		// A piece with no solid collider under its root still has the one that was hit, so the
		// bounds below always have a collider to start from.
		if (cols.Length == 0) cols = [pick];
		// The bounds of the whole piece, and the top found by raying
		// down onto it.
		Bounds b = cols[0].bounds;
		foreach (Collider c in cols) b.Encapsulate(c.bounds);
		top = new Vector3(b.center.x, b.max.y, b.center.z);
		// Starts below any height, so the first ray that lands wins and later ones only replace it
		// when higher.
		float hit = float.MinValue;
		foreach (Collider c in cols)
		{
			// The ray starts 2 m above the bounds and reaches 3 m past their height, so it always
			// passes through the whole piece; with no hit the top stays at the bounds' upper
			// middle.
			if (c.Raycast(new Ray(new Vector3(b.center.x, b.max.y + 2f, b.center.z), Vector3.down), out RaycastHit h, b.size.y + 3f)
				&& h.point.y > hit)
			{
				hit = h.point.y;
				top = h.point;
			}
		}
		return true;
	}

	// One question: a thing to look at or use, at the objective's place.
	private static void EnsureInteract(Player player, QuestDef q, int step, ObjectiveDef o)
	{
		// A counted question in a dungeon is handed over whole to the multi-spot setup; only a
		// single one is placed here.
		if (o.Count > 1 && o.InDungeon)
		{
			EnsureMulti(player, q, step, o);
			return;
		}
		Vector3 pos;
		if (o.InDungeon)
		{
			// A dungeon question is only placed while the player is inside, as the site is taken
			// from the interior the player is in.
			if (!player.InInterior()) return;
			Vector3? where = InteriorSite(player, q, create: true);
			if (!where.HasValue) return;
			pos = where.Value;
			// Rooms are stacked by height: a question below this
			// level or above it is in another one of them.
			if (Mathf.Abs(player.transform.position.y - pos.y) > 12f) return;
		}
		else
		{
			Vector2? site = QuestProgress.Vec(q, o.SiteKey);
			// The spot is written back into progress, so later ticks find it stored and do not
			// place it again off a moved trader.
			if (!site.HasValue && !string.IsNullOrEmpty(o.TargetTrader) && ItBridge.TryTraderPosition(o.TargetTrader, out Vector3 tp))
			{
				// No place yet: it is set a little off the trader.
				Vector2 spot = new(tp.x + 3.5f, tp.z + 2.5f);
				QuestProgress.SetVec(q, o.SiteKey, spot);
				site = spot;
			}
			if (!site.HasValue) return;
			Vector3? where = SiteSpot(q, o.SiteKey);
			if (!where.HasValue) return;
			pos = where.Value;
			// With no model, the look of the step before is laid as decor.
			ObjectiveDef prev = step > 0 ? q.Objectives[step - 1] : null;
			// The decor is only laid where no native variable is set on the quest, so that a
			// native spot is not covered.
			if (o.NoModel && prev is { InDungeon: false, Look: { Length: > 0 } look } && QuestProgress.Var(q, "native") == null)
			{
				switch (prev.Kind)
				{
					case ObjectiveKind.NearSite:
						Decor(q, "ns" + (step - 1), pos, look, player.transform.position, lay: true);
						break;
					case ObjectiveKind.KillGroup:
						Decor(q, "grp" + (step - 1), pos, look, player.transform.position, lay: true);
						break;
				}
			}
			// This quest alone lays the decor of an earlier dungeon step outside, under the same
			// "ns" key as the step before.
			if (q.Id == "garvinia_04_name_on_stone" && o.NoModel && prev is { InDungeon: true, Kind: ObjectiveKind.NearSite } && QuestProgress.Var(q, "native") == null)
			{
				Decor(q, "ns" + (step - 1), pos, prev.Look, player.transform.position, lay: true);
			}
		}
		string key = "I:" + q.Id + "#" + step;
		// The key is per quest and step, so one object stands per step; one that Unity has since
		// destroyed fails the check and is built again.
		if (things.TryGetValue(key, out GameObject have) && have) return;
		// Bait spots are set up from 160 m, other spots from 70 m, both on flat distance.
		if (QuestObjectives.Flat(pos, player.transform.position) > (o.Kind == ObjectiveKind.PlaceBait ? 160f : 70f)) return;
		// Outdoors the object waits until the zone around the spot has loaded, so it is not set on
		// ground not yet there.
		if (!o.InDungeon && ZNetScene.instance && !ZNetScene.instance.IsAreaReady(pos)) return;
		string look2 = o.Look ?? "bait spot";
		// A moonshine bottle stands on a table of the trader's house
		// where one is found, else on its floor, else beside the trader.
		if (o.Look == "moonshine" && !string.IsNullOrEmpty(o.TargetTrader) && ItBridge.TryTraderPosition(o.TargetTrader, out Vector3 houseAt))
		{
			// The house is given a few seconds to load before its
			// tables are looked for.
			if (!houseSeen.TryGetValue(key, out float seenAt))
			{
				// The first tick only notes the time and returns; the table search runs on a later
				// tick at least 5 s on.
				houseSeen[key] = Time.time;
				return;
			}
			if (Time.time - seenAt < 5f) return;
			// A cartography table first, then a workbench.
			if (TableTop(houseAt, 35f, "piece_cartographytable", out Vector3 boardTop)
				|| TableTop(houseAt, 35f, "piece_table", out boardTop))
			{
				pos = boardTop;
				look2 = "moonshine bottle";
				Plugin.Instance.LoggerGarden($"Quest {q.Id}: the bottle stands on a table of the house at {boardTop:F1}, {QuestObjectives.Flat(boardTop, houseAt):F0} m from {o.TargetTrader}.");
			}
			else if (FloorSpot(houseAt, 8f, out Vector3 floorAt))
			{
				// No table in the house: the spot is on its floor.
				pos = floorAt;
				Plugin.Instance.LoggerGarden($"Quest {q.Id}: no table in the house, the quest's own table stands on its floor at {floorAt:F1}.");
			}
			else
			{
				// No table and no floor within reach either: the spot
				// stays beside the trader as set.
				Plugin.Instance.LoggerGarden($"Quest {q.Id}: no table and no floor found in the house, the quest's own table stands beside {o.TargetTrader} at {pos:F1}.");
			}
		}
		// A spot with no model is set on free standing ground first.
		bool posed = false;
		if (o.NoModel && QuestProgress.Var(q, "native") == null)
		{
			// Set on free ground, the spot's place may move; "posed" tells whether it did, and
			// such a spot gets a QuestLaid mark.
			pos = StandAt(q.Id + " spot", pos, out posed);
		}
		GameObject go = o.NoModel
			? new GameObject("IT quest spot")
			: Laid(q, look2, pos);
		if (o.NoModel)
		{
			go.transform.position = pos;
			go.AddComponent<QuestScenery>().Look = o.InDungeon ? "inscription" : step > 0 ? q.Objectives[step - 1].Look ?? "" : "";
			if (posed) go.AddComponent<QuestLaid>();
		}
		// A non-solid layer, so the box can be aimed at but nothing walks into it.
		go.layer = LayerMask.NameToLayer("piece_nonsolid");
		BoxCollider col = go.AddComponent<BoxCollider>();
		// A wide box a tap can reach.
		col.size = new(2.2f, 1.4f, 2.2f);
		col.center = new(0f, FloorFell, 0f);
		if (q.Id == "rudy_02_broken_trail" && o.Kind == ObjectiveKind.Inspect)
		{
			// The broken trail's mark stands on the ground under the
			// spot, as a child of it.
			GameObject mark = QuestVisuals.Build("mark", new Vector3(pos.x, QuestGroundRing.Surface(pos.x, pos.z), pos.z));
			mark.transform.SetParent(go.transform, true);
		}
		// A bottle gets a smaller, lower box.
		if (look2 == "moonshine bottle")
		{
			col.size = new Vector3(1.2f, 1.0f, 1.2f);
			col.center = new Vector3(0f, 0.4f, 0f);
		}
		// An inspection takes its time.
		if (o.Kind == ObjectiveKind.Inspect && o.Seconds > 0f)
		{
			QuestInvestigate watch = go.AddComponent<QuestInvestigate>();
			watch.Centre = Vector3.zero;
			watch.Quest = q;
			watch.Duration = o.Seconds;
			watch.Locks = o.LockMove;
			watch.Label = o.Prompt;
			watch.Done = () =>
			{
				// The object is captured through a local, so the action hands on the one built
				// here.
				GameObject kept = go;
				Interacted(q, step, o, Player.m_localPlayer, kept);
				// Once the place is inspected, the group's decor of
				// the step before goes.
				if (step > 0 && things.TryGetValue("D:" + q.Id + "grp" + (step - 1), out GameObject camp) && camp)
				{
					QuestBlood.Remove(camp);
				}
			};
		}
		else
		{
			QuestInteract give = go.AddComponent<QuestInteract>();
			give.Title = o.NoModel ? o.ReadTitle ?? Tr.T("Inscription") : QuestVisuals.TitleOf(o.Look);
			give.Prompt = o.Prompt;
			give.Action = p => Interacted(q, step, o, p, go);
		}
		things[key] = go;
	}

	private static RewardDef[] Needed(ObjectiveDef o)
		=> string.IsNullOrEmpty(o.NeedItem) ? [] : [new RewardDef(o.NeedItem, 1, false)];

	// The player uses the step's object: what is needed is checked and
	// taken, what is due is given, and the quest moves on.
	private static bool Interacted(QuestDef q, int step, ObjectiveDef o, Player player, GameObject go)
	{
		// A stale use after the quest has moved on or stopped does nothing; true is returned
		// either way.
		if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step) return true;
		// A step that asks for crouching: a try seen standing puts the
		// next try a day away.
		if (o.NeedCrouch)
		{
			// With no world time, now is 0 and any stored retry time still holds the player off.
			double now = ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0;
			double after = 0;
			// A missing or unreadable retry time leaves "after" at 0, so the first try is never
			// held off.
			double.TryParse(QuestProgress.Var(q, "retry" + step), NumberStyles.Float, CultureInfo.InvariantCulture, out after);
			if (now < after)
			{
				player.Message(MessageHud.MessageType.Center, Tr.T("He is still watching the table. Come back tomorrow."));
				return true;
			}
			if (!player.IsCrouching())
			{
				float day = EnvMan.instance ? EnvMan.instance.m_dayLengthSec : 1800f;
				// One game day on, or 1800 s with no environment manager; stored round-trip in the
				// invariant culture so it reads back the same on any locale.
				QuestProgress.SetVar(q, "retry" + step, (now + day).ToString("R", CultureInfo.InvariantCulture));
				ShowText(o.ReadTitle, o.FailText);
				return true;
			}
		}
		// Nothing to leave: nothing happens.
		if (!string.IsNullOrEmpty(o.NeedItem) && QuestObjectives.ItemCount(o.NeedItem) < 1)
		{
			player.Message(MessageHud.MessageType.Center, Tr.T("You have nothing to leave here."));
			return true;
		}
		// Nothing is taken while the pack cannot hold what is given.
		if (QuestProgress.Blocked(QuestProgress.StepGives(q, o), Needed(o))) return true;
		if (!string.IsNullOrEmpty(o.NeedItem)) QuestObjectives.Take(o.NeedItem, 1);
		if (!string.IsNullOrEmpty(o.GiveItem)) QuestProgress.GiveSome(o.GiveItem, o.GiveCount);
		// What the answer says, shown where the note says it is shown.
		if (!string.IsNullOrEmpty(o.ReadText))
		{
			ShowText(o.ReadTitle, o.ReadText);
			// Where a boss place is known, it is pinned on the map
			// once the text is read.
			if (QuestProgress.Vec(q, "boss") is { } spot && Minimap.instance != null)
			{
				// The map takes the stored 2D spot as x and z, with height 0.
				Minimap.instance.AddPin(new Vector3(spot.x, 0f, spot.y), Minimap.PinType.Boss, Tr.T("Bonemass"), true, false);
			}
		}
		// An object that persists is written down with its place.
		if (o.Persist) Persist(o.Look, go.transform.position);
		// The object is picked up before the next question gives one up.
		Vector3 at = go.transform.position;
		// The key goes before the object, so the next tick does not count a destroyed object as
		// still standing.
		things.Remove("I:" + q.Id + "#" + step);
		if (o.KeepObject)
		{
			// A kept object stays: only its question and its box go.
			QuestInteract gone = go.GetComponent<QuestInteract>();
			if (gone) Object.Destroy(gone);
			BoxCollider box = go.GetComponent<BoxCollider>();
			if (box) Object.Destroy(box);
			// The kept object moves under a decor key, so it is still tracked once its question
			// key is gone.
			things["D:" + q.Id + "keep" + step] = go;
		}
		else
		{
			Object.Destroy(go);
		}
		if (o.Kind == ObjectiveKind.PlaceBait)
		{
			// The bait or egg is laid where the spot stood, read before the object went.
			Decor(q, "bait", at, o.Look == "nest" ? "egg" : "bait", player.transform.position, lay: true);
		}
		// The quest moves on last, after the items, the text and the spot have been settled for
		// this step.
		QuestProgress.Advance(q);
		return true;
	}
	// A creature of the quest, stripped of what makes it live: the quest's own.
	private static void Still(GameObject go)
	{
		// Destroyed at once rather than at frame end, so nothing of the talk or AI runs on the
		// frame it is spawned.
		foreach (NpcTalk talk in go.GetComponentsInChildren<NpcTalk>(true))
			Object.DestroyImmediate(talk);
		BaseAI ai = go.GetComponent<BaseAI>();
		if (ai) Object.DestroyImmediate(ai);
		Character self = go.GetComponent<Character>();
		if (self) self.m_onDamaged = null;
	}

	// Where the camp's own dwarf stands: on the ground clear of what was
	// set down, or on any clear ground, and only then where the camp
	// stands.
	private static Vector3 DwarfSpot(string key, Vector3 centre, Vector3 towards)
	{
		// A spot once found is reused for the key, so the dwarf stands in the same place each time
		// he is spawned.
		if (dwarfSpots.TryGetValue(key, out Vector3 asked)) return asked;
		int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
		ZoneSystem zone = ZoneSystem.instance;
		// A dwarf at the fire keeps a little off it, one at a house
		// further out, any other close to the middle.
		bool amid = key.EndsWith("@cv");
		bool inHouse = key.EndsWith("@t1") || key.EndsWith("@t2") || key.EndsWith("@t3");
		float near = amid ? FireAhead : inHouse ? 8f : 3f;
		float reach = near + (amid || inHouse ? 14f : 12f);
		// The start angle comes from the key, so each key probes its own ring order. The string
		// hash is not kept stable between runs, so the order may change after a restart. Example:
		// a hash leaving -37 gives 37 degrees.
		float phase = Mathf.Abs(key.GetHashCode() % 360);
		// Three fits of the rules: open and level over the ground; any
		// ground near the middle at all; then any ground at all.
		for (int rule = 0; rule < 3; rule++)
		{
			Vector3? pick = null;
			// Of the fits, the closest wins.
			float bestDist = float.MaxValue;
			float bestReach = 0f;
			// Rings 1.5 m apart from near out to reach. At near 3 the reach is 15, so rings run 3,
			// 4.5 up to 15.
			for (float r = near; r <= reach + 0.01f; r += 1.5f)
			{
				// Probes grow with the ring, at least 8: a 10 m ring gets 24 probes, 15 degrees
				// apart.
				int n = Mathf.Max(8, Mathf.RoundToInt(r * 2.4f));
				for (int i = 0; i < n; ++i)
				{
					float a = (phase + 360f * i / n) * Mathf.Deg2Rad;
					Vector3 probe = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r + Vector3.up * 60f;
					if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 120f, mask)) continue;
					Vector3 at = hit.point;
					// Rules 0 and 1 need ground near level; rule 2 takes a steeper slope.
					if (hit.normal.y < (rule < 2 ? 0.85f : 0.6f)) continue;
					// The hit may be a building or rock: rule 0 takes it only within 0.6 m of the
					// terrain height, rule 1 within 2.5 m.
					if (rule == 0 && zone && Mathf.Abs(at.y - zone.GetGroundHeight(at)) > 0.6f) continue;
					if (rule == 1 && zone && Mathf.Abs(at.y - zone.GetGroundHeight(at)) > 2.5f) continue;
					// Room to stand, free of anything in the way.
					if (Physics.CheckCapsule(at + Vector3.up * 0.9f, at + Vector3.up * 1.7f, 0.55f, mask)) continue;
					if (rule < 2)
					{
						// Open sky above: 14 m clear for rule 0, 5 m for rule 1, so the strict
						// rules keep off roofed spots.
						if (Physics.Raycast(at + Vector3.up * 1.8f, Vector3.up, rule == 0 ? 14f : 5f, mask)) continue;
						int hits = 0;
						for (int d = 0; d < 8; ++d)
						{
							Vector3 dir = Quaternion.Euler(0f, d * 45f, 0f) * Vector3.forward;
							if (Physics.Raycast(at + Vector3.up * 1.2f, dir, 2.5f, mask)) ++hits;
						}
						// Walls nearby are counted over eight directions at 2.5 m; more than 2
						// rejects the spot under rule 0, more than 4 under rule 1.
						if (hits > (rule == 0 ? 2 : 4)) continue;
					}
					// At a house the spot closest to the player wins,
					// elsewhere the one closest to the middle.
					float dist = inHouse ? Vector3.Distance(at, towards) : r;
					if (dist < bestDist) { bestDist = dist; pick = at; bestReach = r; }
				}
			}
			if (pick is Vector3)
			{
				// A little above the ground found.
				Vector3 place = (Vector3)pick + Vector3.up * 0.1f;
				dwarfSpots[key] = place;
				Plugin.Instance.LoggerGarden($"Dwarf spot {key}: {bestReach:F0} m from the middle (rule {rule}"
					+ (rule == 0 ? ", strict" : rule == 1 ? ", relaxed" : ", any free ground") + ").");
				return place;
			}
		}
		// Nowhere free: he stands in the middle.
		Plugin.Instance.LoggerGarden($"Dwarf spot {key}: no free ground within {reach:F0} m of {centre:F0}; he stands in the middle.");
		// The centre is not stored, so a later call searches again.
		return centre;
	}

	// The camp's dwarf, where the step is ready to be asked of: the creature
	// takes no part in the world, and a question is on it like any other
	// piece's.
	private static void TickAskDwarf(Player player, QuestDef q, int step, ObjectiveDef o)
	{
		string key = "D:" + q.Id + "@" + o.SiteKey;
		string ikey = "I:" + q.Id + "#" + step;
		// The ambush has been met this session: there is no dwarf left
		// to find, whatever place was stored for him.
		if (o.Ambush && QuestProgress.Var(q, "amb" + step) == sessionId) return;
		if (things.TryGetValue(ikey, out GameObject knows) && knows) return;
		if (things.TryGetValue(key, out GameObject have) && have)
		{
			ArmDwarf(q, step, o, have, ikey);
			return;
		}
		Vector3? site = SiteSpot(q, o.SiteKey);
		if (!site.HasValue)
		{
			if (dwarfLogged.Add("nosite:" + key))
				Plugin.Instance.LoggerGarden($"Quest {q.Id}: the dwarf of step {step} has no place ('{o.SiteKey}' is not set).");
			return;
		}
		Vector3 sp = (Vector3)site;
		Vector3 pos = player.transform.position;
		// A dwarf is set up from further away than other spots.
		if (QuestObjectives.Flat(sp, pos) > 110f) return;
		if (ZNetScene.instance && !ZNetScene.instance.IsAreaReady(sp))
		{
			if (dwarfLogged.Add("wait:" + key))
				Plugin.Instance.LoggerGarden($"Quest {q.Id}: the dwarf of step {step} waits for the camp to load at {sp:F0}.");
			return;
		}
		// A dwarf already standing here under this key is taken up:
		// no second creature.
		GameObject takenOver = QuestDwarfFlag.Find(key, sp);
		if (takenOver != null)
		{
			ArmDwarf(q, step, o, takenOver, ikey);
			return;
		}
		if (SpawnQuestDwarf(q, o, key, sp, pos, step) is GameObject go) ArmDwarf(q, step, o, go, ikey);
	}

	// A dwarf to stand in for one that is not there, by the prefab the
	// objective names, a Dverger when none is named.
	private static GameObject SpawnQuestDwarf(QuestDef q, ObjectiveDef o, string key, Vector3 sp, Vector3 pos, int step)
	{
		GameObject prefab = ResolveCreature(string.IsNullOrEmpty(o.Creature) ? "Dverger" : o.Creature);
		if (!prefab)
		{
			if (dwarfLogged.Add("noprefab:" + key))
				Plugin.Instance.LoggerGarden($"Quest {q.Id}: creature prefab '{(string.IsNullOrEmpty(o.Creature) ? "Dverger" : o.Creature)}' not found, no dwarf.");
			return null;
		}
		// Free ground near the middle of the camp.
		Vector3 spot = DwarfSpot(key, sp, pos);
		double far = Vector3.Distance(spot, sp);
		Plugin.Instance.LoggerGarden($"Quest {q.Id}: the dwarf of step {step} stands at {spot:F1} ({far:F0} m from the middle of the camp), {QuestObjectives.Flat(spot, pos):F0} m from the player.");
		GameObject go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
		go.name = "IT quest dwarf " + q.Id + "@" + o.SiteKey;
		QuestCreatureForeign.Report(prefab, go, string.IsNullOrEmpty(o.Creature) ? "Dverger" : o.Creature);
		Still(go);
		QuestDwarfOwn.Strip(go);
		// The dwarf at the fire is made hard to kill, so the quest does
		// not lose him.
		if (o.SiteKey == "cv")
		{
			try
			{
				Character h = go.GetComponent<Character>();
				if (h)
				{
					h.SetLevel(2);
					// Level is set before health, as the level may reset what the health is.
					h.SetMaxHealth(100000f);
					h.SetHealth(100000f);
				}
			}
			catch (Exception ex)
			{
				Plugin.Instance.LoggerGarden("Quest dwarf health: " + ex.Message);
			}
		}
		// Not kept in the world's save, marked as a quest dwarf, and
		// tagged with its key so it can be found again.
		ZNetView view = go.GetComponent<ZNetView>();
		ZDO zdo = view ? view.GetZDO() : null;
		// Not persistent, so the world does not save the dwarf; he is spawned again when next
		// needed.
		if (zdo != null) zdo.Persistent = false;
		QuestGuards.Mark(go);
		// The key stored on the network object is what lets the dwarf be found again under it.
		if (zdo != null) zdo.Set("it_dwarf", key);
		things[key] = go;
		return go;
	}

	// The question put on the dwarf, on a child of its own.
	private static void ArmDwarf(QuestDef q, int step, ObjectiveDef o, GameObject go, string tkey)
	{
		QuestDwarfOwn.Strip(go);
		Plugin.Instance.LoggerGarden($"Quest {q.Id}: the dwarf of step {step} can be asked now.");
		// A talk trigger as a child, sized to the body's capsule.
		GameObject talk = new("IT quest dwarf talk");
		talk.transform.SetParent(go.transform, false);
		talk.layer = go.layer;
		CapsuleCollider body = go.GetComponentInChildren<CapsuleCollider>();
		CapsuleCollider col = talk.AddComponent<CapsuleCollider>();
		if (body)
		{
			col.center = body.center;
			col.radius = body.radius + 0.3f;
			// At least twice the radius, so the trigger stays a capsule and does not fold into a
			// sphere smaller than its width.
			col.height = Mathf.Max(body.height + 0.3f, col.radius * 2f);
			col.direction = body.direction;
		}
		else
		{
			col.center = new Vector3(0f, 0.9f, 0f);
			col.radius = 0.6f;
			col.height = 2f;
		}
		QuestInteract give = talk.AddComponent<QuestInteract>();
		give.Title = Tr.T("Dvergr");
		give.Prompt = o.Prompt ?? Tr.T("Talk");
		give.Action = p => DwarfAsked(q, step, o, p, talk, tkey);
		things[tkey] = talk;
	}

	private static void Say(GameObject talker, string text)
	{
		if (talker == null || string.IsNullOrEmpty(text) || Chat.instance == null) return;
		// Said above the talker's head.
		Chat.instance.SetNpcText(talker, Vector3.up * 2.3f, PulseRange, 4.5f, "", text, false);
	}

	// Fog forced as an environment of its own, built from the one in use.
	internal static void FogLevel(float density)
	{
		if (EnvMan.instance == null) return;
		if (fogBase == null)
		{
			EnvSetup e = EnvMan.instance.GetCurrentEnvironment();
			if (e == null) return;
			// The base is taken once and kept until FogOff, so later calls do not build on an
			// environment already forced.
			fogBase = e.Clone();
		}
		// The name holds the density in thousandths and the base's name: 0.25 on "Clear" gives
		// "IT_CF250_Clear". Each pair is added only once.
		string name = "IT_CF" + Mathf.RoundToInt(density * 1000f) + "_" + fogBase.m_name;
		EnvSetup env = null;
		for (int i = 0; i < EnvMan.instance.m_environments.Count; i++)
		{
			if (EnvMan.instance.m_environments[i] != null && EnvMan.instance.m_environments[i].m_name == name)
			{
				env = EnvMan.instance.m_environments[i];
				break;
			}
		}
		if (env == null)
		{
			env = fogBase.Clone();
			env.m_name = name;
			// Fog is only ever raised: a base already thicker keeps its own density.
			env.m_fogDensityDay = Mathf.Max(env.m_fogDensityDay, density);
			env.m_fogDensityNight = Mathf.Max(env.m_fogDensityNight, density);
			env.m_fogDensityMorning = Mathf.Max(env.m_fogDensityMorning, density);
			env.m_fogDensityEvening = Mathf.Max(env.m_fogDensityEvening, density);
			EnvMan.instance.AppendEnvironment(env);
		}
		EnvMan.instance.SetForceEnvironment(name);
	}

	internal static void FogOff()
	{
		fogBase = null;
		// An empty name ends the forcing; the base is dropped so the next FogLevel builds on the
		// weather in use then.
		if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
	}
}
