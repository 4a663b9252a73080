using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using ImmersiveTrader.Build;
using ImmersiveTrader.Core;
using UnityEngine;

namespace ImmersiveTrader.Dungeons {
	/// <summary>
	/// One run: the player is teleported into his own copy of a dungeon, on a plot high above the world, and brought out again when the run ends.
	/// </summary>
	internal static class DungeonRun {
		internal const string BackKey = "itdung_back";
		internal const string RunKey = "itdung_run";
		internal const string PlotKey = "itdung_plot";
		private const string StartedKey = "tdr_started";

		/// <summary>The plots are handed out by the server, so the client asks it first which plot is free.</summary>
		private const string RequestRpc = "itdung_RequestPlot";
		private const string GrantRpc = "itdung_GrantPlot";
		private const string ReleaseRpc = "itdung_ReleasePlot";

		/// <summary>
		/// The plots lie on two arcs at this distance from the centre of the world (see <see cref="PlotCentre"/>).
		/// </summary>
		internal const float PlotRadius = 8500f;
		internal static int PerArc { get { return 11; } }
		internal static int PlotCount { get { return 2 * PerArc; } }
		internal const float PlotSpacing = 1000f;
		internal const float PlotArc = 40f;
		/// <summary>
		/// Centres are 1000 apart along the arc, so circles of 300 never overlap and a point maps
		/// to at most one plot.
		/// </summary>
		private const float PlotReach = 300f;
		private const float AbandonAfter = 2700f;

		private static Asking asking;

		/// <summary>
		/// Plots alternate between the two arcs: even plots lie on the arc around 0 degrees, odd
		/// plots on the arc around 180 degrees, and plot / 2 counts along the arc. Each step adds
		/// PlotSpacing / PlotRadius = 1000 / 8500 ≈ 0.1176 rad ≈ 6.74 degrees. Plot 0 sits at -40 +
		/// 0.5 × 6.74 ≈ -36.6 degrees, and plot 21 (odd, stripe 10) at 180 - 40 + 10.5 × 6.74 ≈
		/// 210.8 degrees. All plots are at height 5000.
		/// </summary>
		internal static Vector3 PlotCentre(int plot) {
			int plane = plot % 2, stripe = plot / 2;
			float azimuth = (plane == 0 ? 0f : 180f) - PlotArc
				+ (stripe + 0.5f) * PlotSpacing / PlotRadius * Mathf.Rad2Deg;
			float a = azimuth * Mathf.Deg2Rad;
			return new Vector3(PlotRadius * Mathf.Cos(a), 5000f, PlotRadius * Mathf.Sin(a));
		}

		/// <summary>From the moment the copy exists until the player stands in it.</summary>
		private static ZDOID arriving = ZDOID.None;

		internal static bool Arriving { get { return arriving != ZDOID.None; } }

		private static string arrivingTemplate = "";
		private const float ArriveTimeout = 60f;

		private static Vector3 arrivePosition = Vector3.zero;
		private static Quaternion arriveFacing = Quaternion.identity;

		private static float arriveSince;

		private static readonly FieldInfo AirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");

		/// <summary>Plots handed out but not yet built on; a promise is only held for a limited time.</summary>
		private static readonly Dictionary<int, float> promised = new Dictionary<int, float>();

		/// <summary>Plots that have been emptied and are waiting to be cleared; the value is the time the check is due.</summary>
		private static readonly Dictionary<int, float> clearAt = new Dictionary<int, float>();

		/// <summary>Which peer holds each plot, so a plot whose player left the game goes free again.</summary>
		private static readonly Dictionary<int, long> holders = new Dictionary<int, long>();
		private static float nextHolders;

		/// <summary>The ZRoutedRpc the handlers were registered on, so they are registered again after a new login.</summary>
		private static ZRoutedRpc registeredWith;

