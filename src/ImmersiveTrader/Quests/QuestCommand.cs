using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests;

/// <summary>Console commands for testing quests.
///
///     it quest list
///     it quest status                 every running quest's step and target, and where the player stands
///     it quest open &lt;trader&gt;           the trader's quest page
///     it quest step                   advance the tracked quest one objective (solo)
///     it quest complete &lt;quest&gt;        finish one outright (solo)
///     it quest reset [quest]          start over (and remove whatever it had put in the world)
///     it quest caravan                Grelka Q3 back to the search for the caravan
///     it quest scenery &lt;kind|all|clear&gt; the quest look of an object, shown in front of the player
///     it dumpui                       every piece of the skin's UI on the current screen
///     it dumpprefabs [filter]         what the game has, with each mesh's size, written to a file (filter matches the name)</summary>
internal static class QuestCommand
{
    /// <summary>
    /// One line so it fits the console's help listing; the caravan note says what that subcommand
    /// keeps.
    /// </summary>
    internal const string Help
        = "it quest list | status | open <trader> | step | complete <quest> | reset [quest] | caravan   (Grelka Q3 back to the search for the caravan, the towers kept) | scenery <all|look|clear> | dumpui | dumpprefabs [filter]   (e.g. it quest reset midka_q2)";

    /// <summary>
    /// What the last 'scenery' command built, so the next one (or 'clear') can destroy it before
    /// building again.
    /// </summary>
    private static readonly List<GameObject> shownScenery = new List<GameObject>();

    /// <summary>A quest from what was typed, which may be only part of its name.</summary>
    private static QuestDef Find(string key, Terminal context)
    {
        List<QuestDef> all = QuestCatalog.All;

        // An exact id wins even when it is also the start of other ids, so a full id is never
        // ambiguous.
        QuestDef exact = all.FirstOrDefault(q => q.Id == key);
        if (exact != null)
            return exact;

        // Prefix match ignores case; the exact match above does not.
        List<QuestDef> partial = all.Where(q => q.Id.StartsWith(key, StringComparison.OrdinalIgnoreCase)).ToList();
        if (partial.Count == 1)
            return partial[0];

        // Null tells the caller the message is already printed, so callers only return.
        context.AddString(partial.Count == 0
            ? "No quest matches '" + key + "'."
            : "'" + key + "' is ambiguous: " + string.Join(", ", partial.Select(q => q.Id)));
        return null;
    }

