/*
 * Builds three wearable item prefabs once ObjectDB holds the vanilla leather pieces, and then adds
 * them to every ObjectDB and ZNetScene that wakes. EnsureBuilt does the one-time work: it makes a
 * hidden, persistent container and loads the bind poses and one material. It then clones each
 * vanilla prefab through Build, which reads that item's binary file into male, female and ground
 * meshes. The finished prefabs are cached in built, so later calls only register them. Any
 * exception sets failed, and nothing is built again for the rest of the session. The ZNetScene
 * patch is a prefix, so the prefabs go into m_prefabs before that Awake body runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    // The Black Forest light set, the Berserker Pelt: hood, jerkin and legs over the vanilla leather pieces, with a male
    // and a female worn model (BfGenderVariant), a ground model and icons from the bundle, built as the other light sets.
    internal static class BfGear
    {
        /// <summary>
        /// Id names the new prefab and is its key in built, and Vanilla is the prefab that gets
        /// cloned. Bin and Icon are asset names in the bundle, and they are looked up without their
        /// extension.
        /// </summary>
        private sealed class Item { public string Id, Vanilla, Slot, Bin, Icon, Name, Desc; }

        /// <summary>
        /// Each Id must be unique: the build loop skips an Id already in built, so a repeated Id
        /// would leave built.Count short of Items.Length.
        /// </summary>
        private static readonly Item[] Items =
        {
            new Item { Id = "IT_BlackForestHood", Vanilla = "HelmetLeather", Slot = "helmet", Bin = "bf_helmet.bin", Icon = "bf_icon_helmet.png",
                Name = "Berserker Pelt Hood", Desc = "A bear's head worn as a hood, its pelt over the shoulders." },
            new Item { Id = "IT_BlackForestJerkin", Vanilla = "ArmorLeatherChest", Slot = "chest", Bin = "bf_chest.bin", Icon = "bf_icon_chest.png",
                Name = "Berserker Pelt Jerkin", Desc = "A bear pelt jerkin belted over bare arms." },
            new Item { Id = "IT_BlackForestLegs", Vanilla = "ArmorLeatherLegs", Slot = "legs", Bin = "bf_legs.bin", Icon = "bf_icon_legs.png",
                Name = "Berserker Pelt Legs", Desc = "Leather trousers with bear fur wrapped round the shins." },
        };

        private const string BundleName = "tdl_blackforest";
        /// <summary>
        /// Prefabs keyed by item Id, filled as each Build returns. Entries made before a failure
        /// stay here, but RegisterIn registers nothing once failed is set.
        /// </summary>
        private static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
        /// <summary>
        /// Inactive parent kept with DontDestroyOnLoad. Clones parented under it stay inactive in
        /// the hierarchy and outlive scene loads.
        /// </summary>
        private static GameObject container;
        /// <summary>
        /// Bind poses shared by every skinned mesh. They are loaded on the first build and kept for
        /// all later ObjectDBs.
        /// </summary>
        private static Matrix4x4[] bind;
        /// <summary>
        /// One material used by both the worn renderers and the ground renderer of every item.
        /// </summary>
        private static Material worn;
        /// <summary>
        /// Set by any exception in EnsureBuilt and never cleared, so a failed build is not retried;
        /// error keeps the message for Diag.
        /// </summary>
        private static bool failed;
        private static string error;

        internal static void Start()
        {
        }

        // The state of the set, line by line (BfGenderVariant logs it once for the local player).
        internal static void Diag(Action<string> log)
        {
            // Prints, for example, "Berserker Pelt: 3/3 built", or "1/3 built, failed: " followed
            // by the stored message.
            log("Berserker Pelt: " + built.Count + "/" + Items.Length + " built" + (failed ? ", failed: " + error : ""));
            foreach (var pair in built)
            {
                // Inactive children are included because the attach_skin holder is built inactive.
                var variant = pair.Value.GetComponentInChildren<BfGenderVariant>(true);
                log("  " + pair.Key + ": male " + Describe(variant != null ? variant.male : null) + ", female " + Describe(variant != null ? variant.female : null));
            }
        }

        /// <summary>
        /// Gives "none" when the renderer or its mesh is missing. The bone count comes from the
        /// mesh's bind-pose array.
        /// </summary>
        private static string Describe(SkinnedMeshRenderer r) =>
            r == null || r.sharedMesh == null ? "none" : r.sharedMesh.vertexCount + " vertices, " + r.sharedMesh.bindposes.Length + " bones" + (r.enabled ? " (shown)" : "");

        private static AssetBundle Bundle() => ExternalAssets.Bundle(BundleName);

        /// <summary>
        /// The asset is asked for by file name without its extension, so "bf_chest.bin" is looked
        /// up as "bf_chest". A null result throws, and EnsureBuilt catches that and marks the build
        /// failed.
        /// </summary>
        private static byte[] Resource(string name) =>
            ExternalAssets.Blob(Bundle(), Path.GetFileNameWithoutExtension(name)) ?? throw new FileNotFoundException("missing " + name + " in the bundle " + BundleName);

        private static Texture2D Texture(string name) =>
            Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(name)) ?? throw new FileNotFoundException("missing texture " + name + " in the bundle " + BundleName);

        // 53 row-major 4x4 matrices, the player's bind poses.
        private static Matrix4x4[] LoadBind()
        {
            // The blob needs at least 53 × 16 × 4 = 3392 bytes; a shorter one makes BitConverter
            // throw inside the build.
            var data = Resource("bf_bindposes.bin");
            var matrices = new Matrix4x4[53];
            for (var b = 0; b < 53; b++)
                for (var r = 0; r < 4; r++)
                    for (var c = 0; c < 4; c++)
                        matrices[b][r, c] = BitConverter.ToSingle(data, (b * 16 + r * 4 + c) * 4);
            return matrices;
        }

        // "BFM1": counts, shared UVs and triangles, a male and a female block (positions, normals, 4 bone bytes, 4 weights),
        // then the ground positions and normals.
        private static Mesh[] ReadMeshes(string bin, string name)
        {
            using var reader = new BinaryReader(new MemoryStream(Resource(bin)));
            // The first four characters must read "BFM1"; any other header throws before anything
            // else is read.
            if (new string(reader.ReadChars(4)) != "BFM1") throw new Exception("bad file " + bin);
            // n is the vertex count that every block shares. triangles counts whole triangles, so
            // a value of 2 reads 6 indices.
            int n = reader.ReadInt32(), triangles = reader.ReadInt32();
            var uv = new Vector2[n];
            for (var i = 0; i < n; i++) uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            var tris = new int[triangles * 3];
            for (var i = 0; i < tris.Length; i++) tris[i] = reader.ReadInt32();
            // Reads n float triples from the shared reader, 12 × n bytes per call, so the order of
            // the calls fixes the file layout.
            Vector3[] Vectors() { var v = new Vector3[n]; for (var i = 0; i < n; i++) v[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); return v; }
            var meshes = new Mesh[3];
            for (var variant = 0; variant < 2; variant++)
            {
                var pos = Vectors(); var nrm = Vectors();
                // The bone indices of all n vertices are read in one go, four bytes each, before
                // any weights. Each index is therefore 0 to 255, and the weights follow per
                // vertex.
                var bytes = reader.ReadBytes(n * 4);
                var weights = new BoneWeight[n];
                for (var i = 0; i < n; i++)
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = bytes[i * 4], boneIndex1 = bytes[i * 4 + 1], boneIndex2 = bytes[i * 4 + 2], boneIndex3 = bytes[i * 4 + 3],
                        weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(), weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
                    };
                // Both skinned variants share one UV array, one triangle array and the bind field,
                // so bind must be loaded before this runs.
                meshes[variant] = new Mesh { name = name + (variant == 0 ? "_male" : "_female"), vertices = pos, normals = nrm, uv = uv, triangles = tris, boneWeights = weights, bindposes = bind };
                meshes[variant].RecalculateBounds();
            }
            // The ground mesh has no weights or bind poses: it takes the last positions and
            // normals and reuses the shared UVs and triangles.
            meshes[2] = new Mesh { name = name + "_ground", vertices = Vectors(), normals = Vectors(), uv = uv, triangles = tris };
            meshes[2].RecalculateBounds();
            return meshes;
        }

        /// <summary>
        /// Turns a clone of the vanilla piece into the new item. It renames it and sets its item
        /// data, then swaps its worn children for a skinned holder and gives it the ground mesh.
        /// </summary>
        private static GameObject Build(ObjectDB db, Item it)
        {
            var vanilla = db.GetItemPrefab(it.Vanilla) ?? throw new Exception("vanilla item " + it.Vanilla + " not found");
            // Parenting the clone under the inactive container keeps it inactive.
            var prefab = UnityEngine.Object.Instantiate(vanilla, container.transform);
            prefab.name = it.Id;
            var drop = prefab.GetComponent<ItemDrop>();
            // The item's shared data is replaced by whatever Stats.Copy returns, and every field
            // set below is written on that object.
            var shared = drop.m_itemData.m_shared = ObriNia.ItemKit.Stats.Copy(drop.m_itemData.m_shared);
            shared.m_name = it.Name;
            shared.m_description = it.Desc;
            var icon = Texture(it.Icon);
            // A sprite covering the whole texture, with a centred pivot and 100 pixels per unit.
            shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f) };
            SetPerks.Apply(shared, it.Id);
            // Points the item's drop prefab at the clone instead of the vanilla piece it came
            // from.
            drop.m_itemData.m_dropPrefab = prefab;
            var meshes = ReadMeshes(it.Bin, it.Id);
            // Removes any vanilla child with these names, so only the new holder remains under the
            // name attach_skin.
            foreach (var name in new[] { "attach", "attach_skin", "collider" })
            {
                var child = prefab.transform.Find(name);
                // DestroyImmediate removes the child at once, before the new attach_skin child
                // with the same name is created.
                if (child != null) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            var holder = new GameObject("attach_skin");
            holder.transform.SetParent(prefab.transform, false);
            SkinnedMeshRenderer Skin(string nm, Mesh mesh)
            {
                var g = new GameObject(nm);
                g.transform.SetParent(holder.transform, false);
                var smr = g.AddComponent<SkinnedMeshRenderer>();
                // Bone4 matches the four weights stored per vertex. updateWhenOffscreen keeps the
                // skinning running while the bounds are outside the view.
                smr.sharedMesh = mesh; smr.sharedMaterial = worn; smr.updateWhenOffscreen = true; smr.quality = SkinQuality.Bone4;
                return smr;
            }
            var variant = holder.AddComponent<BfGenderVariant>();
            variant.male = Skin("x_vikingMale", meshes[0]);
            variant.female = Skin("x_vikingFemale", meshes[1]);
            // The holder is kept inactive on the prefab itself.
            holder.SetActive(false);
            // Takes the first MeshFilter, inactive ones included. If the piece has none, a "log"
            // child with a filter and a renderer is made to carry the ground mesh.
            MeshFilter view = prefab.GetComponentInChildren<MeshFilter>(true);
            if (view == null)
            {
                var made = new GameObject("log");
                made.transform.SetParent(prefab.transform, false);
                view = made.AddComponent<MeshFilter>(); made.AddComponent<MeshRenderer>();
            }
            view.sharedMesh = meshes[2];
            // The filter's own GameObject must also hold a MeshRenderer; if it does not, this line
            // throws and the whole build fails.
            view.GetComponent<MeshRenderer>().sharedMaterial = worn;
            ArmorPresentation.Apply(prefab, view.transform, ArmorPresentation.GroundStyle.Leather);
            return prefab;
        }

        private static void EnsureBuilt(ObjectDB db)
        {
            // Returns at once if building already failed or every item is built. It also returns
            // if the database is null or has no HelmetLeather yet, which leaves the build for a
            // later call.
            if (failed || built.Count == Items.Length || db == null || db.GetItemPrefab("HelmetLeather") == null) return;
            try
            {
                if (container == null)
                {
                    container = new GameObject("IT_BlackForestContainer");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                // Bind poses are loaded only on the first build; later builds reuse them.
                bind = bind ?? LoadBind();
                if (worn == null)
                {
                    // The material is copied from the first MeshRenderer of the vanilla
                    // HelmetLeather, inactive ones included, and the bundle atlas becomes its main
                    // texture.
                    var source = db.GetItemPrefab("HelmetLeather").GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial ?? throw new Exception("no vanilla material to copy");
                    worn = new Material(source) { name = "IT_BlackForest_mat" };
                    worn.SetTexture("_MainTex", Texture("bf_atlas.png"));
                }
                foreach (var it in Items)
                    if (!built.ContainsKey(it.Id)) built[it.Id] = Build(db, it);
                Plugin.Log.LogInfo("Berserker Pelt: built " + built.Count + " items");
            }
            catch (Exception e)
            {
                failed = true;
                error = e.Message;
                Plugin.Log.LogError("Berserker Pelt build failed: " + e);
            }
        }

        /// <summary>
        /// Builds if needed, then adds each built prefab to the database's item list if it is not
        /// there yet.
        /// </summary>
        private static void RegisterIn(ObjectDB db)
        {
            EnsureBuilt(db);
            if (failed || built.Count == 0) return;
            var changed = false;
            foreach (var pair in built)
                if (!db.m_items.Contains(pair.Value)) { db.m_items.Add(pair.Value); changed = true; }
            // UpdateRegisters is private, so it is called through Traverse, and only when at least
            // one item was added.
            if (changed) Traverse.Create(db).Method("UpdateRegisters").GetValue();
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class DbAwakePatch
        {
            /// <summary>
            /// Both ObjectDB patches wrap RegisterIn in a try, so an error is only logged and never
            /// reaches the patched method.
            /// </summary>
            private static void Postfix(ObjectDB __instance) { try { RegisterIn(__instance); } catch (Exception e) { Plugin.Log.LogError("Berserker Pelt registration: " + e); } }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class DbCopyPatch
        {
            /// <summary>
            /// Runs after CopyOtherDB, so the items are also added to the database that received
            /// the copy.
            /// </summary>
            private static void Postfix(ObjectDB __instance) { try { RegisterIn(__instance); } catch (Exception e) { Plugin.Log.LogError("Berserker Pelt registration: " + e); } }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            private static void Prefix(ZNetScene __instance)
            {
                try
                {
                    // Builds here too when ObjectDB.instance exists, then adds each built prefab
                    // missing from m_prefabs; if nothing is built, nothing is added.
                    if (ObjectDB.instance != null) EnsureBuilt(ObjectDB.instance);
                    foreach (var pair in built)
                        if (!__instance.m_prefabs.Contains(pair.Value)) __instance.m_prefabs.Add(pair.Value);
                }
                catch (Exception e) { Plugin.Log.LogError("Berserker Pelt scene registration: " + e); }
            }
        }
    }
}