		/// <summary>
		/// Enters a dungeon: asks the server for a plot; the copy is made once the plot is granted.
		/// </summary>
		internal static bool Start(Player player, Transform trader, string template, int level = 2) {
			if (player == null || ZNetScene.instance == null || ZRoutedRpc.instance == null) return false;
			if (player.transform.position.y > 2500f) { player.Message(MessageHud.MessageType.Center, Host.T("You are in a dungeon already.")); return false; }
			if (asking != null) return false;

			if (Blueprints.Find(template) == null) { Host.Log.LogWarning("IT dung run: no template \"" + template + "\" in " + Blueprints.Folder); return false; }

			// In case a run is still open from before.
			if (player.m_customData.ContainsKey(RunKey)) End(player);
			Register();

			// Level is held to 1 to 4, because it indexes Difficulty.Names[Level - 1]. Only one
			// request may be outstanding at a time.
			asking = new Asking { Player = player, Template = template, Level = Mathf.Clamp(level, 1, 4), Id = nextRequest++, Since = Time.time,
				Back = player.transform.position, BackYaw = player.transform.rotation.eulerAngles.y };
			ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, new object[] { asking.Id });
			player.Message(MessageHud.MessageType.Center, Host.T("The way opens..."));
			return true;
		}

		/// <summary>A request not answered within 15 seconds is given up.</summary>
		internal static void Tick() {
			Register();

			// After 15 s without a grant the request is dropped, so a new Start becomes possible.
			if (asking != null && Time.time - asking.Since > 15f) {
				Player p = asking.Player;
				string t = asking.Template;
				asking = null;
				if (p != null) { p.Message(MessageHud.MessageType.Center, Host.T("The dungeon did not answer.")); Host.RunFailed(p, t); }
			}

			WatchArrival();
			ServerTick();

			// Copies are taken down a moment after they were marked.
			for (int i = doomed.Count - 1; i >= 0; i--) {
				if (Time.time < doomed[i].Value) continue;
				ZDOID id = doomed[i].Key;
				doomed.RemoveAt(i);
				try { TakeDown(id); } catch (Exception e) { Host.Log.LogWarning("IT dung run: taking the copy down failed: " + e.Message); }
			}
		}

		private static void OnGrant(long sender, int request, int plot) {
			Asking a = asking;
			if (a == null || a.Id != request) return;
			asking = null;

			Player p = a.Player;
			// The copy is built only by the client whose local player asked. A stale or foreign
			// answer is dropped.
			if (p == null || p != Player.m_localPlayer) return;

			// A negative plot is the server's answer that no plot is free.
			if (plot < 0) {
				p.Message(MessageHud.MessageType.Center, Host.T("Every dungeon is taken. Try again in a while."));
				Host.RunFailed(p, a.Template);
				return;
			}

			RoomTemplateFile t = Blueprints.Find(a.Template);
			GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("itdung_room") : null;
			// The plot was granted but cannot be used, so it is handed back at once.
			if (t == null || prefab == null) { Host.RunFailed(p, a.Template); Release(plot); return; }

			Vector3 centre = PlotCentre(plot);
			int hash = StringExtensionMethods.GetStableHashCode("itdung_room");
			ZDO zdo = ZDOMan.instance.CreateNewZDO(centre, hash);
			zdo.Persistent = true;

			ZNetView nz = prefab.GetComponent<ZNetView>();
			if (nz != null) {
				zdo.Type = nz.m_type;
				zdo.Distant = nz.m_distant;
			}

			zdo.SetPrefab(hash);
			zdo.SetRotation(Quaternion.identity);

			zdo.Set("tdr_name", a.Template);
			zdo.Set("tdr_level", a.Level);
			zdo.Set(StartedKey, ZNet.instance.GetTime().Ticks);

			ZDOID id = zdo.m_uid;

			// Kept so the player can be brought back and the run found again.
			p.m_customData[BackKey] = String.Join(";", ToStrings(new float[] { a.Back.x, a.Back.y, a.Back.z, a.BackYaw }));
			// The copy is stored as "user:id" and read back by CleanRunRoom and TakeDownLater.
			p.m_customData[RunKey] = id.UserID + ":" + id.ID;
			p.m_customData[PlotKey] = plot.ToString(CultureInfo.InvariantCulture);

			Vector3 o; Quaternion f;
			Travel.Entry(t, out o, out f);

			arrivingTemplate = a.Template;
			arriving = id;
			arrivePosition = centre + o;
			arriveFacing = f;
			arriveSince = Time.time;
			p.TeleportTo(arrivePosition, arriveFacing, true);

			string biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(centre.x, centre.z, 0.02f, false).ToString() : "?";
			Host.Log.LogInfo("IT dung run: " + a.Template + " (" + Difficulty.Names[a.Level - 1]
				+ ") on plot " + plot + " at " + centre.ToString("0") + " (" + biome + " below) for " + p.GetPlayerName() + ".");
		}