    /// <summary>Teleport the player to the quest's target.</summary>
    internal static void Goto(string key, Terminal context)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            context.AddString("Enter a world first.");
            return;
        }

        if (key.Length == 0)
        {
            context.AddString("Usage: it goto quest <quest>   (ids: it check quest)");
            return;
        }

        QuestDef quest = Find(key, context);
        if (quest == null)
            return;

        Vector2? at = QuestProgress.Vec(quest, "t");
        if (!at.HasValue)
        {
            context.AddString("This quest has no target yet (accept it and wait for the location search).");
            return;
        }

        // Two metres above the generated height so the player lands on the ground, not in it;
        // without a generator 60 is used.
        float ground = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetHeight(at.Value.x, at.Value.y) + 2f
            : 60f;
        // The height never goes below 31, so a target out at sea still puts the player above the
        // water line.
        player.TeleportTo(new Vector3(at.Value.x, Mathf.Max(ground, 31f), at.Value.y), player.transform.rotation, true);
        context.AddString("Teleporting to the target of " + quest.Id + " (" + at.Value.x.ToString("F0")
                          + ", " + at.Value.y.ToString("F0") + ").");
    }

    internal static void Run(string[] args, Terminal context)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            context.AddString("Enter a world first.");
            return;
        }

        // With no arguments the command lists quests.
        string sub = args.Length > 0 ? args[0] : "list";
        switch (sub)
        {
            case "list":
                foreach (QuestDef q in QuestCatalog.All)
                    context.AddString(q.Id + " [" + q.TraderId + "] " + QuestProgress.GetState(q)
                                      + (QuestProgress.GetState(q) == QuestState.Active ? " step " + QuestProgress.Step(q) : ""));
                break;

            case "open":
                // With no name the trader page opened is midka's; the same string is passed as
                // both arguments.
                string name = args.Length > 1 ? args[1] : "midka";
                QuestWindow.Open(name, name, null, null);
                break;

            case "step":
                QuestDef tracked = QuestProgress.Tracked();
                if (tracked == null)
                {
                    context.AddString("No tracked quest.");
                    break;
                }
                QuestProgress.Advance(tracked);
                break;

            case "complete":
                string key = args.Length > 1 ? args[1] : null;
                // A typed key that matches nothing has already been reported by Find, so only a
                // missing key prints usage here.
                QuestDef toComplete = key != null ? Find(key, context) : null;
                if (toComplete == null)
                {
                    if (key == null) context.AddString("it quest complete <quest>");
                    break;
                }
                QuestProgress.Complete(toComplete);
                break;

            case "reset":
                if (args.Length > 1)
                {
                    QuestDef resetOne = Find(args[1], context);
                    if (resetOne == null)
                        break;
                    // Despawn before Reset, while the quest's saved positions still say where its
                    // objects are.
                    int removed = QuestObjectives.DespawnAll(resetOne);
                    QuestProgress.Reset(resetOne);
                    context.AddString("Reset " + resetOne.Id + " (" + removed + " quest object(s) removed). Talk to the trader to take it again.");
                    break;
                }

                // Objects of every quest are removed before all progress is dropped, for the same
                // reason.
                int removedAll = 0;
                foreach (QuestDef q in QuestCatalog.All)
                    removedAll += QuestObjectives.DespawnAll(q);
                QuestProgress.ResetAll();
                context.AddString("All quest progress reset (" + removedAll + " quest object(s) removed).");
                break;

            case "scenery":
                // Old pieces go first, even for 'clear', so showing never stacks on what was shown
                // before.
                foreach (GameObject old in shownScenery)
                    if (old) UnityEngine.Object.Destroy(old);
                shownScenery.Clear();

                // Later words are joined so kinds with a space, like "bait spot", can be typed.
                string shown = args.Length > 1 ? string.Join(" ", args.Skip(1)) : "all";
                if (shown == "clear")
                    break;
                string[] kinds = shown == "all"
                    ? new[] { "paws", "pawsglow", "dug", "satchel", "sign", "hide", "toy", "camp", "home",
                              "figurine", "stag", "deer", "bait spot", "carcass", "tombstone",
                              "banner", "tablet", "stash", "note", "refuse", "diarystone", "tarbook", "stove",
                              "tyrronbanner" }
                    : new[] { shown };
                for (int i = 0; i < kinds.Length; i++)
                {
                    // A grid five wide, seven metres apart: index 7 is row 1, column 2, so 13 m
                    // ahead and on the centre line.
                    Vector3 at = player.transform.position + player.transform.forward * (6f + i / 5 * 7f)
                                 + player.transform.right * ((i % 5 - 2) * 7f);
                    // A single look stands 5 m straight ahead instead of at grid slot 0, which
                    // would be 14 m to the left.
                    if (kinds.Length == 1)
                        at = player.transform.position + player.transform.forward * 5f;
                    // Set onto the ground so the piece neither floats nor sinks; without a zone
                    // system the player's height is kept.
                    at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
                    shownScenery.Add(QuestVisuals.Build(kinds[i], at));
                }
                context.AddString("Showing " + kinds.Length + " scenery look(s); 'it quest scenery clear' removes them.");
                break;

            case "caravan":
                context.AddString(QuestSites.BackToCaravan());
                break;

            case "status":
                Vector3 here = player.transform.position;
                foreach (QuestDef q in QuestCatalog.All)
                {
                    if (QuestProgress.GetState(q) != QuestState.Active)
                        continue;
                    int step = QuestProgress.Step(q);
                    Vector2? target = QuestProgress.Vec(q, "t");
                    string targetText = target.HasValue
                        ? ", target " + target.Value.x.ToString("F0") + " " + target.Value.y.ToString("F0") + " ("
                          + QuestObjectives.Flat(new Vector3(target.Value.x, 0f, target.Value.y), here).ToString("F0") + " m away)"
                        : ", no target yet";

                    // The step's text only while the step is within the list; a step past the last
                    // objective prints "-".
                    string stepLine = Tr.F("{0}: step {1}/{2} \"{3}\"{4}, player {5}{6}",
                        q.Id, step, q.Objectives.Count,
                        step < q.Objectives.Count ? q.Objectives[step].Text : "-", targetText,
                        here.ToString("F0"), player.InInterior() ? " (inside)" : "");
                    context.AddString(stepLine);
                    Plugin.Instance.LoggerGarden("Quest status: " + stepLine);

                    // Each saved variable that resolves to a world position is listed with its
                    // distance from the player and the target.
                    foreach (string pos in QuestProgress.VarNames(q))
                    {
                        Vector3? place = QuestObjectives.PositionOf(q, pos);
                        if (!place.HasValue)
                            continue;
                        // This one is the full 3D distance, while the target distances use
                        // QuestObjectives.Flat.
                        float flat = (place.Value - here).magnitude;

                        string line = Tr.F("   {0} at {1}{2}, {3} m from you", pos, place.Value.ToString("F0"),
                            target.HasValue ? ", " + QuestObjectives.Flat(place.Value, new Vector3(target.Value.x, 0f, target.Value.y)).ToString("F0") + " m from the target" : "",
                            flat.ToString("F0"));
                        context.AddString(line);
                        Plugin.Instance.LoggerGarden("Quest status: " + line);
                    }
                }
                // Checked after the loop so the line shows only when no quest printed a status.
                bool idle = true;
                foreach (QuestDef q in QuestCatalog.All)
                    idle &= QuestProgress.GetState(q) != QuestState.Active;
                if (idle)
                    context.AddString("No quest is running.");
                break;

            case "dumpui":
                QuestSkin.Dump(context);
                break;

            case "dumpprefabs":
                ZNetScene scene = ZNetScene.instance;
                if (scene == null)
                {
                    context.AddString("No world loaded.");
                    break;
                }

                // An optional second word narrows it to the prefabs whose name contains it.
                string pattern = args.Length > 1 ? args[1] : null;

                var lines = new List<string>();
                // Sorted by name so two dumps can be compared line by line.
                foreach (GameObject prefab in scene.m_prefabs.OrderBy(x => x.name))
                {
                    if (pattern != null
                        && prefab.name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
                    var meshes = prefab.GetComponentsInChildren<MeshFilter>(true);
                    // Null components are skipped; Transform and ZNetView are left out because
                    // they are on the prefabs in general.
                    string components = string.Join(",", prefab.GetComponents<Component>()
                        .Where(c => c != null).Select(c => c.GetType().Name)
                        .Where(n => n != "Transform" && n != "ZNetView"));

                    // Size of the union of all renderer bounds, inactive children included; with
                    // no renderer it reads 0x0x0.
                    Vector3 size = renderers.Length > 0
                        ? renderers.Select(r => r.bounds).Aggregate((a, b) => { a.Encapsulate(b); return a; }).size
                        : Vector3.zero;
                    // At most six distinct mesh names, with an empty name for a filter without a
                    // mesh.
                    lines.Add(prefab.name + " | " + components
                              + " | meshes=" + meshes.Length
                              + " | size=" + size.x.ToString("F1") + "x" + size.y.ToString("F1") + "x" + size.z.ToString("F1")
                              + " | " + string.Join(";", meshes.Select(m => m.sharedMesh ? m.sharedMesh.name : "")
                                                                .Distinct().Take(6)));
                }

                // The world's own places too, each with its biome.
                ZoneSystem zones = ZoneSystem.instance;
                // Locations are appended even when none exist; a missing zone system yields no
                // location lines.
                IEnumerable<string> locations = zones?.m_locations?
                    .Select(l => Tr.F("LOCATION {0} | {1}", l.m_prefabName, l.m_biome)) ?? new string[0];
                string path = Path.Combine(Paths.BepInExRootPath, "it_prefabs.txt");
                // The file is overwritten on every dump.
                File.WriteAllLines(path, lines.Concat(locations));
                context.AddString("Wrote " + lines.Count + " prefabs and locations to " + path);
                break;

            default:
                context.AddString(Help);
                break;
        }
    }
}

