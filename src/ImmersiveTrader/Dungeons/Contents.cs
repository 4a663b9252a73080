using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>The dungeon's props come packed in the assembly.
    /// Each mesh is stored GZip-compressed as little-endian
    /// floats/ints and a material is built here over the shared
    /// stone shader.</summary>
    internal static class Models
    {
        /// <summary>
        /// Caches are keyed by name and last for the process; a failed lookup is cached too, so it
        /// warns only once.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes =
            new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> materials =
            new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> smooth =
            new Dictionary<string, Texture2D>();
        private static Dictionary<string, float[]> info;

        /// <summary>The stone material that lump materials are copied
        /// from; Scenery.Stone() stands in while it is unset.</summary>
        internal static Material Template;

        private static byte[] Resource(string name)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(
                "ImmersiveTrader.Dungeons.assets." + name))
            {
                // A missing resource gives null rather than throwing; every caller checks for
                // this.
                if (stream == null) return null;
                using (MemoryStream raw = new MemoryStream())
                {
                    stream.CopyTo(raw);
                    return raw.ToArray();
                }
            }
        }

        /// <summary>The six exported values of a lump from
        /// models.txt, all zero when the lump is not listed.</summary>
        internal static float[] Info(string name)
        {
            float[] result;
            // models.txt is parsed once on the first call; a missing file leaves the table empty,
            // so every lump reads as all zeros.
            if (info == null)
            {
                info = new Dictionary<string, float[]>();
                byte[] raw = Resource("models.txt");
                if (raw != null)
                {
                    string[] lines = System.Text.Encoding.UTF8.GetString(raw)
                        .Split('\n');
                    foreach (string line in lines)
                    {
                        string[] parts = line.Trim()
                            .Split(' ');
                        // A line needs a name plus six numbers; shorter lines are skipped, and
                        // extra fields are ignored.
                        if (parts.Length < 7) continue;
                        float[] values = new float[6];
                        for (int i = 0; i < 6; i++)
                        {
                            // Invariant culture so "1.5" parses the same on machines with a comma
                            // decimal mark; a bad number stays 0.
                            float.TryParse(parts[1 + i],
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out values[i]);
                        }
                        // A repeated name keeps its last line.
                        info[parts[0]] = values;
                    }
                }
            }
            // Unknown names get a new zero array on each call, so callers may change it without
            // side effects.
            return info.TryGetValue(name, out result)
                ? result
                : new float[6];
        }

        /// <summary>The raw contents of a packed asset, for consumers
        /// with their own loader (lighting textures).</summary>
        internal static byte[] Raw(string name)
        {
            return Resource(name);
        }

        internal static Mesh Mesh(string name)
        {
            Mesh built;
            if (meshes.TryGetValue(name, out built)) return built;

            byte[] raw = Resource(name + ".mesh.gz");
            if (raw == null)
            {
                Host.Log.LogWarning("IT dung model missing: " + name);
                // A missing mesh is cached as null, so Make still builds a bare, unrendered object
                // for it.
                meshes[name] = null;
                return null;
            }

            using (GZipStream gz = new GZipStream(
                new MemoryStream(raw), CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(gz))
            {
                string magic = System.Text.Encoding.ASCII.GetString(
                    reader.ReadBytes(9));
                // The layout after the magic is: vertex count, submesh count, then all positions,
                // all normals, all UVs, and per submesh a name and its indices.
                if (magic != "DRARINOR2") throw new Exception(
                    "Unsupported mesh format: " + name);
                int vertexCount = reader.ReadInt32();
                int subCount = reader.ReadInt32();
                Vector3[] vertices = new Vector3[vertexCount];
                Vector3[] normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++) vertices[i] =
                    new Vector3(reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle());
                for (int i = 0; i < vertexCount; i++) normals[i] =
                    new Vector3(reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle());
                for (int i = 0; i < vertexCount; i++) uvs[i] =
                    new Vector2(reader.ReadSingle(),
                        reader.ReadSingle());

                Mesh result = new Mesh();
                result.name = "IT dung " + name;
                // Past 65,535 vertices 16-bit indices overflow; the 65,000 threshold leaves a
                // margin.
                if (vertexCount > 65000) result.indexFormat =
                    UnityEngine.Rendering.IndexFormat.UInt32;
                result.vertices = vertices;
                result.normals = normals;
                result.uv = uvs;
                result.subMeshCount = subCount;
                for (int s = 0; s < subCount; s++)
                {
                    // Material names in the order Unity sub meshes
                    // its materials; the lump knows which materials
                    // it needs, so only the count and indices matter.
                    int nameLength = reader.ReadInt32();
                    // The name bytes are skipped but must still be read to keep the stream
                    // aligned.
                    reader.ReadBytes(nameLength);
                    int indexCount = reader.ReadInt32();
                    int[] indices = new int[indexCount];
                    for (int i = 0; i < indexCount; i++)
                        indices[i] = reader.ReadInt32();
                    result.SetTriangles(indices, s);
                }
                // Bounds are rebuilt from the vertices; normals come from the file as they are.
                result.RecalculateBounds();
                meshes[name] = result;
                return result;
            }
        }

        /// <summary>A material over the stone shader with one of the
        /// exported textures as its color. Normal, metal and emission
        /// maps are cleared and the tint is set to white.</summary>
        internal static Material Material(string texture)
        {
            Material cached;
            if (materials.TryGetValue(texture, out cached)) return cached;

            byte[] raw = Resource("tex_" + texture + "_color.png");
            Material template = Template != null
                ? Template
                : Scenery.Stone();
            if (raw == null || template == null)
            {
                Host.Log.LogWarning("IT dung texture/material missing: "
                    + texture);
                // On a missing texture the bare template is cached and shared, so later edits to
                // it reach every such lump.
                materials[texture] = template;
                return template;
            }

            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.name = "IT dung " + texture;
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG.
            ImageConversion.LoadImage(tex, raw);
            // Point filtering: the Ashlands atlas blocks look flat-
            // shaded, and bilinear smears that look into a low-poly
            // model instead of reading as texture.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 1;

            Material material = new Material(template);
            material.name = "IT dung " + texture;
            material.SetTexture("_MainTex", tex);
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
            // The copied template's own maps are cleared so stone normals and glow do not show
            // through the new color map.
            string[] maps = { "_BumpMap", "_MetallicGlossMap",
                "_EmissionMap" };
            foreach (string map in maps)
            {
                if (material.HasProperty(map))
                    material.SetTexture(map, null);
            }
            string[] keywords = { "_NORMALMAP", "_METALLICGLOSSMAP",
                "_EMISSION" };
            foreach (string keyword in keywords)
                material.DisableKeyword(keyword);
            string[] colors = { "_Color", "_BaseColor" };
            foreach (string color in colors)
            {
                if (material.HasProperty(color))
                    material.SetColor(color, Color.white);
            }
            materials[texture] = material;
            return material;
        }

        /// <summary>The exported color map as a bilinear, mipmapped
        /// texture, for materials built elsewhere.</summary>
        internal static Texture2D SmoothTexture(string texture)
        {
            Texture2D cached;
            // A destroyed texture compares equal to null in Unity, so it is loaded again.
            if (smooth.TryGetValue(texture, out cached) && cached != null)
                return cached;

            byte[] raw = Resource("tex_" + texture + "_color.png");
            if (raw == null)
            {
                // Misses are not cached here, so a missing texture warns on every call.
                Host.Log.LogWarning("IT dung texture missing: " + texture);
                return null;
            }
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.name = "IT dung " + texture;
            ImageConversion.LoadImage(tex, raw);
            // Bilinear, as the game's own dungeon materials filter.
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 2;
            smooth[texture] = tex;
            return tex;
        }

        /// <summary>A lump as a child renderer, with a mesh collider
        /// on the named layer when a collider layer is given.</summary>
        internal static GameObject Make(string mesh, string texture,
            Transform parent, Vector3 localPosition,
            Quaternion localRotation, Vector3 localScale,
            string colliderLayer = null)
        {
            Mesh built = Mesh(mesh);
            GameObject go = new GameObject(mesh);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = localRotation;
            go.transform.localScale = localScale;
            if (built == null) return go;

            go.AddComponent<MeshFilter>().sharedMesh = built;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material(texture);
            if (colliderLayer != null)
            {
                int layer = LayerMask.NameToLayer(colliderLayer);
                // An unknown layer name gives -1; the object stays on its default layer but still
                // gets the collider.
                if (layer >= 0) go.layer = layer;
                go.AddComponent<MeshCollider>().sharedMesh = built;
            }
            return go;
        }
    }

    /// <summary>An object that rests where the generator put it and
    /// slides or turns away when its state key flips. State is the
    /// world's (RoomState), so the move survives a restart and every
    /// player sees the same. Child animators are driven instead when
    /// the object has any.</summary>
    public sealed class Mover : MonoBehaviour
    {
        internal string Id = "";
        internal Vector3 Offset = Vector3.up * 4.2f;
        /// <summary>Rotation about the local pivot, the way doors
        /// swing off a jamb rather than sliding on a rail.</summary>
        internal float Turn;
        internal Vector3 Pivot;
        internal float Seconds = 2.5f;
        internal bool Sound = true;
        internal string SoundName = "sfx_stonedoor_sliding_open";
        /// <summary>Where the open flag, its time and its direction
        /// are kept.</summary>
        internal RoomState State;
        private long seen = -1;
        private bool first = true;

        /// <summary>Which way an opening turns by default.</summary>
        internal int Direction = 1;
        private Animator[] doors;

        private int shownState = int.MinValue;
        private float nextSound;

        /// <summary>Center of the lump as it stands, so a slam can
        /// shake and dust where the stone landed rather than where a
        /// pivoted part merely began.</summary>
        private Vector3 Middle()
        {
            Renderer[] lumps = GetComponentsInChildren<Renderer>();
            if (lumps.Length == 0) return transform.position;
            Bounds bounds = lumps[0].bounds;
            foreach (Renderer lump in lumps) bounds.Encapsulate(lump.bounds);
            return bounds.center;
        }

        internal bool IsOpen => State != null
            && State.GetInt(State.K(Id, "o"), 0) == 1;

        internal void SetOpen(bool open)
        {
            SetOpen(open, Direction);
        }

        /// <summary>Opens or closes, with the way the next open
        /// turns chosen by the caller.</summary>
        internal void SetOpen(bool open, int direction)
        {
            // Setting the state it already has is skipped, so the stored time is not reset and a
            // finished move does not replay.
            if (State == null || !State.Valid || IsOpen == open) return;
            State.Set(State.K(Id, "o"), open ? 1 : 0);
            State.Set(State.K(Id, "ot"), RoomState.Now());
            // Direction is kept only as +1 or -1; zero counts as +1.
            State.Set(State.K(Id, "dir"), direction >= 0 ? 1 : -1);
        }

        /// <summary>A trigger's spec, such as "north:1|south:2.5|east"
        /// or "!east": which named movers open, each after an optional
        /// delay in seconds, and which close, marked by a leading
        /// '!'.</summary>
        internal static void OpenSpec(string spec,
            Dictionary<string, Mover> movers)
        {
            // Empty or null input is a no-op; each '|' entry is handled on its own, so one bad
            // entry never stops the rest.
            if (string.IsNullOrEmpty(spec) || movers == null) return;
            foreach (string raw in spec.Split('|'))
            {
                bool close = raw.StartsWith("!",
                    StringComparison.Ordinal);
                string[] parts = (close ? raw.Substring(1) : raw)
                    .Split(':');
                float delay = 0f;
                if (parts.Length > 1)
                    float.TryParse(parts[1],
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out delay);
                Mover mover;
                // Unknown or empty names are skipped without a warning; "!" alone names nothing
                // and does nothing.
                if (parts[0].Length == 0
                    || !movers.TryGetValue(parts[0], out mover))
                    continue;
                if (close) mover.SetOpen(false);
                else mover.OpenAfter(delay);
            }
        }

        internal void OpenAfter(float delay)
        {
            if (State == null || !State.Valid || IsOpen) return;
            // The open time is stored in the future, so every client computes a negative Since
            // until the delay runs out and the stone waits. Example: delay 1.5 stores Now() plus
            // 15,000,000 ticks.
            State.Set(State.K(Id, "o"), 1);
            // A negative delay is clamped to 0 instead of back-dating the move.
            State.Set(State.K(Id, "ot"),
                RoomState.Now() + (long)(Mathf.Max(0f, delay)
                * TimeSpan.TicksPerSecond));
            State.Set(State.K(Id, "dir"),
                Direction >= 0 ? 1 : -1);
        }

        /// <summary>Which way to swing away from a point, read off
        /// the door's own front.</summary>
        internal int AwayFrom(Vector3 from)
        {
            Animator door = doors != null && doors.Length > 0
                ? doors[0]
                : GetComponentInChildren<Animator>();
            if (door == null) return Direction;
            return Vector3.Dot(door.transform.forward,
                from - door.transform.position) < 0f ? 1 : -1;
        }

        private void UpdateDoors()
        {
            // The stored direction wins over the local default, so every client swings the same
            // way.
            int dir = State.GetInt(State.K(Id, "dir"), Direction);
            int wanted = IsOpen ? (dir < 0 ? -1 : 1) : 0;
            if (wanted == shownState) return;
            // The first state seen after load is applied silently, so doors already open on rejoin
            // make no sound.
            bool snap = shownState == int.MinValue;
            shownState = wanted;
            foreach (Animator door in doors)
            {
                if (door == null) continue;
                door.SetInteger("state", wanted);
                if (snap) continue;
                // Effects are borrowed from the game prefab whose name matches the animator's
                // object, so a door renamed away from a prefab name moves without sound.
                GameObject actor = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(
                        door.gameObject.name)
                    : null;
                Door real = actor != null
                    ? actor.GetComponent<Door>()
                    : null;
                EffectList fx = real == null
                    ? null
                    : (wanted != 0 ? real.m_openEffects
                        : real.m_closeEffects);
                if (fx == null || fx.m_effectPrefabs == null) continue;
                foreach (EffectList.EffectData effect in
                    fx.m_effectPrefabs)
                {
                    if (effect == null || !effect.m_enabled
                        || effect.m_prefab == null) continue;
                    Fx.Play(effect.m_prefab.name, door.transform.position,
                        door.transform.rotation, 4f, 1f);
                }
            }
        }

        private void Update()
        {
            if (State == null || !State.Valid) return;
            // Animators are looked up once, inactive ones included; doors added later are never
            // picked up.
            if (doors == null)
                doors = GetComponentsInChildren<Animator>(true);
            // Objects with animators leave their transform alone and only drive the "state"
            // parameter.
            if (doors.Length != 0)
            {
                UpdateDoors();
                return;
            }
            long at = State.GetLong(State.K(Id, "ot"), 0);
            bool open = IsOpen;
            double since = RoomState.Since(at);
            // Smoothstep, since the kinematic stone otherwise moves
            // on a straight line between the two states and the turn
            // and the drop meet as a kink.
            float progress = at == 0
                ? 1f
                : Mathf.Clamp01((float)(since / Seconds));
            // Smoothstep 3p²-2p³: at p 0.5 it stays 0.5, at p 0.25 it gives 0.156, so it starts
            // and ends slowly.
            progress = progress * progress * (3f - 2f * progress);
            float toward = open ? progress : 1f - progress;
            if (Turn != 0f)
            {
                Quaternion rotation = Quaternion.AngleAxis(
                    Turn * toward, Vector3.up);
                transform.localRotation = rotation;
                // Rotating about Pivot instead of the origin: the position moves by Pivot minus
                // the rotated Pivot, so the pivot point itself stays put.
                transform.localPosition = Pivot - rotation * Pivot
                    + Offset * toward;
            }
            else transform.localPosition = Offset * toward;

            bool stone = SoundName.IndexOf("stone",
                StringComparison.OrdinalIgnoreCase) >= 0;
            // A negative Since means a delayed open not yet due; the change is not taken until it
            // is due, so the sound lines up with the motion.
            if (at != seen && since >= 0)
            {
                seen = at;
                // The object that was already moved stays put on
                // load or rejoin; the sound belongs to changes.
                if (!first && since < Seconds)
                {
                    if (Sound)
                    {
                        Vector3 struck = Turn != 0f && transform.parent != null
                            ? transform.parent.TransformPoint(Pivot)
                            : Middle();
                        Fx.Play(SoundName, struck, Quaternion.identity,
                            6f, 1f);
                        if (stone) Fx.Shake(struck, 35f, 0.15f);
                        nextSound = Time.time + 2f;
                    }
                    if (BurstName.Length > 0 && !BurstAtEnd
                        && transform.parent != null)
                        Fx.Play(BurstName,
                            transform.parent.TransformPoint(BurstAt),
                            Quaternion.identity, 6f, 1f);
                }
                first = false;
            }
            else if (Sound && stone && since >= 0
                && since < Seconds - 0.5
                && Time.time >= nextSound)
            {
                // A slam is felt, not heard once: a long slide gets
                // another knock every couple of seconds.
                Vector3 moving = Middle();
                Fx.Play(SoundName, moving, Quaternion.identity, 6f, 1f);
                Fx.Shake(moving, 35f, 0.1f);
                nextSound = Time.time + 2f;
            }

            // The thud belongs to the instant of landing, once, and
            // only to a move this client watched happen.
            if (since >= 0 && since < Seconds)
                movingFor = at;
            else if (since >= Seconds && movingFor == at
                && landedFor != at)
            {
                landedFor = at;
                if (BurstName.Length > 0 && transform.parent != null)
                    Fx.Play(BurstName,
                        transform.parent.TransformPoint(BurstAt),
                        Quaternion.identity, 6f, 1f);
                Fx.Play("sfx_rock_destroyed", Middle(), Quaternion.identity,
                    5f, 1f);
                Fx.Shake(Middle(), 30f, 0.12f);
            }
        }

        /// <summary>
        /// Burst fields are set by the builder; an empty BurstName turns the dust off.
        /// </summary>
        internal string BurstName = "";
        internal Vector3 BurstAt;
        internal bool BurstAtEnd;
        private long movingFor = -1;
        private long landedFor = -1;
    }

    /// <summary>Idle life for the kind of monster that shares a
    /// chamber for company: it sways where it stands instead of
    /// frozen.</summary>
    public sealed class Sway : MonoBehaviour
    {
        internal float Amplitude = 5f;
        internal float Period = 4f;
        private Quaternion rest;
        private float phase;

        private void Start()
        {
            rest = transform.localRotation;
            // A random phase and a period spread of 0.8 to 1.3 keep several swaying monsters out
            // of step.
            phase = UnityEngine.Random.value * 6.28f;
            Period *= UnityEngine.Random.Range(0.8f, 1.3f);
        }

        private void Update()
        {
            // 6.28 is about 2π, so one full sway takes Period seconds. The roll runs at 0.8 times
            // the pitch frequency so the path never closes into a plain loop.
            float wave = Time.time * 6.28f / Period + phase;
            transform.localRotation = rest * Quaternion.Euler(
                Amplitude * Mathf.Sin(wave), 0f,
                Amplitude * 0.7f * Mathf.Cos(wave * 0.8f));
        }
    }
