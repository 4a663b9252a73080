/*
 * Builds dungeon scenery from marker kinds and wires teleport doorways between markers. Make maps
 * a kind string to a builder and returns false for kinds it doesn't know. The iron and pit
 * materials are cached in static fields and shared by every piece built after them. Link works in
 * two passes over the teleport markers: it first records every landing spot in one TpRoom, then
 * creates a TpPortal doorway for each "tp" marker whose target exists. TpPortal, Halo, WallNumber
 * and GreenRain then act each frame in Update: they teleport the player, pulse their lights and
 * move the rain with the player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // The dungeon's own pieces, built from primitives, borrowed materials, particles and
    // lights rather than from prefabs of their own.
    internal static class Corridor
    {
        /// <summary>
        /// Filled by Iron() on first use and then reused by every wall, grate and portal for the
        /// rest of the process, including when it holds the dark-stone fallback.
        /// </summary>
        private static Material iron;
        /// <summary>
        /// Darkened stone created by the first Abyss call and shared by every pit after it.
        /// </summary>
        private static Material abyss;

        /// <summary>
        /// Returns true when the kind was built and false otherwise. Kind matching is
        /// case-sensitive. Position, rotation and scale are local to root. Only the number, halo
        /// and wisps kinds read info, and rain, abyss and lava ignore rotation.
        /// </summary>
        internal static bool Make(string kind, Transform root, Vector3 position,
            Quaternion rotation, Vector3 scale, Dictionary<string, string> info)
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
                {
                    GameObject box = new GameObject("KillZone");
                    box.transform.SetParent(root, false);
                    box.transform.localPosition = position;
                    box.transform.localRotation = rotation;
                    // Half-extents of the box, so a scale of (4, 2, 6) gives Half = (2, 1, 3).
                    box.AddComponent<KillZone>().Half = scale * 0.5f;
                    return true;
                }
                case "barrier":
                {
                    // Body takes no rotation, so the rotation is set on the returned object
                    // afterwards.
                    GameObject wall = Scenery.Body("Barrier", root, position, scale, "piece");
                    wall.transform.localRotation = rotation;
                    return true;
                }
                default: return false;
            }
        }

        // The material off the game's iron wall if it can be found; otherwise darkened stone.
        private static Material Iron()
        {
            if (iron != null) return iron;

            // ZNetScene may not exist yet. Then source is null and the dark-stone fallback is
            // cached for all later calls, even after the scene appears.
            ZNetScene scene = ZNetScene.instance;
            GameObject source = scene != null ? scene.GetPrefab("iron_wall_1x1") : null;
            if (source != null)
            {
                // Inactive children are searched as well. The first material whose name contains
                // "iron", in any case, wins.
                foreach (MeshRenderer mr in source.GetComponentsInChildren<MeshRenderer>(true))
                    if (mr.sharedMaterial != null && mr.sharedMaterial.name.ToLowerInvariant().Contains("iron"))
                    {
                        iron = mr.sharedMaterial;
                        break;
                    }
            }
            // No material named for iron, so the first renderer's material is taken as it is.
            if (iron == null && source != null)
            {
                MeshRenderer any = source.GetComponentInChildren<MeshRenderer>(true);
                if (any != null) iron = any.sharedMaterial;
            }
            if (iron == null)
            {
                Host.Log.LogWarning("IT dung corridor: no iron material found, using dark stone.");
                // If Scenery.Stone gives null, iron stays null and the next call tries the whole
                // lookup again.
                iron = Dark(Scenery.Stone(), 0.25f);
            }
            return iron;
        }

        // A copy of a material with its colour darkened, so the walls can be a different
        // darkness than the rooms' stone while keeping its texture and surface response.
        private static Material Dark(Material source, float grey)
        {
            // A null source gives null, and Cube then keeps the primitive's default material.
            if (source == null) return null;
            // Copying leaves the shared stone material untouched, so each darkness gets its own
            // instance.
            Material made = new Material(source);
            // Shaders without _Color get an unchanged copy.
            if (made.HasProperty("_Color")) made.color = new Color(grey, grey, grey, 1f);
            return made;
        }

        /// <summary>
        /// A visual-only cube: its collider is removed, and collision comes from a separate
        /// Scenery.Body.
        /// </summary>
        private static GameObject Cube(string name, Transform parent, Vector3 centre, Vector3 size, Material material)
        {
            GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bar.name = name;
            bar.transform.SetParent(parent, false);
            bar.transform.localPosition = centre;
            bar.transform.localScale = size;

            Collider col = bar.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);

            // A null material leaves the primitive's default material in place.
            if (material != null) bar.GetComponent<MeshRenderer>().sharedMaterial = material;
            return bar;
        }

        // A solid iron wall made of plates, with a single body for collision.
        private static void IronWall(Transform root, Vector3 centre, Quaternion rotation, Vector3 size)
        {
            // The frame carries the wall's placement, so the plates below are laid out around a
            // local origin at the wall's centre.
            Transform frame = new GameObject("IronWall").transform;
            frame.SetParent(root, false);
            frame.localPosition = centre;
            frame.localRotation = rotation;

            // Plates are about 2 m square. For size.x = 5, across = 3 and cell ≈ 1.667, so the
            // first plate's centre is at -2.5 + 0.833 = -1.667. A size of zero still gives one
            // plate.
            int across = Mathf.Max(1, Mathf.CeilToInt(size.x / 2f));
            int up = Mathf.Max(1, Mathf.CeilToInt(size.y / 2f));
            float cell = size.x / across;
            float rise = size.y / up;
            Material mat = Iron();

            // Plates, for the look of the thing; the one collider under them is what you hit.
            for (int a = 0; a < across; a++)
                for (int b = 0; b < up; b++)
                    Cube("Plate", frame,
                        new Vector3(-size.x / 2f + cell * (a + 0.5f), -size.y / 2f + rise * (b + 0.5f), 0f),
                        new Vector3(cell, rise, size.z), mat);

            // One collider covers the whole wall at the frame's centre.
            Scenery.Body("IronWallBody", frame, Vector3.zero, size, "piece");
        }

        // Vertical bars with rails and a foot: seen clearly, passed never.
        private static void Grate(Transform root, Vector3 centre, Quaternion rotation, Vector3 size)
        {
            Transform frame = new GameObject("Grate").transform;
            frame.SetParent(root, false);
            frame.localPosition = centre;
            frame.localRotation = rotation;

            Material mat = Iron();
            // A bar about every 0.5 m, and at least 2 gaps. The loop runs to bars inclusive, so
            // both edges get a bar. For size.x = 3, bars = 6, which gives 7 bars from -1.5 to 1.5.
            int bars = Mathf.Max(2, Mathf.RoundToInt(size.x / 0.5f));
            for (int a = 0; a <= bars; a++)
            {
                // size.x * a is a float, so the division by bars is not integer division.
                float x = -size.x / 2f + size.x * a / bars;
                Cube("Bar", frame, new Vector3(x, 0f, 0f), new Vector3(0.11f, size.y, 0.11f), mat);
            }
            // Three rails, at 1/6, 1/2 and 5/6 of the height.
            for (int b = 0; b < 3; b++)
                Cube("Rail", frame, new Vector3(0f, -size.y / 2f + size.y * (b + 0.5f) / 3f, 0f),
                    new Vector3(size.x, 0.2f, 0.2f), mat);
            // The foot is 0.3 m tall and sits on the grate's bottom edge.
            Cube("Foot", frame, new Vector3(0f, -size.y / 2f + 0.15f, 0f), new Vector3(size.x, 0.3f, 0.3f), mat);

            Scenery.Body("GrateBody", frame, Vector3.zero, size, "piece");
        }

        // A walled pit: sides, ends and bottom lined with darkened stone, each with a solid body.
        private static void Abyss(Transform root, Vector3 centre, Vector3 size)
        {
            // No rotation is applied, so the pit's sides always run along root's x and z axes.
            Transform trench = new GameObject("Abyss").transform;
            trench.SetParent(root, false);
            trench.localPosition = centre;
            if (abyss == null) abyss = Dark(Scenery.Stone(), 0.42f);

            // Wall tiles are up to 8 m. For a size of (10, 20, 30), along = 4 (across = 7.5), down
            // = 3 (rise ≈ 6.67) and wide = 2 (cell = 5).
            int along = Mathf.Max(1, Mathf.CeilToInt(size.z / 8f));
            int down = Mathf.Max(1, Mathf.CeilToInt(size.y / 8f));
            int wide = Mathf.Max(1, Mathf.CeilToInt(size.x / 8f));
            float across = size.z / along;
            float rise = size.y / down;
            float cell = size.x / wide;

            // -1 and +1 build the opposite walls. The walls are 1 m thick and centred 0.5 m
            // outside the pit, so their inner faces lie on the pit's edges.
            foreach (float seaward in new[] { -1f, 1f })
            {
                for (int a = 0; a < along; a++)
                    for (int b = 0; b < down; b++)
                        Cube("Side", trench,
                            new Vector3(
                                seaward * (size.x / 2f + 0.5f),
                                -size.y / 2f + rise * (b + 0.5f),
                                -size.z / 2f + across * (a + 0.5f)),
                            new Vector3(1f, rise, across), abyss);
                // One solid body per wall instead of one per tile.
                Scenery.Body("SideBody", trench,
                    new Vector3(seaward * (size.x / 2f + 0.5f), 0f, 0f), new Vector3(1f, size.y, size.z), "static_solid");

                for (int a = 0; a < wide; a++)
                    for (int b = 0; b < down; b++)
                        Cube("End", trench,
                            new Vector3(
                                -size.x / 2f + cell * (a + 0.5f),
                                -size.y / 2f + rise * (b + 0.5f),
                                seaward * (size.z / 2f + 0.5f)),
                            new Vector3(cell, rise, 1f), abyss);
                Scenery.Body("EndBody", trench,
                    new Vector3(0f, 0f, seaward * (size.z / 2f + 0.5f)), new Vector3(size.x, size.y, 1f), "static_solid");
            }
            // The bottom is 2 m wider and longer than the pit, so it reaches under the 1 m thick
            // walls on every side.
            Cube("Bottom", trench, new Vector3(0f, -size.y / 2f - 0.5f, 0f),
                new Vector3(size.x + 2f, 1f, size.z + 2f), abyss);
            Scenery.Body("BottomBody", trench, new Vector3(0f, -size.y / 2f - 0.5f, 0f),
                new Vector3(size.x + 2f, 1f, size.z + 2f), "static_solid");
        }

        // Teleport markers: every marker with an `id` is a landing spot (for a "tp" marker, `out`
        // metres in front of it), and every "tp" marker becomes a doorway to the spot named by
        // its `to`.
        internal static void Link(Transform root, List<TemplateObject> markers)
        {
            // An empty list creates no TpRoom at all.
            if (markers.Count == 0) return;
            // The TpRoom sits at root's origin, so spots and doorways share root's local frame.
            TpRoom net = new GameObject("Teleports").AddComponent<TpRoom>();
            net.transform.SetParent(root, false);

            foreach (TemplateObject piece in markers)
            {
                Dictionary<string, string> info = Info.Parse(piece.Info);
                string id = Info.Str(info, "id", "");
                // Markers without an id are not landing spots. A "tp" marker without an id can
                // still become a doorway in the second pass.
                if (id.Length == 0) continue;
                // The suffix check ignores case. With the default out of 1.3, the landing lies 1.3
                // m ahead of the marker, past the 0.9 m front limit of the doorway box that
                // TpPortal checks, so an arrival does not stand inside its own doorway.
                Vector3 landing = piece.Prefab.EndsWith("tp", System.StringComparison.OrdinalIgnoreCase)
                    ? piece.Position + piece.Rotation * Vector3.forward * Info.Num(info, "out", 1.3f)
                    : piece.Position;
                // The landing is raised 0.3 m. Ids are matched without regard to case, and a later
                // marker with the same id overwrites an earlier one.
                net.Spots[id] = new KeyValuePair<Vector3, Quaternion>(landing + Vector3.up * 0.3f, piece.Rotation);
            }

            // The second pass runs only after every spot is known, so a doorway can target a
            // marker that comes later in the list.
            foreach (TemplateObject piece in markers)
            {
                if (!piece.Prefab.EndsWith("tp", System.StringComparison.OrdinalIgnoreCase)) continue;
                Dictionary<string, string> info = Info.Parse(piece.Info);
                string to = Info.Str(info, "to", "");
                // A doorway with an empty or unknown target is logged and skipped, so no object is
                // built for it.
                if (to.Length == 0 || !net.Spots.ContainsKey(to))
                {
                    Host.Log.LogWarning("IT dung corridor: portal " + Info.Str(info, "id", "") + " has no target \"" + to + "\".");
                    continue;
                }

                GameObject door = new GameObject("Portal_" + Info.Str(info, "id", ""));
                // Parenting under the net puts each doorway in the same frame as the stored spots.
                door.transform.SetParent(net.transform, false);
                door.transform.localPosition = piece.Position;
                door.transform.localRotation = piece.Rotation;

                TpPortal trigger = door.AddComponent<TpPortal>();
                trigger.Net = net;
                trigger.To = to;

                Frame(door.transform);
            }
        }

        private static void Frame(Transform portal)
        {
            // A thorn gate if one can be made, otherwise a stone frame with a swirl in it;
            // a red light either way.
            if (!ExitDoor.ThornGate(portal, 3.2f))
            {
                // A new darkened copy is made for each fallback frame. The posts at ±1.45 m, each
                // 0.5 m wide, leave a 2.4 m opening, and the lintel sits at 3.15–3.55 m, just
                // above the 3.2 m posts.
                Material mat = Dark(Scenery.Stone(), 0.50f);
                Cube("PostL", portal, new Vector3(-1.45f, 1.6f, 0f), new Vector3(0.5f, 3.2f, 0.6f), mat);
                Cube("PostR", portal, new Vector3(1.45f, 1.6f, 0f), new Vector3(0.5f, 3.2f, 0.6f), mat);
                Cube("Lintel", portal, new Vector3(0f, 3.35f, 0f), new Vector3(3.4f, 0.4f, 0.6f), mat);
                ExitDoor.Swirl(portal, 1.25f);
            }

            Light glow = new GameObject("PortalLight").AddComponent<Light>();
            glow.transform.SetParent(portal, false);
            // The light sits 0.8 m along the doorway's -forward, the side opposite to where
            // arrivals land.
            glow.transform.localPosition = new Vector3(0f, 1.6f, -0.8f);
            glow.type = LightType.Point;
            glow.range = 9f;
            glow.intensity = 1.3f;
            glow.color = new Color(1f, 0.25f, 0.2f);
            glow.shadows = LightShadows.None;
        }
    }

    // One room's worth of teleport network: where each tp in it sends you, by its id.
    internal sealed class TpRoom : MonoBehaviour
    {
        /// <summary>
        /// Maps each id, ignoring case, to a landing position and facing, both local to the
        /// TpRoom's transform.
        /// </summary>
        internal readonly Dictionary<string, KeyValuePair<Vector3, Quaternion>> Spots =
            new Dictionary<string, KeyValuePair<Vector3, Quaternion>>(System.StringComparer.OrdinalIgnoreCase);
    }

    // Sends the local player to this doorway's target when they step into the doorway's box,
    // at most once every two seconds across all doorways.
    internal sealed class TpPortal : MonoBehaviour
    {
        /// <summary>
        /// Shared by every doorway. Starting at -10 means the 2 s cooldown never blocks the first
        /// jump.
        /// </summary>
        private static float lastUse = -10f;

        internal TpRoom Net;
        internal string To = "";

        // The player's private teleport timer, set by reflection after a jump.
        private static readonly System.Reflection.FieldInfo timer =
            HarmonyLib.AccessTools.Field(typeof(Player), "m_teleportTimer");

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Every doorway runs this check on its own each frame. The shared lastUse stops two
            // doorways firing within 2 s.
            if (player == null || player.IsDead() || player.IsTeleporting()) return;
            if (Net == null || Time.time - lastUse < 2f) return;

            // In doorway space the box spans x ±1.4, y -0.6 to 3.4 and z -0.8 to 0.9. A player
            // standing 1 m in front (z = 1) is outside it.
            Vector3 local = transform.InverseTransformPoint(player.transform.position);
            if (Mathf.Abs(local.x) > 1.4f || local.y < -0.6f || local.y > 3.4f || local.z < -0.8f || local.z > 0.9f) return;

            KeyValuePair<Vector3, Quaternion> spot;
            // A target missing at run time just does nothing.
            if (!Net.Spots.TryGetValue(To, out spot)) return;

            Transform room = Net.transform;
            // Spots are turned into world space at the moment of use, so moving root also moves
            // the destinations.
            Vector3 where = room.TransformPoint(spot.Key);
            Quaternion face = room.rotation * spot.Value;
            // Only arm the cooldown for a move that actually happens.
            if (player.TeleportTo(where, face, false))
            {
                lastUse = Time.time;
                // Any failure of the reflective write is swallowed, and the teleport has already
                // started regardless. The field is null when it was not found.
                try { if (timer != null) timer.SetValue(player, 1f); }
                catch (System.Exception) { }
            }
        }
    }

    // A soft glowing halo with a gently pulsing light in front of it: a single long-lived
    // particle that is emitted once.
    internal sealed class Halo : MonoBehaviour
    {
        /// <summary>
        /// A single soft-blob texture, generated once and shared by every halo.
        /// </summary>
        private static Texture2D texture;

        private Light lamp;
        private float phase;

        internal static void Make(Transform root, Vector3 position, Dictionary<string, string> info)
        {
            GameObject node = new GameObject("Halo");
            node.transform.SetParent(root, false);
            node.transform.localPosition = position;
            Halo halo = node.AddComponent<Halo>();
            // A random phase of 0–6 radians keeps neighbouring halos from pulsing in step.
            halo.phase = Random.value * 6f;

            Color tint = new Color(0.96f, 0.86f, 0.6f);
            // "col" is "r|g|b" in invariant culture, e.g. "1|0.5|0.2". A wrong count or any part
            // that fails to parse keeps the default tint.
            string[] bits = Info.Str(info, "col", "").Split('|');
            if (bits.Length == 3 && float.TryParse(bits[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float cr)
                && float.TryParse(bits[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float cg)
                && float.TryParse(bits[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float cb))
                tint = new Color(cr, cg, cb);
            float size = Info.Num(info, "size", 6f);

            // A generated white soft blob, so the particle colour alone decides the tint.
            if (texture == null)
            {
                texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // The normalized distance from the centre, clamped to 1. Alpha is (1 -
                        // edge)^2.2, so it is about 1 at the centre, about 0.22 halfway out and 0
                        // at the rim and corners.
                        float edge = Mathf.Clamp01(new Vector2((x - 31.5f) / 32f, (y - 31.5f) / 32f).magnitude);
                        float a = Mathf.Pow(1f - edge, 2.2f);
                        texture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                texture.Apply();
            }

            ParticleSystem ps = node.AddComponent<ParticleSystem>();
            // Stopped first, because the main module's duration can only be changed while the
            // system is not playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 1f;
            // One burst of one particle, no looping, and a lifetime of about 27.8 hours make the
            // halo effectively permanent.
            main.startLifetime = 100000f;
            main.startSpeed = 0f;
            main.startSize = size;
            main.startColor = new Color(tint.r, tint.g, tint.b, 0.7f);
            // Local space keeps the particle fixed to the node if the node moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 1;

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;

            ParticleSystemRenderer rend = node.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            // Falls back to Sprites/Default when the additive particle shader is missing. With
            // neither shader, the renderer keeps its default material.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
            if (shader != null)
                rend.material = new Material(shader) { mainTexture = texture };
            ps.Play();

            GameObject lit = new GameObject("HaloLight");
            lit.transform.SetParent(node.transform, false);
            // Put the light out in front of the billboard particle.
            lit.transform.localPosition = new Vector3(0f, 0f, -1.5f);
            Light lamp = lit.AddComponent<Light>();
            lamp.type = LightType.Point;
            // The reach follows the halo: the default size 6 gives an 18 m range.
            lamp.range = size * 3f;
            lamp.intensity = 2.2f;
            lamp.color = tint;
            lamp.shadows = LightShadows.None;
            halo.lamp = lamp;
        }

        private void Update()
        {
            // Intensity swings between 1.8 and 2.5 with a period of about 5.2 s, and it replaces
            // the 2.2 set in Make from the first frame on.
            if (lamp != null) lamp.intensity = 1.8f + 0.7f * (0.5f + 0.5f * Mathf.Sin(Time.time * 1.2f + phase));
        }
    }

    // A glowing number on a wall: pulsing text with a point light in front of it, turned
    // round to face back along its marker.
    internal sealed class WallNumber : MonoBehaviour
    {
        /// <summary>
        /// Overwritten in Make with the marker's colour; Update pulses around this value.
        /// </summary>
        private Color shade = new Color(0.35f, 1f, 0.45f);

        private Light glow;
        private TMPro.TextMeshPro tmp;
        private float phase;

        internal static void Make(Transform root, Vector3 position, Quaternion rotation, Dictionary<string, string> info)
        {
            GameObject node = new GameObject("Number");
            node.transform.SetParent(root, false);
            node.transform.localPosition = position;
            // Turned 180° about y, so the text faces back along the marker.
            node.transform.localRotation = rotation * Quaternion.Euler(0f, 180f, 0f);

            WallNumber number = node.AddComponent<WallNumber>();
            number.phase = Random.value * 6f;

            number.tmp = node.AddComponent<TMPro.TextMeshPro>();
            TMPro.TMP_FontAsset font = Jotunn.Managers.GUIManager.Instance != null
                ? Jotunn.Managers.GUIManager.Instance.TMP_AveriaSansLibre : null;
            if (font != null) number.tmp.font = font;
            number.tmp.text = Info.Str(info, "text", "1");
            // "size" is multiplied by 10, so the default 1.4 gives a font size of 14.
            number.tmp.fontSize = Info.Num(info, "size", 1.4f) * 10f;
            number.tmp.fontStyle = TMPro.FontStyles.Bold;
            number.tmp.alignment = TMPro.TextAlignmentOptions.Center;
            number.tmp.enableWordWrapping = false;

            Color mark = new Color(0.35f, 1f, 0.45f);
            // Same "r|g|b" format as the halo colour. Any parse failure keeps the green default.
            string[] colour = Info.Str(info, "col", "").Split('|');
            if (colour.Length == 3 && float.TryParse(colour[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float r)
                && float.TryParse(colour[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float g)
                && float.TryParse(colour[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float b))
                mark = new Color(r, g, b);
            number.shade = mark;
            number.tmp.color = mark;
            // A 4 × 2 area with wrapping off, so longer text runs past it instead of breaking.
            number.tmp.rectTransform.sizeDelta = new Vector2(4f, 2f);

            GameObject lit = new GameObject("NumberGlow");
            lit.transform.SetParent(node.transform, false);
            lit.transform.localPosition = new Vector3(0f, 0f, -0.9f);
            Light glow = lit.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.range = 7f;
            glow.intensity = 1.4f;
            glow.color = mark;
            glow.shadows = LightShadows.None;
            number.glow = glow;
        }

        private void Update()
        {
            // Pulse runs from 0 to 1. The light goes from 1.0 to 1.7, and the text from 85% to
            // full shade. Multiplying a Color by 0.85 also scales alpha, so the text dims to 0.85
            // opacity as well.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.6f + phase);
            if (glow != null) glow.intensity = 1f + 0.7f * pulse;
            if (tmp != null) tmp.color = Color.Lerp(shade * 0.85f, shade, pulse);
        }
    }

    // Green streaks falling through a room: they die where they hit something, and the
    // emitter follows the player while they are high up and close by.
    internal sealed class GreenRain : MonoBehaviour
    {
        private ParticleSystem ps;
        /// <summary>
        /// The world height fixed at build time. Update moves the emitter only in x and z.
        /// </summary>
        private float baseY;

        internal static void Make(Transform root, Vector3 position, Vector3 size)
        {
            GameObject node = new GameObject("GreenRain");
            node.transform.SetParent(root, false);
            node.transform.localPosition = position;
            node.AddComponent<GreenRain>().Build(size);
        }

        private void Build(Vector3 size)
        {
            // Read after Make has parented and placed the node, so this is the final world height.
            baseY = transform.position.y;
            ps = gameObject.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            // 2.4 s at 15 m/s means a streak falls at most 36 m before it dies.
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.045f);
            main.startColor = new Color(0.45f, 1f, 0.4f, 0.6f);
            // World space keeps streaks already falling in place while the emitter follows the
            // player.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // 2400 per second × 2.4 s gives about 5760 live streaks, under this cap of 7000.
            main.maxParticles = 7000;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(2400f);

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A thin slab of size.x by size.z, from which the streaks start.
            shape.scale = new Vector3(size.x, 0.1f, size.z);

            // Falling straight down at a steady speed.
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(-15f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);

            ParticleSystem.CollisionModule col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.dampen = new ParticleSystem.MinMaxCurve(1f);
            col.bounce = new ParticleSystem.MinMaxCurve(0f);
            // Losing all lifetime on collision kills a streak on first contact, and with no bounce
            // nothing rebounds.
            col.lifetimeLoss = new ParticleSystem.MinMaxCurve(1f);
            col.quality = ParticleSystemCollisionQuality.Low;
            col.collidesWith = LayerMask.GetMask("static_solid", "piece", "Default", "terrain");

            ParticleSystemRenderer rend = GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.05f;
            rend.lengthScale = 1.6f;
            Shader s = Shader.Find("Sprites/Default");
            if (s != null) rend.material = new Material(s);

            ps.Play();
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            ParticleSystem.EmissionModule em = ps.emission;
            // Only emits while the player is high up and close by.
            if (player == null || player.transform.position.y < 2500f
                || (player.transform.position - transform.position).sqrMagnitude > 160f * 160f)
            {
                em.enabled = false;
                return;
            }
            em.enabled = true;
            transform.position = new Vector3(player.transform.position.x, baseY, player.transform.position.z);
        }
    }
}