/// <summary>Something in the world the quest can be done with: Midka's paws, the dug earth, Valda's satchel.
/// The game reaches it through its own hover and <c>Interactable.Interact</c>. As a fallback, <see cref="Update"/>
/// watches for an [E] press meant for it that the game never passed on, and then does the task itself.</summary>
internal sealed class QuestInteract : MonoBehaviour, Hoverable, Interactable
{
    internal string Title;
    internal string Prompt;
    internal Func<Player, bool> Action;

    private const float Reach = 3f;
    private const float Facing = 30f;
    private static readonly System.Reflection.MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
    private float asked = -1f;
    private float pressed = -1f;

    public string GetHoverText() => Localization.instance.Localize(Title + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Prompt);
    public string GetHoverName() => Title;
    public float GetHoverOffset() => 0.8f;

    /// <summary>How the game asks for it; the fallback in Update covers presses that never arrive here.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key does nothing; only a player can use it, and with no action it declines.
        if (hold || !(user is Player player) || Action == null)
            return false;
        // Noted so Update knows the game delivered this press and must not run the action a second
        // time.
        asked = Time.time;
        return Action(player);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void Start() => QuestMarkers.ForInteract(this);

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || Action == null)
            return;
        float dist = Utils.DistanceXZ(player.transform.position, transform.position);
        // Beyond 3 m across or 4 m up or down, any half-seen press is forgotten.
        if (dist > Reach || Mathf.Abs(player.transform.position.y - transform.position.y) > 4f)
        {
            pressed = -1f;
            return;
        }
        if (pressed < 0f)
        {
            if (Meant(player))
                pressed = Time.time;
            return;
        }
        // Let the game get there first: its own ask is what ends this. 0.3 s is longer than any frame.
        if (Time.time - pressed < 0.3f)
            return;
        // A 0.05 s slack counts an ask stamped just before the press was seen as this press's.
        bool asked = this.asked >= pressed - 0.05f;
        pressed = -1f;
        if (asked)
            return;
        Plugin.Instance.LoggerGarden("Quest thing '" + Title + "': [E] was pressed " + dist.ToString("F1")
            + " m from it and the game never asked it; the thing does its task by itself.");
        QuestTrouble.KeyTaken(Title);
        // Stamped here too so a press still being watched is not taken as missed again.
        this.asked = Time.time;
        Action(player);
    }

    /// <summary>Whether a press of [E] is this thing's: the hover is the object or a child of it, or there is
    /// no hover and the player is facing it.</summary>
    private bool Meant(Player player)
    {
        // Also not while the radial menu is up or just after a window closed, when [E] belongs to
        // that window.
        if (!(ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) || Hud.InRadial() || !QuestKey.Clear)
            return false;
        try
        {
            // A player who is not taking input, such as one in a menu, makes no press; if the call
            // fails the check is skipped.
            if (TakeInput != null && !(bool)TakeInput.Invoke(player, null))
                return false;
        }
        catch (Exception)
        {
        }
        GameObject hover = player.GetHoverObject();
        // With a hover, only a hover on this object or its children counts.
        if (hover)
            return hover == gameObject || hover.transform.IsChildOf(transform);
        Camera cam = Utils.GetMainCamera();
        // With neither hover nor camera the press counts for any thing in reach.
        if (!cam)
            return true;
        Vector3 to = transform.position - cam.transform.position;
        // Within 30 degrees of the camera's view, or the camera practically on top of it.
        return to.sqrMagnitude < 0.01f || Vector3.Angle(cam.transform.forward, to) <= Facing;
    }

    private void OnDestroy() => QuestMarkers.Released(this);
}