#if ITD_TWIN // SpikePlate, TrapWatch, Prefabs: the ObriNia.Dungeons copies are built

    /// <summary>A floor plate that stakes whoever steps on it: the
    /// plate sinks, after Wait seconds the spikes rise, stay up and
    /// sink again, and the local player is hurt once per press while
    /// standing over it.</summary>
    public sealed class SpikePlate : MonoBehaviour
    {
        internal string Id = "plate";
        internal float Damage = 35f;
        internal float SizeX = 1.9f;
        internal float SizeZ = 1.9f;
        internal float Wait = 1f;
        internal RoomState State;
        private Transform plate;
        private Transform[] spikes;
        /// <summary>
        /// Starts at 0 so a plate that never fired matches a stored time of 0 and makes no sound.
        /// </summary>
        private long seen;
        private bool started;
        private bool hurt;

        private const float Up = 0.2f;
        private const float Stay = 2.0f;
        private const float Down = 0.5f;
        // A player still standing on the plate presses it again once
        // this many seconds have passed; nobody has to step off first.
        private const float Rearm = 6f;

        private void Start()
        {
            GameObject slab = Scenery.Box("Plate", transform,
                new Vector3(0, 0.04f, 0), new Vector3(SizeX, 0.1f, SizeZ),
                "piece", true);
            plate = slab.transform;
            List<Transform> points = new List<Transform>();
            const float Spacing = 0.6f;
            // About one spike per 0.6 m, at least one. Example: SizeX 1.9 gives ceil(3.17) = 4
            // spikes across, each centred in its quarter.
            int sx = Mathf.Max(1, Mathf.CeilToInt(SizeX / Spacing));
            int sz = Mathf.Max(1, Mathf.CeilToInt(SizeZ / Spacing));
            for (int x = 0; x < sx; x++)
            {
                for (int z = 0; z < sz; z++)
                {
                    GameObject spike = Scenery.Decor("dvergrprops_wood_stake",
                        transform,
                        new Vector3((x + 0.5f) * SizeX / sx - SizeX / 2f, 0f,
                            (z + 0.5f) * SizeZ / sz - SizeZ / 2f),
                        Quaternion.identity,
                        new Vector3(0.6f, 0.01f, 0.6f));
                    if (spike != null) points.Add(spike.transform);
                }
            }
            spikes = points.ToArray();
        }

        private bool Over(Vector3 world, float halfX, float halfZ,
            float height)
        {
            Vector3 p = transform.InverseTransformPoint(world);
            return Mathf.Abs(p.x) < halfX && Mathf.Abs(p.z) < halfZ
                && p.y > -0.4f && p.y < height;
        }

        private void Update()
        {
            if (State == null || !State.Valid || spikes == null) return;
            string key = State.K(Id, "t");
            long at = State.GetLong(key, 0);
            double since = RoomState.Since(at);
            Player local = Player.m_localPlayer;
            // Only the local player triggers. The trigger box is 5 cm inside the plate and the
            // hurt box 10 cm outside, so a player hit at the edge is still caught.
            if (local != null && !local.IsDead() && since > Rearm
                && Over(local.transform.position,
                    SizeX / 2f - 0.05f, SizeZ / 2f - 0.05f, 0.7f))
            {
                State.Set(key, RoomState.Now());
                // Read back after writing, so the shown time is whatever the state holds.
                at = State.GetLong(key, 0);
                since = 0;
            }
            if (at != seen)
            {
                seen = at;
                // A new press re-arms the hit; one press hurts at most once.
                hurt = false;
                // Loading into an old press plays no click; only a fresh press within its first
                // second does.
                if (started && since < 1.0)
                    Fx.Play("sfx_build_hammer_metal", transform.position,
                        Quaternion.identity, 3f, 1f);
            }
            started = true;
            float rise = 0f;
            // The timeline after a press is: wait Wait seconds, rise 0.2 s, stay 2 s, sink 0.5 s.
            // With Wait 1 the spikes are fully up from 1.2 s to 3.2 s and gone at 3.7 s, inside
            // the 6 s Rearm.
            if (since >= Wait && since < Wait + Up)
                rise = (float)((since - Wait) / Up);
            else if (since >= Wait + Up && since < Wait + Up + Stay)
                rise = 1f;
            else if (since >= Wait + Up + Stay
                && since < Wait + Up + Stay + Down)
                rise = 1f - (float)((since - Wait - Up - Stay) / Down);
            plate.localPosition = new Vector3(0, since >= 0
                && since < Wait + Up + Stay ? -0.02f : 0.04f, 0);
            foreach (Transform spike in spikes)
                spike.localScale = new Vector3(0.6f, Mathf.Max(0.01f, 0.5f * rise),
                    0.6f);
            // Damage lands only once the spikes are more than 60% up, not at the first twitch.
            if (rise > 0.6f && !hurt)
            {
                Player player = Player.m_localPlayer;
                if (player != null && !player.IsDead()
                    && Over(player.transform.position, SizeX / 2f + 0.1f,
                        SizeZ / 2f + 0.1f, 1.6f))
                {
                    hurt = true;
                    HitData hit = new HitData();
                    // Pierce damage scales with the room's level through Difficulty.TrapScale.
                    hit.m_damage.m_pierce = Damage * Difficulty.TrapScale(
                        State.Level);
                    hit.m_point = player.transform.position;
                    hit.m_dir = Vector3.up;
                    // No push, so the hit does not throw the player off the plate.
                    hit.m_pushForce = 0f;
                    player.Damage(hit);
                    Fx.Play("vfx_clubhit", player.transform.position
                        + Vector3.up * 0.3f, Quaternion.identity, 2f, 1f);
                }
            }
        }
    }

    /// <summary>Looks after a Troll trap standing at this spot: its
    /// owner puts back any health the trap loses and disarms it if it
    /// was armed, and a hover box lets players disarm it by hand.</summary>
    public sealed class TrapWatch : MonoBehaviour
    {
        private float next;
        private Trap trap;
        private ZNetView view;

        private void Update()
        {
            if (Time.time < next) return;
            // Checked four times a second, not every frame.
            next = Time.time + 0.25f;
            if (trap == null) Find();
            else if (view == null || !view.IsValid()) trap = null;
            else
            {
                // Only the ZDO owner writes health, so clients do not fight over it.
                if (!view.IsOwner()) return;
                var zdo = view.GetZDO();
                float health = zdo.GetFloat(ZDOVars.s_health, -1f);
                // -1 means the health key is absent; nothing is done until the trap has one.
                if (health < 0f) return;
                // The baseline follows the highest health seen, so healing is kept and only a drop
                // below it is undone.
                if (baseline < 0f || health > baseline) baseline = health;
                // The 0.5 slack ignores float noise in the synced value.
                if (health < baseline - 0.5f)
                {
                    // Put the lost health back and disarm the trap.
                    zdo.Set(ZDOVars.s_health, baseline);
                    if (zdo.GetInt(ZDOVars.s_state, 0) == 1)
                        view.InvokeRPC("RPC_RequestStateChange", 0);
                }
            }
        }

        private void Find()
        {
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<Trap>())
            {
                // Only a trap within 2.5 m of this spot is adopted, and only the first valid one.
                if ((candidate.transform.position - transform.position)
                        .sqrMagnitude > 2.5f * 2.5f)
                    continue;
                var net = candidate.GetComponent<ZNetView>();
                if (net == null || !net.IsValid()) continue;
                trap = candidate;
                view = net;
                // Reset so the next health read sets a new baseline for the new trap.
                baseline = -1f;
                GameObject shield = Scenery.Body("Disarm", candidate.transform,
                    new Vector3(0f, 0.4f, 0f), new Vector3(1.9f, 0.9f, 1.9f),
                    "piece_nonsolid");
                // An empty hover text when the trap is not armed hides the prompt.
                Use.On(shield, "Troll trap",
                    () => view.IsValid()
                        && view.GetZDO().GetInt(ZDOVars.s_state, 0) == 1
                        ? "Disarm the trap" : "",
                    (Humanoid user) =>
                    {
                        if (view.IsValid()
                            && view.GetZDO().GetInt(ZDOVars.s_state, 0)
                                == 1)
                        {
                            view.InvokeRPC("RPC_RequestStateChange", 0);
                            return true;
                        }
                        return false;
                    }, null);
                break;
            }
        }

        private float baseline = -1f;
    }

    /// <summary>Registers the dungeon's network prefabs with the
    /// scene.</summary>
    internal static class Prefabs
    {
        internal const string ChamberName = "itdung_chamber";
        internal const string FallsAName = "itdung_falls_a";
        internal const string FallsBName = "itdung_falls_b";
        internal const string FloodName = "itdung_flood";
        internal const string DungeonName = "itdung_dungeon";
        private static GameObject storage;

        internal static void Release()
        {
            Items.ReleaseCog();
            RigKit.Release();
            Vfx.Release();
            if (storage != null) UnityEngine.Object.Destroy(storage);
            storage = null;
        }

        internal static void Register(ZNetScene scene)
        {
            // Registering again tears down the previous storage first, so repeated scene loads do
            // not stack duplicate templates.
            Release();
            // Inactive holder, so the templates built under it do not
            // wake up; instantiating a template still gives a live
            // instance.
            storage = new GameObject("IT dung storage");
            storage.SetActive(false);
            storage.transform.SetParent(scene.transform, false);

            // m_namedPrefabs is private; the templates are written into it by reflection so hash
            // lookups find them at once, as well as into m_prefabs.
            Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)
                AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
                    .GetValue(scene);

            Make(scene, named, ChamberName,
                (go) => go.AddComponent<Chamber>());
            Make(scene, named, FallsAName, (go) =>
            {
                var c = go.AddComponent<Chamber>();
                c.Falls = true;
                c.Speed = 0.25f;
                c.DrainOnLeave = true;
            });
            Make(scene, named, FallsBName, (go) =>
            {
                var c = go.AddComponent<Chamber>();
                c.Falls = true;
                c.Speed = 0.5f;
                c.DrainOnLeave = false;
            });
            Make(scene, named, FloodName,
                (go) => go.AddComponent<FloodVolume>());
            Make(scene, named, DungeonName,
                (go) => go.AddComponent<global::ImmersiveTrader.Dungeons.Dungeon>(),
                persistent: true);
            Make(scene, named, "itdung_room",
                (go) => go.AddComponent<TemplateRoom>());
            foreach (string kind in Marker.Kinds)
                Make(scene, named, kind,
                    (go) => go.AddComponent<Marker>().Kind = kind);
            // The count is 6 fixed prefabs plus the markers; the later prefabs are not counted.
            Host.Log.LogInfo("IT dung registered its prefabs ("
                + (6 + Marker.Kinds.Length) + ").");

            // Guarded separately: a mis-named asset or a shader
            // lookup miss in one piece must not lose the others.
            try { Items.RegisterCog(scene, storage); }
            catch (Exception exception) { Host.Log.LogError(
                "IT dung crypt cogwheel failed: " + exception); }
            try { Items.RegisterChest(scene, storage); }
            catch (Exception exception) { Host.Log.LogError(
                "IT dung crypt chest failed: " + exception); }
            try { Items.RegisterWarden(scene, storage); }
            catch (Exception exception) { Host.Log.LogError(
                "IT dung crypt warden failed: " + exception); }
            try { Items.RegisterMire(scene, storage); }
            catch (Exception exception) { Host.Log.LogError(
                "IT dung swamp Colossus failed: " + exception); }
            // The bog prefabs are not saved with the world and are re-made by whatever places
            // them.
            Make(scene, named, "ITD_BogObelisk",
                (go) => go.AddComponent<BogObelisk>(), persistent: false);
            Make(scene, named, "ITD_BogZone",
                (go) => go.AddComponent<BogZone>(), persistent: false);

            // Particles and lights for all of the above. Guarded like
            // the crypt's gear: a missing asset or a shader lookup
            // miss must not lose the dungeon itself.
            try { Vfx.Register(scene, storage); }
            catch (Exception exception) { Host.Log.LogError(
                "IT dung effects failed: " + exception); }
            try { Items.RegisterWarrior(scene, storage); }
            catch (Exception exception) { Host.Log.LogError(
                "IT dung warrior failed: " + exception); }
            try { Items.RegisterBrothers(scene, storage); }
            catch (Exception exception) { Host.Log.LogError(
                "IT dung brothers failed: " + exception); }
            try { Items.RegisterWraith(scene, storage); }
            catch (Exception exception) { Host.Log.LogError(
                "IT dung Mire Wraith failed: " + exception); }
        }

        private static void Make(ZNetScene scene,
            Dictionary<int, GameObject> dict, string name,
            Action<GameObject> add, bool syncScale = false,
            bool persistent = true)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(storage.transform, false);
            ZNetView view = go.AddComponent<ZNetView>();
            view.m_persistent = persistent;
            view.m_distant = false;
            view.m_syncInitialScale = syncScale;
            add(go);
            // Keyed by the game's stable name hash, so all peers agree; a repeated name replaces
            // the earlier entry.
            dict[name.GetStableHashCode()] = go;
            // The check stops duplicates in m_prefabs when the same template is added twice.
            if (!scene.m_prefabs.Contains(go))
                scene.m_prefabs.Add(go);
        }
    }
#endif
}
