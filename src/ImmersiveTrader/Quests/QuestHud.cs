using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using ImmersiveTrader.Models;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests
{
    // The quest tracker under the minimap (Quests tab sizing).
    // Built onto the custom GUI canvas; position from config offsets.
    internal static class QuestHud
    {
        private static GameObject root;
        private static RectTransform rect;
        private const float GiverH = 28f, GiverSide = 26f;
        private static Part questPart, taskPart, contractPart;
        // Three parts (quest lines, task list, auto contracts), stacked
        // one under the other. Sized at the Quests window's scale.
        private const float HudWidth = 340f, IconSide = 38f, HeadH = 34f,
            LineW = 260f, LineThick = 3f, BodyTop = 45f;
        private const float EntryGap = 6f, PartGap = 10f;
        private const string HiddenKey = "it.hud.hidden.";

        private static readonly Dictionary<string, Sprite> emblems =
            new Dictionary<string, Sprite>();

        /// <summary>One part of the tracker: an icon and heading row, a rule, then one
        ///  text per entry. Laid out below the previous part.</summary>
        private sealed class Part
        {
            public RectTransform Box;
            public readonly List<Text> Entries = new List<Text>();
            public readonly List<Giver> Givers = new List<Giver>();
        }

        private sealed class Giver
        {
            public RectTransform Box;
            public Image Emblem;
            public Text Name;
        }

        internal static void Bind(ConfigFile cfg)
        {
            offsetX = cfg.Bind("Visual", "HUD Position - HudOffsetX", -30f,
                new ConfigDescription(
                "Horizontal adjustment of the quest objective tracker. The tracker sits under the " +
                "minimap wherever the minimap is (other interface mods move and resize it); the default " +
                "-30 means no adjustment, other values move it sideways from there.",
                null, ConfigLayout.Attr(50, false)));
            offsetY = cfg.Bind("Visual", "HUD Position - HudOffsetY", -290f,
                new ConfigDescription(
                "Vertical adjustment of the quest objective tracker (negative is down). The tracker " +
                "sits under the minimap wherever the minimap is; the default -290 means no adjustment, other " +
                "values move it up or down from there. Without a minimap on screen these two values are the " +
                "distance from the top-right corner.",
                null, ConfigLayout.Attr(49, false)));
        }

        private static ConfigEntry<float> offsetX, offsetY;

        private static void Ensure()
        {
            // Builds only once, and only after the custom GUI canvas exists; until then every Show
            // returns without drawing.
            if (root || GUIManager.CustomGUIBack == null) return;
            Vector2 pivot = new Vector2(1f, 1f);
            RectTransform rt = QuestUi.Rect("IT_QuestHud",
                GUIManager.CustomGUIBack.transform, pivot, pivot,
                new Vector2(offsetX.Value, offsetY.Value), new Vector2(HudWidth, LineW));
            root = rt.gameObject;
            rect = rt;

            questPart = NewPart("Quest", Tr.T("Quest"), QuestWindow.QuestTabIcon());
            taskPart = NewPart("Tasks", Tr.T("Tasks"), QuestWindow.TabIcon("TabHunting"));
            contractPart = NewPart("Contracts", Tr.T("Contracts"), QuestWindow.TabIcon("TabContracts"));
        }

        /// <summary>Builds one part: icon and heading in orange, a rule, and the
        ///  free space where its lines go.</summary>
        private static Part NewPart(string name, string heading, Sprite picture)
        {
            Vector2 pivot = new Vector2(0f, 1f);
            RectTransform box = QuestUi.Rect(name, rect, pivot, pivot,
                Vector2.zero, new Vector2(HudWidth, BodyTop));

            // Badge first, outside the window's left edge, top aligned with
            // its title. Absent when the part has no picture.
            float indent = 0f;
            if (picture)
            {
                Image badge = QuestUi.Box("Icon", box, pivot, pivot,
                    new Vector2(-5f, 2f), new Vector2(IconSide, IconSide), QuestUi.Orange);
                badge.sprite = picture;
                badge.preserveAspect = true;
                badge.raycastTarget = false;
                Outline ioutline = badge.gameObject.AddComponent<Outline>();
                ioutline.effectColor = Color.black;
                ioutline.effectDistance = new Vector2(1f, -1f);
                indent = IconSide - 2f;
            }
            Text caption = QuestUi.Label("Heading", box, pivot, pivot,
                new Vector2(indent, 0f), new Vector2(HudWidth - indent, HeadH),
                23, QuestUi.Orange, TextAnchor.MiddleLeft);
            caption.verticalOverflow = VerticalWrapMode.Overflow;
            caption.text = heading;
            QuestUi.Box("Line", box, pivot, pivot, new Vector2(0f, -(BodyTop - 8f)),
                new Vector2(LineW, LineThick), QuestUi.Orange).raycastTarget = false;
            box.gameObject.SetActive(false);
            return new Part { Box = box };
        }

        /// <summary>The body shows the rows that belong together: a shipwright
        ///  sits over their group, and rows from different traders show theirs.</summary>
        private static float Fill(Part part, List<(string Item1, string Item2)> entries, float y)
        {
            part.Box.gameObject.SetActive(entries.Count > 0);
            if (entries.Count == 0) return y;
            part.Box.anchoredPosition = new Vector2(0f, -y);
            Vector2 pivot = new Vector2(0f, 1f);
            float at = BodyTop;
            // OrderBy is a stable sort, so rows of one trader keep their given order, and
            // null-trader rows (quests) sort first because TraderOrder gives them 0.
            var rows = entries.OrderBy(e => TraderOrder(e.Item1)).ToList();
            string lastTrader = null;
            int giver = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                // A giver heading starts each new run of one trader; rows with no trader never get
                // one, so quest lines come with no heading.
                if (rows[i].Item1 != null && rows[i].Item1 != lastTrader)
                {
                    // A small extra gap separates one trader's group from the rows above it, but
                    // not above the very first row.
                    if (i > 0) at += 4f;
                    lastTrader = rows[i].Item1;
                    // Text and giver objects are pooled per part and reused across frames; a new
                    // one is built only when this frame needs more than ever before.
                    if (giver == part.Givers.Count) part.Givers.Add(NewGiver(part.Box));
                    ShowGiver(part.Givers[giver++], lastTrader, at);
                    at += GiverH;
                }
                if (i == part.Entries.Count)
                {
                    Text line = QuestUi.Label("Entry", part.Box, pivot, pivot, Vector2.zero,
                        new Vector2(HudWidth, 20f), 17, QuestUi.HudBeige, TextAnchor.UpperLeft);
                    line.verticalOverflow = VerticalWrapMode.Overflow;
                    part.Entries.Add(line);
                }
                Text row = part.Entries[i];
                row.gameObject.SetActive(true);
                // Trailing newlines are trimmed so preferredHeight does not count an empty last
                // line.
                row.text = rows[i].Item2.TrimEnd('\n');
                float h = row.preferredHeight;
                row.rectTransform.sizeDelta = new Vector2(HudWidth, h);
                row.rectTransform.anchoredPosition = new Vector2(0f, -at);
                // The entry gap goes only between rows, so the part's height ends at its last
                // row's text.
                at += h + (i + 1 < rows.Count ? EntryGap : 0f);
            }
            // Pooled rows and givers beyond this frame's count are hidden rather than destroyed.
            for (int i = rows.Count; i < part.Entries.Count; i++)
                part.Entries[i].gameObject.SetActive(false);
            for (int g = giver; g < part.Givers.Count; g++)
                part.Givers[g].Box.gameObject.SetActive(false);
            part.Box.sizeDelta = new Vector2(HudWidth, at);
            // Returns where the next part starts; an empty part returns y unchanged, so it takes
            // no space and no gap.
            return y + at + PartGap;
        }

        /// <summary>Registry order, so the shipwrights run oldest to newest; any
        ///  other group follows them.</summary>
        private static int TraderOrder(string id)
        {
            if (id == null) return 0;
            int i = 0;
            foreach (TraderDefinition def in TraderRegistry.Traders)
            {
                if (def.Id == id) return i;
                i++;
            }
            // An unknown trader id sorts after every registered one, all such ids sharing the same
            // rank.
            return i;
        }

        private static Giver NewGiver(RectTransform box)
        {
            Vector2 pivot = new Vector2(0f, 1f);
            RectTransform row = QuestUi.Rect("Giver", box, pivot, pivot,
                Vector2.zero, new Vector2(HudWidth, GiverH));
            Image mark = QuestUi.Box("Emblem", row, pivot, pivot, new Vector2(0f, -1f),
                new Vector2(GiverSide, GiverSide), Color.white);
            mark.preserveAspect = true;
            mark.raycastTarget = false;
            Outline moutline = mark.gameObject.AddComponent<Outline>();
            moutline.effectColor = Color.black;
            moutline.effectDistance = new Vector2(1f, -1f);
            Text name = QuestUi.Label("Name", row, pivot, pivot, new Vector2(30f, 0f),
                new Vector2(HudWidth - 30f, GiverH), 18, QuestUi.Orange, TextAnchor.MiddleLeft);
            name.verticalOverflow = VerticalWrapMode.Overflow;
            return new Giver { Box = row, Emblem = mark, Name = name };
        }

        private static void ShowGiver(Giver g, string id, float at)
        {
            g.Box.gameObject.SetActive(true);
            g.Box.anchoredPosition = new Vector2(0f, -at);
            TraderDefinition def = TraderRegistry.Traders.FirstOrDefault(t => t.Id == id);
            g.Name.text = def != null ? Tr.T(def.Name) : id;
            // A trader not in the registry gets tier -1, which yields no emblem, and the name then
            // moves left into the emblem's place.
            Sprite emblem = Emblem(def != null ? def.BiomeTier : -1);
            g.Emblem.sprite = emblem;
            g.Emblem.enabled = emblem != null;
            g.Name.rectTransform.anchoredPosition =
                new Vector2(emblem != null ? 30f : 0f, 0f);
        }

        private static Sprite Emblem(int tier)
        {
            // Tiers outside the biome list have no emblem; this covers the -1 used for unknown
            // traders.
            if (tier < 0 || tier >= ShipUpgrades.Biomes.Length) return null;
            string biome = ShipUpgrades.Biomes[tier];
            // The cache is refreshed when a sprite has been destroyed, since Unity objects compare
            // as false after destruction.
            if (!emblems.TryGetValue(biome, out Sprite sprite) || !sprite)
                emblems[biome] = sprite = EmbeddedAssets.LoadSprite(
                    "ImmersiveTrader.Assets.ShipEmblems." + biome + ".png", "IT_HudEmblem_" + biome,
                    wrap: TextureWrapMode.Clamp);
            return sprite;
        }
        /// <summary>Whether this player has parked this row.</summary>
        internal static bool Hidden(Player player, string key)
        {
            // Hidden state lives in the player's custom data under a prefixed key, so it is kept
            // per character; only the key's presence matters, not its value.
            return player && player.m_customData.ContainsKey(HiddenKey + key);
        }

        internal static void ToggleHidden(Player player, string key)
        {
            if (!player) return;
            // Remove returns false when the key was absent, so one call flips the state either
            // way.
            if (!player.m_customData.Remove(HiddenKey + key))
                player.m_customData[HiddenKey + key] = "1";
        }

        /// <summary>Identity of a contract: its authority token, or for scrolls
        ///  predating it the same derived key the server stored, so the row can
        ///  park either kind.</summary>
        internal static string TaskKey(ItemDrop.ItemData scroll)
        {
            string token = ContractMetadata.GetAuthorityToken(scroll);
            if (!string.IsNullOrEmpty(token)) return token;
            ContractMetadata.TryRead(scroll, out string legacyId, out string legacyTrader, out _);
            ContractMetadata.TryGetIssuedAt(scroll, out double legacyIssuedAt);
            // The "R" format with the invariant culture keeps the issue time round-trippable and
            // identical on every locale, so the key matches across machines and sessions.
            return legacyId + "|" + legacyTrader + "|"
                + legacyIssuedAt.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static ItemDrop.ItemData TaskScroll(Player player, TraderActivityDefinition task)
        {
            // A task is matched on both its id and its trader, as ids can repeat between traders;
            // with several matching scrolls the first in inventory order wins.
            return HeldTasks(player).Where(x => x.task.Id == task.Id && x.task.TraderId == task.TraderId)
                .Select(x => x.scroll).FirstOrDefault();
        }

        private static IEnumerable<(TraderActivityDefinition task, ItemDrop.ItemData scroll, int count)> HeldTasks(Player player)
        {
            foreach (ItemDrop.ItemData scroll in player.GetInventory().GetAllItems())
            {
                // Only scrolls that read as contracts and belong to this player count; a scroll
                // whose id and trader no longer match a registered activity is skipped.
                if (!ContractMetadata.TryRead(scroll, out string id, out string trader, out int count)
                    || !ItemOwnership.IsContractOwner(scroll, player)) continue;
                TraderActivityDefinition task = TraderActivityRegistry.Activities.FirstOrDefault(
                    x => x.Id == id && x.TraderId == trader);
                if (task != null) yield return (task, scroll, count);
            }
        }

        internal static bool Anything(Player player)
        {
            return player && (SeaContracts.Held(player).Any(o => !Hidden(player, o.Key(player)))
                || HeldTasks(player).Any(x => !Hidden(player, TaskKey(x.scroll))));
        }

        /// <summary>Under one green summary per task that holds every part,
        ///  each part keeps its own list.</summary>
        private static List<(string, string)> TaskEntries(Player player)
        {
            var entries = new List<(string, string)>();
            if (!player) return entries;
            string green = "<color=#" + QuestUi.Hex(QuestUi.HudGreen) + ">";
            foreach (var held in HeldTasks(player))
            {
                TraderActivityDefinition task = held.task;
                ItemDrop.ItemData scroll = held.scroll;
                int have = held.count;
                if (Hidden(player, TaskKey(scroll))) continue;
                var sb = new StringBuilder();
                void Count(string what, int done, int need)
                {
                    // Progress is capped at the need, so extra items never show as 5/3.
                    done = Mathf.Min(done, need);
                    sb.Append(done >= need ? green : "")
                      .Append("- ").Append(what).Append(' ').Append(done).Append('/').Append(need)
                      .Append(done >= need ? "</color>" : "").Append('\n');
                }
                sb.Append("<size=19><b><color=#").Append(QuestUi.Hex(QuestUi.HudGold)).Append('>')
                  .Append(task.Title).Append("</color></b></size>\n");
                if (ContractTargets.IsComposite(task.TargetPrefab))
                {
                    IReadOnlyList<ContractTargets.Part> parts = ContractTargets.Parts(task.TargetPrefab);
                    // Composite targets keep per-part progress in the scroll's context, one count
                    // per part, in the same order as Parts.
                    int[] build = ContractTargets.ReadPartProgress(ContractMetadata.GetContext(scroll), parts.Count);
                    for (int i = 0; i < parts.Count; i++)
                        Count(ContractTargetNames.DisplayName(parts[i].Prefabs[0]), build[i], parts[i].Count);
                }
                else
                {
                    Count(ContractTargetNames.DisplayName(task.TargetPrefab), have,
                        ContractMetadata.GetRequiredAmount(scroll, task.RequiredAmount));
                }
                entries.Add((task.TraderId, sb.ToString()));
            }
            return entries;
        }

        internal static void Hide()
        {
            if (root) root.SetActive(false);
        }

        private static void Place()
        {
            if (!rect) return;
            // Size follows the Quests window's setting.
            rect.localScale = Vector3.one * QuestUi.Scale();
            var map = rect.parent as RectTransform;
            RawImage minimap = Minimap.instance != null ? Minimap.instance.m_mapImageSmall : null;
            // Sit under the small minimap when it shows. Measured rather than summed from its
            // settings, so another mod resizing or anchoring it elsewhere is followed, not
            // overlapped. X is the right edge plus the configured sideways trim; Y is the
            // minimap's bottom edge plus the padding, everything through the tuning offsets.
            // Without a minimap the offsets stay the absolute position, from the top-right corner.
            if (map && minimap && minimap.gameObject.activeInHierarchy && map.rect.height > 1f)
            {
                try
                {
                    Vector3[] corners = new Vector3[4];
                    minimap.rectTransform.GetWorldCorners(corners); // 0 BL, 1 TL, 2 TR, 3 BR
                    Canvas mc = minimap.GetComponentInParent<Canvas>();
                    Camera mcam = mc && mc.renderMode != RenderMode.ScreenSpaceOverlay
                        ? mc.worldCamera : null;
                    Canvas mapCanvas = map.GetComponentInParent<Canvas>();
                    Camera camera = mapCanvas && mapCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                        ? mapCanvas.worldCamera : null;
                    // Corner 3 is the bottom-right of the minimap image; converting through screen
                    // space lets the minimap and the tracker sit on different canvases or cameras,
                    // with a null camera for overlay canvases.
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(mcam, corners[3]);
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(map, screen, camera, out Vector2 local))
                    {
                        // The configured offset is stored with its default baked in (-30, -290),
                        // so adding 30 and 290 turns the default into zero trim; only a changed
                        // value moves the tracker from its spot under the minimap.
                        float x = local.x - map.rect.xMax + (offsetX.Value + 30f);
                        // The extra 16 units put a gap between the minimap's bottom edge and the
                        // tracker's top.
                        float y = local.y - map.rect.yMax - 16f + (offsetY.Value + 290f);
                        // The measured spot is used only if it lands inside the upper 70% of the
                        // canvas and below its top edge; anything else, such as a minimap hidden
                        // offscreen or a layout not yet settled, falls back to the plain offsets.
                        if (y < 0f && y > -map.rect.height * 0.7f)
                        {
                            rect.anchoredPosition = new Vector2(x, y);
                            return;
                        }
                    }
                }
                catch (Exception) { /* layout not measurable this frame; fall through */ }
            }
            rect.anchoredPosition = new Vector2(offsetX.Value, offsetY.Value);
        }

        internal static void Show(IList<QuestDef> quests, Vector3? playerPos)
        {
            Ensure();
            if (!root) return;
            root.SetActive(true);
            Place();

            // Quest lines carry no trader, so no giver mark leads them.
            var quest = new List<(string, string)>();
            foreach (QuestDef def in quests)
            {
                var text = new StringBuilder();
                AppendQuest(text, def, playerPos);
                quest.Add((null, text.ToString()));
            }

            // The parts are filled in order (quests, tasks, contracts), each starting where the
            // last ended, so empty parts collapse.
            float y = Fill(questPart, quest, 0f);
            y = Fill(taskPart, TaskEntries(Player.m_localPlayer), y);
            Fill(contractPart, SeaContracts.HudEntries(Player.m_localPlayer, playerPos), y);
        }

        /// <summary>One objective line. With inline is the right panel's text. The expanded HUD
        ///  prints the line and its substeps on their own lines, so it must leave the substeps out,
        ///  or they show up twice and in two different forms.</summary>
        internal static string Line(QuestDef q, int i, Vector3? playerPos, bool inline = true)
        {
            ObjectiveDef o = q.Objectives[i];
            var sb = new StringBuilder(QuestObjectives.TextOf(q, i));
            sb.Append(QuestObjectives.Suffix(q, i, playerPos));
            Vector3? pos = QuestProgress.Target(q, i);
            // While the player is in a cave, point at the marker that is actually in there:
            // the interior site, unless the step asks for more than one.
            if (o.InDungeon && Player.m_localPlayer && Player.m_localPlayer.InInterior())
                pos = o.Count <= 1 ? QuestSites.InteriorSite(Player.m_localPlayer, q, false) : (Vector3?)null;
            // Entering a dungeon: no bearing once inside; otherwise point at its entrance.
            if (o.Kind == ObjectiveKind.EnterDungeon)
            {
                // The dungeon position recorded under "d" is preferred, with "t" as the fallback;
                // stored positions are 2D (x, z), so the height comes from the ground.
                Vector2? dungeonEntrance = QuestProgress.Vec(q, "d") ?? QuestProgress.Vec(q, "t");
                pos = Player.m_localPlayer != null && Player.m_localPlayer.InInterior()
                    ? (Vector3?)null
                    : dungeonEntrance is Vector2 p && ZoneSystem.instance != null
                        ? new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(new Vector3(p.x, 0, p.y)), p.y)
                        : (Vector3?)null;
            }
            // Picking up a find indoors: the site is not the location.
            if (o.Kind == ObjectiveKind.Pickup && Player.m_localPlayer && Player.m_localPlayer.InInterior())
                pos = null;
            // This quest's pickup points at the recorded body position, and only while outdoors.
            if (o.Kind == ObjectiveKind.Pickup && q.Id == "midka_q2_miki"
                && Player.m_localPlayer && !Player.m_localPlayer.InInterior() && ZoneSystem.instance != null)
            {
                Vector2? body = QuestProgress.Vec(q, "d");
                if (body.HasValue)
                    pos = new Vector3(body.Value.x, ZoneSystem.instance.GetGroundHeight(
                        new Vector3(body.Value.x, 0, body.Value.y)), body.Value.y);
            }
            // Guided step the player is standing in, or any guided step while indoors:
            // stop pointing.
            if (QuestObjectives.Guided(o) && pos.HasValue && playerPos.HasValue
                && (QuestObjectives.InDomeAt(pos.Value, playerPos.Value)
                    || (Player.m_localPlayer && Player.m_localPlayer.InInterior())))
                pos = null;
            float radius = -1f;
            // A placed root is found by digging within its radius, so show the circle rather than a
            // bearing that says only how far off the thing is.
            if (o.Kind == ObjectiveKind.PlaceAtRoots && pos.HasValue)
                radius = o.Radius;
            // A place seen somewhere inside its circle, not at a single spot, shows the circle it
            // sits in rather than a bearing that says only how far off it is.
            if ((o.Kind == ObjectiveKind.Marker || o.Kind == ObjectiveKind.ReachNear
                    || o.Kind == ObjectiveKind.Near || o.Kind == ObjectiveKind.Pickup
                    || o.Kind == ObjectiveKind.EnterByBoat || o.Kind == ObjectiveKind.ReachAtNight
                    || (o.Kind == ObjectiveKind.Trail && o.Investigate) || (o.Kind == ObjectiveKind.Inspect && o.Search))
                && pos.HasValue && !o.InDungeon && QuestObjectives.HasCircle(o)
                // This quest's pickup keeps its exact point instead of a circle.
                && (o.Kind != ObjectiveKind.Pickup || q.Id != "midka_q2_miki")
                // Indoors its surface x, z is not where it stands, which is what
                // put a circle in the air.
                && !(Player.m_localPlayer && Player.m_localPlayer.InInterior()))
            {
                // The circle it is seen in: a search step or a kept search circle uses its
                // centre, anything else its zone. The radius is the objective's own.
                Vector3? circle = o.Kind == ObjectiveKind.Inspect && o.Search
                    || QuestProgress.SearchCircleKept(q, i, out _)
                        ? QuestProgress.CircleCenter(q, i) : QuestProgress.Zone(q, i);
                if (circle.HasValue) { pos = circle; radius = QuestObjectives.CircleRadius(q, i); }
            }
            // Encounter steps show no distance or direction even when a position is known.
            if (pos.HasValue && playerPos.HasValue && o.Kind != ObjectiveKind.Encounter
                && o.Kind != ObjectiveKind.EncounterWait && o.Kind != ObjectiveKind.EncounterKill)
            {
                Vector3 delta = pos.Value - playerPos.Value;
                delta.y = 0f;
                // For a circle, the distance is measured to its edge; e.g. 120 m to a centre with
                // a 40 m radius reads 80 m, and once inside the circle nothing is printed.
                float dist = radius >= 0f ? delta.magnitude - radius : delta.magnitude;
                if (radius < 0f || dist > 0f)
                {
                    sb.Append("  <color=#").Append(QuestUi.Hex(QuestUi.HudGrey)).Append(">(")
                      .Append(Mathf.RoundToInt(radius >= 0f ? Mathf.Max(dist, 1f) : dist)).Append(" m");
                    // A place with a circle says which way it lies too.
                    if (QuestObjectives.HasCircle(o) || QuestObjectives.Guided(o) || o.Kind == ObjectiveKind.PlaceAtRoots)
                        sb.Append(' ').Append(QuestUi.Bearing(delta));
                    sb.Append(")</color>");
                }
            }
            if (inline)
            {
                var parts = new List<string>();
                foreach ((string text, bool done) in QuestObjectives.SubLines(q, i))
                    parts.Add(done ? "<color=#" + QuestUi.Hex(QuestUi.HudGreen) + ">" + text + "</color>" : text);
                if (parts.Count > 0)
                    sb.Append("  -  ").Append(string.Join(", ", parts));
            }
            return sb.ToString();
        }

        /// <summary>One quest as the tracker shows it: the title, every step up to the current one, and a
        ///  line under each listing what is still missing. The quest-log window has its own layout.</summary>
        private static void AppendQuest(StringBuilder sb, QuestDef q, Vector3? playerPos)
        {
            int step = QuestProgress.Step(q);
            sb.Append("<size=21><b><color=#").Append(QuestUi.Hex(QuestUi.HudGold)).Append('>')
              .Append(q.Title).Append("</color></b></size>\n");
            // Only steps up to the current one are listed; later steps stay unseen, and steps not
            // yet revealed are skipped even before it.
            for (int i = 0; i <= step && i < q.Objectives.Count; i++)
            {
                ObjectiveDef o = q.Objectives[i];
                if (!QuestObjectives.Revealed(q, i)) continue;
                if (i < step)
                {
                    sb.Append("<size=14><color=#").Append(QuestUi.Hex(QuestUi.HudGreen)).Append(">- ")
                      .Append(QuestObjectives.TextOf(q, i)).Append("</color></size>\n");
                }
                else
                {
                    // The line leaves its substeps out here: the loop below prints each of them on a line
                    // of its own, see Line()'s note.
                    sb.Append("- ").Append(Line(q, i, playerPos, inline: false));
                    sb.Append('\n');
                    foreach ((string text, bool done) in QuestObjectives.SubLines(q, i))
                    {
                        sb.Append(done ? "<color=#" + QuestUi.Hex(QuestUi.HudGreen) + ">" : "").Append("    - ")
                          .Append(text).Append(done ? "</color>" : "").Append('\n');
                    }
                }
            }
            // A gate several birds share lists them one to a line, each turning green once it falls.
            if (step < q.Objectives.Count && q.Objectives[step].Kind == ObjectiveKind.BirdKill)
                for (int i = step + 1; i < q.Objectives.Count && q.Objectives[i].Kind == ObjectiveKind.BirdKill; i++)
                {
                    bool shot = QuestSites.BirdsDone(q, i);
                    sb.Append(shot ? "<color=#" + QuestUi.Hex(QuestUi.HudGreen) + ">" : "")
                      .Append("- ").Append(Line(q, i, playerPos, inline: false))
                      .Append(shot ? "</color>" : "").Append('\n');
                }
            // A quest lists by name the items it needs in hand to finish, so the list says what to
            // bring instead of leaving the player to work out why the quest will not finish.
            foreach (string prefab in QuestObjectives.MissingCarried(q))
                sb.Append("<color=#FF4A3D>- ").Append(Tr.F(
                    "You do not have {0}. You cannot finish this quest without it.",
                    QuestObjectives.DisplayName(prefab))).Append("</color>\n");
        }
    }
}