		/// <summary>
		/// Holds the player at the way in until the room stands; if it does not stand within <see cref="ArriveTimeout"/>, he is sent back.
		/// </summary>
		private static void WatchArrival() {
			if (arriving == ZDOID.None) return;

			Player p = Player.m_localPlayer;
			// A dead or missing player stops the wait, with no send-back.
			if (p == null || p.IsDead()) { arriving = ZDOID.None; return; }

			if (p.IsTeleporting()) return;

			GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(arriving) : null;
			TemplateRoom room = go != null ? go.GetComponent<TemplateRoom>() : null;
			// The room must have been built for more than 0.6 s before the player is let go, which
			// gives its pieces a moment to settle.
			bool built = room != null && room.BuiltAt >= 0f && Time.time - room.BuiltAt > 0.6f;

			if (!built && Time.time - arriveSince > ArriveTimeout) {
				arriving = ZDOID.None;
				p.Message(MessageHud.MessageType.Center, Host.T("The dungeon would not open."));
				Host.Log.LogWarning("IT dung run: the room did not stand within " + ArriveTimeout.ToString("0") + " s; the player goes back.");
				Travel.GoBack(p, p.transform);
				End(p);
				Host.RunFailed(p, arrivingTemplate);
				return;
			}

			// Pushes the newly built colliders into physics before the player is placed, so he
			// lands on the floor rather than falling through it.
			if (built) { Physics.SyncTransforms(); }

			// Until the room stands, the player is pinned every tick at the way in, with no
			// velocity, so he does not fall from the plot height.
			Rigidbody body = p.GetComponent<Rigidbody>();
			p.transform.position = arrivePosition;
			p.transform.rotation = arriveFacing;
			if (body != null) {
				body.position = arrivePosition;
				body.rotation = arriveFacing;
				body.linearVelocity = Vector3.zero;
			}

			// The fall height is reset to the current height, so the drop onto the newly built
			// floor is not counted as a long fall.
			if (AirAltitude != null) AirAltitude.SetValue(p, arrivePosition.y);

			if (!built) return;

			arriving = ZDOID.None;
			Host.Log.LogInfo("IT dung run: in, " + (Time.time - arriveSince).ToString("0.0") + " s after the start (room stood at "
				+ room.BuiltAt.ToString("0.0") + ").");
		}

		/// <summary>Reads where the player stood before the run.</summary>
		internal static bool TryBack(Player player, out Vector3 position, out Quaternion rotation) {
			position = Vector3.zero;
			rotation = Quaternion.identity;

			string stored;
			if (player == null || !player.m_customData.TryGetValue(BackKey, out stored)) return false;

			string[] parts = stored.Split(';');
			float[] values = new float[4];
			if (parts.Length != 4) return false;
			for (int i = 0; i < 4; i++) if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;

			position = new Vector3(values[0], values[1], values[2]);
			// Only yaw is stored, so the player comes back upright.
			rotation = Quaternion.Euler(0f, values[3], 0f);
			return true;
		}

		/// <summary>
		/// Ends the run and gives the plot back.
		/// </summary>
		internal static void End(Player player) {
			if (player == null) return;

			// The cleanup must happen before the keys are removed below, because it finds the copy
			// through RunKey.
			CleanRunRoom(player);

			string plot;
			int index;
			// A known plot goes back to the server, which clears it. Without a plot, only the copy
			// itself is taken down 3 s later.
			if (player.m_customData.TryGetValue(PlotKey, out plot) && Int32.TryParse(plot, NumberStyles.Integer, CultureInfo.InvariantCulture, out index)) Release(index);
			else if (player.m_customData.TryGetValue(RunKey, out plot)) TakeDownLater(plot);

			player.m_customData.Remove(RunKey);
			player.m_customData.Remove(BackKey);
			player.m_customData.Remove(PlotKey);

			if (player == Player.m_localPlayer) arriving = ZDOID.None;
		}