/// <summary>Removes a quest thing once what it stood on has been gone for ten seconds, so it can be laid anew.
/// Judged by what stands under it rather than by its place.</summary>
internal sealed class QuestLaid : MonoBehaviour
{
    private float next;
    private float goneSince = -1f;

    private void Update()
    {
        if (Time.time < next)
            return;
        // Checked four times a second, not every frame.
        next = Time.time + 0.25f;

        if (QuestSites.Supported(transform.position))
        {
            goneSince = -1f;
            return;
        }

        // Gone for good, not for the instant a generator stage had not run yet.
        if (goneSince < 0f)
        {
            // The first unsupported check only starts the clock; support coming back resets it.
            goneSince = Time.time;
            return;
        }
        if (Time.time - goneSince < 10f)
            return;

        Plugin.Instance.LoggerGarden("Quest thing " + name + ": what it stood on at " + transform.position.ToString("F1") + " is gone, it is laid anew.");
        Destroy(gameObject);
    }
}

/// <summary>A scenery piece a player can smash: every hit takes at least 5 health, and at zero it breaks.</summary>
internal sealed class QuestBreakable : MonoBehaviour, IDestructible, Hoverable
{
    internal string Title;
    internal float Health = 60f;
    internal System.Action Broken;
    private bool done;

    public string GetHoverText() => Tr.F("{0}\n<color=orange>Smash it</color>", Title);
    public string GetHoverName() => Title;
    public float GetHoverOffset() => 1.2f;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (done || hit == null)
            return;
        // Only a player's hit counts.
        if (!(hit.GetAttacker() is Player))
            return;
        // Every hit takes at least 5, so a 60-health piece breaks in at most 12 hits.
        Health -= Mathf.Max(hit.GetTotalDamage(), 5f);

        GameObject puff = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_SawDust") : null;
        if (puff)
            Instantiate(puff, hit.m_point, Quaternion.identity);

        if (Health > 0f)
            return;
        // Set before the callback so later hits never break it twice.
        done = true;
        Broken?.Invoke();
    }
}
