/*
 * Builds dungeon scenery in code from template markers, all placed under a given root transform.
 * Make sends each marker kind to a builder and returns false for kinds it does not handle. The
 * builders assemble collider-less cubes, particle systems, lights and separate collision bodies.
 * Link is a separate two-pass step over teleport markers. It first records every marker id as a
 * destination in a TpRoom, then makes a TpPortal for each "tp" marker whose "to" names a recorded
 * id. The components then act each frame on the local player: portals teleport, kill zones strike,
 * halos and numbers pulse, and the green rain follows the player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>Bulk scenery built in code from template markers: walls, grates, pits, lights,
    /// kill zones, barriers and teleport gates.</summary>
    internal static class Corridor
    {
        /// <summary>
        /// Set once by Iron() and then shared by every iron wall and grate, so the prefab search
        /// runs only until a material is found.
        /// </summary>
        private static Material iron;
        private static Material abyss;

        /// <summary>
        /// Position and rotation are local to root, and scale is the marker's full size. Kind names
        /// are matched case-sensitively. Only the number, halo and wisps builders read the info
        /// dictionary.
        /// </summary>
        internal static bool Make(string kind, Transform root, Vector3 position, Quaternion rotation,
            Vector3 scale, Dictionary<string, string> info)
        {
            switch (kind)
            {
                case "ironwall": IronWall(root, position, rotation, scale); return true;
                case "grate": Grate(root, position, rotation, scale); return true;
                case "rain": GreenRain.Make(root, position, scale); return true;
                case "number": WallNumber.Make(root, position, rotation, info); return true;
                case "halo": Halo.Make(root, position, info); return true;
                case "wisps": WispSwarm.Make(root, position, info); return true;
                case "abyss": Abyss(root, position, scale); return true;
                case "lava": LavaSurface.Make(root, position, scale); return true;
                case "kill":
                    GameObject kz = new GameObject("KillZone");
                    kz.transform.SetParent(root, false);
                    kz.transform.localPosition = position;
                    kz.transform.localRotation = rotation;
                    // KillZone tests half extents, so the full marker size is halved here. For
                    // example, a size of (4,2,6) gives Half (2,1,3).
                    kz.AddComponent<KillZone>().Half = scale * 0.5f;
                    return true;
                case "barrier":
                    // The barrier is only a Scenery.Body with no cube. Body takes no rotation, so
                    // the rotation is applied afterwards.
                    GameObject b = Scenery.Body("Barrier", root, position, scale, "piece");
                    b.transform.localRotation = rotation;
                    return true;
                default: return false;
            }
        }

        /// <summary>The material of the game's 1x1 iron wall, or dark stone when it is missing.</summary>
        private static Material Iron()
        {
            if (iron != null) return iron;
            ZNetScene scene = ZNetScene.instance;
            // With no ZNetScene, piece stays null and the code falls straight through to the
            // dark-stone fallback.
            GameObject piece = scene != null ? scene.GetPrefab("iron_wall_1x1") : null;
            if (piece != null)
            {
                // Inactive children are included. The first renderer whose material name contains
                // "iron", ignoring case, wins.
                foreach (MeshRenderer mr in piece.GetComponentsInChildren<MeshRenderer>(true))
                    if (mr.sharedMaterial != null &&
                        mr.sharedMaterial.name.ToLowerInvariant().Contains("iron"))
                    { iron = mr.sharedMaterial; break; }
            }
            // Second choice is the first renderer's material, whatever its name.
            if (iron == null && piece != null)
            {
                MeshRenderer mr = piece.GetComponentInChildren<MeshRenderer>(true);
                if (mr != null) iron = mr.sharedMaterial;
            }
            // If Scenery.Stone() gives null, Dark returns null, so iron stays null and the next
            // call searches again.
            if (iron == null) { Host.Log.LogWarning("IT dung corridor: no iron material found, using dark stone."); iron = Dark(Scenery.Stone(), 0.25f); }
            return iron;
        }

        /// <summary>
        /// Works on a copy so the shared source material is not recoloured. The grey is applied
        /// only when the shader has _Color, and a null source gives null.
        /// </summary>
        private static Material Dark(Material source, float grey)
        {
            if (source == null) return null;
            Material m = new Material(source);
            if (m.HasProperty("_Color")) m.color = new Color(grey, grey, grey, 1f);
            return m;
        }

        /// <summary>
        /// Visual-only cube: its collider is destroyed because collision comes from the separate
        /// Body boxes. A null material keeps the primitive's default.
        /// </summary>
        private static GameObject Cube(string name, Transform parent, Vector3 centre, Vector3 size, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = centre;
            go.transform.localScale = size;
            Collider c = go.GetComponent<Collider>();
            if (c != null) GameObject.Destroy(c);
            if (material != null) go.GetComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        // --- Iron wall: a sheet of iron-wall panels with ONE solid collider covering it all.
        private static void IronWall(Transform root, Vector3 centre, Quaternion rotation, Vector3 size)
        {
            Transform group = new GameObject("IronWall").transform;
            group.SetParent(root, false);
            group.localPosition = centre;
            group.localRotation = rotation;
            // Panels are at most 2 units across, with at least one per axis. For example, size.x 5
            // gives cu = ceil(2.5) = 3 and su ≈ 1.667.
            int cu = Mathf.Max(1, Mathf.CeilToInt(size.x / 2f));
            int cv = Mathf.Max(1, Mathf.CeilToInt(size.y / 2f));
            float su = size.x / cu, sv = size.y / cv;
            Material m = Iron();
            // Panel centres run from the left edge inward: for u = 0 and size.x 5, the centre x is
            // -2.5 + 0.833 = -1.667. Every panel spans the full depth size.z.
            for (int u = 0; u < cu; u++)
                for (int v = 0; v < cv; v++)
                    Cube("Plate", group,
                        new Vector3(-size.x / 2f + su * (u + 0.5f), -size.y / 2f + sv * (v + 0.5f), 0f),
                        new Vector3(su, sv, size.z), m);
            // A single box the size of the whole sheet, at the group centre, gives seamless
            // collision across all panels.
            Scenery.Body("IronWallBody", group, Vector3.zero, size, "piece");
        }

        // --- Grate: vertical bars in a frame, one collider across the whole thing.
        private static void Grate(Transform root, Vector3 centre, Quaternion rotation, Vector3 size)
        {
            Transform group = new GameObject("Grate").transform;
            group.SetParent(root, false);
            group.localPosition = centre;
            group.localRotation = rotation;
            Material m = Iron();
            // Roughly one bar per 0.5 units, with at least 2 spacings. The loop is inclusive, so
            // there is one more bar than spacings. For example, size.x 3 gives 6 spacings and 7
            // bars, from -1.5 to 1.5 in steps of 0.5, with the outer bars on the edges.
            int bars = Mathf.Max(2, Mathf.RoundToInt(size.x / 0.5f));
            for (int i = 0; i <= bars; i++)
                Cube("Bar", group,
                    new Vector3(-size.x / 2f + size.x * i / bars, 0f, 0f),
                    new Vector3(0.11f, size.y, 0.11f), m);
            // Three horizontal rails centred at 1/6, 3/6 and 5/6 of the height.
            for (int r = 0; r < 3; r++)
                Cube("Rail", group,
                    new Vector3(0f, -size.y / 2f + size.y * (r + 0.5f) / 3f, 0f),
                    new Vector3(size.x, 0.2f, 0.2f), m);
            // The foot is 0.3 tall, with its centre 0.15 above the bottom edge, so it rests on
            // that edge.
            Cube("Foot", group,
                new Vector3(0f, -size.y / 2f + 0.15f, 0f),
                new Vector3(size.x, 0.3f, 0.3f), m);
            // One box over the whole grate, so nothing passes through the gaps between bars.
            Scenery.Body("GrateBody", group, Vector3.zero, size, "piece");
        }

        // --- Abyss: a dark pit whose sides and end are solid from any angle, but whose top is all open.
        private static void Abyss(Transform root, Vector3 centre, Vector3 size)
        {
            // No rotation is applied, so the pit stays axis-aligned with root.
            Transform group = new GameObject("Abyss").transform;
            group.SetParent(root, false);
            group.localPosition = centre;
            // Cached separately from iron and a lighter grey (0.42). It is shared by every abyss.
            if (abyss == null) abyss = Dark(Scenery.Stone(), 0.42f);

            // Chunk counts are per 8 units. For example, size (10,20,30) gives cx 2, cy 3 and cz
            // 4, with chunk sizes 5, 6.67 and 7.5.
            int cz = Mathf.Max(1, Mathf.CeilToInt(size.z / 8f)), cy = Mathf.Max(1, Mathf.CeilToInt(size.y / 8f));
            int cx = Mathf.Max(1, Mathf.CeilToInt(size.x / 8f));
            float sz = size.z / cz, sy = size.y / cy, sx = size.x / cx;
            // side -1 and +1 build both flanks and both ends in one loop.
            foreach (float side in new float[] { -1f, 1f })
            {
                // Side walls (full length x full height, thick) — one per flank, 8m chunks.
                for (int a = 0; a < cz; a++)
                    for (int b = 0; b < cy; b++)
                        Cube("Side", group,
                            new Vector3(side * (size.x / 2f + 0.5f), -size.y / 2f + sy * (b + 0.5f), -size.z / 2f + sz * (a + 0.5f)),
                            new Vector3(1f, sy, sz), abyss);
                // The wall is 1 unit thick and centred at size.x/2 + 0.5, so its inner face lies
                // exactly on the pit edge. One static_solid box covers all of that wall's chunks.
                Scenery.Body("SideBody", group, new Vector3(side * (size.x / 2f + 0.5f), 0f, 0f),
                    new Vector3(1f, size.y, size.z), "static_solid");

                // End walls (full width x full height).
                for (int a = 0; a < cx; a++)
                    for (int b = 0; b < cy; b++)
                        Cube("End", group,
                            new Vector3(-size.x / 2f + sx * (a + 0.5f), -size.y / 2f + sy * (b + 0.5f), side * (size.z / 2f + 0.5f)),
                            new Vector3(sx, sy, 1f), abyss);
                // Same layout along z for the two end walls. Their inner faces sit on the pit's z
                // edges.
                Scenery.Body("EndBody", group, new Vector3(0f, 0f, side * (size.z / 2f + 0.5f)),
                    new Vector3(size.x, size.y, 1f), "static_solid");
            }

            // Floor: a thick solid slab under the pit.
            Cube("Bottom", group, new Vector3(0f, -size.y / 2f - 0.5f, 0f),
                new Vector3(size.x + 2f, 1f, size.z + 2f), abyss);
            // The slab is 1 unit larger on every side (size + 2), so it reaches under the outer
            // faces of the walls. Its top face is at the pit bottom, and nothing covers the top,
            // so the pit is open from above.
            Scenery.Body("BottomBody", group, new Vector3(0f, -size.y / 2f - 0.5f, 0f),
                new Vector3(size.x + 2f, 1f, size.z + 2f), "static_solid");
        }

        // --- Teleporter rooms -------------------------------------------------------------------

        internal static void Link(Transform root, List<TemplateObject> markers)
        {
            // An empty list creates nothing. Two passes are needed so a portal can target a marker
            // that comes later in the list.
            if (markers.Count == 0) return;
            // The new object starts at the origin and keeps those values as local ones, so room
            // has an identity local transform. Spots stored in root-local space therefore match
            // room-local space.
            TpRoom room = new GameObject("Teleports").AddComponent<TpRoom>();
            room.transform.SetParent(root, false);
            foreach (TemplateObject m in markers)
            {
                Dictionary<string, string> info = Info.Parse(m.Info);
                string id = Info.Str(info, "id", "");
                // Markers without an id are skipped, so nothing can target them.
                if (id.Length == 0) continue;
                // For "tp" markers, the arrival point is pushed forward along the marker's facing
                // by "out" (default 1.3). This lands beyond the target portal's trigger box, whose
                // local z ends at 0.9. Other markers arrive at their own position.
                Vector3 at = m.Prefab.EndsWith("tp", StringComparison.OrdinalIgnoreCase)
                    ? m.Position + m.Rotation * Vector3.forward * Info.Num(info, "out", 1.3f) : m.Position;
                // Lifted 0.3 up. A duplicate id overwrites the earlier spot, and ids compare
                // case-insensitively.
                room.Spots[id] = new KeyValuePair<Vector3, Quaternion>(at + Vector3.up * 0.3f, m.Rotation);
            }
            foreach (TemplateObject m in markers)
            {
                if (!m.Prefab.EndsWith("tp", StringComparison.OrdinalIgnoreCase)) continue;
                Dictionary<string, string> info = Info.Parse(m.Info);
                string to = Info.Str(info, "to", "");
                // An empty or unknown target is logged, and no portal is built for that marker.
                if (to.Length == 0 || !room.Spots.ContainsKey(to))
                { Host.Log.LogWarning("IT dung corridor: portal " + Info.Str(info, "id", "") + " has no target \"" + to + "\"."); continue; }
                GameObject portal = new GameObject("Portal_" + Info.Str(info, "id", ""));
                portal.transform.SetParent(room.transform, false);
                portal.transform.localPosition = m.Position;
                portal.transform.localRotation = m.Rotation;
                TpPortal port = portal.AddComponent<TpPortal>();
                // TpPortal resolves To against Net on every use, not once here.
                port.Net = room; port.To = to;
                Frame(portal.transform);
            }
        }

        /// <summary>
        /// Uses the thorn gate when ExitDoor.ThornGate returns true; otherwise it builds a stone
        /// arch 3.2 high with a swirl. The red point light is added in both cases.
        /// </summary>
        private static void Frame(Transform portal)
        {
            if (!ExitDoor.ThornGate(portal, 3.2f))
            {
                // Each fallback frame gets its own darkened copy of the stone material.
                Material stone = Dark(Scenery.Stone(), 0.5f);
                Cube("PostL", portal, new Vector3(-1.45f, 1.6f, 0f), new Vector3(0.5f, 3.2f, 0.6f), stone);
                Cube("PostR", portal, new Vector3(1.45f, 1.6f, 0f), new Vector3(0.5f, 3.2f, 0.6f), stone);
                Cube("Lintel", portal, new Vector3(0f, 3.35f, 0f), new Vector3(3.4f, 0.4f, 0.6f), stone);
                ExitDoor.Swirl(portal, 1.25f);
            }
            Light glow = new GameObject("PortalLight").AddComponent<Light>();
            glow.transform.SetParent(portal, false);
            glow.transform.localPosition = new Vector3(0f, 1.6f, -0.8f);
            glow.type = LightType.Point; glow.range = 9f; glow.intensity = 1.3f;
            glow.color = new Color(1f, 0.25f, 0.2f); glow.shadows = LightShadows.None;
        }
    }

    /// <summary>
    /// Destination spots keyed by id, case-insensitively, as a position and rotation in this
    /// object's local space.
    /// </summary>
    internal sealed class TpRoom : MonoBehaviour
    {
        internal readonly Dictionary<string, KeyValuePair<Vector3, Quaternion>> Spots =
            new Dictionary<string, KeyValuePair<Vector3, Quaternion>>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class TpPortal : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by all portals. After any teleport, every portal stays idle for
        /// 2 seconds, so arriving near another portal does not fire it at once.
        /// </summary>
        private static float lastUse = -10f;
        /// <summary>
        /// Reflection handle to a non-public Player field. It is null if the field does not exist.
        /// </summary>
        private static readonly FieldInfo timer = AccessTools.Field(typeof(Player), "m_teleportTimer");
        internal TpRoom Net;
        internal string To = "";

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // Only the local player is checked. Dead or already-teleporting players, unlinked
            // portals and the shared cooldown all stop the check.
            if (p == null || p.IsDead() || p.IsTeleporting() || Net == null || Time.time - lastUse < 2f) return;
            Vector3 local = transform.InverseTransformPoint(p.transform.position);
            // Trigger box in the portal's local space: |x| ≤ 1.4, y from -0.6 to 3.4, z from -0.8
            // to 0.9. This sits just inside the frame posts at ±1.45.
            if (Mathf.Abs(local.x) > 1.4f || local.y < -0.6f || local.y > 3.4f ||
                local.z < -0.8f || local.z > 0.9f) return;
            KeyValuePair<Vector3, Quaternion> spot;
            // A target id missing from Spots does nothing.
            if (!Net.Spots.TryGetValue(To, out spot)) return;
            Vector3 dest = Net.transform.TransformPoint(spot.Key);
            // Spots are room-local, so both position and rotation are converted to world space
            // through the room transform.
            Quaternion rot = Net.transform.rotation * spot.Value;
            if (p.TeleportTo(dest, rot, false))
            {
                // The cooldown starts only when TeleportTo reports success.
                lastUse = Time.time;
                // Writes 1 into the player's teleport timer. Any exception is swallowed so a
                // failing reflection write cannot break Update.
                try { if (timer != null) timer.SetValue(p, 1f); } catch (Exception) { }
            }
        }
    }

    // --- Halo: a soft glowing ball particle with a gently pulsing light.

    internal sealed class Halo : MonoBehaviour
    {
        /// <summary>
        /// One radial texture, built on first use and shared by every halo.
        /// </summary>
        private static Texture2D texture;
        private Light lamp;
        private float phase;

        internal static void Make(Transform root, Vector3 position, Dictionary<string, string> info)
        {
            GameObject go = new GameObject("Halo");
            go.transform.SetParent(root, false);
            go.transform.localPosition = position;
            Halo h = go.AddComponent<Halo>();
            // A random phase from 0 to 6 radians keeps halos out of step. The pulse period is
            // 2π/1.2 ≈ 5.2 s.
            h.phase = UnityEngine.Random.value * 6f;

            Color c = new Color(0.96f, 0.86f, 0.6f);
            // "col" takes the form "r|g|b" with invariant-culture floats, such as "1|0.5|0.2". Any
            // other form keeps the warm default colour.
            string[] p = Info.Str(info, "col", "").Split('|');
            float r, g, b;
            if (p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r) &&
                float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g) &&
                float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b)) c = new Color(r, g, b);
            // Default size 6 sets both the billboard size and, times 3, the light range.
            float size = Info.Num(info, "size", 6f);

            if (texture == null)
            {
                texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Distance from the centre, normalised to 1 at the edge and clamped. Alpha
                        // is (1 - d)^2.2, so the centre is near 1, half radius gives about 0.22,
                        // and the rim and corners give 0.
                        float dist = Mathf.Clamp01(new Vector2((x - 31.5f) / 32f, (y - 31.5f) / 32f).magnitude);
                        float a = Mathf.Pow(1f - dist, 2.2f);
                        texture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                texture.Apply();
            }

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Unity allows duration to be set only while the system is stopped, so it is stopped
            // and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.playOnAwake = false; main.duration = 1f;
            // A huge lifetime (about 27.8 hours) and zero speed keep the single burst particle in
            // place as a lasting ball.
            main.startLifetime = 100000f; main.startSpeed = 0f;
            main.startSize = size;
            main.startColor = new Color(c.r, c.g, c.b, 0.7f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;  // rides with the pillar
            main.maxParticles = 1;
            var emission = ps.emission; emission.rateOverTime = 0f;
            // Exactly one particle at time 0, and maxParticles 1 prevents a second.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            var shape = ps.shape; shape.enabled = false;
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Falls back to Sprites/Default. If neither shader is found, the renderer keeps its
            // default material.
            Shader add = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
            if (add != null) renderer.material = new Material(add) { mainTexture = texture };
            ps.Play();

            // The ball lights its surroundings.
            Light puff = new GameObject("HaloLight").AddComponent<Light>();
            puff.transform.SetParent(go.transform, false);
            puff.transform.localPosition = new Vector3(0f, 0f, -1.5f);
            puff.type = LightType.Point; puff.range = size * 3f; puff.intensity = 2.2f;
            puff.color = c; puff.shadows = LightShadows.None;
            h.lamp = puff;
        }

        private void Update()
        {
            // Intensity swings between 1.8 and 2.5, replacing the 2.2 set in Make from the first
            // frame.
            if (lamp != null) lamp.intensity = 1.8f + 0.7f * (0.5f + 0.5f * Mathf.Sin(Time.time * 1.2f + phase));
        }
    }

    // --- WallNumber: a number on a wall — glowing TMP text with a halo light, gently alive.

    internal sealed class WallNumber : MonoBehaviour
    {
        private Light glow;
        private TextMeshPro tmp;
        private Color shade = new Color(0.35f, 1f, 0.45f);
        private float phase;

        internal static void Make(Transform root, Vector3 position, Quaternion rotation,
            Dictionary<string, string> info)
        {
            GameObject go = new GameObject("Number");
            go.transform.SetParent(root, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation * Quaternion.Euler(0f, 180f, 0f);   // face the corridor
            WallNumber w = go.AddComponent<WallNumber>();
            w.phase = UnityEngine.Random.value * 6f;

            w.tmp = go.AddComponent<TextMeshPro>();
            // Uses Jotunn's Averia Sans Libre font when GUIManager provides it; otherwise
            // TextMeshPro's default stays.
            TMP_FontAsset font = GUIManager.Instance?.TMP_AveriaSansLibre;
            if (font != null) w.tmp.font = font;
            w.tmp.text = Info.Str(info, "text", "1");
            // The size value is scaled by 10, so the default 1.4 gives font size 14.
            w.tmp.fontSize = Info.Num(info, "size", 1.4f) * 10f;
            w.tmp.fontStyle = FontStyles.Bold;
            w.tmp.alignment = TextAlignmentOptions.Center;
            w.tmp.enableWordWrapping = false;
            // A 4×2 rectangle with wrapping off, so longer text overflows it rather than breaking
            // into lines.
            w.tmp.rectTransform.sizeDelta = new Vector2(4f, 2f);
            Color c = new Color(0.35f, 1f, 0.45f);
            string[] p = Info.Str(info, "col", "").Split('|');
            float r, g, b;
            if (p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r) &&
                float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g) &&
                float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b)) c = new Color(r, g, b);
            w.shade = c;                                       // throb toward the full colour
            w.tmp.color = c;

            Light halo = new GameObject("NumberGlow").AddComponent<Light>();
            halo.transform.SetParent(go.transform, false);
            halo.transform.localPosition = new Vector3(0f, 0f, -0.9f);
            halo.type = LightType.Point; halo.range = 7f; halo.intensity = 1.4f;
            halo.color = c; halo.shadows = LightShadows.None;
            w.glow = halo;
        }

        private void Update()
        {
            // t runs 0 to 1 with a period of 2π/1.6 ≈ 3.9 s. The light goes from 1 to 1.7. Colour
            // times a float also scales alpha, so the text dims to 85% in both colour and opacity.
            float t = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.6f + phase);
            if (glow != null) glow.intensity = 1f + 0.7f * t;
            if (tmp != null) tmp.color = Color.Lerp(shade * 0.85f, shade, t);
        }
    }

    // --- GreenRain: small glowing green streaks falling around the player, only at high altitude.
    internal sealed class GreenRain : MonoBehaviour
    {
        private ParticleSystem ps;
        /// <summary>
        /// World height captured at build time; the emitter is held at this height while it follows
        /// the player.
        /// </summary>
        private float baseY;

        internal static void Make(Transform root, Vector3 position, Vector3 size)
        {
            GameObject go = new GameObject("GreenRain");
            go.transform.SetParent(root, false);
            go.transform.localPosition = position;
            go.AddComponent<GreenRain>().Build(size);
        }

        private void Build(Vector3 size)
        {
            // Read after Make has parented and positioned the object, so it is the marker's world
            // height.
            baseY = transform.position.y;
            ps = gameObject.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 2.4f;
            main.startSpeed = 0f;
            main.startSize = 0.045f;                                 // tiny bright shards
            main.startColor = new Color(0.45f, 1f, 0.4f, 0.6f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;  // real fall; follower is culled to the player
            // 2400 per second × 2.4 s lifetime ≈ 5760 live particles, under the 7000 cap.
            main.maxParticles = 7000;
            main.gravityModifier = 0f;
            var emission = ps.emission; emission.rateOverTime = 2400f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A flat emission sheet size.x by size.z across.
            shape.scale = new Vector3(size.x, 0.1f, size.z);
            var vel = ps.velocityOverLifetime;                       // the fall itself
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            // 15 units/s for 2.4 s lets a streak fall up to 36 units unless it hits something
            // first.
            vel.y = new ParticleSystem.MinMaxCurve(-15f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            var col = ps.collision;                                  // die on contact with the world
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.dampen = new ParticleSystem.MinMaxCurve(1f);
            col.bounce = new ParticleSystem.MinMaxCurve(0f);
            // Full lifetime loss removes a particle on its first contact, and zero bounce stops
            // any rebound.
            col.lifetimeLoss = new ParticleSystem.MinMaxCurve(1f);
            col.quality = ParticleSystemCollisionQuality.Low;
            col.collidesWith = LayerMask.GetMask("static_solid", "piece", "Default", "terrain");
            var renderer = GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;  // short bright streaks
            renderer.velocityScale = 0.05f;
            renderer.lengthScale = 1.6f;
            var add = Shader.Find("Sprites/Default");                // solid white texture x green tint
            // The start colour tints this shader's plain sprite. If the shader is missing, the
            // default material stays.
            if (add != null) renderer.material = new Material(add);
            ps.Play();
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            var emission = ps.emission;
            // Off when there is no player, the player is below 2500 height, or the player is over
            // 160 units (25600 squared) from the emitter. Once following, the emitter shares the
            // player's x and z, so this mostly becomes a vertical gap check against baseY.
            if (p == null || p.transform.position.y < 2500f ||
                (p.transform.position - transform.position).sqrMagnitude > (float)(160 * 160))
            { emission.enabled = false; return; }
            emission.enabled = true;
            // Under world simulation space, moving the emitter does not drag particles already
            // emitted.
            transform.position = new Vector3(p.transform.position.x, baseY, p.transform.position.z);
        }
    }

    // --- KillZone: the local player dies on entering the box.
    internal sealed class KillZone : MonoBehaviour
    {
        /// <summary>
        /// Half extents of the box in local space, set by Corridor.Make.
        /// </summary>
        internal Vector3 Half;
        /// <summary>
        /// Earliest time of the next hit. It repeats every 2 seconds while the player stays inside.
        /// </summary>
        private float next;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting() || Time.time < next) return;
            Vector3 local = transform.InverseTransformPoint(p.transform.position);
            // The test uses local space, so the box follows the zone's rotation.
            if (Mathf.Abs(local.x) > Half.x || Mathf.Abs(local.y) > Half.y || Mathf.Abs(local.z) > Half.z) return;
            next = Time.time + 2f;
            HitData hit = new HitData();
            // 100000 damage that cannot be blocked or dodged.
            hit.m_damage.m_damage = 100000f;
            hit.m_blockable = false; hit.m_dodgeable = false;
            hit.m_point = p.transform.position; hit.m_dir = Vector3.down;
            p.Damage(hit);
        }
    }
}
