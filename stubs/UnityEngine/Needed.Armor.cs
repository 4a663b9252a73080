// Stand-in for Unity's AssetBundle.LoadFromStream (UnityEngine.AssetBundleModule) as the armour sets load their bundles:
// a bundle shipped as a zip holds its assets as entries, and holds only those (LoadAsset of another name gives null).
// Entries: .png a texture of the picture's size and a sprite of it; .mesh a mesh ("v x y z ...", "t i j k ...",
// "b <bind poses>" lines); .prefab a GameObject (one line a node: "path [mesh=M] [skin=M bones=T] [mat=A+_BumpMap:B,C]",
// a mesh filter and renderer or a skinned renderer, bones named by the text asset T, materials by their textures);
// anything else a TextAsset of its bytes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public partial class AssetBundle
    {
        bool m_exact;

        AssetBundle ReadStream(Stream stream)
        {
            var all = new MemoryStream();
            stream.CopyTo(all);
            byte[] data = all.ToArray();
            // Data without the zip signature gives back this bundle unchanged, with m_exact left
            // false. Unity's LoadFromStream gives null for data that is not an asset bundle.
            if (data.Length < 4 || data[0] != 'P' || data[1] != 'K') return this;
            m_exact = true;
            var prefabs = new List<KeyValuePair<string, string>>();
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            foreach (var entry in zip.Entries)
            {
                string ext = Path.GetExtension(entry.Name).ToLowerInvariant(), name = Path.GetFileNameWithoutExtension(entry.Name);
                var bytes = new MemoryStream();
                using (var s = entry.Open()) s.CopyTo(bytes);
                string text = Encoding.UTF8.GetString(bytes.ToArray());
                if (ext == ".prefab") prefabs.Add(new KeyValuePair<string, string>(name, text));
                else if (ext == ".mesh") Put(MeshOf(name, text));
                else if (ext == ".png")
                {
                    var t = new Texture2D(2, 2) { name = name };
                    ImageConversion.LoadImage(t, bytes.ToArray(), false);
                    Put(t);
                    var sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
                    sprite.name = name;
                    Put(sprite);
                }
                else Put(new TextAsset(bytes.ToArray()) { name = name });
            }
            foreach (var p in prefabs) Put(PrefabOf(p.Key, p.Value));
            return this;
        }

        void Put(Object o) { m_assets[o.GetType().FullName + ":" + o.name.ToLowerInvariant()] = o; }

        T Find<T>(string name) where T : Object { return (T)Exact(name, typeof(T)); }

        Object Exact(string name, Type type)
        {
            return m_assets.Values.FirstOrDefault(o => o && type.IsInstanceOfType(o) && string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase));
        }

        static Mesh MeshOf(string name, string text)
        {
            var mesh = new Mesh { name = name };
            foreach (var line in text.Split('\n'))
            {
                var w = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                var n = w.Skip(1).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                if (w[0] == "v") mesh.vertices = Enumerable.Range(0, n.Length / 3).Select(i => new Vector3(n[3 * i], n[3 * i + 1], n[3 * i + 2])).ToArray();
                else if (w[0] == "t") mesh.triangles = n.Select(x => (int)x).ToArray();
                else if (w[0] == "b") mesh.bindposes = Enumerable.Repeat(Matrix4x4.identity, (int)n[0]).ToArray();
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        GameObject PrefabOf(string name, string text)
        {
            var root = new GameObject(name);
            root.MarkAsset();
            foreach (var line in text.Split('\n'))
            {
                var w = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                Transform node = root.transform;
                foreach (var part in w[0].Split('/'))
                {
                    var child = node.Find(part);
                    if (child == null) { child = new GameObject(part).transform; child.SetParent(node, false); }
                    node = child;
                }
                var a = w.Skip(1).Select(x => x.Split('=')).ToDictionary(x => x[0], x => x.Length > 1 ? x[1] : "");
                Material[] materials = a.TryGetValue("mat", out var m) ? m.Split(',').Select(MaterialOf).ToArray() : new Material[0];
                if (a.TryGetValue("mesh", out var mesh))
                {
                    node.gameObject.AddComponent<MeshFilter>().sharedMesh = Find<Mesh>(mesh);
                    node.gameObject.AddComponent<MeshRenderer>().sharedMaterials = materials;
                }
                if (a.TryGetValue("skin", out var skin))
                {
                    var smr = node.gameObject.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = Find<Mesh>(skin);
                    smr.sharedMaterials = materials;
                    if (a.TryGetValue("bones", out var bones)) smr.bones = BonesOf(root.transform, Find<TextAsset>(bones));
                    smr.rootBone = smr.bones.FirstOrDefault();
                }
            }
            return root;
        }

        // The armature the skinned meshes are bound to: one transform a named bone, under "Armature".
        static Transform[] BonesOf(Transform root, TextAsset names)
        {
            var armature = root.Find("Armature") ?? new GameObject("Armature").transform;
            armature.SetParent(root, false);
            return (names == null ? "" : names.text).Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(n =>
            {
                var bone = armature.Find(n);
                if (bone == null) { bone = new GameObject(n).transform; bone.SetParent(armature, false); }
                return bone;
            }).ToArray();
        }

        Material MaterialOf(string maps)
        {
            var material = new Material(Shader.Find("Standard"));
            foreach (var map in maps.Split('+'))
            {
                var kv = map.Split(':');
                string property = kv.Length > 1 ? kv[0] : "_MainTex", texture = kv[kv.Length - 1];
                material.SetTexture(property, Find<Texture2D>(texture));
            }
            return material;
        }
    }

    public partial class TextAsset
    {
        public TextAsset(byte[] bytes) { m_bytes = bytes ?? new byte[0]; }
    }
}