		private static void Release(int plot) {
			if (ZRoutedRpc.instance == null) return;
			Register();
			ZRoutedRpc.instance.InvokeRoutedRPC(ReleaseRpc, new object[] { plot });
		}

		private static int nextRequest = 1;

		/// <summary>The server hands out a plot that has no copy on it and no open promise; the answer goes back to the asking peer only.</summary>
		private static void OnRequest(long sender, int request) {
			if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

			int plot = FreePlot();
			if (plot >= 0) { promised[plot] = Time.time; holders[plot] = sender; }
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantRpc, new object[] { request, plot });

			Host.Log.LogInfo("IT dung server: plot " + plot + " for peer " + sender + ".");
		}

		private static void OnRelease(long sender, int plot) {
			if (ZNet.instance == null || !ZNet.instance.IsServer() || plot < 0 || plot >= PlotCount) return;
			long holder;
			// Only the peer recorded as holder may release a held plot. A plot with no recorded
			// holder can be released by anyone.
			if (holders.TryGetValue(plot, out holder) && holder != sender) return;
			// Clearing waits 5 s so the player has time to leave before the plot's objects are
			// destroyed.
			clearAt[plot] = Time.time + 5f;
			holders.Remove(plot);
		}

		private static int FreePlot() {
			HashSet<int> busy = new HashSet<int>(clearAt.Keys);
			// A promise older than ArriveTimeout (60 s) no longer blocks the plot. This way a
			// client that never built its copy cannot hold the plot for ever.
			foreach (KeyValuePair<int, float> p in promised) if (Time.time - p.Value < ArriveTimeout) busy.Add(p.Key);
			// Plots with a copy standing on them are busy even after their promise has lapsed.
			foreach (ZDO z in Rooms()) { int plot = PlotOf(z.GetPosition()); if (plot >= 0) busy.Add(plot); }
			for (int plot = 0; plot < PlotCount; plot++) if (!busy.Contains(plot)) return plot;
			return -1;
		}

		internal static bool OnPlot(Vector3 at) { return PlotOf(at) >= 0; }

		/// <summary>
		/// Plots stand at y 5000, so anything below 2500 is on the ground and belongs to no plot.
		/// The same 2500 line is used throughout this class.
		/// </summary>
		private static int PlotOf(Vector3 at) {
			if (at.y < 2500f) return -1;
			for (int plot = 0; plot < PlotCount; plot++) {
				Vector3 c = PlotCentre(plot);
				if (new Vector2(at.x - c.x, at.z - c.z).magnitude < PlotReach) return plot;
			}
			return -1;
		}

		/// <summary>Every dungeon copy of every room prefab.</summary>
		private static List<ZDO> Rooms() {
			List<ZDO> found = new List<ZDO>();
			foreach (string prefab in Host.RoomPrefabs) {
				int cursor = 0;
				List<ZDO> block = new List<ZDO>();
				// The call returns true once every ZDO of the prefab has been collected. Until
				// then it keeps appending to block and advancing cursor, so the loop runs until
				// the list is complete.
				while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, block, ref cursor)) { }
				found.AddRange(block);
			}
			return found;
		}

		/// <summary>Whether any player stands on the plot.</summary>
		private static bool Occupied(int plot) {
			Vector3 c = PlotCentre(plot);
			foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
				if (peer.m_refPos.y <= 2500f) continue;
				if (new Vector2(peer.m_refPos.x - c.x, peer.m_refPos.z - c.z).magnitude < PlotReach) return true;
			}

			Player local = Player.m_localPlayer;
			return local != null && PlotOf(local.transform.position) == plot;
		}

		/// <summary>Every ZDO on the plot goes, except players.</summary>
		private static void ClearPlot(int plot) {
			Vector3 c = PlotCentre(plot);
			// Sectors of 64 units: a reach of 300 needs ceil(300 / 64) = 5 sectors around the
			// centre zone.
			int distance = Mathf.CeilToInt(300f / 64f);

			List<ZDO> found = new List<ZDO>();
			ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(c), new SimulationDistance(distance, 0, true), found, null);

			int gone = 0, player = StringExtensionMethods.GetStableHashCode("Player");
			foreach (ZDO z in found) {
				if (z == null || !z.IsValid() || z.GetPrefab() == player) continue;
				Vector3 place = z.GetPosition();
				if (place.y < 2500f || new Vector2(place.x - c.x, place.z - c.z).magnitude > PlotReach) continue;

				// The object is taken over by this session first, so the destroy is done as owner,
				// as in Remove.
				z.SetOwner(ZDOMan.GetSessionID());
				ZDOMan.instance.DestroyZDO(z);
				gone++;
			}

			// Once the plot is cleared, any leftover promise or holder would only keep it busy, so
			// both are dropped.
			promised.Remove(plot);
			holders.Remove(plot);

			Host.Log.LogInfo("IT dung server: plot " + plot + " cleared (" + gone + " object(s)).");
		}

		/// <summary>Runs on the server: clears released plots nobody stands on, frees the plots of players who left, and releases copies that were abandoned.</summary>
		private static void ServerTick() {
			if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

			if (clearAt.Count > 0) {
				foreach (int plot in new List<int>(clearAt.Keys)) {
					if (Time.time < clearAt[plot]) continue;
					// Somebody still stands there, so the check is put off by 10 s instead of
					// clearing under him.
					if (Occupied(plot)) { clearAt[plot] = Time.time + 10f; continue; }

					clearAt.Remove(plot);
					try { ClearPlot(plot); } catch (Exception e) { Host.Log.LogWarning("IT dung server: clearing plot " + plot + " failed: " + e.Message); }
				}
			}

			// A player who simply closed the game would otherwise keep his plot until the next restart.
			if (holders.Count > 0 && Time.time >= nextHolders) {
				nextHolders = Time.time + 2f;
				foreach (KeyValuePair<int, long> h in new List<KeyValuePair<int, long>>(holders)) {
					// The server's own session is skipped because it never appears among the
					// peers. Plots already due for clearing are skipped as well.
					if (h.Value == ZDOMan.GetSessionID() || clearAt.ContainsKey(h.Key)) continue;

					bool present = false;
					foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.m_uid == h.Value) { present = true; break; }
					if (present) continue;

					holders.Remove(h.Key);
					clearAt[h.Key] = Time.time + 20f;
					Host.Log.LogInfo("IT dung server: the player of plot " + h.Key + " has left the game; the plot is cleared in 20 s unless somebody is there.");
				}
			}

			if (Time.time < nextSweep) return;
			// The abandon sweep runs at most once every ArriveTimeout (60 s), because Rooms()
			// walks every room ZDO.
			nextSweep = Time.time + ArriveTimeout;

			long now = ZNet.instance.GetTime().Ticks;
			foreach (ZDO z in Rooms()) {
				int plot = PlotOf(z.GetPosition());
				if (plot < 0 || clearAt.ContainsKey(plot)) continue;

				// A copy without a start time defaults to now, so it never counts as abandoned.
				// AbandonAfter is 2700 s, which is 45 minutes.
				long started = z.GetLong(StartedKey, now);
				if (TimeSpan.FromTicks(now - started).TotalSeconds > AbandonAfter && !Occupied(plot)) clearAt[plot] = Time.time;
			}
		}

		private static float nextSweep;

		private static void Register() {
			ZRoutedRpc rpc = ZRoutedRpc.instance;
			// Handlers are registered once per ZRoutedRpc instance. A new instance after a new
			// login gets them again.
			if (rpc == null || rpc == registeredWith) return;
			registeredWith = rpc;

			rpc.Register<int>(RequestRpc, OnRequest);
			rpc.Register<int, int>(GrantRpc, OnGrant);
			rpc.Register<int>(ReleaseRpc, OnRelease);
		}

		/// <summary>Marks a copy to be taken down a few seconds later.</summary>
		private static void TakeDownLater(string stored) {
			string[] parts = stored.Split(':');
			long user;
			uint id;
			if (parts.Length == 2 && Int64.TryParse(parts[0], out user) && UInt32.TryParse(parts[1], out id))
				doomed.Add(new KeyValuePair<ZDOID, float>(new ZDOID(user, id), Time.time + 3f));
		}

		private static readonly List<KeyValuePair<ZDOID, float>> doomed = new List<KeyValuePair<ZDOID, float>>();

		private static void TakeDown(ZDOID id) {
			if (ZNetScene.instance == null || ZDOMan.instance == null) return;

			GameObject go = ZNetScene.instance.FindInstance(id);
			TemplateRoom room = go != null ? go.GetComponent<TemplateRoom>() : null;
			// A copy that is not loaded here has no scene object, so its ZDO is destroyed
			// directly.
			if (room == null) {
				ZDO zdo = ZDOMan.instance.GetZDO(id);
				if (zdo != null) { zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); }
				return;
			}

			Vector3 centre = room.transform.position;

			// The mobs first, while the copy still stands.
			foreach (MobGroup group in room.GetComponentsInChildren<MobGroup>(true)) group.DestroyMobs();

			room.DestroyContent();

			// Whatever is left on the ground around the copy.
			foreach (ItemDrop g in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) {
				if (g != null && Near(g.transform.position, centre)) Remove(g.GetComponent<ZNetView>());
			}

			foreach (Character character in new List<Character>(Character.GetAllCharacters())) {
				if (character != null && !character.IsPlayer() && Near(character.transform.position, centre)) Remove(character.GetComponent<ZNetView>());
			}

			ZNetView nz = room.GetComponent<ZNetView>();
			if (nz != null && nz.IsValid()) { nz.ClaimOwnership(); ZNetScene.instance.Destroy(room.gameObject); }
		}

		private static bool Near(Vector3 at, Vector3 centre) {
			// The area is 260 across and 80 up or down from the copy, which stays inside the
			// plot's reach of 300.
			return Mathf.Abs(at.y - centre.y) < 80f
				&& new Vector2(at.x - centre.x, at.z - centre.z).magnitude < 260f;
		}

		/// <summary>Removes the mobs, the dropped items and the other creatures around a dungeon copy.</summary>
		internal static void Cleanup(Vector3 centre) {
			if (centre.y < 2500f || ZNetScene.instance == null || ZDOMan.instance == null) return;

			foreach (TemplateRoom room in new List<TemplateRoom>(TemplateRoom.All)) {
				if (room != null && Near(room.transform.position, centre)) foreach (MobGroup group in room.GetComponentsInChildren<MobGroup>(true)) group.DestroyMobs();
			}

			foreach (ItemDrop g in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) {
				if (g != null && Near(g.transform.position, centre)) Remove(g.GetComponent<ZNetView>());
			}

			foreach (Character character in new List<Character>(Character.GetAllCharacters())) {
				if (character != null && !character.IsPlayer() && Near(character.transform.position, centre)) Remove(character.GetComponent<ZNetView>());
			}
		}

		/// <summary>Cleans up around the copy stored under the player's <see cref="RunKey"/>.</summary>
		private static void CleanRunRoom(Player player) {
			if (ZNetScene.instance == null) return;

			string stored;
			if (!player.m_customData.TryGetValue(RunKey, out stored)) return;

			string[] parts = stored.Split(':');
			long user;
			uint id;
			if (parts.Length != 2 || !Int64.TryParse(parts[0], out user) || !UInt32.TryParse(parts[1], out id)) return;

			GameObject go = ZNetScene.instance.FindInstance(new ZDOID(user, id));
			if (go != null) Cleanup(go.transform.position);
		}

		private static void Remove(ZNetView view) {
			if (view == null || !view.IsValid()) return;
			view.ClaimOwnership();
			ZNetScene.instance.Destroy(view.gameObject);
		}

		private static string[] ToStrings(this float[] values) {
			string[] result = new string[values.Length];
			for (int i = 0; i < values.Length; i++) result[i] = values[i].ToString("R", CultureInfo.InvariantCulture);
			return result;
		}

		private sealed class Asking {
			internal Player Player;
			internal string Template;
			internal int Level;
			internal int Id;
			internal float Since;
			internal Vector3 Back;
			internal float BackYaw;
		}

		/// <summary>The minimap is not explored while the player stands on a plot.</summary>
		[HarmonyPatch(typeof(Minimap), "UpdateExplore")]
		internal static class MapPatch {
			/// <summary>
			/// Returning false skips the game's exploring for this frame.
			/// </summary>
			private static bool Prefix(Player player) { return player == null || !DungeonRun.OnPlot(player.transform.position); }
		}
	}
}
