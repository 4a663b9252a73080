using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ObriNia.Dungeons;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ObriNia.Pack
{
    // The gear of a pack animal: bags and boxes and a load hung from the beast's own bones.
    // A prop borrows its mesh and materials from a game prefab; what a variant has none of,
    // it gets none of.
    public sealed class PackLook : MonoBehaviour
    {
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, GameObject> sources = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Material[]> materials = new Dictionary<string, Material[]>();
        private static readonly Dictionary<string, Mesh> propMeshes = new Dictionary<string, Mesh>();
        public string Variant;

        internal static void Release()
        {
            meshes.Clear();
            sources.Clear();
            materials.Clear();
            propMeshes.Clear();
            PackLantern.Release();
            PackReins.Release();
        }

        private void Start()
        {
            // No device to build one: the dedicated server has no body for it.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }
            try
            {
                Build();
            }
            catch (Exception e)
            {
                Host.Log.LogError("[juki] the gear of " + name + " failed: " + e);
            }
        }

        // The body itself: the Visual renderer, not the placeholder hidden under it.
        private static SkinnedMeshRenderer Body(GameObject root, string rendererName)
        {
            foreach (SkinnedMeshRenderer mesh in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (mesh.name != rendererName)
                {
                    continue;
                }
                for (Transform t = mesh.transform; t != null && t != root.transform; t = t.parent)
                {
                    if (t.name == "Visual")
                    {
                        return mesh;
                    }
                }
            }
            return null;
        }

        // A body's joints by name.
        private static Dictionary<string, Transform> Skeleton(SkinnedMeshRenderer body)
        {
            Dictionary<string, Transform> by = new Dictionary<string, Transform>();
            foreach (Transform bone in body.bones)
            {
                if (bone != null && !by.ContainsKey(bone.name))
                {
                    by[bone.name] = bone;
                }
            }
            return by;
        }

        private void Build()
        {
            PackData data = PackData.Load(Variant);
            PackKind kind = PackKind.Find(Variant);
            GameObject prefab = ZNetScene.instance.GetPrefab(kind.Prefab);
            SkinnedMeshRenderer body = Body(gameObject, data.Renderer);
            // The prefab's body gives the rest shape: bind poses come from its bones, not the live
            // instance's, whose joints may already be posed.
            SkinnedMeshRenderer styled = Body(prefab, data.Renderer);
            if (body == null || styled == null)
            {
                Host.Log.LogError("[juki] " + kind.Prefab + ": no body renderer '" + data.Renderer + "'");
                return;
            }
            Dictionary<string, Transform> joint = Skeleton(body);
            Dictionary<string, Transform> shape = Skeleton(styled);

            // One bone per entry of the data; a swayed one is the stack's node at its pivot.
            Transform[] bones = new Transform[data.Bones.Length];
            Matrix4x4[] poses = new Matrix4x4[data.Bones.Length];
            // Bind poses are taken relative to the prefab root, so a bone's pose is its rest
            // placement in the animal's own space.
            Matrix4x4 to = prefab.transform.worldToLocalMatrix;
            Dictionary<string, PackSway.Stack> stacks = new Dictionary<string, PackSway.Stack>();
            for (int i = 0; i < bones.Length; i++)
            {
                PackData.SwayFit face = data.Sway.Find(f => f.Bone == data.Bones[i]);
                if (face != null)
                {
                    // A kinematic node at the pivot.
                    Transform node = new GameObject("juki_" + face.Bone.Substring(1)).transform;
                    node.SetParent(transform, false);
                    node.localPosition = face.Pivot;
                    node.gameObject.layer = gameObject.layer;
                    Rigidbody rb = node.gameObject.AddComponent<Rigidbody>();
                    rb.isKinematic = true;
                    rb.useGravity = false;
                    // A swayed bone rests at its pivot with no turn, so vertices skinned to it
                    // move with the node as it sways.
                    poses[i] = Matrix4x4.Translate(face.Pivot);
                    bones[i] = node;
                    stacks[face.Bone] = new PackSway.Stack { Node = node, Pivot = face.Pivot };
                }
                else if (data.Bones[i].Length > 0 && joint.TryGetValue(data.Bones[i], out Transform hit) &&
                         shape.TryGetValue(data.Bones[i], out Transform node2))
                {
                    bones[i] = hit;
                    poses[i] = to * node2.localToWorldMatrix;
                }
                else
                {
                    if (data.Bones[i].Length > 0)
                    {
                        Host.Log.LogWarning("[juki] " + kind.Prefab + ": no bone '" + data.Bones[i] + "'");
                    }
                    // An unfound or empty bone falls back to the animal's own transform with an
                    // identity pose, so its vertices follow the root and indices stay valid.
                    bones[i] = transform;
                    poses[i] = Matrix4x4.identity;
                }
            }
            // A swayed face's pins, each on its bone and that bone's pose.
            List<PackSway.Stack> live = new List<PackSway.Stack>();
            foreach (PackData.SwayFit face in data.Sway)
            {
                if (!stacks.TryGetValue(face.Bone, out PackSway.Stack one))
                {
                    continue;
                }
                // Exactly five anchors per swayed face; face.Anchors must hold at least five or
                // this throws.
                one.Anchors = new PackAnchor[5];
                for (int a = 0; a < 5; a++)
                {
                    one.Anchors[a] = new PackAnchor(face.Anchors[a], bones, poses);
                }
                one.Under = new PackAnchor[face.Under.Length];
                for (int a = 0; a < face.Under.Length; a++)
                {
                    one.Under[a] = new PackAnchor(face.Under[a], bones, poses);
                }
                live.Add(one);
            }
            List<Collider> solid = new List<Collider>();

            // The holder of the gear's own meshes.
            GameObject riders = new GameObject("juki_gear");
            riders.transform.SetParent(transform, false);
            int layer = body.gameObject.layer;
            // The same mesh with the same place twice is placed once.
            HashSet<string> already = new HashSet<string>();
            int placed = 0, missing = 0;
            foreach (PackData.Prop prop in data.Props)
            {
                // The key rounds the placement's position to four decimals, so two entries
                // differing by less than that on the same bone and mesh count as one.
                if (!already.Add(prop.Asset + "|" + prop.Mesh + "|" + prop.Bone + "|" + prop.Place.GetColumn(3).ToString("F4")))
                {
                    continue;
                }
                // Only props on a swayed stack can become solid; others get no collider list.
                if (Put(prop, bones[prop.Bone], poses[prop.Bone], layer, stacks.ContainsKey(data.Bones[prop.Bone]) ? solid : null))
                {
                    placed++;
                }
                else
                {
                    missing++;
                }
            }
            // The luggage: its tie on the stack, then whatever sits in it
            foreach (PackData.Bag bag in data.Bags)
            {
                if (!stacks.TryGetValue(bag.Bone, out PackSway.Stack at))
                {
                    continue;
                }
                Transform anchor = new GameObject("juki_bag").transform;
                anchor.SetParent(at.Node, false);
                // Bag positions are given in animal space; subtracting the pivot puts the anchor
                // in the node's space, e.g. tie (0,1.2,0.4) on pivot (0,1,0) gives (0,0.2,0.4).
                anchor.localPosition = bag.Tied - at.Pivot;
                // The bag's pose is a plain translation to its tie, so Put's inverse turns a
                // prop's animal-space placement into one relative to the anchor.
                Matrix4x4 bagPose = Matrix4x4.Translate(bag.Tied);
                foreach (PackData.Prop p in bag.Props)
                {
                    // Bag props share the set with loose props but use "bag" in place of the bone,
                    // so a bag prop never clashes with a bone prop.
                    if (!already.Add(p.Asset + "|" + p.Mesh + "|bag|" + p.Place.GetColumn(3).ToString("F4")))
                    {
                        continue;
                    }
                    if (Put(p, anchor, bagPose, layer, solid))
                    {
                        placed++;
                    }
                    else
                    {
                        missing++;
                    }
                }
                // Its strap: a box between the tie and where it's held.
                Material strapSkin = Texture(bag.Strap.Texture);
                Vector3 held = bag.Held - bag.Tied;
                // A strap shorter than 1 cm (squared length 0.0001) is skipped, which also keeps
                // LookRotation off a zero vector.
                if (strapSkin != null && held.sqrMagnitude > 0.0001f)
                {
                    Transform beam = PackReins.Box("juki_bag_strap", anchor, bag.Strap, strapSkin, layer);
                    // The box is centred halfway along the strap and stretched to its full length
                    // on z.
                    beam.localPosition = held * 0.5f;
                    beam.localRotation = Quaternion.LookRotation(held.normalized, Vector3.up);
                    beam.localScale = new Vector3(bag.Strap.Thick, bag.Strap.Width, held.magnitude);
                }
                anchor.gameObject.AddComponent<PackBag>().Init(transform, held);
            }
            // The own parts: each skinned to the bones, with its own material
            foreach (PackData.Geo geo in data.Parts)
            {
                Material skin = Texture(geo.Texture);
                if (skin == null)
                {
                    missing++;
                    continue;
                }
                GameObject own = new GameObject("juki_" + geo.Texture);
                own.transform.SetParent(riders.transform, false);
                own.layer = layer;
                SkinnedMeshRenderer riding = own.AddComponent<SkinnedMeshRenderer>();
                riding.bones = bones;
                riding.rootBone = transform;
                // The mesh cache is keyed by variant and texture, so two parts of one variant with
                // the same texture share the first part's mesh.
                riding.sharedMesh = Skinned(Variant + "/" + geo.Texture, geo, poses);
                riding.sharedMaterial = skin;
                riding.updateWhenOffscreen = true;
            }
            // The solid boxes, each on its stack's node.
            foreach (PackData.Solid box in data.Boxes)
            {
                if (!stacks.TryGetValue(box.Bone, out PackSway.Stack at))
                {
                    continue;
                }
                GameObject think = new GameObject("juki_box");
                think.transform.SetParent(at.Node, false);
                think.transform.localPosition = box.Centre - at.Pivot;
                think.transform.localRotation = Quaternion.Euler(box.Tilt, 0f, 0f);
                think.layer = gameObject.layer;
                BoxCollider flat = think.AddComponent<BoxCollider>();
                flat.size = box.Half * 2f;
                solid.Add(flat);
            }
            // The lanterns, each on its own hook.
            foreach (PackData.Lamp hung in data.Lamps)
            {
                if (!stacks.TryGetValue(hung.Bone, out PackSway.Stack at))
                {
                    continue;
                }
                Transform hook = new GameObject("juki_hook").transform;
                hook.SetParent(at.Node, false);
                hook.localPosition = hung.Point - at.Pivot;
                try { PackLantern.Hang(transform, hook); }
                catch (Exception e) { Host.Log.LogError("[juki] a lantern could not be hung: " + e); }
            }
            if (live.Count > 0)
            {
                // Sway and collision are added last, once every node, prop and box they work on
                // exists.
                gameObject.AddComponent<PackSway>().Init(live, kind.Stride);
            }
            if (solid.Count > 0)
            {
                gameObject.AddComponent<PackSolid>().Init(solid);
            }
            if (data.Reins.Count > 0 && data.Trace != null)
            {
                gameObject.AddComponent<PackReins>().Init(data, bones, poses, Texture(data.Trace.Texture));
            }
            Host.Log.LogInfo("[juki] " + kind.Prefab + " dressed: " + placed + " props, " + data.Parts.Count +
                " own meshes, " + live.Count + " stacks, " + data.Bags.Count + " loose bags, " +
                solid.Count + " solid boxes, " + data.Lamps.Count + " lanterns, " + data.Reins.Count +
                " traces, " + missing + " missing.");
        }

        // One prop placed on its bone, with all its source's materials. Returns whether its mesh
        // was there. On a swayed stack, a prop of 18 cm or more gets a box collider.
        private bool Put(PackData.Prop prop, Transform parent, Matrix4x4 from, int layer, List<Collider> solid)
        {
            if (!Source(prop, out Mesh mesh, out Material[] skin))
            {
                return false;
            }
            GameObject place = new GameObject("juki_prop");
            place.transform.SetParent(parent, false);
            // The inverse of the bone's rest pose turns the prop's animal-space placement into one
            // local to the bone.
            Set(place.transform, from.inverse * prop.Place);
            GameObject one = new GameObject(prop.Mesh);
            one.transform.SetParent(place.transform, false);
            Set(one.transform, prop.MeshSpace);
            one.layer = place.layer = layer;
            one.AddComponent<MeshFilter>().sharedMesh = mesh;
            one.AddComponent<MeshRenderer>().sharedMaterials = skin;
            // Its size as it stands: a small prop is no obstacle.
            Vector3 size = Vector3.Scale(mesh.bounds.size, one.transform.lossyScale);
            // The largest side of the scaled bounds decides: 0.18 m or more gets a collider, e.g.
            // a 0.2 x 0.05 x 0.05 box does, a 0.1 cube doesn't.
            if (solid != null && Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) >= 0.18f)
            {
                BoxCollider stone = one.AddComponent<BoxCollider>();
                // Centre and size are unscaled, since the collider sits on the scaled object
                // itself.
                stone.center = mesh.bounds.center;
                stone.size = mesh.bounds.size;
                // A solid prop takes the animal's layer rather than the body's, to share the layer
                // of the other colliders.
                one.layer = gameObject.layer;
                solid.Add(stone);
            }
            return true;
        }

        // A matrix as a transform's local one: position, rotation and scale from its columns.
        private static void Set(Transform t, Matrix4x4 m)
        {
            Vector3 x = m.GetColumn(0), y = m.GetColumn(1), z = m.GetColumn(2);
            t.localPosition = (Vector3)m.GetColumn(3);
            // Rotation is read from the z and y columns; a matrix with shear loses that part, and
            // scale is kept only as column lengths, never negative.
            t.localRotation = Quaternion.LookRotation(z.normalized, y.normalized);
            t.localScale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
        }

        // A part's skinned mesh, cached by its key. Every triangle is drawn from both sides, the
        // back one with its normals turned.
        private static Mesh Skinned(string key, PackData.Geo geo, Matrix4x4[] rest)
        {
            if (meshes.TryGetValue(key, out Mesh made) && made != null)
            {
                return made;
            }
            int n = geo.Vertices.Length;
            // A throwaway mesh just to get smooth normals of the one-sided shape; it is destroyed
            // at once.
            Mesh been = new Mesh { vertices = geo.Vertices, triangles = geo.Triangles };
            been.RecalculateNormals();
            Vector3[] was = been.normals;
            Object.Destroy(been);
            Vector3[] v = new Vector3[2 * n];
            Vector3[] nrm = new Vector3[2 * n];
            Vector2[] uv = new Vector2[2 * n];
            // Arrays are doubled: the first n vertices face out, the copies at i + n face in.
            BoneWeight[] w = new BoneWeight[2 * n];
            for (int i = 0; i < n; i++)
            {
                BoneWeight one = new BoneWeight
                {
                    boneIndex0 = geo.BoneIndex[4 * i], boneIndex1 = geo.BoneIndex[4 * i + 1],
                    boneIndex2 = geo.BoneIndex[4 * i + 2], boneIndex3 = geo.BoneIndex[4 * i + 3],
                    weight0 = geo.Weight[4 * i], weight1 = geo.Weight[4 * i + 1],
                    weight2 = geo.Weight[4 * i + 2], weight3 = geo.Weight[4 * i + 3],
                };
                v[i] = v[i + n] = geo.Vertices[i];
                uv[i] = uv[i + n] = geo.Uv[i];
                w[i] = w[i + n] = one;
                nrm[i] = was[i];
                nrm[i + n] = -was[i];
            }
            int t = geo.Triangles.Length;
            int[] tri = new int[2 * t];
            for (int i = 0; i < t; i += 3)
            {
                tri[i] = geo.Triangles[i]; tri[i + 1] = geo.Triangles[i + 1]; tri[i + 2] = geo.Triangles[i + 2];
                // The back copy reverses winding (2,1,0) and offsets by n, so it is drawn from the
                // other side with the turned normals.
                tri[t + i] = geo.Triangles[i + 2] + n; tri[t + i + 1] = geo.Triangles[i + 1] + n; tri[t + i + 2] = geo.Triangles[i] + n;
            }
            Matrix4x4[] pose = new Matrix4x4[rest.Length];
            for (int b = 0; b < rest.Length; b++)
            {
                // Bind poses are the inverses of the rest poses worked out in Build, one per bone
                // in the same order.
                pose[b] = rest[b].inverse;
            }
            Mesh own = new Mesh
            {
                name = "juki_" + key,
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            };
            own.vertices = v;
            own.normals = nrm;
            own.uv = uv;
            own.triangles = tri;
            own.boneWeights = w;
            own.bindposes = pose;
            own.RecalculateBounds();
            meshes[key] = own;
            return own;
        }

        // A prefab to borrow a mesh from: a game prefab by name, one loaded by its path, or a
        // child of the vendor prefab. Null if there is none.
        private static GameObject Asset(string asset)
        {
            if (sources.TryGetValue(asset, out GameObject known) && known != null)
            {
                return known;
            }
            // The asset must contain a colon; with none, IndexOf gives -1 and Substring throws.
            int at = asset.IndexOf(':');
            string how = asset.Substring(0, at);
            string name = asset.Substring(at + 1);
            GameObject found;
            if (how == "scene")
            {
                found = ZNetScene.instance.GetPrefab(name);
            }
            else if (how == "path")
            {
                found = WaterSource.LoadByPath(name);
            }
            else
            {
                GameObject vendor = WaterSource.LoadByPath("/Vendor_BlackForest.prefab");
                Transform inside = vendor != null ? vendor.transform.Find(name) : null;
                found = inside != null ? inside.gameObject : null;
            }
            if (found != null)
            {
                sources[asset] = found;
            }
            return found;
        }

        // For a path asset, the vendor prefab's child named after its file, or a numbered copy
        // of it. Null if there is none.
        private static GameObject InCamp(string asset)
        {
            if (!asset.StartsWith("path:/", StringComparison.Ordinal))
            {
                return null;
            }
            // Six characters is the length of "path:/"; a child named as the file or as a Unity
            // copy such as "name (1)" matches.
            string name = Path.GetFileNameWithoutExtension(asset.Substring(6));
            GameObject vendor = WaterSource.LoadByPath("/Vendor_BlackForest.prefab");
            if (vendor != null)
            {
                foreach (Transform t in vendor.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == name || t.name.StartsWith(name + " (", StringComparison.Ordinal))
                    {
                        return t.gameObject;
                    }
                }
            }
            return null;
        }

        // A prop's mesh out of its asset, the one that bears its name, and the materials of its
        // renderer. False if there is none, and the prop is left out.
        private static bool Source(PackData.Prop prop, out Mesh mesh, out Material[] skin)
        {
            string key = prop.Asset + "|" + prop.Mesh;
            // A cached mesh is used only while it still exists and its materials were stored with
            // it.
            if (propMeshes.TryGetValue(key, out mesh) && mesh != null && materials.TryGetValue(key, out skin))
            {
                return true;
            }
            mesh = null;
            skin = null;
            GameObject asset = Asset(prop.Asset) ?? InCamp(prop.Asset);
            if (asset != null)
            {
                foreach (MeshFilter filter in asset.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null || filter.sharedMesh.name != prop.Mesh)
                    {
                        continue;
                    }
                    MeshRenderer at = filter.GetComponent<MeshRenderer>();
                    if (at == null)
                    {
                        continue;
                    }
                    mesh = filter.sharedMesh;
                    skin = at.sharedMaterials;
                    propMeshes[key] = mesh;
                    materials[key] = skin;
                    return true;
                }
            }
            Host.Log.LogWarning("[juki] the game has no mesh '" + prop.Mesh + "' in " + prop.Asset);
            return false;
        }

        // A game material by the part's key for it: the game's own rather than a copy.
        private static Material Texture(string key)
        {
            // Material texture keys share the materials cache with props under a "texture:"
            // prefix, so they never collide with "asset|mesh" keys.
            if (materials.TryGetValue("texture:" + key, out Material[] made) && made[0] != null)
            {
                return made[0];
            }
            // "lox" and "svin" pick a creature prefab; any other key means the wagon.
            GameObject body = key == "lox" ? ZNetScene.instance.GetPrefab("Lox")
                : key == "svin" ? ZNetScene.instance.GetPrefab("Asksvin")
                : WaterSource.LoadByPath("/trader_wagon.prefab");
            string name = key == "lox" ? "testloxsaddle_m" : key == "svin" ? "asksvinsaddle_mat" : "vagon";
            if (body != null)
            {
                foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material mat in r.sharedMaterials)
                    {
                        if (mat != null && string.Equals(mat.name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            materials["texture:" + key] = new[] { mat };
                            return mat;
                        }
                    }
                }
            }
            Host.Log.LogWarning("[juki] the game has no material '" + name + "'");
            return null;
        }
    }

    // Drives the pack animal: its hotkeys, its bar, and the upkeep of its item.
    public sealed class PackManager : MonoBehaviour
    {
        private static ConfigEntry<KeyboardShortcut>[] keys;
        private static readonly PackAction[] actions = new[] {
            PackAction.Return, PackAction.Call, PackAction.Stop, PackAction.Bags, PackAction.Mount };

        // Bind every action's key: empty is none, and the bar serves the button alone.
        internal static void Bind(ConfigFile config)
        {
            PackText.Register();
            // One key per action, in the same order as the actions array.
            keys = new ConfigEntry<KeyboardShortcut>[actions.Length];
            for (int i = 0; i < actions.Length; i++)
            {
                keys[i] = config.Bind("Juki", "Key" + actions[i], KeyboardShortcut.Empty,
                    "The key of the pack animal bar's '" +
                    (actions[i] == PackAction.Call ? "Follow" : actions[i] == PackAction.Bags ? "Equipment" : actions[i].ToString()) +
                    "' button (empty: no key; the button can be clicked while the inventory is open).");
            }
        }

        private float check;
        private PackBar bar;
        private static float quietUntil; // the next report of a fault that keeps happening

        // A fault that keeps happening is reported at most every 30 seconds.
        private void Update()
        {
            try
            {
                // The ticks run before the checks below.
                PackNet.ServerTick(Time.deltaTime);
                PackSummon.Tick(Time.deltaTime);
                Player player = Player.m_localPlayer;
                if (player == null || ZNet.instance == null || ZoneSystem.instance == null)
                {
                    return;
                }
                Reconcile(player);
                check += Time.deltaTime;
                // The death and expiry checks run about once a second, not every frame.
                if (check >= 1f)
                {
                    check = 0f;
                    Mourn(player);
                    Follow(player);
                }
                // The bar, while the HUD it joins exists
                if (bar == null && Hud.instance != null)
                {
                    bar = PackBar.Make(Hud.instance);
                }
                if (bar != null)
                {
                    bar.Tick(player);
                }
                // Hotkeys work only with an active pack item and no text field in use.
                if (keys == null || Typing() || PackItem.Active(player) == null)
                {
                    return;
                }
                for (int i = 0; i < actions.Length; i++)
                {
                    if (keys[i].Value.MainKey != KeyCode.None && keys[i].Value.IsDown())
                    {
                        PackBar.Do(player, actions[i]);
                    }
                }
            }
            catch (Exception e)
            {
                if (Time.time < quietUntil)
                {
                    return;
                }
                quietUntil = Time.time + 30f;
                Host.Log.LogError("[juki] " + e);
            }
        }

        // Logging out: the beast is stored in its item before the world closes.
        internal static void StoreAtLogout(Player player)
        {
            if (player == null || ZNet.instance == null)
            {
                return;
            }
            // A summon under way is cancelled first so it cannot bring the beast out again after
            // storing.
            PackSummon.Cancel();
            ItemDrop.ItemData item = PackItem.Active(player);
            if (item == null)
            {
                return;
            }
            long uid = PackItem.Out(item);
            PackBeast loose = PackBeast.Find(uid);
            if (loose != null)
            {
                // A beast that can't be stored stays out for the moment.
                if (!loose.Storable)
                {
                    // The low 16 bits of the id, as four hex digits, name the beast in the log.
                    Host.Log.LogInfo("[juki] " + (uid & 0xffffL).ToString("x4") +
                        " stays: something holds it back");
                    return;
                }
                // The item keeps the beast's health and at least one second of life, plus a time
                // 20 seconds on.
                PackItem.SetBack(item, loose.HealthNow, Math.Max(1d, loose.LifeLeft),
                    ZNet.instance.GetTimeSeconds() + 20d);
                Host.Log.LogInfo("[juki] " + (uid & 0xffffL).ToString("x4") +
                    " back in its item: its owner leaves the world");
                // The server that owns the beast tells it directly.
                if (ZNet.instance.IsServer() && loose.View != null && loose.View.IsOwner())
                {
                    loose.Obey("logout", 0L, Vector3.zero, 0L);
                    return;
                }
            }
            PackNet.Ask(uid, "logout");
        }

        // The player last looked at, and when to look for its beast.
        private Player checkedFor;
        private float checkAt;

        // A moment after the world loads, the beast the active item stands for is looked for;
        // if it is not there, the server is asked.
        private void Reconcile(Player player)
        {
            // A new player starts the wait; the check runs once, after which checkAt stays 0.
            if (player != checkedFor)
            {
                checkedFor = player;
                checkAt = Time.time + 6f; // the world's own beasts take a few seconds to come about
                return;
            }
            if (checkAt <= 0f || Time.time < checkAt)
            {
                return;
            }
            checkAt = 0f;
            ItemDrop.ItemData item = PackItem.Active(player);
            if (item == null || PackItem.World(item) != ZNet.instance.GetWorldUID())
            {
                return; // another world's own beast, and never this one's
            }
            long uid = PackItem.Out(item);
            if (PackBeast.Find(uid) == null)
            {
                PackNet.Ask(uid, "check");
            }
        }

        // No hotkey while a panel is in the way: a bind is typed in, a chat line written.
        private static bool Typing()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible();
        }

        // The active item notes when its beast expires.
        private static void Follow(Player player)
        {
            ItemDrop.ItemData item = PackItem.Active(player);
            PackBeast beast = item != null ? PackBeast.Find(PackItem.Out(item)) : null;
            if (beast != null)
            {
                PackItem.Note(item, beast.Expires);
            }
        }

        // An item whose beast died in this world is taken away.
        private static void Mourn(Player player)
        {
            Inventory inv = player.GetInventory();
            long here = ZNet.instance.GetWorldUID();
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // Walking backwards keeps the indices still to come valid if RemoveItem shrinks the
            // same list.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = items[i];
                if (PackKind.Of(item) == null || PackItem.Out(item) == 0L || PackItem.World(item) != here)
                {
                    continue; // not a pack item, no beast out, or another world's
                }
                long out_ = PackItem.Out(item);
                // Death is read from a global key per beast, so it is seen even when the beast is
                // not loaded.
                if (ZoneSystem.instance.GetGlobalKey(PackBeast.DeadKey(out_)))
                {
                    Host.Log.LogInfo("[juki] " + (out_ & 0xffffL).ToString("x4") +
                        " died: its item is gone");
                    // The item is unequipped before removal so it doesn't stay active.
                    player.UnequipItem(item, false);
                    inv.RemoveItem(item);
                    player.Message(MessageHud.MessageType.Center, "$td_juki_died");
                }
            }
        }
    }
}
